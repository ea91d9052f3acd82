/*
 * The plug-in class the mod loader starts. Awake binds the five settings to the plug-in's config
 * file; once a run level has generated and the game is in its main state, Update creates the
 * Session on a new object with a fresh seed and mutes the game's own audio, which RestoreAudio
 * gives back when the Session is destroyed.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace JalbeVex
{
    [BepInPlugin("jalbevex", "JalbeVex", "1.0.0")]
    internal sealed class Portal : BaseUnityPlugin
    {
        internal static Portal Main;
        internal static Session Current;
        internal static int Seed;
        /// <summary>
        /// A session runs in the level that is loaded now.
        /// </summary>
        internal static bool Active => Current && LevelGenerator.Instance && LevelGenerator.Instance.Generated;
        internal static bool Online => PhotonNetwork.InRoom;
        private static readonly Dictionary<AudioSource, float> muted = new();
        private ConfigEntry<float> volume, effects;
        private ConfigEntry<bool> screens, cinema, reflections;
        internal float Volume => volume.Value;
        internal float Effects => effects.Value;
        internal bool Screens => screens.Value;
        internal bool Cinema => cinema.Value;
        internal bool Reflections => reflections.Value;

        private void Awake()
        {
            Main = this;
            volume = Config.Bind("Audio", "Volume", 0.5f, "Radio and anthem volume, 0 to 1.");
            effects = Config.Bind("Audio", "Effects", 0.8f, "Rail and cart sound volume, 0 to 1.");
            screens = Config.Bind("Video", "Screens", true, "Play Media/Alranix.mp4 on the broadcast panels.");
            cinema = Config.Bind("Video", "Cinema", true, "Bloom, vignette and grading on the district camera.");
            reflections = Config.Bind("Video", "Reflections", true, "Mirrored floor reflections.");
        }

        private void Update()
        {
            if (Current || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated || !GameDirector.instance ||
                GameDirector.instance.currentState != GameDirector.gameState.Main)
                return;
            Seed = new System.Random().Next();
            Current = new GameObject("JalbeVex").AddComponent<Session>();
            foreach (var source in FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
                if (!muted.ContainsKey(source)) { muted[source] = source.volume; source.volume = 0f; }
        }

        internal static void RestoreAudio()
        {
            foreach (var pair in muted)
                if (pair.Key) pair.Key.volume = pair.Value;
            muted.Clear();
        }
    }
}
