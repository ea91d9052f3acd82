/*
 * The single-player jobs run through Portal as the mod loader and the game start it: the start,
 * the intro hold, Mira's ticket, the checkpoint, the lift, the ride and its jumps, the Data Star,
 * the finale's single award, recovery warps and the HUD.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using JalbeVex;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalbeVex.Tests
{
    /// <summary>A fresh run with the plug-in loaded; frames advance at 60 per second of game time.</summary>
    internal sealed class Run
    {
        /// <summary>
        /// One step per frame of 1/60 s, so Wait(1f) takes 60 steps.
        /// </summary>
        internal const float Frame = 1f / 60f;
        /// <summary>
        /// Each run gets its own temporary folder unless the constructor is given one; the config
        /// file lives inside it.
        /// </summary>
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "jalbevex-" + Guid.NewGuid().ToString("N"));
        /// <summary>With a port, the run starts in the room the stand-in server holds there.</summary>
        internal Run(string folder = null, float settle = 0.2f, int join = 0)
        {
            Engine.Reset();
            // Passing an earlier run's folder makes the new run read that run's config file.
            if (folder != null) Folder = folder;
            // The config path is set before Chainloader.Load, and the room join comes before
            // StartRun, so the plug-in loads with this folder's settings and the run begins inside
            // the room.
            Paths.ConfigPath = Path.Combine(Folder, "config");
            var host = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(host);
            Chainloader.Load(typeof(Portal).Assembly, host);
            if (join > 0) Photon.Realtime.RoomConnection.Join(join);
            RunManager.StartRun();
            Wait(settle);
        }
        /// <summary>
        /// The 1e-4 margin absorbs float drift from summing Frame, so Wait(0.5f) takes 30 steps
        /// rather than 31.
        /// </summary>
        internal void Wait(float seconds) { for (float t = 0; t < seconds - 1e-4f; t += Frame) Engine.Step(Frame); }
        /// <summary>
        /// The key is held down for exactly one frame.
        /// </summary>
        internal void Press(InputKey key) { SemiFunc.Down.Add(key); Engine.Step(Frame); SemiFunc.Down.Clear(); }
        internal Session Session => Portal.Current;
        /// <summary>
        /// Reads a private field of the current Session by reflection. A field name that does not
        /// exist makes GetField return null, and the call then throws.
        /// </summary>
        T Get<T>(string name) => (T)typeof(Session).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Session);
        internal int Stage => Get<int>("stage");
        internal bool Riding => Get<bool>("riding");
        /// <summary>
        /// Milliseconds since the session's "at" stamp, turned into seconds: a game time of 12.5 s
        /// with at = 10000 gives 2.5.
        /// </summary>
        internal float Age => (float)(Time.timeAsDouble * 1000.0 - Get<int>("at")) * 0.001f;
        internal Plan Map => Get<Plan>("map");
        internal string Hud => string.Join("\n", GUI.Drawn);
        internal void Goto(Vector3 p) => PlayerAvatar.instance.transform.position = p;
        /// <summary>
        /// The condition is checked before each step, so it returns at once if already true, and
        /// the assert fails once the waited time reaches the limit.
        /// </summary>
        internal void WaitFor(Func<bool> done, float limit = 60f) { for (float t = 0; !done(); t += Frame) { Assert.True(t < limit, "timed out"); Engine.Step(Frame); } }
        /// <summary>Runs the intro and returns with stage 1 begun.</summary>
        internal void PastIntro() { WaitFor(() => Stage == 1, 25f); Wait(0.5f); }
        /// <summary>Takes the ticket, shows the pass and boards the lift until the ride stage starts.</summary>
        internal void ToRide()
        {
            PastIntro();
            // Takes the ticket, then interacts at Points 1, 2 and 3, with 0.3 s between the later
            // steps.
            Goto(Plan.Origin + Map.Mira); Press(InputKey.Interact);
            Goto(Map.Point(1)); Press(InputKey.Interact);
            Wait(0.3f); Goto(Map.Point(2)); Press(InputKey.Interact);
            Wait(0.3f); Goto(Map.Point(3)); Press(InputKey.Interact);
            WaitFor(() => Stage == 4, 10f);
        }
        /// <summary>Rides clearing every barrier and takes the Data Star, which begins the closing stage.</summary>
        internal void ToClosing()
        {
            ToRide();
            RideJumping(Plan.Obstacles.Length);
            WaitFor(() => Stage == 5, 45f);
            Wait(0.3f); Goto(Map.Point(5)); Press(InputKey.Interact);
        }
        /// <summary>Presses jump half a second before the car reaches each obstacle in turn.</summary>
        internal void RideJumping(int obstacles)
        {
            // Each press is timed against Age at Arrival(obstacle, 0) − 0.5, and the obstacles are
            // handled in order.
            for (int i = 0; i < obstacles; i++) { float when = Plan.Arrival(Plan.Obstacles[i], 0) - 0.5f; WaitFor(() => Age >= when); Press(InputKey.Jump); }
        }
    }

    public class RunTests
    {
        [Fact]
        public void StartBuildsTheDistrictMutesTheGameAndKeepsSettings()
        {
            var run = new Run();
            Assert.NotNull(Portal.Current);
            Assert.True(Portal.Active);
            // The truck door's sound is 0 during the run and 0.7 after the session is destroyed.
            var truck = UnityEngine.Object.FindFirstObjectByType<TruckDoor>().GetComponent<AudioSource>();
            Assert.Equal(0f, truck.volume);
            run.Wait(0.5f);
            Assert.Contains(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "Citadel");
            var street = UnityEngine.Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None).First(f => f.name == "Street furniture").sharedMesh.bounds;
            Assert.True(street.max.z > run.Map.End, "the raised deck's street edges are built");
            Assert.Equal(0.5f, Portal.Main.Volume);
            var file = Path.Combine(run.Folder, "config", "jalbevex.cfg");
            // The replace only matches the exact text "Volume = 0.5" and "Cinema = true" as
            // written in the file.
            File.WriteAllText(file, File.ReadAllText(file).Replace("Volume = 0.5", "Volume = 0.25").Replace("Cinema = true", "Cinema = false"));
            UnityEngine.Object.Destroy(Portal.Current.gameObject);
            Engine.Flush();
            Assert.Equal(0.7f, truck.volume);
            // A second run on the same folder must load the edited values: 0.25 and no cinema.
            new Run(run.Folder);
            Assert.Equal(0.25f, Portal.Main.Volume);
            Assert.False(Portal.Main.Cinema);
        }

        [Fact]
        public void IntroHoldsThePlayerAtTheSeatForSeventeenSeconds()
        {
            var run = new Run();
            run.WaitFor(() => run.Stage == 0 && run.Age > 0f, 3f);
            run.Wait(8f);
            // After 8 s the player is moved away; 0.1 s later they must be back on the single
            // seat, within 0.1.
            run.Goto(Plan.Origin + new Vector3(5, 0, 5));
            run.Wait(0.1f);
            Assert.True(Vector3.Distance(Plan.Origin + Plan.Seat(0, 1), PlayerAvatar.instance.transform.position) < 0.1f);
            Assert.True(PlayerController.instance.InputDisabled);
            Assert.Contains("IDENTITY SCAN", run.Hud);
            run.WaitFor(() => run.Stage == 1, 10f);
            // An Age near zero shows stage 1 has only just begun.
            Assert.InRange(run.Age, 0f, 0.1f);
            run.Wait(0.3f);
            Assert.Contains("Find Iona in 17B", run.Hud);
        }

        [Fact]
        public void WholeRunPaysTwentyOnceAndChangesLevel()
        {
            var run = new Run();
            run.PastIntro();
            run.Goto(run.Map.Point(1)); run.Wait(0.2f);
            Assert.Contains("Take Iona's pass", run.Hud);
            run.Goto(Plan.Origin + run.Map.Mira); run.Wait(0.2f);
            Assert.Contains("Take Mira's ticket", run.Hud);
            run.Press(InputKey.Interact);
            run.Wait(0.2f);
            Assert.Contains("Don't miss", run.Hud);
            Assert.Equal(1, run.Stage);
            run.Goto(run.Map.Point(1)); run.Press(InputKey.Interact);
            Assert.Equal(2, run.Stage);
            // An interaction 4 units to the right of Point 2 must not advance the stage.
            run.Wait(0.3f); run.Goto(run.Map.Point(2) + Vector3.right * 4f); run.Press(InputKey.Interact);
            Assert.Equal(2, run.Stage);
            run.Goto(run.Map.Point(2)); run.Press(InputKey.Interact);
            Assert.Equal(3, run.Stage);
            run.Wait(0.3f); run.Goto(run.Map.Point(3)); run.Press(InputKey.Interact);
            Assert.True(run.Riding);
            run.Wait(1f);
            Assert.Contains("SKYLINE EXPRESS", run.Hud);
            run.WaitFor(() => run.Stage == 4, 6f);
            run.RideJumping(Plan.Obstacles.Length);
            run.Wait(1f);
            Assert.Contains("10 / 10", run.Hud);
            run.WaitFor(() => run.Stage == 5, 45f);
            Assert.False(PlayerAvatar.instance.Dead);
            run.Wait(0.3f);
            run.Goto(run.Map.Point(5)); run.Press(InputKey.Interact);
            Assert.Equal(6, run.Stage);
            run.Wait(8f);
            Assert.Contains("Crew reward", run.Hud);
            run.WaitFor(() => StatsManager.instance.runStats["currency"] > 0, 3f);
            run.Wait(2f);
            // After 2 more seconds, currency and total haul are both still 20, so the reward was
            // paid once.
            Assert.Equal(20, StatsManager.instance.runStats["currency"]);
            Assert.Equal(20, StatsManager.instance.runStats["totalHaul"]);
            Assert.Equal(1, StatsManager.instance.runStats["level"]);
        }

        [Fact]
        public void AMissedBarrierKillsTheRider()
        {
            var run = new Run();
            run.ToRide();
            // Only the first barrier is cleared, so the rider dies at the second while the stage
            // stays at 4.
            run.RideJumping(1);
            run.WaitFor(() => PlayerAvatar.instance.Dead, 6f);
            Assert.Equal(4, run.Stage);
            run.Wait(0.5f);
            Assert.Contains("SIGNAL LOST", run.Hud);
        }

        [Fact]
        public void RecoveryWarpsAStrayPlayerBackAndPauseHidesTheHud()
        {
            var run = new Run();
            run.PastIntro();
            run.Wait(1f);
            // x 40 is outside the station bounds; within 0.6 s the player must be back inside
            // them.
            run.Goto(Plan.Origin + new Vector3(40, 0, 10));
            run.Wait(0.6f);
            var back = PlayerAvatar.instance.transform.position - Plan.Origin;
            Assert.False(run.Map.Outside(back, 0));
            MenuManager.instance.Pause(true);
            run.Wait(0.1f);
            // While paused nothing is drawn, and resuming brings the HUD back.
            Assert.Empty(GUI.Drawn);
            MenuManager.instance.Pause(false);
            run.Wait(0.1f);
            Assert.NotEmpty(GUI.Drawn);
        }
    }
}
