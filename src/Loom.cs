/*
 * Accumulates quads and lofted surfaces into vertex, colour and triangle lists, then bakes them
 * into one vertex-coloured mesh and empties the lists for reuse; lighting is baked into the
 * colours rather than normals. Plan derives a whole seeded course from one integer: ground and
 * raised decks offset by Origin, a meandering track with three branching windows, walker loops,
 * rider timing and jumps, and seat grids.
 */
using System;
using UnityEngine;

namespace JalbeVex
{

    internal sealed class Loom
    {
        readonly System.Collections.Generic.List<Vector3> v = new();
        readonly System.Collections.Generic.List<Color> colors = new();
        readonly System.Collections.Generic.List<int> tris = new();
        public int Count => v.Count;
        /// <summary>
        /// Builds two triangles (i, i+1, i+2) and (i+2, i+3, i); the first two vertices get the
        /// shaded colour and the last two the full colour, so a darker a-b edge gives a simple
        /// vertical gradient.
        /// </summary>
        public void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color col, float shade = 1)
        {
            int i = v.Count; Color sh = Ink.Shade(col, shade);
            v.Add(a); v.Add(b); v.Add(c); v.Add(d); colors.Add(sh); colors.Add(sh); colors.Add(col); colors.Add(col);
            tris.Add(i); tris.Add(i + 1); tris.Add(i + 2); tris.Add(i + 2); tris.Add(i + 3); tris.Add(i);
        }
        public void Gradient(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color ca, Color cb, Color cc, Color cd)
        {
            // Overwrites the colours Face just appended, so b, c and d take their own colours
            // instead of the shade pattern.
            Face(a, b, c, d, ca); int n = colors.Count; colors[n - 3] = cb; colors[n - 2] = cc; colors[n - 1] = cd;
        }
        /// <summary>
        /// Lofts rings of count points into a tube: each ring e is joined to ring e-1 by two
        /// triangles per segment, the last segment wraps via (k + 1) % count, and both ends stay
        /// open.
        /// </summary>
        public void Shell(Vector3 center, Color color, int count, params (float y, float rx, float rz, float drift)[] rings)
        {
            int start = v.Count;
            for (int e = 0; e < rings.Length; e++)
            {
                var r = rings[e]; var previous = rings[Mathf.Max(0, e - 1)]; var next = rings[Mathf.Min(rings.Length - 1, e + 1)];
                for (int k = 0; k < count; k++)
                {
                    float a = k * 2 * Mathf.PI / count;
                    Vector3 d = new(Mathf.Sin(a), 0, -Mathf.Cos(a));
                    // Central difference along the ring sequence; the first and last rings stand
                    // in for their own missing neighbour.
                    Vector3 tangent = new(d.x * (next.rx - previous.rx), next.y - previous.y, d.z * (next.rz - previous.rz) + next.drift - previous.drift);
                    // Tilts the outward direction so it is perpendicular to the tangent, giving a
                    // surface normal; the divisor is floored at .001 so neighbouring rings at one
                    // height don't divide by zero.
                    d.y = -Vector3.Dot(d, tangent) / Mathf.Max(.001f, tangent.y);
                    Vector3 n = d.normalized;
                    // Baked lighting: a broad warm diffuse term, a tight ice rim (power 5), a
                    // white highlight (power 18), and an iris tint confined to points facing
                    // almost straight sideways.
                    float warm = Mathf.Clamp01(Vector3.Dot(n, new Vector3(-.53f, .68f, -.5f)));
                    float key = Mathf.Pow(Mathf.Clamp01(Vector3.Dot(n, new Vector3(.93f, .26f, .25f))), 5);
                    float spec = Mathf.Pow(Mathf.Max(0, Vector3.Dot(n, new Vector3(-.55f, .34f, -.76f))), 18);
                    Color c = Ink.Shade(color, .34f + warm * .68f) + Ink.Shade(Ink.Ice, .33f * key) + Ink.Shade(Ink.White, .38f * spec);
                    c += Ink.Shade(Ink.Iris, .14f * Mathf.Pow(Mathf.Abs(d.x), 12)); c.a = 1;
                    colors.Add(c);
                    v.Add(center + new Vector3(r.rx * d.x, r.y, r.rz * d.z + r.drift));
                    if (e != 0)
                    {
                        int cur = start + e * count + k, nk = start + e * count + (k + 1) % count;
                        tris.Add(cur - count); tris.Add(cur); tris.Add(nk);
                        tris.Add(cur - count); tris.Add(nk); tris.Add(nk - count);
                    }
                }
            }
        }
        public void Box(Vector3 p, Vector3 s, Color c, Quaternion q = default)
        {
            if (q == default) q = Quaternion.identity;
            // Half-extent axes; corners A-D lie on the box's mid-height plane, and ±Y moves them
            // to the bottom or top.
            Vector3 X = q * Vector3.right * (s.x / 2), Y = q * Vector3.up * (s.y / 2), Z = q * Vector3.forward * (s.z / 2);
            var A = p - X - Z; var B = p + X - Z; var C = p - X + Z; var D = p + X + Z;
            // Bright colours (max channel above .68) stay flat; darker ones get dimmed sides, a
            // 1.36x top and a .46x bottom.
            bool light = c.maxColorComponent > .68f;
            var under = light ? c : Ink.Shade(c, .68f); float mid = light ? 1 : .72f;
            // Face receives the -Y corners first, so the mid factor darkens each side's lower
            // edge.
            Face(A - Y, B - Y, B + Y, A + Y, c, mid); Face(D - Y, C - Y, C + Y, D + Y, c, mid);
            Face(C - Y, A - Y, A + Y, C + Y, under, mid); Face(B - Y, D - Y, D + Y, B + Y, under, mid);
            Face(A + Y, B + Y, D + Y, C + Y, light ? c : Ink.Shade(c, 1.36f));
            Face(C - Y, D - Y, B - Y, A - Y, light ? c : Ink.Shade(c, .46f));
        }
        public void Bar(Vector3 a, Vector3 b, float r, Color c)
        {
            // Zero-length bars are skipped; the up hint switches to forward for nearly vertical
            // bars so LookRotation has two independent axes.
            Vector3 d = b - a; if (d.sqrMagnitude < .00001f) return;
            Box((a + b) * .5f, new Vector3(r, r, d.magnitude), c, Quaternion.LookRotation(d, Mathf.Abs(d.normalized.y) > .99f ? Vector3.forward : Vector3.up));
        }
        /// <summary>
        /// Builds an n-sided frustum: the bottom ring is scaled by taper, the top ring by crown,
        /// and rot turns the starting angle.
        /// </summary>
        public void Hull(Vector3 p, Vector3 size, float crown, Color c, int n = 8, float taper = 1, float rot = 0)
        {
            Vector3 b = p - Vector3.up * size.y * .5f, t = b + Vector3.up * size.y; Vector3 rad = new Vector3(size.x * .5f, 0, size.z * .5f);
            for (int i = 0; i < n; i++)
            {
                Vector3 p0 = Vector3.Scale(rad, Ink.Rad(rot + 2 * Mathf.PI * i / n)), p1 = Vector3.Scale(rad, Ink.Rad(rot + 2 * Mathf.PI * (i + 1) / n));
                var a = b + p0 * taper; var d = b + p1 * taper; var e = t + p1 * crown; var f = t + p0 * crown;
                // Caps are fans of degenerate quads whose last two corners are both the centre, so
                // each quad collapses into one triangle.
                Face(a, d, e, f, Ink.Shade(c, .83f + .17f * Mathf.Sin(i * 2 * Mathf.PI / n)), .73f); Face(f, e, t, t, c); Face(d, a, b, b, Ink.Shade(c, .6f));
            }
        }
        /// <summary>
        /// Angles are in degrees; horizontal arcs start at +Z, vertical ones lie in the XY plane
        /// starting at +Y, and each step is a quad running from radius r inward by thick.
        /// </summary>
        public void Arc(Vector3 p, float r, float thick, Color c, float from = 0, float sweep = 360, bool vertical = false, int steps = 48)
        {
            Vector3 D(float a) => vertical ? new Vector3(Mathf.Sin(a), Mathf.Cos(a), 0) : Ink.Rad(a);
            for (int i = 0; i < steps; i++)
            {
                Vector3 a = D((from + sweep * i / steps) * Mathf.Deg2Rad), d = D((from + sweep * (i + 1) / steps) * Mathf.Deg2Rad);
                Face(p + a * r, p + d * r, p + d * (r - thick), p + a * (r - thick), c);
            }
        }
        public Mesh Bake(string name)
        {
            // 16-bit indices address at most 65535 vertices, so larger meshes switch to 32-bit.
            var m = new Mesh { name = name, indexFormat = v.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
            // UploadMeshData(true) frees the CPU-side copy, so the returned mesh can no longer be
            // read from script.
            m.SetVertices(v); m.SetColors(colors); m.SetTriangles(tris, 0); m.RecalculateBounds(); m.UploadMeshData(true);
            // Clearing lets one Loom build several meshes in turn.
            v.Clear(); colors.Clear(); tris.Clear(); return m;
        }
    }


    internal sealed class Plan
    {
        /// <summary>
        /// Side mirrors the layout left or right; Marks are six stage waypoints relative to Origin,
        /// rising to height 14 between z = A and A + 7.
        /// </summary>
        public readonly int Seed, Side, A, End; public readonly Vector3[] Marks;
        public Plan(int seed)
        {
            Seed = seed; var r = new System.Random(seed);
            Side = r.Next(2) == 0 ? -1 : 1;
            // Next's upper bound is exclusive, so A falls in 76-88 and End in 437-449.
            A = r.Next(76, 89);
            End = A + 7 + Run;
            Marks = new[] { new Vector3(0, 0, 0), new Vector3(Side * 14, 0, 28), new Vector3(-Side * 3, 0, 54), new Vector3(0, 0, A), new Vector3(0, 14, A + 7), new Vector3(0, 14, End + 11) };
        }
        /// <summary>
        /// Stages past 5 reuse the last mark.
        /// </summary>
        public Vector3 Point(int stage) => Origin + Marks[Math.Min(stage, 5)];
        public int Start(int deck) => deck == 0 ? -12 : End - 2;
        public int Finish(int deck) => deck == 0 ? A - 3 : End + 18;
        /// <summary>
        /// Deck 0 is the ground at y 0 and deck 1 the raised level at y 14; a point is outside when
        /// it is over 3 below or 8 above that level, beyond 23 sideways, or past the deck's z span
        /// plus a margin.
        /// </summary>
        public bool Outside(Vector3 v, int deck) { float f = deck == 0 ? A + 3.5f : Finish(deck) + 4; return v.y < Y[deck] - 3 || v.y > Y[deck] + 8 || Math.Abs(v.x) > 23 || v.z < Start(deck) - 4 || v.z > f; }
        public int Width(int deck) => deck == 0 ? 11 : 8;
        /// <summary>
        /// Ignores deck and only keeps z away from the two mid marks at 28 and 54.
        /// </summary>
        public bool Clear(float z, int deck) => Math.Abs(z - 28) > 5 && Math.Abs(z - 54) > 4;
        /// <summary>
        /// Smoothstep clamped to [0, 1]: Ease(.5) = .5, and inputs outside the range give 0 or 1.
        /// </summary>
        public static float Ease(float x) { x = Math.Max(0, Math.Min(1, x)); return x * x * (3 - 2 * x); }
        static float Sin(float x) => (float)Math.Sin(x);
        public static float Fork(int i) => 32 + i * 102;
        /// <summary>
        /// Fork windows are (32, 110), (134, 212) and (236, 314); any other z returns -1.
        /// </summary>
        public static int Branch(float z) { for (int i = 0; i < 3; i++) if (z > Fork(i) && z < Fork(i) + 78) return i; return -1; }

        public Vector3 Track(float z, int lane)
        {
            int b = Branch(z);
            // m fades the meander and rise in over the first 26 units and out over the last 29, so
            // the track starts and ends straight.
            float m = Ease(z / 26) * Ease((Run - z) / 29), meander = m * Side * (5.2f * Sin(.066f * z) + 2.4f * Sin(.107f * z)),
                rise = m * (5.5f * Sin(z * .048f) + 2.1f * Sin(z * .093f));
            if (b >= 0)
            {
                // At z = 71 on fork 0, u = 39 and env = 1, so lane 1 sits 5.3 to the side and 3.2
                // higher; fork 1 sends positive lanes down instead.
                float u = z - Fork(b), env = Ease(u / 22) * Ease((78 - u) / 22);
                meander += lane * 5.3f * env; rise += lane * (b == 1 ? -3.2f : 3.2f) * env;
            }
            // Returns course coordinates without Origin, at deck height 14, with z continuing from
            // A + 7.
            return new Vector3(meander, 14 + rise, A + 7 + z);
        }
        public bool Fixture(float x, float z)
        {
            // Rejects the side zone beside the first mark and any spot within 7.8 by 8 of a panel,
            // checking only x and z.
            if (Math.Abs(x) > 9 && z > 18 && z < 38) return false;
            foreach (var p in Panels()) if (Math.Abs(x - p.x) < 7.8f && Math.Abs(z - p.z) < 8) return false;
            return true;
        }
        public Vector3 Mira => new(-Side * 13.4f, 0f, 26.6f);
        public Vector3 Table => new(-Side * 17.33f, 0.84f, 28.28f);

        public Vector3[] Panels() => new[]
        {
            new Vector3(-14.1f, 11.4f, 12.5f), new Vector3(14.1f, 11.4f, 12.5f),
            new Vector3(-15, 10, A - 17), new Vector3(19, 22, A + 85), new Vector3(-19, 17, A + 178), new Vector3(19, 23, A + 291)
        };
        public static Vector3 Pedestrian(int i, float time)
        {
            int sign = i % 2 == 0 ? 1 : -1;
            // Even walkers use one side at speed 1.29 and odd ones the other at 1.43; pairs are
            // spaced 104/7 apart, and the sines wobble the pace.
            float speed = i % 2 == 0 ? 1.29f : 1.43f, progress = speed * time + (i / 2) * 104 / 7f;
            float s = (progress + 1.82f * Sin(.31f * progress + i * .67f) + .49f * Sin(.76f * progress + i)) % 104;
            // The loop is 104 units long: the first half walks z from 2 to 48 and the second walks
            // back, with the last 6 units of each half easing the walker 1.58 across. For example,
            // s = 49 gives a crossing of 0, so x is exactly ±8.27. Negative remainders from
            // negative times are wrapped.
            if (s < 0) s += 104; bool ring = s >= 52; float u = ring ? s - 52 : s; float slow = Math.Min(46, u);
            float ease = Ease((u - 46) / 6), crossing = (ring ? -1 : 1) * (1 - 2 * ease);
            return new Vector3(sign * (8.27f + crossing * .79f), 0, ring ? 48 - slow : 2 + slow);
        }

        public static readonly Vector3 Origin = new(340, 32, 294);
        public static readonly int[] Y = { 0, 14 };
        public static readonly int[] Obstacles = { 22, 57, 88, 126, 160, 194, 224, 256, 290, 324 };

        public const int Run = 354;
        public const float Gap = 5.6f, Speed = 9.4f, JumpTime = 1.04f, Finale = 10f, Downbeat = 4f;
        public const int Credit = 20;
        /// <summary>
        /// Start delay of 2.8 s plus distance over Speed, with each later rider Gap behind: mark
        /// 94, order 1 gives 2.8 + 99.6 / 9.4 = 13.4 s.
        /// </summary>
        public static float Arrival(int mark, int order) => 2.8f + (mark + order * Gap) / Speed;
        /// <summary>
        /// Arc peaks at 2.2 halfway through the jump, so a height above .78 holds for elapsed times
        /// of roughly .10 to .94 s.
        /// </summary>
        public static bool Cleared(float delta) => Arc(delta) > .78f;
        /// <summary>
        /// Remote riders get .29 s extra before counting as arrived.
        /// </summary>
        public static bool Pending(float age, int mark, int order, bool remote) => age < Arrival(mark, order) + (remote ? .29f : 0);
        /// <summary>
        /// Grows by 1 per 51 units of distance and stops at 8.32 once distance reaches about 220.
        /// </summary>
        public static float Erase(float distance) => 4 + Math.Min(4.32f, Math.Max(0, distance) / 51);
        public static bool Complete(float age) => age >= Finale;
        /// <summary>
        /// Requires at least one eligible rider, all of them aboard, and nobody missing.
        /// </summary>
        public static bool CanDepart(int aboard, int eligible, bool missing) => !missing && eligible > 0 && aboard == eligible;
        /// <summary>
        /// Returns true only for the host at stage 6, and only once, because awarded is set through
        /// the ref.
        /// </summary>
        public static bool Claim(bool host, int stage, ref bool awarded) { if (!host || stage != 6 || awarded) return false; awarded = true; return true; }
        /// <summary>
        /// Inverse of Arrival: the distance covered, which is negative before the 2.8 s start.
        /// </summary>
        public static float Progress(float age, int order) => Speed * (age - 2.8f) - order * Gap;
        /// <summary>
        /// True only within the 20 units before the fork, not at it.
        /// </summary>
        public static bool PickHigh(float progress, int fork) { float ahead = Fork(fork) - progress; return ahead > 0 && ahead <= 20; }
        public static float Arc(float elapsed) { float u = elapsed / JumpTime; return u <= 0 || u >= 1 ? 0 : 4 * 2.2f * u * (1 - u); }

        public static Vector3 Seat(int index, int count)
        {
            // Grid width is ceil(sqrt(count)) kept within 1-4, and a short last row is centred;
            // count 5 gives width 3 and two rows, so index 4 sits at (.62, 0, .615).
            int width = Math.Min(4, Math.Max(1, (int)Math.Ceiling(Math.Sqrt(count))));
            int row = index / width, rows = (count + width - 1) / width, columns = Math.Min(width, count - row * width);
            return new Vector3((index % width - (columns - 1) * .5f) * 1.24f, 0, (row - (rows - 1) * .5f) * 1.23f);
        }
        /// <summary>
        /// Local-space box reaching 2.48 sideways, 2.5 fore and aft, .38 below and 3.9 above the
        /// origin.
        /// </summary>
        public static bool Inside(Vector3 local) => Math.Abs(local.x) <= 2.48f && Math.Abs(local.z) <= 2.5f && local.y >= -.38f && local.y < 3.9f;
    }
}
