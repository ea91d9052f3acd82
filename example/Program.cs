/*
 * The example host: does the mod loader's and the game's part and no more. It lays out a game
 * folder (BepInEx/plugins with the plug-in DLL, BepInEx/config), loads the plug-in as the loader
 * would, starts a run whose level generates with the local player, runs frames in real time and
 * reads typed commands from standard input.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace JalbeVex.Example
{
    public static class Program
    {
        /// <summary>
        /// One frame of game time at 60 frames a second; Run advances only in whole steps of this,
        /// so "wait 0.2" runs 12 frames and "wait 0.01" runs one.
        /// </summary>
        const float Frame = 1f / 60f;

        public static int Main(string[] args)
        {
            string game = Directory.GetCurrentDirectory();
            // A later "--game" wins over an earlier one, and a trailing "--game" with no value
            // after it is ignored, leaving the current directory.
            for (int i = 0; i < args.Length - 1; i++) if (args[i] == "--game") game = args[i + 1];
            var plugins = Path.Combine(game, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            var dll = Path.Combine(plugins, "JalbeVex.dll");
            // The plug-in is copied when the game folder has none or its copy is older than the
            // one built beside this host, so a rebuild reaches plugins/ while a newer copy already
            // there is kept.
            if (!File.Exists(dll) || File.GetLastWriteTimeUtc(dll) < File.GetLastWriteTimeUtc(Path.Combine(AppContext.BaseDirectory, "JalbeVex.dll")))
                File.Copy(Path.Combine(AppContext.BaseDirectory, "JalbeVex.dll"), dll, true);
            // Set before the plug-in loads, so the settings it binds are stored under this game
            // folder's BepInEx/config.
            Paths.ConfigPath = Path.Combine(game, "BepInEx", "config");
            Engine.RealTime = true;
            var host = new GameObject("BepInEx_Manager");
            // Kept across scene unloads, such as the one ChangeLevel queues, so the plug-in
            // component on it outlives each level.
            UnityEngine.Object.DontDestroyOnLoad(host);
            // Its own load context, so the plug-in is the copy in plugins/ and finds Media/ beside it.
            Chainloader.Load(new AssemblyLoadContext("BepInEx").LoadFromAssemblyPath(dll), host);
            // Every "--join" is handled, and int.Parse throws on a value that is not a whole
            // number. Joining before StartRun matters, because StartRun sets up the other players'
            // avatars only when the room is already joined.
            for (int i = 0; i < args.Length - 1; i++) if (args[i] == "--join") Photon.Realtime.RoomConnection.Join(int.Parse(args[i + 1]));
            // The level is not ready yet: the generator populates it on its second update and
            // enters the main state on its third, and only then does the plug-in start its
            // session. The Run(0.2f) below, 12 frames, covers that.
            RunManager.StartRun();
            var lines = new BlockingCollection<string>();
            // ReadLine blocks, so it runs on its own thread to keep frames going online. Being a
            // background thread, it does not keep the process alive. CompleteAdding at end of
            // input is what lets the command loop below stop.
            new Thread(() => { string line; while ((line = Console.In.ReadLine()) != null) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Time, in seconds since the stopwatch started, at which the next frame is due. Frames
            // are paced against this running total, not by a fixed sleep, so a late frame is
            // followed by shorter sleeps and the average stays at 60 a second.
            double next = 0;
            void Run(float seconds)
            {
                for (float t = 0; t < seconds - 1e-4f; t += Frame)
                {
                    next += Frame;
                    int sleep = (int)((next - clock.Elapsed.TotalSeconds) * 1000);
                    // When behind schedule, sleep is zero or negative, and frames run back to back
                    // until they catch up.
                    if (sleep > 0) Thread.Sleep(sleep);
                    Engine.Step(Frame);
                    // Cleared after every step, so a key put in Down counts as pressed for exactly
                    // one frame.
                    SemiFunc.Down.Clear();
                }
            }
            Run(0.2f);
            // Online the game goes on between commands, as the other players' do.
            while (true)
            {
                // Offline, the wait has no timeout, so no frames run while the host waits for a
                // command. Once input has ended and every queued line is taken, the loop ends and
                // Main returns 0.
                if (!lines.TryTake(out var line, Photon.Pun.PhotonNetwork.InRoom ? 0 : Timeout.Infinite)) { if (lines.IsCompleted) break; Run(Frame); continue; }
                var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Blank lines and lines starting with # are skipped without being echoed, so a
                // commented script can be piped in.
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                if (words[0] == "quit") return 0;
                Console.WriteLine(Command(words, Run));
                // One more frame after each command lets its effects, such as a new position,
                // reach the game before the next command.
                Run(Frame);
            }
            return 0;
        }

        /// <summary>
        /// Invariant culture, so "1.5" parses the same on every system locale; text that is not a
        /// number throws FormatException.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Carries out one typed command and returns what it prints.</summary>
        public static string Command(string[] words, Action<float> run)
        {
            var me = PlayerAvatar.instance;
            switch (words[0])
            {
                case "wait": run(F(words[1])); return "waited " + words[1] + " s";
                case "goto":
                    if (!me) return "no player";
                    if (PlayerController.instance && PlayerController.instance.InputDisabled) return "input disabled";
                    // The first argument decides the form: "goto 1 2 3" moves to those
                    // coordinates, while "goto Mine Cart" searches by name.
                    if (float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out _)) me.transform.position = new Vector3(F(words[1]), F(words[2]), F(words[3]));
                    else
                    {
                        // goto NAME [N]: to the Nth scene object (from 1) named NAME.
                        var all = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None);
                        var named = string.Join(" ", words.Skip(1));
                        // The whole rest of the line is tried as a name first. So an object
                        // actually named "Cart 2" wins over the second "Cart".
                        var target = all.FirstOrDefault(t => t.name == named);
                        if (!target && words.Length > 2 && int.TryParse(words[^1], out var n) && n > 0)
                            target = all.Where(t => t.name == string.Join(" ", words.Skip(1).SkipLast(1))).Skip(n - 1).FirstOrDefault();
                        if (!target) return "nothing named " + named;
                        me.transform.position = target.position;
                    }
                    return "at " + me.transform.position;
                case "press":
                    // Any word but "jump" presses Interact.
                    SemiFunc.Down.Add(words[1] == "jump" ? InputKey.Jump : InputKey.Interact);
                    // A single frame runs while the key is in Down, so the game sees exactly one
                    // press before the frame loop clears it.
                    run(1f / 60f);
                    return "pressed " + words[1];
                case "menu":
                    // Any argument other than "off" opens the pause page, as does no argument.
                    MenuManager.instance.Pause(words.Length < 2 || words[1] != "off");
                    return words.Length > 1 && words[1] == "off" ? "menu closed" : "menu open";
                case "hud":
                    // Drops each line equal to the one just before it, so drawn lines A, A, B, A
                    // print as A, B, A.
                    var drawn = GUI.Drawn.Where((s, i) => i == 0 || s != GUI.Drawn[i - 1]).ToList();
                    return drawn.Count == 0 ? "(nothing drawn)" : string.Join("\n", drawn);
                case "find":
                    var name = string.Join(" ", words.Skip(1));
                    // Inactive objects are included and marked. The match is a case-insensitive
                    // substring, and at most the first 40 matches are listed.
                    return string.Join("\n", UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                        .Where(t => t.name.Contains(name, StringComparison.OrdinalIgnoreCase)).Take(40)
                        .Select(t => t.name + "  " + t.position + (t.gameObject.activeInHierarchy ? "" : "  (inactive)")));
                case "status":
                    var stats = StatsManager.instance.runStats;
                    return string.Format(CultureInfo.InvariantCulture, "player {0} {1}; currency {2}; haul {3}; level {4}; session {5}{6}",
                        me ? me.transform.position.ToString() : "-", me && me.Dead ? "dead" : "alive", stats["currency"], stats["totalHaul"],
                        stats["level"], UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).Any(b => b.GetType().Name == "Session") ? "running" : "none",
                        Stage()) + (Photon.Pun.PhotonNetwork.InRoom ? "; room " + string.Join(", ", Photon.Pun.PhotonNetwork.PlayerList.Select(p =>
                            p.ActorNumber + (p.IsLocal ? " (me)" : "") + (p.ActorNumber == Photon.Pun.PhotonNetwork.CurrentRoom.MasterClientId ? " (master)" : ""))) : "");
                case "audio":
                    // A source is listed while its clip plays or while any one-shot on it is still
                    // counting down; the clip part is printed only while isPlaying.
                    var playing = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(a => a.isPlaying || a.OneShots.Count > 0)
                        .Select(a => string.Format(CultureInfo.InvariantCulture, "{0}: {1}{2}", a.name, a.isPlaying ? string.Format(CultureInfo.InvariantCulture,
                            "{0} {1:0.00}/{2:0.00} s, volume {3:0.00}{4}", a.clip.name, a.time, a.clip.length, a.volume, a.loop ? ", looping" : "") : "",
                            string.Concat(a.OneShots.Select(o => string.Format(CultureInfo.InvariantCulture, " [one shot {0}, volume {1:0.00}]", o.clip.name, o.volume)))));
                    // With no playing sources, the single placeholder line is printed.
                    return string.Join("\n", playing.DefaultIfEmpty("(nothing playing)"));
                case "panels":
                    var feeds = UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).Where(r => r.name == "Feed").ToList();
                    // Panels sharing one texture are reported once, so three panels on one video
                    // print as "3 panels: video" with its size. A RenderTexture counts as video,
                    // any other texture as a poster.
                    var shown = feeds.Select(r => r.sharedMaterial.mainTexture).Distinct()
                        .Select(t => !t ? "no texture" : string.Format("{0} {1}x{2}", t is RenderTexture ? "video" : "poster", t.width, t.height));
                    return feeds.Count == 0 ? "(no panels)" : feeds.Count + " panels: " + string.Join(", ", shown);
                default: return "commands: wait S, goto X Y Z, goto NAME [N], find NAME, press interact|jump, menu, menu off, hud, status, audio, panels, quit";
            }
        }

        /// <summary>The running session's stage, read as the game's debug overlay would.</summary>
        static string Stage()
        {
            var session = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).FirstOrDefault(b => b.GetType().Name == "Session");
            if (!session) return "";
            const BindingFlags hidden = BindingFlags.Instance | BindingFlags.NonPublic;
            // The private field "stage" and property "Age" are read by name through reflection; if
            // Session lacks either, GetField or GetProperty returns null and the status command
            // throws.
            return string.Format(CultureInfo.InvariantCulture, "; stage {0}, {1:0.00} s in", session.GetType().GetField("stage", hidden).GetValue(session),
                session.GetType().GetProperty("Age", hidden).GetValue(session));
        }
    }
}
