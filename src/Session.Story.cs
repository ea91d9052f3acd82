/*
 * Builds the level's geometry and animates its story props each frame, as one part of a larger
 * MonoBehaviour. BuildLine lays the elevated track in chunks, registers one breakaway gate per
 * lane in breakers for UpdateObstacles to reveal and flatten, and ends by calling Dock, which
 * builds the terminus and assigns the star. Theatre creates the particle material and mesh, the
 * spiral transfer prop and the 56 memory bits. Play, Dust and Outfit read those objects every
 * frame, keyed mainly on stage and Age, and Outfit also reads the live player list. MakeCar builds
 * one hidden car per Coach.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Realtime;
using UnityEngine;

namespace JalbeVex
{
    internal sealed partial class Session : MonoBehaviour
    {
        /// <summary>
        /// Shared Photon event options: one targets every other client, the other targets only the
        /// master client.
        /// </summary>
        static readonly RaiseEventOptions Others = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
        static readonly RaiseEventOptions Master = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
        /// <summary>
        /// Harmony field references to private game fields, looked up by name, so the fields can be
        /// read and written without reflection on every call.
        /// </summary>
        static readonly AccessTools.FieldRef<PlayerAvatar, bool> Dead = AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
        static readonly AccessTools.FieldRef<PlayerAvatar, bool> Off = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
        static readonly AccessTools.FieldRef<MenuManager, MenuPage> Page =
            AccessTools.FieldRefAccess<MenuManager, MenuPage>("currentMenuPage");
        /// <summary>
        /// Both arrays hold seven entries, and the stage checks in this class range over 0 to 6.
        /// </summary>
        static readonly string[] goals = {
            "", "Find Iona in 17B", "Open the civic checkpoint", "Board the express lift",
            "Ride the elevated line", "Collect the Data Star", ""
        };
        static readonly string[] dialogue = {
            "",
            "ALRANIX    /    Your truck went over. I saved the last few seconds. Find Iona in 17B.",
            "IONA    /    My sister's still in the Index. Take my pass. Her last train leaves tonight.",
            "ALRANIX    /    Bring the whole crew inside. There's a cart for each of you upstairs.",
            "",
            "IONA    /    That light is her way home. Bring it down to the shop.",
            ""
        };

        /// <summary>
        /// Per-player rail car state, with the car's built transform and its four wheels.
        /// </summary>
        sealed class Coach
        {
            internal int actor, order;
            internal int route;
            internal int checkedCount, cleared;
            /// <summary>
            /// True whenever more items were checked than cleared.
            /// </summary>
            internal bool lost { get { return checkedCount > cleared; } }
            /// <summary>
            /// Picks the lane at track position z. Plan.Branch gives a fork index of 0 or more
            /// inside a fork, and route holds one bit per fork. For example, with route 0b101, fork
            /// 1 has its bit clear and gives −1 while fork 2 gives +1. Outside a fork the result is
            /// 0, the centre lane, which matches the sides BuildLine lays.
            /// </summary>
            internal int Lane(float z)
            {
                int branch = Plan.Branch(z);
                if (branch >= 0) return (route & (1 << branch)) == 0 ? -1 : 1;
                return 0;
            }
            internal Transform frame;
            internal int jump = -100000;
            internal float lead = 1.25f;
            /// <summary>
            /// Filled by MakeCar in the order rear-left, rear-right, front-left, front-right.
            /// </summary>
            internal readonly Transform[] wheels = new Transform[4];
        }
        int lastSleeper = -1;

        readonly Transform[] gates = new Transform[5];
        readonly Transform[] lifts = new Transform[1];
        readonly Transform[] consoles = new Transform[3];
        /// <summary>
        /// Tuples of a transform and two floats.
        /// </summary>
        readonly List<(Transform, float, float)> traffic =
            new List<(Transform, float, float)>();
        readonly List<Transform> crowd = new List<Transform>();
        readonly Loom slab = new Loom(); readonly Loom trim = new Loom(); readonly Loom haze = new Loom();
        readonly List<(MeshRenderer, float)> removals =
            new List<(MeshRenderer, float)>();
        readonly List<(Vector3, float, float, float, Color)> shards =
            new List<(Vector3, float, float, float, Color)>();
        /// <summary>
        /// The capacities 18000, 18000 and 27000 are reserved up front, so the lists do not regrow
        /// below those counts.
        /// </summary>
        readonly List<Vector3> shardVertices = new List<Vector3>(18000);
        readonly List<Color> shardColors = new List<Color>(18000);
        readonly List<int> shardTriangles = new List<int>(27000);
        readonly List<UnityEngine.Object> assets = new List<UnityEngine.Object>();
        readonly List<(Renderer, float)> detail = new List<(Renderer, float)>();
        readonly List<MeshRenderer> lettering = new List<MeshRenderer>();
        readonly List<Transform> scatters = new List<Transform>();
        /// <summary>
        /// These four arrays share the length 12035, so a single index is valid in each of them.
        /// </summary>
        readonly Vector3[] corners = new Vector3[12035];
        readonly Vector2[] uv = new Vector2[12035];
        readonly Color32[] tint = new Color32[12035];
        int reflectedDeck = -1; readonly float[] ripples = new float[12035];
        int baseRow = int.MinValue, wetDeck = -1;
        readonly List<Coach> cars = new List<Coach>();
        readonly AlranixN timing = new AlranixN();
        int lastPrediction = -100000;
        readonly List<PlayerAvatar> players = new List<PlayerAvatar>();
        readonly List<PlayerAvatar> live = new List<PlayerAvatar>();
        readonly HashSet<int> tokens = new HashSet<int>();
        int stage = -1;
        readonly List<(Transform, float, float)> signs =
            new List<(Transform, float, float)>();
        /// <summary>
        /// memories and ashes are paired by index: each bit drifts toward its own ashes offset.
        /// </summary>
        readonly Transform[] memories = new Transform[56];
        readonly Vector3[] ashes = new Vector3[56];
        /// <summary>
        /// Sized for the largest particle count Dust uses (384).
        /// </summary>
        readonly Matrix4x4[] shower = new Matrix4x4[384];
        /// <summary>
        /// Keyed by Id(player). Entries are hidden rather than removed, so a player who returns
        /// reuses the same shell.
        /// </summary>
        readonly Dictionary<int, Transform> suits = new Dictionary<int, Transform>();
        /// <summary>
        /// Each entry holds the gate transform, its track position z and its lane side.
        /// </summary>
        readonly List<(Transform, float, int)> breakers =
            new List<(Transform, float, int)>();

        /// <summary>
        /// Draws instanced particles around a point 7 units ahead of the camera. It returns early
        /// when Theatre could not create the material or there is no camera.
        /// </summary>
        void Dust(float t)
        {
            if (!spark || !eye) return;
            var centre = eye.transform.position;
            // Zeroing y keeps the centre at camera height when the view tilts. When looking
            // straight up or down the direction becomes zero, and the centre sits on the camera.
            var ahead = eye.transform.forward; ahead.y = 0f;
            centre += ahead.normalized * 7f;
            // 384 particles in stages 0 and 6, 158 otherwise. The count never exceeds the length
            // of shower.
            int count = stage == 0 || stage == 6 ? 384 : 158;
            for (int i = 0; i < count; i = i + 1)
            {
                // x stays within about ±9, y wraps through [−2, 8) at a speed that differs per
                // particle, and z stays within ±9. For example, i = 0 at t = 0 gives (0, −2, 9).
                var offset = Ink.V(Mathf.Sin(i * 4.618f) * 8f + Mathf.Sin(t + i * 0.038f),
                    Mathf.Repeat(t * (0.8f + 0.58f * Mathf.Sin(i * 0.038f)) + 41.1f * i, 10f) - 2f,
                    Mathf.Cos(i * 2.7f) * 9f);
                // Each particle is a thin sliver. Its height ranges from 0.017 to 0.091 with
                // sin(i), and it spins 43 degrees per second plus i degrees.
                shower[i] = Matrix4x4.TRS(centre + offset, Quaternion.Euler(0f, t * 43f + i, 0f),
                    Ink.V(0.017f, 0.017f + 0.037f * (1f + Mathf.Sin(i)), 0.017f));
            }
            // The explicit camera limits drawing to that view. The 32-unit bounds enclose the
            // whole ±9 by [−2, 8) spread.
            var input = new RenderParams(spark) { camera = eye, shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                receiveShadows = false, worldBounds = new Bounds(centre, Vector3.one * 32f) };
            Graphics.RenderMeshInstanced(input, prism, 0, shower, count, 0);
        }

        /// <summary>
        /// Places a ring-and-rib armour shell on each other live player. It runs only when online.
        /// </summary>
        void Outfit()
        {
            if (!online) return;
            foreach (var pair in suits)
            {
                bool keep = false;
                // A shell stays visible only in stages below 4 or in stage 5, and only while its
                // player is in the live list. Every other shell is switched off.
                if (stage < 4 || stage == 5) foreach (var player in live) if (Id(player) == pair.Key) { keep = true; break; }
                if (!keep && pair.Value && pair.Value.gameObject.activeSelf) pair.Value.gameObject.SetActive(false);
            }
            // No shells are placed or created in stage 0 before Age 9, in stage 4, or in stage 6
            // and above.
            if (stage == 0 && Age < 9f || stage == 4 || stage >= 6) return;
            foreach (var player in live)
            {
                if (!player || player == me) continue;
                var client = Id(player); Transform suit;
                // Shells are built lazily on first sight: three rings at heights 0.5, 0.76 and
                // 1.02, and eight ribs spaced a quarter of pi apart.
                if (!suits.TryGetValue(client, out suit))
                {
                    var armour = new Loom();
                    for (int i = 0; i < 3; i = i + 1)
                        armour.Arc(Vector3.up * (0.5f + 0.26f * i), 0.42f, 0.054f, Ink.Ice, 0f, 360f, false, 24);
                    for (int i = 0; i < 8; i = i + 1)
                    {
                        var lift = Ink.Rad(i * Mathf.PI / 4f) * 0.39f;
                        armour.Bar(lift + Vector3.up * 0.52f, lift + Vector3.up * 0.98f, 0.027f, Ink.Ice);
                        armour.Bar(lift + Vector3.up * 0.98f, lift * 1.10f + Vector3.up * 1.12f, 0.028f, Ink.White);
                    }
                    suits[client] = suit = Put(armour, "Armour shell", default(Vector3), null, null, 0f);
                }
                if (!suit.gameObject.activeSelf) suit.gameObject.SetActive(true);
                suit.SetPositionAndRotation(player.transform.position, player.transform.rotation);
                // In stage 0 the shell grows from zero at Age 9 to full size about 1.43 s later (1
                // / 0.7). In other stages it is full size.
                suit.localScale = Vector3.one * (stage == 0 ? Mathf.Clamp01((Age - 9f) * 0.7f) : 1f);
            }
        }

        /// <summary>
        /// Runs the per-frame story animation. It needs the sister, transfer and memories set up by
        /// Theatre; the star is checked before use.
        /// </summary>
        void Play(float dt)
        {
            // A negative Age is clamped to 0, so the time-based curves below start from rest.
            float age = Mathf.Max(0f, Age);
            // In stage 6 the particles stop at age 4, the same moment the star's collapse factor
            // starts.
            if (stage != 6 || age < 4f) Dust(Time.time);
            // seen latches true once the local player comes within 4 units of the sister in stage
            // 1. It is never reset here.
            if (stage == 1 && !seen && Vector3.Distance(me.transform.position, sister.position) < 4f) seen = true;
            Pose(sister, 0f, 0.50f, Mathf.Sin(Time.time) * 30f);
            sister.localScale = Vector3.one * (0.98f + 0.015f * Mathf.Sin(Time.time * 3f));
            bool rising = stage == 6;
            // From stage 5 on, once any token exists, the two characters stand 2.4 units either
            // side of the terminus mark, each turned 32 degrees.
            if (stage >= 5 && tokens.Count > 0)
            {
                sister.localPosition = map.Marks[5] + Ink.V(-2.4f, 0f, 1.34f);
                sister.localRotation = Quaternion.Euler(0f, -32f, 0f);
                iona.localPosition = map.Marks[5] + Ink.V(2.4f, 0f, 1.34f);
                iona.localRotation = Quaternion.Euler(0f, 32f, 0f);
            }
            if (star)
            {
                // The star spins 70 degrees per second. While rising, an extra age² × 16 degrees
                // makes the spin speed up.
                star.localRotation = Quaternion.Euler(0f, Time.time * 70f + (rising ? age * age * 16f : 0f), 0f);
                star.localPosition = map.Marks[5] + Vector3.up * (1.55f + 0.17f * Mathf.Sin(Time.time * 2f) +
                    (rising ? Plan.Ease(age / 4f) * 6f : 0f));
                // While rising, the first factor grows the star up to 2.25 times its size along
                // Ease(age / 3.9). The second factor falls as Ease((age − 4) / 0.46) rises, which
                // times the shrink from age 4 over 0.46 s.
                star.localScale = Vector3.one * (rising ? (1f + Plan.Ease(age / 3.9f) * 1.25f) * (1f - Plan.Ease((age - 4f) / 0.46f)) : 1f);
            }
            // The transfer spiral shows only in stage 0, from age 8 up to 15.
            bool linking = stage == 0 && age >= 8f && age < 15f;
            transfer.gameObject.SetActive(linking);
            if (linking)
            {
                transfer.position = me.transform.position;
                // The height pulses between 0.04 and 1.04 using PingPong with period about 3.85 s
                // (2 / 0.52).
                transfer.localScale = Ink.V(1f, 0.04f + Mathf.PingPong((age - 8f) * 0.52f, 1f), 1f);
                transfer.localRotation = Quaternion.Euler(0f, age * 150f, 0f);
            }
            // Memory bits show during the link window, during the star's rise, and in the first 4
            // s of stage 0.
            bool shown = linking || rising || stage == 0 && age < 4f;
            for (int i = 0; i < memories.Length; i = i + 1)
            {
                var bit = memories[i];
                if (bit.gameObject.activeSelf != shown) bit.gameObject.SetActive(shown);
                if (!shown) continue;
                // gathered is 1 at the scattered tail and 0 at the body column. It rises 0 to 1
                // over about 4.2 s while rising, falls 1 to 0 between ages 8 and 14 while linking,
                // and falls 1 to 0 over about 3.85 s at the start.
                float gathered = rising ? Plan.Ease(age * 0.24f) : linking ? 1f - Mathf.Clamp01((age - 8f) / 6f)
                    : 1f - Mathf.Clamp01(age * 0.26f);
                var host = rising ? star.position : me.transform.position;
                var tail = Quaternion.Euler(0f, 70f * age, 0f) * ashes[i];
                // The body column stacks bits on 18 levels, 0.094 apart from height 0.13. For
                // example, i = 20 sits on level 2 at 0.318. Each tail offset turns 70 degrees per
                // second.
                bit.position = host + Vector3.Lerp(Ink.V(0.24f * Mathf.Sin(i), 0.13f + (i % 18) * 0.094f, 0.15f * Mathf.Cos(i)), tail, gathered);
                bit.localRotation = Quaternion.Euler(0f, i * age, 0f);
                // Bits are twice as large when fully scattered as when gathered.
                bit.localScale = Ink.V(0.008f, 0.07f, 0.008f) * (1f + gathered);
            }
        }

        /// <summary>
        /// Builds the car body and four wheels for one Coach under c.frame, then leaves the frame
        /// inactive.
        /// </summary>
        void MakeCar(Coach c)
        {
            var accents = new[] { Ink.Ice, Ink.Honey, Ink.Iris, Ink.Ember, Ink.C(0x44FFAA), Ink.C(0xFF73CC) };
            // The accent colour cycles with c.order over six colours. For example, order 7 gives
            // index 1, Honey.
            var body = accents[c.order % accents.Length];
            var coachwork = new Loom();
            coachwork.Box(Vector3.up * 0.29f, Ink.V(1.59f, 0.24f, 2.37f), Ink.Coal, default(Quaternion));
            coachwork.Box(Vector3.up * 0.418f, Ink.V(1.36f, 0.035f, 2.15f), Ink.Glass, default(Quaternion));
            for (int side = -1; side <= 1; side = side + 2)
            {
                coachwork.Box(Ink.V(0f, 0.72f, side * 1.13f), Ink.V(1.74f, 0.66f, 0.16f), Ink.Plate, default(Quaternion));
                coachwork.Box(Ink.V(0f, 1.07f, side * 1.13f), Ink.V(1.82f, 0.048f, 0.18f), body, default(Quaternion));
                coachwork.Box(Ink.V(0f, 0.79f, side * 1.218f), Ink.V(1.22f, 0.18f, 0.035f), Ink.Night, default(Quaternion));
                // The side marker shows index + 1 bars centred on zero, 0.14 apart. For index 1
                // they sit at −0.07 and +0.07, so the count tells the six accents apart.
                for (int bar = 0; bar <= c.order % accents.Length; bar = bar + 1)
                    coachwork.Box(Ink.V((bar - (c.order % accents.Length) * 0.5f) * 0.14f,
                        0.79f, side * 1.25f), Ink.V(0.08f, 0.12f, 0.04f), body, default(Quaternion));
                // side runs over −1 and +1, so every part in this loop is mirrored across the car.
                float roll = side * 0.82f;
                coachwork.Box(Ink.V(roll, 0.74f, 0f), Ink.V(0.15f, 0.77f, 2.32f), Ink.Glass,
                    Quaternion.Euler(0f, 0f, -side * 12f));
                for (int i = -2; i <= 2; i = i + 1)
                    coachwork.Bar(Ink.V(roll, 0.35f, i * 0.46f), Ink.V(roll * 1.18f, 1.14f, i * 0.46f), 0.078f, Ink.Steel);
                coachwork.Box(Ink.V(roll * 1.13f, 1.14f, 0f), Ink.V(0.155f, 0.066f, 2.43f), body, default(Quaternion));
                coachwork.Box(Ink.V(roll * 0.72f, 0.61f, 1.26f), Ink.V(0.37f, 0.12f, 0.08f), Ink.White, default(Quaternion));
                coachwork.Box(Ink.V(roll * 0.76f, 0.57f, -1.24f), Ink.V(0.29f, 0.075f, 0.05f), Ink.Ember, default(Quaternion));
            }
            c.frame = Put(coachwork, "Meridian car " + (c.order + 1), default(Vector3), null, null, 0f);
            for (int i = 0; i < 4; i = i + 1)
            {
                var wheel = new Loom();
                // Fourteen segments of pi / 7 close a full circle of radius 0.218 in the YZ plane.
                // Every even segment also gets a spoke, seven in all, and the first spoke takes
                // the body colour.
                for (int spoke = 0; spoke < 14; spoke = spoke + 1)
                {
                    var a = spoke * Mathf.PI / 7f; var b = (spoke + 1) * Mathf.PI / 7f;
                    var from = Ink.V(0f, Mathf.Sin(a), Mathf.Cos(a)) * 0.218f;
                    var to = Ink.V(0f, Mathf.Sin(b), Mathf.Cos(b)) * 0.218f;
                    wheel.Bar(from, to, 0.078f, Ink.Steel);
                    if (spoke % 2 == 0) wheel.Bar(from, Vector3.zero, 0.046f, spoke == 0 ? body : Ink.Plate);
                }
                wheel.Box(Vector3.zero, Ink.V(0.25f, 0.17f, 0.17f), body, default(Quaternion));
                // Wheel offsets are ±0.68 across and ±0.76 along. Index 0 is (−0.68, −0.76) and
                // index 3 is (0.68, 0.76).
                c.wheels[i] = Put(wheel, "Wheel", Ink.V(i % 2 == 0 ? -0.68f : 0.68f, 0.22f, i < 2 ? -0.76f : 0.76f), c.frame, null, 0f);
            }
            c.frame.gameObject.SetActive(false);
        }

        /// <summary>
        /// Lays track rows z = 0 to 353 in chunks of 24, so each chunk gets its own track mesh and
        /// light mesh. It then adds crossovers and gates, and calls Dock last.
        /// </summary>
        void BuildLine()
        {
            for (int start = 0; start < Plan.Run; start = start + 24)
            {
                var track = new Loom(); var light = new Loom();
                for (int z = start; z < Mathf.Min(start + 24, Plan.Run); z = z + 1)
                {
                    // Forks are tested at the middle of each row. Inside a fork the side loop
                    // visits −1 and +1; elsewhere it visits only 0.
                    bool forked = Plan.Branch(z + 0.5f) >= 0;
                    for (int side = forked ? -1 : 0; side <= (forked ? 1 : 0); side = side + 2)
                    {
                        var lane = map.Track(z, side); var next = map.Track(z + 1, side);
                        var forward = (next - lane).normalized;
                        var across = Vector3.Cross(Vector3.up, forward).normalized;
                        var turn = Quaternion.LookRotation(forward);
                        // spur is this lane's distance from the centre lane at z.
                        float spur = (lane - map.Track(z, 0)).magnitude;
                        // Only side 1 is filtered. Its deck and pylons are laid only once it is
                        // more than 0.56 from the centre line.
                        if (side != 1 || spur > 0.56f)
                        {
                            track.Box(lane + Vector3.down * 0.21f, Ink.V(2.04f, 0.14f, 0.28f), Ink.Plate, turn);
                            track.Bar(lane + Vector3.down * 0.48f, next + Vector3.down * 0.48f, 0.43f, Ink.Glass);
                            // Pylons and braces go on every eighth row.
                            if (z % 8 == 0)
                            {
                                track.Bar(lane + Vector3.down * 0.6f, lane + Vector3.down * 48f, 0.56f, Ink.Night);
                                for (int rail = -1; rail <= 1; rail = rail + 2)
                                    track.Bar(lane + Vector3.down * 2.6f, lane + across * (rail * 0.89f) + Vector3.down * 0.31f, 0.13f, Ink.Steel);
                            }
                        }
                        // Side 1 rails are skipped only while it is within 0.035 of the centre
                        // line.
                        if (side != 1 || !(spur < 0.035f))
                            for (int rail = -1; rail <= 1; rail = rail + 2)
                            {
                                var from = lane + across * (rail * 0.68f);
                                // The bar's far end uses the next row's sideways direction, so
                                // consecutive rail bars meet on curves.
                                var ahead = Vector3.Cross(Vector3.up,
                                    map.Track(z + 2, side) - next).normalized;
                                var forward2 = next + ahead * (rail * 0.68f);
                                track.Bar(from + Vector3.down * 0.085f, forward2 + Vector3.down * 0.085f, 0.145f, Ink.Steel);
                                light.Bar(from + Vector3.down * 0.013f, forward2 + Vector3.down * 0.013f, 0.048f,
                                    side == 1 ? Ink.Honey : Ink.Ice);
                                // Lamps go on every fourth row. The side 1 lane is lit Honey and
                                // the others Ice.
                                if (z % 4 == 0)
                                    light.Box(lane + across * (rail * 0.94f) - Vector3.up * 0.12f,
                                        Ink.V(0.125f, 0.065f, 0.32f), side == 1 ? Ink.Honey : Ink.Ice, turn);
                            }
                    }
                }
                Put(track, "Elevated line", Vector3.zero, null, null, 155f);
                Put(light, "Conductors", Vector3.zero, null, glow, 172f);
            }
            // One crossover for each of three forks. Each one has four arcs, one unit apart, over
            // both lanes 34 units past the fork start.
            for (int c = 0; c < 3; c = c + 1)
            {
                float z = Plan.Fork(c);
                var flyover = new Loom();
                for (int side = -1; side <= 1; side = side + 2)
                {
                    var landing = map.Track(z + 34f, side);
                    var height = side == 1 ? Ink.Honey : Ink.Ice;
                    for (int i = 0; i < 4; i = i + 1)
                        flyover.Arc(landing + Vector3.up * 1.8f + Vector3.forward * i, 3.65f, 0.078f, height,
                            -113f, 226f, true, 48);
                }
                Put(flyover, "Crossover", Vector3.zero, null, null, 122f);
            }
            // One gate per obstacle. At a fork, each lane gets its own gate, stored with its side.
            foreach (var z in Plan.Obstacles)
                for (int side = Plan.Branch(z) >= 0 ? -1 : 0; side <= (Plan.Branch(z) >= 0 ? 1 : 0); side = side + 2)
                {
                    var gate = new Loom();
                    for (int i = -4; i <= 4; i = i + 1)
                    {
                        // i % 2 is 0 for even i, negatives included, so the nine blocks alternate
                        // Ember and Night.
                        gate.Box(Ink.V(i * 0.24f, 0.38f, 0f), Ink.V(0.215f, 0.74f, 0.21f), i % 2 == 0 ? Ink.Ember : Ink.Night, default(Quaternion));
                        gate.Box(Ink.V(i * 0.24f, 0.77f, 0f), Ink.V(0.216f, 0.057f, 0.21f), Ink.Honey, default(Quaternion));
                    }
                    for (int foot = -1; foot <= 1; foot += 2)
                    {
                        gate.Bar(Ink.V(foot * 0.40f, 0.19f, -0.15f), Ink.V(0f, 0.53f, -0.15f), 0.078f, Ink.White);
                        gate.Bar(Ink.V(foot * 0.40f, 0.39f, -0.15f), Ink.V(0f, 0.73f, -0.15f), 0.078f, Ink.White);
                    }
                    var part = Put(gate, "Breakaway",
                        map.Track(z, side), null, null, 0f);
                    breakers.Add((part, z, side));
                }
            Dock();
        }

        /// <summary>
        /// Shows each gate from 98 units ahead until 0.3 units behind track position z. The lane
        /// side is not consulted.
        /// </summary>
        void UpdateObstacles(float z)
        {
            for (int i = 0; i < breakers.Count; i = i + 1)
            {
                var item = breakers[i]; float ahead = item.Item2 - z;
                bool shown = ahead > -0.3f && ahead < 98f;
                if (item.Item1.gameObject.activeSelf != shown) item.Item1.gameObject.SetActive(shown);
                // Ease input reaches 1 at ahead = 0.04 and 0 at −0.3, so the gate flattens over
                // the last 0.34 units before it is hidden.
                if (shown) item.Item1.localScale = Ink.V(1f, Plan.Ease((ahead + 0.3f) / 0.34f), 1f);
            }
        }

        /// <summary>
        /// Builds the terminus deck 14 units up and 9 units past map.End. It places the chevrons
        /// and rings around map.Marks[5], then creates the star and the sign.
        /// </summary>
        void Dock()
        {
            Block(Ink.V(0f, 13.6f, map.A + 5f), Ink.V(6f, 0.8f, 4f), Ink.Night, true);
            var cross = map.Marks[5];
            var tower = new Loom();
            var descent = Ink.V(0f, 14f, map.End + 9f);
            // Each Solid call repeats the centre and size of the box drawn with it.
            Solid(descent - Vector3.up * 0.44f, Ink.V(17f, 0.88f, 18f), null);
            tower.Box(descent - Vector3.up * 0.44f, Ink.V(17f, 0.88f, 18f), Ink.Glass, default(Quaternion));
            for (int i = -8; i <= 8; i = i + 1)
            {
                // Seventeen strips, each one unit wide, alternate Plate and Night across the
                // 17-unit deck.
                tower.Box(descent + Vector3.right * i, Ink.V(0.96f, 0.04f, 17.98f), i % 2 == 0 ? Ink.Plate : Ink.Night, default(Quaternion));
                tower.Box(descent + Vector3.right * (i + 0.46f) + Vector3.up * 0.025f, Ink.V(0.027f, 0.024f, 17.98f), Ink.Steel, default(Quaternion));
            }
            for (int side = -1; side <= 1; side = side + 2)
            {
                var wall = descent + Vector3.right * side * 8.25f;
                Solid(wall + Vector3.up * 0.71f, Ink.V(0.28f, 1.42f, 18f), null);
                tower.Box(wall + Vector3.up * 0.71f, Ink.V(0.28f, 1.42f, 18f), Ink.Glass, default(Quaternion));
                tower.Box(wall + Vector3.up * 1.44f, Ink.V(0.34f, 0.08f, 18f), Ink.Honey, default(Quaternion));
                // The two entry panels span x from 1.6 to 8.4 on each side, leaving a 3.2-unit gap
                // in the middle.
                var gate = descent + Vector3.back * 8.86f + Vector3.right * side * 5f;
                tower.Box(gate + Vector3.up * 0.70f, Ink.V(6.8f, 1.4f, 0.2f), Ink.Plate, default(Quaternion));
                Solid(gate + Vector3.up * 0.70f, Ink.V(6.8f, 1.4f, 0.2f), null);
                // Seven chevrons on each side run back from the mark, one unit apart.
                for (int i = 0; i < 7; i = i + 1)
                    tower.Bar(cross + Ink.V(0f, 0.045f, -(i + 1f)), cross + Ink.V(side * 0.49f, 0.045f, -(i + 1.36f)), 0.058f, Ink.Honey);
            }
            Solid(descent + Vector3.forward * 8.9f + Vector3.up * 0.70f, Ink.V(17f, 1.4f, 0.2f), null);
            tower.Box(descent + Vector3.forward * 8.9f + Vector3.up * 0.70f, Ink.V(17f, 1.4f, 0.2f), Ink.Night, default(Quaternion));
            for (int i = 0; i < 3; i = i + 1)
                tower.Arc(cross + Vector3.up * 0.07f, 1.49f + i * 0.18f, 0.06f, i == 1 ? Ink.Honey : Ink.Ice, 0f, 360f, false, 48);
            for (int i = 0; i < 5; i = i + 1)
                tower.Arc(cross + Ink.V(0f, 1.25f, 3f + i * 0.46f), 4f, 0.12f, i % 2 == 0 ? Ink.Honey : Ink.White, -108f, 216f, true, 64);
            Put(tower, "Terminus", default(Vector3), null, null, 0f);
            var star = new Loom();
            // Twelve points 30 degrees apart alternate radius 1.14 and 0.55, which forms a
            // six-pointed star. Tip(12) repeats Tip(0), so the outline closes.
            Vector3 Tip(int i) { var a = i * Mathf.PI / 6f; return Ink.V(Mathf.Sin(a), Mathf.Cos(a), 0f) * (i % 2 == 0 ? 1.14f : 0.55f); }
            for (int i = 0; i < 12; i = i + 1)
            {
                var a = Tip(i); var b = Tip(i + 1);
                // The front and back faces take the edge in opposite order with mirrored offsets
                // and swapped colours.
                star.Face(a, b, Vector3.forward * 0.47f, Vector3.forward * 0.47f, i % 2 == 0 ? Ink.Honey : Ink.White, 1f);
                star.Face(b, a, Vector3.back * 0.47f, Vector3.back * 0.47f, i % 2 == 0 ? Ink.White : Ink.Honey, 1f);
                star.Bar(a, b, 0.041f, Ink.Ice);
            }
            // this.star is needed because the local mesh variable shadows the field.
            this.star = Put(star, "Data Star", cross + Vector3.up * 1.55f, null, null, 0f);
            Label("MERIDIAN    /    TERMINUS", cross + Ink.V(0f, 4.34f, 2.75f), 0.46f, Ink.White, 0f, null);
        }

        /// <summary>
        /// Creates the particle material and mesh, the sister figure, the transfer spiral and the
        /// 56 memory bits used by Play and Dust.
        /// </summary>
        void Theatre()
        {
            var ring = new Loom();
            if (SystemInfo.supportsInstancing)
            {
                var standard = Shader.Find("Standard");
                // Casting to object makes this a plain reference check. If instancing is
                // unsupported or the shader is missing, spark stays unset and Dust draws nothing.
                if ((object)standard != null)
                {
                    var sample = GameObject.CreatePrimitive(PrimitiveType.Cube); sample.SetActive(false);
                    // The mesh is taken from a temporary inactive cube, and the cube object is
                    // then destroyed.
                    prism = sample.GetComponent<MeshFilter>().sharedMesh; Destroy(sample);
                    spark = Own(new Material(standard) { name = "Data stream", enableInstancing = true, color = Ink.Ice });
                    spark.EnableKeyword("_EMISSION"); spark.SetColor("_EmissionColor", Ink.Ice);
                }
            }
            sister = Person("Mira", map.Mira, Ink.Iris, false);
            sister.localRotation = Quaternion.Euler(0f, map.Side * 90f, 0f);
            // Ten arcs of 221 degrees each, stacked 0.19 apart with starts stepping 23 degrees,
            // form a spiral.
            for (int i = 0; i < 10; i = i + 1)
                ring.Arc(Vector3.up * (i * 0.19f), 1.28f, 0.048f, Ink.White, i * 23, 221f, false, 48);
            transfer = Put(ring, "Install", default(Vector3), null, null, 0f);
            ring.Box(Vector3.zero, Vector3.one, Ink.Ice, default(Quaternion));
            // The baked "Memory" mesh is drawn by every bit.
            var shard = Own(ring.Bake("Memory"));
            for (int i = 0; i < memories.Length; i = i + 1)
            {
                var part = Node("Bit", Vector3.zero, null); Show(shard, part, null);
                memories[i] = part;
                // Directions step 2.4 radians per index, which spreads the 56 tail offsets around
                // the host.
                ashes[i] = Ink.Rad(i * 2.4f) * R(0.7f, 5f) + Vector3.up * R(0.5f, 6f);
            }
        }
    }
}
