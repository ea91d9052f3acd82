/*
 * Builds the district's geometry and figures, then moves them each frame. Person assembles a
 * figure from several meshes under one root, in a fixed child order that Pose later reads back by
 * index. Crown adds headgear to the head mesh. Build seeds the shared random source, creates the
 * materials and lays out the scene; Boulevard feeds boxes into the shared slab, trim and haze
 * meshes through Block and Neon before Build places those meshes. Animate then drives traffic,
 * signs, rain, the crowd, Iona and the Alranix, and keys the Alranix, scan, beam, consoles and
 * gates to stage and Age.
 */
using System.Linq;
using UnityEngine;

namespace JalbeVex
{
    internal sealed partial class Session : MonoBehaviour
    {
        /// <summary>
        /// Builds one figure as separate meshes under a new root and returns that root. Pose
        /// addresses the parts by child index, so the order of the Put calls below must not change:
        /// Chassis 0, Optics 1, then Manipulator and Stride for side -1 (2, 3) and for side +1 (4,
        /// 5), then Ground.
        /// </summary>
        private Transform Person(string name, Vector3 p, Color hue, bool royal = false)
        {
            // The running counter gives each figure an id that varies its crown peaks, offering
            // height and citizen scale.
            int id = inhabitants++;
            bool child = name == "Citizen";
            // Citizens get 18-segment rings and the other figures get 44, which keeps the fourteen
            // crowd members cheaper to render.
            int ring = child ? 18 : 44;
            var root = Node(name, p);
            var coal = Ink.C(0x111426);
            var cloth = royal ? Ink.C(0x26273b) : Color.Lerp(Ink.C(0x122034), hue, 0.43f);
            var mask = royal ? Ink.C(0xe1ecff) : Color.Lerp(Ink.Steel, hue, 0.55f);
            var outline = Ink.Shade(hue, 1.75f);

            var mass = new Loom();
            mass.Shell(Vector3.zero, cloth, ring,
                (0.39f, 0.21f, 0.21f, 0), (0.43f, 0.31f, 0.31f, 0), (0.49f, 0.34f, 0.34f, 0),
                (0.68f, 0.34f, 0.34f, 0), (0.72f, 0.32f, 0.32f, 0), (0.74f, 0.30f, 0.30f, 0));
            mass.Shell(Vector3.zero, coal, ring, (0.67f, 0.31f, 0.31f, 0), (0.72f, 0.35f, 0.35f, 0), (1.01f, 0.35f, 0.35f, 0), (1.04f, 0.32f, 0.32f, 0));
            mass.Shell(Vector3.zero, mask, ring, (0.735f, 0.346f, 0.346f, 0), (0.770f, 0.365f, 0.365f, 0), (0.970f, 0.365f, 0.365f, 0), (0.990f, 0.353f, 0.353f, 0));
            mass.Shell(Vector3.zero, Ink.Coal, ring, (0.99f, 0.340f, 0.340f, 0), (1.05f, 0.330f, 0.330f, 0), (1.12f, 0.285f, 0.285f, 0), (1.22f, 0.260f, 0.260f, 0));
            // Stacks five thin discs, each .036 higher and .014 narrower than the last, from y
            // 1.02 to 1.164; only the second disc takes the outline colour.
            for (int level = 0; level < 5; level++)
            {
                float t = 1.02f + 0.036f * level;
                mass.Hull(Vector3.up * t, Ink.V(.624f - level * .014f, .018f, .624f - level * .014f), 1,
                    level == 1 ? outline : Ink.Steel, ring);
            }
            mass.Hull(Vector3.up * .466f, Ink.V(.676f, .016f, .676f), 1, outline, ring);
            mass.Hull(Vector3.up * .712f, Ink.V(.691f, .024f, .691f), 1, outline, ring);
            mass.Hull(Vector3.up * .965f, Ink.V(.743f, .016f, .743f), 1, hue, ring);

            // Places 32 studs at 11.25 degree steps around a full circle. Each fourth stud (8 in
            // all) is taller and hue-coloured, and i values 0, 8, 16 and 24 add four coal
            // uprights.
            for (int i = 0; i < 32; i++)
            {
                var a = Ink.Rad(i * Mathf.PI / 16);
                mass.Bar(a * .343f + Vector3.up * .495f, a * .343f + Vector3.up * (i % 4 == 0 ? .641f : .560f), .012f,
                    i % 4 == 0 ? hue : Ink.Steel);
                if ((i & 7) == 0) mass.Bar(a * .368f + Vector3.up * .750f, a * .368f + Vector3.up * .950f, .018f, coal);
            }
            mass.Bar(Ink.V(0, .770f, -.37f), Ink.V(0, .965f, -.37f), .083f, coal);
            mass.Arc(Ink.V(0, .863f, -.415f), .108f, .027f, hue);
            mass.Arc(Ink.V(0, .863f, -.416f), .070f, .060f, outline);
            // The face side of every figure is -z (the eyes sit at z -.39), so these paired folds
            // are mirrored across x by side = -1 and +1.
            for (int side = -1; side <= 1; side += 2)
                for (int layer = 0; layer < 2; layer++)
                {
                    var edge = Ink.V(.086f * side, .86f + layer * .044f, -.361f);
                    var fold = Ink.V(.180f * side, .86f + layer * .044f, -.322f);
                    mass.Bar(edge, fold, .016f, outline);
                    mass.Bar(fold, Ink.V(.260f * side, .79f + layer * .044f, -.26f), .016f, outline);
                }
            // Child 0 of the root.
            Put(mass, "Chassis", Vector3.zero, root);

                var body = new Loom();
                body.Shell(Vector3.zero, cloth, ring,
                    (-.083f, .28f, .28f, 0), (-.060f, .369f, .369f, 0), (.025f, .389f, .389f, 0), (.190f, .386f, .386f, 0),
                    (.295f, .365f, .365f, 0), (.390f, .311f, .311f, 0), (.465f, .220f, .220f, 0), (.503f, .122f, .122f, 0), (.520f, 0f, 0f, 0));
                body.Hull(Vector3.up * -.074f, Ink.V(.744f, .024f, .744f), 1, outline, ring);
                body.Shell(Vector3.zero, coal, ring,
                    (-.114f, .330f, .330f, 0), (-.104f, .376f, .376f, 0), (-.084f, .376f, .376f, 0));
                body.Hull(Vector3.up * -.127f, Ink.V(.745f, .028f, .745f), 1, mask, ring);
                for (int side = -1; side <= 1; side += 2)
                {
                    var shoulder = Ink.V(side * .376f, .133f, .024f);
                    body.Shell(shoulder, coal, 16,
                        (-.110f, .036f, .050f, 0), (-.060f, .066f, .110f, 0), (.066f, .066f, .110f, 0), (.118f, .031f, .050f, 0));
                    body.Bar(shoulder + Ink.V(.066f * side, -.068f, 0), shoulder + Ink.V(.066f * side, .072f, 0), .017f, hue);
                    var wrist = Ink.V(side * .163f, .144f, -.315f);
                    body.Shell(wrist, Ink.Coal, ring,
                        (-.175f, .015f, .015f, 0), (-.145f, .112f, .112f, 0), (-.060f, .177f, .177f, 0),
                        (.050f, .182f, .182f, 0), (.150f, .105f, .100f, 0), (.176f, .010f, .010f, 0));
                    body.Arc(wrist - Vector3.forward * .074f, .174f, .012f, outline, 0, 360, true, ring);
                }
                Crown(body, royal, hue, id);
                // Child 1. Pose moves and tilts this head node and expects its first two children
                // to be the two irises built next.
                var mount = Put(body, "Optics", Vector3.up * 1.213f, root);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        var eyeWall = new Loom();
                        var socket = Ink.V(side * .162f, .144f, -.390f);
                        eyeWall.Shell(Vector3.zero, Ink.White, ring,
                            (-.158f, 0, 0, 0), (-.145f, .062f, .062f, 0), (-.112f, .113f, .113f, 0),
                            (-.067f, .144f, .144f, 0), (0, .158f, .158f, 0), (.067f, .144f, .144f, 0),
                            (.112f, .113f, .113f, 0), (.146f, .063f, .063f, 0), (.158f, 0, 0, 0));
                        eyeWall.Arc(Vector3.back * .158f, .057f, .058f, Ink.Coal);
                        eyeWall.Arc(Vector3.back * .16f, .050f, .011f, hue);
                        eyeWall.Arc(Ink.V(-.014f, .017f, -.163f), .012f, .013f, Ink.White, 0, 360, true, 12);
                        Put(eyeWall, "Iris", socket, mount);
                    }
                    // Side -1 is built first, so the left arm and leg become children 2 and 3, and
                    // side +1 gives children 4 and 5.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        var gesture = new Loom();
                        gesture.Shell(Vector3.zero, cloth, 18,
                            (-.72f, .011f, .011f, -.105f), (-.62f, .028f, .028f, -.094f), (-.150f, .085f, .085f, -.016f),
                            (-.045f, .101f, .101f, 0), (.030f, .097f, .097f, 0), (.091f, .059f, .059f, 0), (.112f, 0, 0, 0));
                        gesture.Bar(Ink.V(0, -.050f, -.104f), Ink.V(0, -.650f, -.125f), .012f, outline);
                        gesture.Hull(Vector3.down * .056f, Ink.V(.214f, .026f, .214f), 1, hue, 18);
                        gesture.Hull(Ink.V(0, -.520f, -.077f), Ink.V(.092f, .023f, .092f), 1, hue, 14);
                        Put(gesture, "Manipulator", Ink.V(side * .384f, .991f, 0), root);
                        var gait = new Loom();
                        gait.Shell(Vector3.zero, cloth, 16,
                            (-.475f, .018f, .018f, -.026f), (-.276f, .069f, .069f, 0), (-.095f, .115f, .115f, 0), (.018f, .110f, .110f, 0), (.075f, .060f, .060f, 0));
                        gait.Hull(Vector3.down * .150f, Ink.V(.218f, .022f, .218f), 1, hue, 16);
                        Put(gait, "Stride", Ink.V(side * .162f, .482f, 0), root);
                    }
                var shade = new Loom();
                // Eleven concentric rings spread outward by .062 each, with alpha falling from .78
                // to about .0 at r = 10 (.78 × (1 - .96)), so the shadow fades toward its edge.
                for (int r = 0; r < 11; r++) shade.Arc(Vector3.up * .041f, .120f + r * .062f, .065f, Ink.Alpha(Ink.Coal, .78f * (1f - r * .096f)), 0, 360, false, 24);
                // Uses the veil material, so Build must set veil before Population runs.
                Put(shade, "Ground", Vector3.zero, root, veil);
            // Citizens shrink by id: id & 3 gives 0 to 3, so the scale is .790, .846, .902 or .958
            // (id 6 gives .902).
            if (child) root.localScale = Vector3.one * (.790f + (id & 3) * .056f);
            return root;
        }

        /// <summary>
        /// Draws headgear into the head mesh. Royal figures get two arched bands per side plus a
        /// rayed halo. Other figures get one to three bands, from id % 3 + 1, and a pinned offering
        /// whose height also depends on id % 3.
        /// </summary>
        private void Crown(Loom head, bool royal, Color hue, int id)
        {
            int peaks = royal ? 2 : (id % 3) + 1;
            for (int side = -1; side <= 1; side += 2)
            {
                // For the royal figure the +x bands are dark and the -x bands white; other figures
                // use hue on both sides.
                var band = royal && side > 0 ? Ink.C(0x253143) : (royal ? Ink.White : hue);
                for (int layer = 0; layer < peaks; layer++)
                {
                    float x = side * (.034f + layer * .057f);
                    // Traces an arch over the head in the y-z plane at a fixed x. Bands further
                    // from the centre line get a smaller radius (reduced by .22 × |x|), so outer
                    // bands sit lower.
                    Vector3 Point(int step) => Ink.V(x, .152f + Mathf.Cos(step * .166f) * (.384f - Mathf.Abs(x) * .22f),
                        Mathf.Sin(step * .166f) * (.395f - Mathf.Abs(x) * .22f));
                    // Sixteen bars from seg -6 to 10 cover angles from about -1.0 to 1.66 radians
                    // in .166 steps.
                    for (int seg = -6; seg < 10; seg++) head.Bar(Point(seg), Point(seg + 1), .029f, band);
                }
            }
            if (royal)
            {
                var nimbus = Ink.V(0, .164f, .333f);
                for (int layer = 0; layer < 3; layer++)
                    head.Arc(nimbus, .569f + layer * .032f, .012f, layer == 1 ? Ink.White : hue, -117f + layer * 8f, 232f, true, 90);
                // Thirty-one rays at π/26 spacing cover about ±104 degrees. C# remainder keeps ray
                // % 3 == 0 true for negative multiples too, so 11 rays (-15, -12 … 15) are long.
                // Their length shrinks with |ray|: ray 15 gives .160 × (1 - .57) ≈ .069. The rest
                // stay .023 long.
                for (int ray = -15; ray <= 15; ray++)
                {
                    float a = ray * Mathf.PI / 26f;
                    var dir = Ink.V(Mathf.Sin(a), Mathf.Cos(a), 0);
                    var across = Ink.V(dir.y, -dir.x, 0);
                    float far = ray % 3 == 0 ? .160f * (1 - Mathf.Abs(ray) * .038f) : .023f;
                    var p = nimbus + dir * .645f;
                    // Each ray is a quad that narrows from .052 wide at the halo to .010 at its
                    // tip, fading from hue to white.
                    head.Gradient(p - across * .026f, p + across * .026f, p + dir * far + across * .005f, p + dir * far - across * .005f, hue, hue, Ink.White, Ink.White);
                    if (ray % 3 == 0) head.Bar(nimbus + dir * .46f, nimbus + dir * .55f, .014f, hue);
                }
                return;
            }
            // A citizen wears a small offering pinned close to the brow.
            var pin = Ink.V(.32f, .23f, .125f);
            var tip = pin + Ink.V(.046f, .29f + .065f * (id % 3), 0);
            head.Bar(pin, tip, .023f, Ink.Steel);
            head.Hull(tip, Ink.V(.067f, .105f, .067f), .62f, hue, 12);
        }

        /// <summary>
        /// Poses a figure built by Person, using the child indices it set up. Phase p mixes time
        /// with world x, so figures at different x bob and blink out of step.
        /// </summary>
        private static void Pose(Transform t, float step, float gesture, float look)
        {
            float p = Time.time * 2.7f + t.position.x;
            var mount = t.GetChild(1);
            // A full 32 degree stride adds about .024 of head bounce.
            float bounce = Mathf.Abs(step) * .00074f;
            mount.localPosition = Vector3.up * (1.213f + bounce + .012f * Mathf.Sin(p));
            mount.localRotation = Quaternion.Euler(3f * Mathf.Sin(p * .7f) - gesture * 7f, look, Mathf.Sin(p) * 3.6f);
            // cos raised to the 200th power is near zero except right at each cosine peak, so the
            // eyes snap to 4% height briefly. p advances 1.62 radians per second at the .6 rate,
            // so a blink comes roughly every 3.9 seconds.
            float sharpBlink = 1f - .96f * Mathf.Pow(Mathf.Max(0f, Mathf.Cos(p * .6f)), 200f);
            for (int e = 0; e < 2; e++)
            {
                var eyeWall = mount.GetChild(e);
                eyeWall.localScale = Ink.V(1, sharpBlink, 1);
                // The fixed -5 and +5 yaw turns the two eyes slightly apart.
                eyeWall.localRotation = Quaternion.Euler(Mathf.Sin(p * .65f) * 6f, Mathf.Sin(p * 1.46f) * 7f + (e == 0 ? -5 : 5), 0);
            }
            // Gesture lifts this arm forward by up to 81 degrees on top of the opposite-phase
            // stride swing; the right arm below only swings and sways.
            t.GetChild(2).localRotation = Quaternion.Euler(-step + gesture * 81f + 13f, 0, -14f - gesture * 9f); // left manipulator
            t.GetChild(3).localRotation = Quaternion.Euler(step, 0, 0);              // left stride
            t.GetChild(4).localRotation = Quaternion.Euler(step + 13f + Mathf.Sin(p) * 4f, 0, 14f); // right manipulator
            t.GetChild(5).localRotation = Quaternion.Euler(-step, 0, 0);             // right stride
        }

        /// <summary>
        /// Creates the named figures and fourteen citizens. Every third citizen (n = 0, 3 … 12,
        /// five in all) uses Iris and the other nine use Ice. The citizens start at the origin
        /// because Animate places them each frame.
        /// </summary>
        private void Population()
        {
            alranix = Person("Alranix", Vector3.forward * 8, Ink.Ember, true);
            iona = Person("Iona", Ink.V(map.Side * 15, 0, 29.6f), Ink.Honey);
            iona.localRotation = Quaternion.Euler(0, -map.Side * 88, 0);
            for (int n = 0; n < 14; n++) crowd.Add(Person("Citizen", Vector3.zero, n % 3 == 0 ? Ink.Iris : Ink.Ice));
        }

        /// <summary>
        /// Per-frame update driven by absolute time, with dt used only for signs and smoothing.
        /// </summary>
        private void Animate(float time, float dt)
        {
            foreach (var (car, speed, offset) in traffic)
            {
                var p = car.localPosition;
                // Wraps each car along x across a 176-unit loop from -88 to 88, so it reappears at
                // the far end.
                p.x = Mathf.Repeat(offset + time * speed, 176f) - 88f;
                car.localPosition = p;
            }
            foreach (var (sign, hz, offset) in signs)
            {
                var p = sign.localPosition;
                // Adds a sine-shaped velocity to each sign, so its height oscillates around where
                // it started.
                p.y += dt * .42f * Mathf.Sin(time * hz + offset);
                sign.localPosition = p;
            }
            // Drops the rain node 3 units per second and resets it every 2 seconds, in a 0 to 6
            // cycle.
            rain.localPosition = Vector3.down * Mathf.Repeat(time * 3f, 6f);
            for (int n = 0; n < crowd.Count; n++)
            {
                var person = crowd[n];
                var p = Plan.Pedestrian(n, time);
                // Samples the path .32 seconds ahead; the difference gives both the walking
                // direction and the stride size.
                var next = Plan.Pedestrian(n, time + .32f);
                var step = next - p;
                person.localPosition = p;
                // Faces are on -z, so looking along -step turns each face toward the direction of
                // travel.
                var aim = Quaternion.LookRotation(-step.normalized);
                // 1 - exp(-8 dt) keeps turning smooth and independent of frame rate; at 60 fps it
                // closes about 12% of the gap per frame.
                person.localRotation = Quaternion.Slerp(person.localRotation, aim, 1 - Mathf.Exp(-8 * dt));
                var toHer = person.InverseTransformDirection(eye.transform.position - person.position);
                // Gaze is full at the eye position and fades to zero at √21 ≈ 4.6 units away.
                float gaze = Mathf.Clamp01(1 - toHer.sqrMagnitude / 21f);
                // Measures the head turn from the -z face toward the eye, limits it to ±46 degrees
                // and scales it by gaze.
                float look = Mathf.Clamp(Mathf.Atan2(-toHer.x, -toHer.z) * Mathf.Rad2Deg, -46, 46) * gaze;
                // Only figures within 50 units (2500 squared) are posed; farther ones keep their
                // last pose while still moving.
                if (toHer.sqrMagnitude < 2500f)
                    Pose(person, Mathf.Sin(time * 8 + n) * Mathf.Min(32, step.magnitude * 78), gaze * (.5f + .2f * Mathf.Sin(n + time * 4)), look);
            }
            Pose(iona, 0, .22f + Mathf.Sin(time) * .1f, Mathf.Sin(time * .8f) * 17);

            var age = Age;
            bool front = stage == 0;
            // The approach runs from 0 at Age 3 to 1 at Age 7.5, moving the Alranix from z 8 to
            // 2.55 with eased start and stop.
            float approach = Mathf.Clamp01((age - 3) / 4.5f);
            alranix.localPosition = front ? Ink.V(.2f, 0, Mathf.Lerp(8, 2.55f, Mathf.SmoothStep(0, 1, approach)))
                : Ink.V(1, 0, 2.0f);
            // Turns up to -7 degrees, peaking at Age 7 and back to zero at Age 9.
            alranix.localRotation = Quaternion.Euler(0, front ? -7 * Mathf.Sin(Mathf.PI * Mathf.Clamp01((age - 5) / 4)) : 0, 0);
            // The sin(π × approach) envelope makes the stride start and end at zero. Gesture rises
            // between Age 7 and 8 and falls between 13 and 14.
            Pose(alranix, front ? Mathf.Sin(approach * 40) * 30 * Mathf.Sin(Mathf.PI * approach) : 0,
                front ? Mathf.SmoothStep(0, 1, Mathf.Clamp01(age - 7)) * Mathf.SmoothStep(0, 1, Mathf.Clamp01(14 - age)) : 0,
                front ? 0 : Mathf.Sin(time) * 6);
            scan.gameObject.SetActive(front);
            beam.gameObject.SetActive(front);
            // The scan ring ping-pongs in height between .07 and 2.73 and spins 76 degrees per
            // second of Age.
            scan.localPosition = Vector3.up * (.07f + 2.66f * Mathf.PingPong((age - 8f) * .63f, 1));
            scan.localRotation = Quaternion.Euler(0, age * 76f, 0);
            beam.localPosition = Vector3.zero;
            // In stage 0 the beam shrinks from full size to zero between Age 2 and 4. In later
            // stages it grows from zero to full by about Age 2.2.
            beam.localScale = Vector3.one * (front ? 1 - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 2f) / 2f)) : Mathf.Clamp01(age * .45f));

            // Console i stays visible while stage has not passed i. The null check skips missing
            // consoles.
            for (int i = 1; i <= 2; i++)
                if (consoles[i])
                {
                    consoles[i].gameObject.SetActive(stage <= i);
                    consoles[i].localRotation = Quaternion.Euler(0, Mathf.Sin(time) * 27, time * 54);
                }
            gates[3].gameObject.SetActive(stage <= 2);
            // From stage 4 the first lift is held 14 above the fourth map mark, and the first gate
            // rises above it as Plan.Ease advances with Age.
            if (stage >= 4)
            {
                lifts[0].localPosition = map.Marks[3] + Vector3.up * 14;
                gates[0].localPosition = lifts[0].localPosition + Ink.V(0, 2.5f + 5.8f * Plan.Ease(age / .72f), 2.93f);
            }
        }

        /// <summary>
        /// Returns a float in [a, b) from the seeded dice. Layout depends on call order, so adding
        /// or removing an R call shifts every later random value.
        /// </summary>
        private float R(float a, float b) => a + (b - a) * (float)dice.NextDouble();

        /// <summary>
        /// Adds an opaque box to slab and, unless hit is false, also passes it to Solid.
        /// </summary>
        private void Block(Vector3 p, Vector3 s, Color c, bool hit = true)
        {
            slab.Box(p, s, c);
            if (hit) Solid(p, s);
        }

        /// <summary>
        /// Draws the bright core into trim and a halo box w larger on each axis into haze, at 3.4%
        /// of the colour's alpha.
        /// </summary>
        private void Neon(Vector3 p, Vector3 s, Color c, float w = .28f)
        {
            trim.Box(p, s, c);
            haze.Box(p, s + Vector3.one * w, Ink.Alpha(c, .034f), default);
        }

        private void Label(string text, Vector3 p, float h, Color tint, float yaw = 0, Transform parent = null)
        {
            var n = Node(text, p, parent);
            n.localRotation = Quaternion.Euler(0, yaw, 0);
            var t = n.gameObject.AddComponent<TextMesh>();
            // Character size scales with h at a fixed font size of 70, so h sets the text height
            // directly.
            t.font = font; t.fontSize = 70; t.characterSize = h * .16f;
            t.anchor = TextAnchor.MiddleCenter; t.alignment = TextAlignment.Center; t.color = tint; t.text = text;
            // Renderers are collected in lettering for later access.
            var r = n.GetComponent<MeshRenderer>(); r.sharedMaterial = font.material; lettering.Add(r);
        }

        /// <summary>
        /// Order matters here. Dice is seeded before anything calls R. The three materials exist
        /// before Put and Person use them. Slab, trim and haze are placed after the boulevard,
        /// apartments, station, terminals and plaza have added their boxes.
        /// </summary>
        private void Build()
        {
            dice = new System.Random(seed);
            font = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(x => x.name == "LiberationSans") ??
                   Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            opaque = Dye(0); glow = Dye(1); veil = Dye(2);
            Boulevard(0); Apartment(map.Side, true); Apartment(-map.Side, false);
            Station(0); Terminal(1); Terminal(2); Plaza();
            Put(slab, "Citadel");
            Put(trim, "Filaments");
            Put(haze, "Bloom", default, null, glow);
            Skyline(); Transit(); Population(); District();
        }

        /// <summary>
        /// Lays out boulevard k between map.Start and map.Finish at height Plan.Y[k], with
        /// half-width hw. The accent colour is chosen by k: 0 Ice, 1 Iris, 2 Ember, anything else
        /// Honey.
        /// </summary>
        private void Boulevard(int k)
        {
            float z0 = map.Start(k), z1 = map.Finish(k), hw = map.Width(k), y = Plan.Y[k], span = z1 - z0, cz = (z1 + z0) / 2;
            Color accent = k == 2 ? Ink.Ember : k == 1 ? Ink.Iris : k == 0 ? Ink.Ice : Ink.Honey;
            // A .94-thick base slab whose top is flush with y.
            Block(Ink.V(0, y - .47f, cz), Ink.V(hw * 2, .94f, span), Ink.Coal);
            // Splits the width into five lanes, with the centre lane in Glass. Tiles run 3 long,
            // and the last one is cut short: a span of 10 gives tiles of 3, 3, 3 and 1.
            for (int cell = -2; cell <= 2; cell++)
            {
                float width = 2 * hw / 5;
                for (float seg = z0; seg < z1; seg += 3)
                {
                    float sl = Mathf.Min(3, z1 - seg);
                    slab.Box(Ink.V(cell * width, y - .033f, seg + sl / 2), Ink.V(width - .045f, .08f, sl - .042f),
                        Ink.Shade(cell == 0 ? Ink.Glass : Ink.Night, R(.62f, 1.12f)));
                    for (int gap = 0; gap < 3; gap++) trim.Box(Ink.V(cell * width + width * .4f, y + .011f, seg + .3f + gap * .12f), Ink.V(.18f, .01f, .034f), Ink.Steel);
                }
            }
            // Here z is the side sign ±1, and x and p run along the z axis.
            foreach (int z in new[] { -1, 1 })
            {
                float cx = z * (hw - .1f);
                void Rail(float a, float b)
                {
                    float c = (a + b) / 2, l = b - a;
                    Block(Ink.V(cx, y + .68f, c), Ink.V(.25f, 1.36f, l), Ink.Glass);
                    Neon(Ink.V(cx, y + 1.39f, c), Ink.V(.26f, .045f, l), accent, .28f);
                    for (float p = a + .2f; p < b; p += 2) slab.Box(Ink.V(cx, y + .70f, p), Ink.V(.41f, 1.50f, .12f), Ink.Night);
                }
                // Boulevard 0 leaves a rail gap from 24 to 32.
                if (k == 0) { Rail(z0, 24); Rail(32, z1); }
                else Rail(z0, z1);
                for (int column = 0; column < 3; column++)
                {
                    float lx = z * (hw - .78f - column * .14f);
                    trim.Box(Ink.V(lx, y + .026f, cz), Ink.V(column == 0 ? .075f : .022f, .014f, span), accent);
                }
                // Every 4 units each side gets a lane dash, a diagonal bar out to 2.25, a white
                // stud and twelve faint random streaks.
                for (float x = z0 + 2; x < z1 - 2; x += 4)
                {
                    trim.Box(Ink.V(z * 1.65f, y + .03f, x), Ink.V(.065f, .020f, 2.75f), Ink.Shade(accent, .75f));
                    trim.Bar(Ink.V(z * 1.65f, y + .03f, x + 1.37f), Ink.V(z * 2.25f, y + .03f, x + 1.97f), .04f, accent);
                    trim.Box(Ink.V(z * 2.25f, y + .03f, x + 2), Ink.V(.13f, .03f, .13f), Ink.White);
                    for (int m = 0; m < 12; m++)
                        haze.Box(Ink.V(z * R(1.2f, 3.5f), y + .04f, x + R(-1, 2)), Ink.V(R(.05f, .66f), .004f, .04f),
                            Ink.Alpha(accent, R(.03f, .24f)));
                }
                // Candidate lamp spots every 12 units, kept only where map.Fixture allows. The arm
                // rises 6 and leans 1.3 inward, then the head reaches 2 further inward.
                for (float x = z0 + 5; x < z1 - 3; x += 12)
                    if (map.Fixture(cx, x))
                    {
                        var v = Ink.V(cx, y, x);
                        var arm = v + Ink.V(-z * 1.3f, 6, 0);
                        slab.Bar(v, arm, .34f, Ink.Plate);
                        slab.Bar(arm, arm - (float)z * Vector3.right * 2, .32f, Ink.Glass);
                        Neon(arm + Ink.V(-z, 0, -.176f), Ink.V(1.8f, .16f, .044f), Ink.White, .28f);
                    }
                for (int bay = 0; bay < 4; bay++)
                {
                    // Bays sit 17 apart from z0 + 14. Positions from 22 up to 35 are skipped, as
                    // are positions under 10 or not map.Clear.
                    float x = z0 + 14 + bay * 17;
                    if (x is >= 22 and < 35) continue;
                    var base_ = Ink.V(z * 5.48f, y, x);
                    if (!map.Clear(base_.z, k) || x < 10) continue;
                    Cabinet(base_, z, accent);
                }
            }
            // A 2-high wall closes the full width at the start end.
            Block(Ink.V(0, y + 1, z0), Ink.V(2 * hw, 2, .35f), Ink.Night);
            foreach (int sign in new[] { -1, 1 }) foreach (int side in new[] { 0, 1 })
                {
                    // At both ends, glass walls on each side span x from 3 to hw (centre (hw + 3)
                    // / 2, width hw - 3), leaving a 6-wide opening in the middle; with hw 8 each
                    // wall runs from 3 to 8.
                    var p = Ink.V(sign * (hw + 3) / 2, y + .9f, side == 0 ? z0 : z1);
                    Block(p, Ink.V(hw - 3, 1.8f, .32f), Ink.Glass);
                    Neon(p + Vector3.up * .88f, Ink.V(hw - 3, .04f, .35f), accent);
                }
        }
    }
}
