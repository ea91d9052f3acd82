/*
 * Builds broadcast panels that show a still image and switch to a looping video once it decodes a
 * frame. It also plays a shuffled radio from up to five local tracks, plays a closing anthem
 * seeked to the stage's Age, and drives cart wheel and rail-click sounds from track position.
 * InitSound and RailAudio create the audio sources and start coroutines that fill the clip fields.
 * Broadcast builds the panels, Mix and RailMix set volumes, sync and triggers on each call, and
 * StopMedia aborts pending loads and halts playback. The stage, Age, Paused and leaving flags and
 * Portal.Main's volume settings steer every part.
 */
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Video;
using UnityEngine.Rendering.PostProcessing;

namespace JalbeVex
{
    internal sealed partial class Session : MonoBehaviour
    {
        private static class BroadcastStage { internal const int Closing = 6; }
        /// <summary>
        /// Created only when screens are enabled and the video file exists, so StopMedia must
        /// tolerate it being null.
        /// </summary>
        private VideoPlayer film;
        /// <summary>
        /// One material shared by every panel, so changing its mainTexture switches all screens at
        /// once.
        /// </summary>
        private Material display;
        private Texture2D poster;
        private RenderTexture reel;
        /// <summary>
        /// Kept in fields rather than locals so StopMedia can abort and dispose a load that is
        /// still in flight.
        /// </summary>
        private UnityWebRequest request, starRequest;
        private AudioSource anthem;
        /// <summary>
        /// Set the first time Mix starts the anthem, so the seek-and-play happens once and later
        /// frames only correct drift.
        /// </summary>
        private bool songStarted;
        private string Media(string name) => Path.Combine(Path.GetDirectoryName(Portal.Main.Info.Location), "Media", name);
        private AudioSource effects, wheels;
        private AudioClip startClip, stopClip, jumpClip, knockClip, passClip, wheelRun, railClick;
        /// <summary>
        /// Whether the previous RailMix call saw the cart above 0.02 of jump height; the drop back
        /// to the rail plays the landing click.
        /// </summary>
        private bool airborne;
        // The Media directory beside the plugin. Any of it may be absent; everything that
        // needs it then simply does less.
        private void InitSound()
        {
            // Starts silent: Mix sets the real volume every call from the fade gate and
            // Portal.Main.Volume.
            music = Node("Alranix FM", Vector3.zero).gameObject.AddComponent<AudioSource>();
            music.playOnAwake = false;
            music.spatialBlend = 0f;
            music.volume = 0f;
            anthem = Node("Analog Dreams", Vector3.zero).gameObject.AddComponent<AudioSource>();
            anthem.playOnAwake = false;
            anthem.spatialBlend = 0f;
            StartCoroutine(LoadStar());
            StartCoroutine(Radio());
        }
        private IEnumerator LoadStar()
        {
            string path = Media("DataStar.ogg");
            if (!File.Exists(path))
                yield break;
            starRequest = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS);
            yield return starRequest.SendWebRequest();
            // StopMedia may have aborted and cleared the request during the load.
            if (starRequest == null)
                yield break;
            if (starRequest.result == UnityWebRequest.Result.Success)
            {
                var audio = DownloadHandlerAudioClip.GetContent(starRequest);
                if (audio)
                    anthem.clip = Own(audio);
            }
            // Disposed on both success and failure, and cleared so StopMedia does not abort a
            // finished request.
            starRequest.Dispose();
            starRequest = null;
        }
        private IEnumerator Radio()
        {
            var shuffle = new System.Random();
            var bag = new List<int>();
            // last starts at 0, which matches no track, so the first pick is never shifted; failed
            // counts consecutive attempts without a playable clip.
            int last = 0, failed = 0;
            // Stops after five misses in a row, so an empty or broken Media folder ends the loop
            // instead of spinning.
            while (!leaving && stage != BroadcastStage.Closing && failed < 5)
            {
                // A song never follows itself when the bag is refilled.
                if (bag.Count == 0)
                    bag.AddRange(new[] { 1, 2, 3, 4, 5 });
                int choice = shuffle.Next(bag.Count);
                // Only a freshly refilled bag can hold the previous song; stepping one slot on
                // avoids it. Example: last = 3, refilled bag [1,2,3,4,5], choice 2 (value 3)
                // becomes choice 3, so track 4 plays.
                if (bag.Count == 5 && bag[choice] == last)
                    choice = (choice + 1) % 5;
                last = bag[choice];
                bag.RemoveAt(choice);
                string path = Media("Alranix" + last + ".ogg");
                // Incremented before the load and reset only when a clip decodes, so a missing
                // file and a failed decode both count as misses.
                failed++;
                if (File.Exists(path))
                {
                    request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS);
                    ((DownloadHandlerAudioClip) request.downloadHandler).compressed = true;
                    yield return request.SendWebRequest();
                    if (request == null)
                        yield break;
                    var audio = request.result == UnityWebRequest.Result.Success ? DownloadHandlerAudioClip.GetContent(request) : null;
                    request.Dispose();
                    request = null;
                    if (audio)
                    {
                        // The closing stage may have begun during the load; the clip is thrown
                        // away instead of talking over the anthem.
                        if (stage == BroadcastStage.Closing)
                        {
                            Destroy(audio);
                            yield break;
                        }
                        failed = 0;
                        music.clip = audio;
                        music.Play();
                        // One frame passes before isPlaying is polled, giving Play a frame to
                        // register.
                        yield return null;
                        // Waiting also continues while the audio listener is paused, so a pause
                        // does not end the song early.
                        while (music.isPlaying || AudioListener.pause)
                            yield return null;
                        music.clip = null;
                        Destroy(audio);
                        // A gap of 4 to 9 whole real-time seconds, since Next's upper bound is
                        // exclusive; real time keeps the gap steady under a changed time scale.
                        yield return new WaitForSecondsRealtime(shuffle.Next(4, 10));
                    }
                }
            }
        }
        private void Mix()
        {
            if (stage == BroadcastStage.Closing && Age >= 0f && anthem && anthem.clip)
            {
                // The anthem runs louder than the radio, capped at full: Volume 0.5 gives 0.67,
                // and Volume 0.8 gives 1.072, clamped to 1.
                float age = Age;
                anthem.volume = Mathf.Clamp01(Portal.Main.Volume * 1.34f);
                // The anthem starts at the current Age so every client's song lines up with the
                // stage clock. It is skipped when Age is already within 0.02 s of the clip's end.
                if (!songStarted && age < anthem.clip.length - 0.02f)
                {
                    anthem.time = age;
                    anthem.Play();
                    songStarted = true;
                }
                // Resyncs only when drift passes 0.16 s, and not in the last 0.1 s of the clip, so
                // small jitter does not cause audible seeks.
                if (!Paused && songStarted && anthem.isPlaying
                    && age < anthem.clip.length - 0.1f
                    && Mathf.Abs(anthem.time - age) > 0.16f)
                    anthem.time = age;
            }
            if (!music || !music.clip)
                return;
            // Fades in over the first 3 s and out over the last 4 s. Example: at 1.5 s the gate is
            // 0.5; on a 200 s track at 198 s, remaining 2 / 4 gives 0.5.
            float gate = Mathf.Clamp01(Mathf.Min(music.time / 3f, (music.clip.length - music.time) / 4f));
            if (stage == BroadcastStage.Closing)
            {
                // During closing the radio fades out as Age runs through its first 0.35 s and is
                // stopped just after, at 0.36 s.
                gate *= 1f - Plan.Ease(Age / 0.35f);
                if (Age >= 0.36f && music.isPlaying)
                    music.Stop();
            }
            // While paused the radio is ducked to 28% rather than stopped.
            music.volume = Portal.Main.Volume * gate * (Paused ? 0.28f : 1f);
        }

        private bool NearPanel(Vector3 p, float radius)
        {
            // An axis-aligned box test around each panel, one unit looser along z than along x.
            foreach (var q in map.Panels())
                if (Mathf.Abs(q.x - p.x) < radius && Mathf.Abs(q.z - p.z) < radius + 1f) return true;
            return false;
        }
        private void Broadcast()
        {
            if (!File.Exists(Media("Still.jpg")))
                return;
            // The 2x2 size is a placeholder, since LoadImage resizes the texture. The loaded image
            // gets mipmaps and is marked non-readable.
            poster = Own(new Texture2D(2, 2, TextureFormat.RGB24, true));
            // A failed decode returns before any material or panel exists, so the level gets no
            // panels at all.
            if (!ImageConversion.LoadImage(poster, File.ReadAllBytes(Media("Still.jpg")), true))
                return;
            display = Own(new Material(Shader.Find("Sprites/Default")) { renderQueue = 2960, mainTexture = poster });
            if (Portal.Main.Screens && File.Exists(Media("Alranix.mp4")))
            {
                // Portrait 432x768, width/height 0.5625, matching the panel face whose full width
                // is 2 × 0.28125 × height.
                reel = Own(new RenderTexture(432, 768, 0) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp });
                reel.Create();
                film = Node("Alranix broadcast", Vector3.zero).gameObject.AddComponent<VideoPlayer>();
                film.playOnAwake = false;
                film.isLooping = true;
                film.source = VideoSource.Url;
                film.url = Media("Alranix.mp4");
                film.renderMode = VideoRenderMode.RenderTexture;
                film.targetTexture = reel;
                film.audioOutputMode = VideoAudioOutputMode.None;
                film.sendFrameReadyEvents = true;
                // The poster shows until the first decoded frame, and an error reverts to it.
                film.frameReady += FirstFrame;
                film.errorReceived += Poster;
                film.Play();
            }
            var positions = map.Panels();
            for (int i = 0; i < positions.Length; i++)
                Board(positions[i], Mathf.Sign(positions[i].x) * (i < 3 ? 36f : 48f),
                    i < 3 ? 11f : 15f);
        }
        private void StopMedia()
        {
            if (starRequest != null)
            {
                starRequest.Abort();
                starRequest.Dispose();
                starRequest = null;
            }
            if (anthem)
                anthem.Stop();
            if (request != null)
            {
                request.Abort();
                request.Dispose();
                request = null;
            }
            if (music && music.clip)
            {
                music.Stop();
                Destroy(music.clip);
            }
            if (film)
            {
                // Handlers are removed before Stop so no frame or error callback touches display
                // after shutdown.
                film.frameReady -= FirstFrame;
                film.errorReceived -= Poster;
                film.Stop();
                film.targetTexture = null;
            }
            // Release frees the texture's GPU memory, while the RenderTexture object itself
            // remains.
            if (reel)
                reel.Release();
        }
        private void Board(Vector3 p, float yaw, float height)
        {
            var frame = Node("Alranix", p);
            frame.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // width is the half-width of the face. Example: height 11 gives half-width 3.09375 and
            // half 5.5, a 6.1875 by 11 face.
            float width = height * 0.28125f, half = height / 2f;
            var cabinet = new Loom();
            // The body is 0.45 wider and 1.4 taller than the face and sits 0.23 behind it.
            cabinet.Box(Vector3.forward * 0.23f, Ink.V(width * 2f + 0.45f, height + 1.4f, 0.38f), Ink.Coal);
            // Radio dial rails flank the transmission face.
            for (int side = -1; side <= 1; side += 2)
            {
                cabinet.Box(Ink.V(side * (width + 0.09f), 0f, 0f), Ink.V(0.044f, half * 2f + 0.22f, 0.04f), Ink.Ice);
                // Seventeen ticks step 0.24 downward from the top edge. Ticks 0, 5, 10 and 15 are
                // white as major marks.
                for (int i = 0; i < 17; i++)
                    cabinet.Box(Ink.V(side * (width + 0.26f), half - 0.24f * i, 0.04f), Ink.V(0.18f, 0.082f, 0.03f),
                        i % 5 == 0 ? Ink.White : Ink.Steel);
            }
            Put(cabinet, "Cabinet", Vector3.zero, frame);
            Label("E M P R E S S", Ink.V(0f, half + 0.38f, -0.06f), 0.39f, Ink.White, 0f, frame);
            var face = Own(new Mesh { name = "Transmission" });
            face.vertices = new[] { Ink.V(-width, -half, 0f), Ink.V(-width, half, 0f), Ink.V(width, half, 0f), Ink.V(width, -half, 0f) };
            face.uv = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right };
            // Vertex colours tint the bottom edge Ice and the top White, and Sprites/Default
            // multiplies them into the texture.
            face.colors = new[] { Ink.Ice, Ink.White, Ink.White, Ink.Ice };
            // Two triangles, 0-1-2 and 0-2-3, cover the quad from the bottom-left corner.
            face.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            Show(face, Node("Feed", Vector3.zero, frame), display);
        }
        // The first decoded frame replaces the poster; a broken reel keeps the poster.

        private void FirstFrame(VideoPlayer player, long index)
        {
            display.mainTexture = reel;
            // Frame events are turned off after the first one, so the texture swap happens only
            // once.
            player.sendFrameReadyEvents = false;
        }
        private void Poster(VideoPlayer player, string error)
        {
            if (display) display.mainTexture = poster;
        }
        private AudioClip Clip(Sound sound)
        {
            // Returns the first live clip in the Sound's list, then the clip of its AudioSource,
            // else null. Callers treat null as "keep the fallback".
            if (sound == null)
                return null;
            if (sound.Sounds != null)
                foreach (var candidate in sound.Sounds)
                    if (candidate)
                        return candidate;
            return sound.Source ? sound.Source.clip : null;
        }

        private void RailAudio()
        {
            effects = Node("Cab", Vector3.zero).gameObject.AddComponent<AudioSource>();
            wheels = Node("Wheel bearings", Vector3.zero).gameObject.AddComponent<AudioSource>();
            effects.playOnAwake = wheels.playOnAwake = false;
            effects.spatialBlend = wheels.spatialBlend = 0f;
            wheels.loop = true;
            // Truck sounds are found first, including on inactive objects, as fallbacks in case no
            // cart prefab yields its own.
            var truck = FindFirstObjectByType<TruckScreenText>(FindObjectsInactive.Include);
            var door = FindFirstObjectByType<TruckDoor>(FindObjectsInactive.Include);
            if (truck)
            {
                passClip = Clip(truck.chatMessageResultSuccess);
                jumpClip = Clip(truck.newPageSound);
            }
            if (door)
            {
                startClip = Clip(door.doorLoopStart);
                stopClip = Clip(door.doorLoopEnd);
                knockClip = Clip(door.doorSound);
            }
            // The cart's own Desert voices, read from the module prefabs.
            StartCoroutine(LoadMineAudio());
        }
        private IEnumerator LoadMineAudio()
        {
            foreach (var id in new[] { "Level/Desert/Modules/Module - Desert - E - 3 - Minecart Madness", "Level/Desert/Modules/Module - Desert - N - 1 - Minecart Underground" })
            {
                var load = Resources.LoadAsync<GameObject>(id);
                yield return load;
                // A missing prefab or one without a MineCart is skipped, and the next module is
                // tried.
                if (load.asset is not GameObject module)
                    continue;
                var cart = module.GetComponentInChildren<MineCart>(true);
                if (!cart)
                    continue;
                wheelRun = Clip(cart.wheelLoop);
                railClick = Clip(cart.railClonk);
                // Prefer the mine's own bed and buzzer; the truck's remain as the floor.
                startClip = Clip(cart.startSqueakQuick) ?? startClip;
                stopClip = Clip(cart.stopSqueakSlow) ?? stopClip;
                knockClip = Clip(cart.impactSoundSmall) ?? knockClip;
                jumpClip = Clip(cart.buttonPress) ?? jumpClip;
                // The second module is loaded only if the first had no wheel loop. When it is, its
                // wheel and rail clips replace the first module's even when null.
                if (wheelRun)
                    break;
            }
        }
        private void SoundAt(AudioClip clip, float level = 0.42f)
        {
            // Skipped while paused, and levels scale with the player's effects volume.
            if (clip && effects && !Paused)
                effects.PlayOneShot(clip, Portal.Main.Effects * level);
        }
        private void RailMix(float z)
        {
            // The ride covers track positions strictly between 0 and 354; outside it the wheel
            // loop fades to silence, and this method never stops it.
            bool ride = z > 0f && z < Plan.Run;
            if (ride && wheelRun && !wheels.isPlaying)
            {
                wheels.clip = wheelRun;
                wheels.volume = 0f;
                wheels.Play();
            }
            float air = JumpHeight(local);
            // Pitch drops as Heading's x component grows. Example: x = -0.3 gives 1.125; x = 0.5
            // gives 0.685, clamped up to 0.76.
            wheels.pitch = Mathf.Clamp(0.96f - Heading(local, Mathf.Max(z, 0f)).x * 0.55f,
                0.76f, 1.17f);
            float target = ride && air < 0.12f && !Paused ? 0.24f * Portal.Main.Effects : 0f;
            // Volume eases at 1.2 per second, so at full effects volume the loop reaches 0.24 in
            // 0.2 s. Short hops below 0.12 of height keep the wheels audible.
            wheels.volume = Mathf.MoveTowards(wheels.volume, target, Time.deltaTime * 1.2f);
            if (!ride)
                return;
            // The rail ticks under the car at a fixed cadence, and lands once as it leaves
            // the hop for a level run.
            if (airborne && air <= 0.02f)
                SoundAt(railClick, 0.55f);
            airborne = air > 0.02f;
            // Sleepers lie every 6 units. Example: z 17.9 is sleeper 2 and z 18 is sleeper 3,
            // which ticks.
            int sleeper = Mathf.FloorToInt(z / 6f);
            if (!airborne && sleeper != lastSleeper)
                SoundAt(railClick, 0.13f);
            // Updated even while airborne, so landing does not replay the sleepers passed in the
            // air.
            lastSleeper = sleeper;
        }
        private Transform alranix, iona;
        private int inhabitants;
        private Transform rain, beam, scan, shutter;
        private Font font;
        private PostProcessLayer lens;
        private Bloom bloom;
        private Vignette vignette;
        private ColorGrading grade;
        private Mesh signalMesh, sheet, prism;
        private Vector3 lastEye;
        private Quaternion lastLook;
        private Transform ripple, star;
        private int erased;
        private Material opaque, spark, glow, veil;
        private MeshRenderer polish;
        private Plan map;
        private int seed;
        private System.Random dice;
        private Camera eye, mirror;
        private RenderTexture screen, silver;
        private GUIStyle text;
        private const int Across = 82, Along = 144;
        private float textTime, nextMirror, liftY;
        private Vector3 reflectedAt;
        private Quaternion reflectedLook;
        private float reflectedFov;
        private Coach local, watch;
        private Transform cuffs, transfer, sister;
        /// <summary>
        /// Created in InitSound, fed one track at a time by Radio, faded by Mix and stopped by
        /// StopMedia.
        /// </summary>
        private AudioSource music;
        private bool seen;
        private const byte StateCode = 0xA3, UseCode = 0xA4;
        private const string KeySeed = "ec.s", KeyReady = "ec.r", KeyRun = "ec.t";
        private const float Ride = 5.6f;
        private bool online, running, riding, leaving, prepared, wasHost, awarded;
        private int epoch, at, rev, slot, masterId;
        private float nextSend, nextDetail, handoffUntil, nextRecover, hitUntil, goodUntil;
    }
}
