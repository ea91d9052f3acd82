/*
 * Builds the level's fixed and moving geometry around the world origin: a mirrored pair of
 * apartments, elevator stations, key terminals with a barrier, the plaza and the street edges.
 * Static pieces are added to the shared slab and trim builders. Pieces that move, toggle or glow
 * are built in their own Loom around a local origin and handed to Put, and the results are kept in
 * lifts, gates, consoles, shutter, scan and beam. Solid is called with the same centre and size as
 * the visible box it backs, and with a parent when it should follow that object.
 */
using UnityEngine;

namespace JalbeVex;

internal sealed partial class Session : MonoBehaviour {
    /// <summary>
    /// The cabinet covers 2.08 by 1.54 centred on p. side mirrors the layout along x: slats go to
    /// -side*.36 and the accent stripe to side*.57 on each face, and the end strip goes to
    /// -side*1.043, just past the half width of 1.04.
    /// </summary>
    void Cabinet(Vector3 p, int side, Color accent) {
        Solid(p + Vector3.up * .51f, Ink.V(2.08f, 1.02f, 1.54f));
        slab.Box(p + Vector3.up * .075f, Ink.V(1.96f, .15f, 1.42f), Ink.Coal);
        slab.Box(p + Vector3.up * .53f, Ink.V(2.08f, .76f, 1.54f), Ink.Glass);
        slab.Box(p + Vector3.up * .927f, Ink.V(2.04f, .034f, 1.5f), Ink.Coal);
        slab.Box(p + Vector3.up * .982f, Ink.V(2.08f, .076f, 1.54f), Ink.Plate);
        // z takes only -1 and 1, so each long face is built once; fc sits at z*.774, just outside
        // the half depth of .77.
        for (int z = -1; z <= 1; z += 2) {
            slab.Box(p + Ink.V(z * .5f, 1.025f, 0f), Ink.V(.94f, .01f, 1.38f), Ink.Glass);
            slab.Box(p + Ink.V(z * .15f, 1.032f, 0f), Ink.V(.068f, .006f, .38f), Ink.Coal);
            Vector3 fc = p + Ink.V(0f, .53f, z * .774f);
            slab.Box(fc, Ink.V(1.86f, .55f, .012f), Ink.Night);
            // Six slats are spaced .066 apart from -.165 to .165 and pushed .014 outward, so they
            // sit in front of the dark panel.
            for (int i = 0; i < 6; i++) slab.Box(fc + Ink.V(-side * .36f, i * .066f - .165f, z * .014f), Ink.V(.91f, .024f, .027f), Ink.Steel);
            trim.Box(fc + Ink.V(side * .57f, .14f, z * .014f), Ink.V(.39f, .033f, .02f), accent);
        }
        trim.Box(p + Ink.V(-side * 1.043f, .805f, 0f), Ink.V(.012f, .027f, 1.18f), accent);
    }
    /// <summary>
    /// s picks the side: the unit is centred at x = 16*s, z = 28, and side-specific x offsets are
    /// multiplied by s so the two units mirror. home picks honey or iris accents and the labels,
    /// and decides whether the record table is built.
    /// </summary>
    void Apartment(int s, bool home) {
        Vector3 p = Ink.V(16 * s, 0f, 28f);
        Block(p - Vector3.up * .42f, Ink.V(10f, .84f, 16f), Ink.Glass, true);
        Block(p + Vector3.up * 5f, Ink.V(10f, .35f, 16f), Ink.Night, true);
        Block(p + Ink.V(4.85f * s, 2.5f, 0f), Ink.V(.3f, 5f, 16f), Ink.Night, true);
        for (int z = -1; z <= 1; z += 2) {
            Block(p + Ink.V(0f, 2.5f, z * 7.94f), Ink.V(10f, 5f, .28f), Ink.Plate, true);
            // Glass segments 4 deep at z ±6 cover z 4 to 8 at each end of the inner wall, leaving
            // the middle open below the sign plate at height 4.1.
            Block(p + Ink.V(-4.94f * s, 2.5f, 6 * z), Ink.V(.24f, 5f, 4f), Ink.Glass, true);
            Neon(p + Ink.V(-5.1f * s, 2.24f, z * 4), Ink.V(.08f, 4.44f, .086f), Ink.Honey, .28f);
            for (int i = 0; i < 4; i++) Neon(p + Ink.V(i * 1.2f - 2f, 4.8f, z * 4), Ink.V(.055f, .025f, 5.4f), Ink.Honey, .28f);
        }
        slab.Box(p + Ink.V(-4.94f * s, 4.1f, 0f), Ink.V(.34f, 1.65f, 8f), Ink.Plate);
        Label(home ? "17B   /   IONA" : "17A   /   MIRA", p + Ink.V(-5.19f * s, 4.1f, 0f), .59f, home ? Ink.Honey : Ink.Iris, s * 90);
        // Ten storeys stack above the room with h = 5.2 + 2.6*i: i = 0 puts a floor plate at 5.2
        // with its block centred at 6.5, and i = 9 ends at 28.6 + 2.6 = 31.2.
        for (int i = 0; i < 10; i++) {
            float h = 5.2f + i * 2.6f;
            slab.Box(p + Vector3.up * (h + 1.3f), Ink.V(10f, 2.6f, 16f), Ink.Night);
            // Seven panes per storey sit at z = -6, -4, ... 6 on the inner face, each with its own
            // shade from R(.13f, .65f).
            for (int z = 0; z < 7; z++) slab.Box(p + Ink.V(-5.02f * s, h + 1.3f, z * 2 - 6), Ink.V(.11f, 1.55f, 1.75f), Ink.Shade(home ? Ink.Honey : Ink.Iris, R(.13f, .65f)));
            slab.Box(p + Vector3.up * h, Ink.V(10.65f, .23f, 16.46f), Ink.Plate);
            slab.Box(p + Ink.V(0f, h + 1.1f, -8.02f), Ink.V(8f, 1.22f, .14f), Ink.Glass);
            Neon(p + Ink.V(s * 3, h + 1.1f, -8.13f), Ink.V(.15f, 2.6f, .08f), home ? Ink.Honey : Ink.Iris, .28f);
        }
        Label(home ? "17B" : "17A", p + Ink.V(0f, 3f, -8.16f), 1.05f, home ? Ink.Honey : Ink.Iris);
        // Only the unit with home false gets the table at map.Table; its three rings shrink from
        // radius .87 by .15 and rise .24 each.
        if (!home) {
            Vector3 t = map.Table;
            Solid(t + Vector3.down * .35f, Ink.V(1.87f, .85f, 1.87f));
            slab.Hull(t, Ink.V(2f, .14f, 2f), 1f, Ink.Steel, 8, 1, 0);
            slab.Hull(t - Vector3.up * .45f, Ink.V(.5f, .85f, .5f), 1f, Ink.Glass, 8, 1, 0);
            for (int i = 0; i < 3; i++) trim.Arc(t + Vector3.up * (.29f + i * .24f), .87f - .15f * i, .039f, Ink.Iris, 0, 360, false, 48);
            Label("MIRA   /   RECORD 714", t + Vector3.up * 1.54f, .29f, Ink.White, s * 90);
        }
        // Beds sit at x = (4b - 1)*s, that is -s and 3s. Headboard slats 0, 3, 6 and 9 are dark
        // with honey trim, and the six blanket strips alternate plate and glass.
        for (int b = 0; b < 2; b++) {
            Vector3 bed = p + Ink.V((b * 4 - 1) * s, .35f, 5f);
            Block(bed, Ink.V(3f, .7f, 4f), Ink.Night, true);
            slab.Hull(bed + Vector3.up * .5f, Ink.V(3.25f, .36f, 4.3f), .93f, Ink.Steel, 8, 1, 0);
            for (int i = 0; i < 11; i++) {
                Vector3 b2 = bed + Ink.V(i * .29f - 1.45f, 2.34f, 1.87f);
                slab.Box(b2, Ink.V(.26f, 3.25f, .22f), i % 3 == 0 ? Ink.Night : Ink.Glass);
                trim.Box(b2 + Ink.V(.11f, 0, -.121f), Ink.V(.017f, 2.26f, .02f), i % 3 == 0 ? Ink.Honey : Ink.Steel);
            }
            for (int i = 0; i < 6; i++) {
                slab.Box(bed + Ink.V(1.14f - i * .45f, .748f, -.79f), Ink.V(.43f, .08f, 2.13f), i % 2 == 0 ? Ink.Plate : Ink.Glass);
                trim.Box(bed + Ink.V(1.21f - i * .45f, .796f, -1.63f), Ink.V(.42f, .016f, .03f), Ink.Iris);
            }
            slab.Box(bed + Ink.V(0f, .73f, 1.24f), Ink.V(2.2f, .26f, .78f), Ink.White);
            slab.Box(bed + Ink.V(0f, .62f, -.76f), Ink.V(2.86f, .21f, 2.2f), Ink.Iris);
        }
        Block(p + Ink.V(0f, .55f, -6.45f), Ink.V(8f, 1.1f, 2f), Ink.Coal, true);
        for (int i = 0; i < 6; i++) slab.Box(p + Ink.V(i * 1.32f - 3.3f, .51f, -5.41f), Ink.V(1.27f, .88f, .13f), Ink.Plate);
        for (int i = 0; i < 9; i++) slab.Hull(p + Ink.V(R(-3, 3f), 1.28f, -6f), Ink.V(.26f, .4f, .26f), 1f, i % 2 == 0 ? Ink.Honey : Ink.Steel, 8, 1, 0);
        // The screen label is rotated 180 and reads a census line in the home unit and a message
        // line in the other.
        slab.Box(p + Ink.V(0f, 2.54f, -7.72f), Ink.V(6.6f, 2.36f, .14f), Ink.Coal);
        Label(home ? "CENSUS     02  /  02\nREASSIGNED     01" : "NEW MESSAGE\nIONA   /   03:51", p + Ink.V(0f, 2.55f, -7.61f), .46f, Ink.Honey, 180);
        Block(p + Ink.V(3.8f * s, .64f, 0f), Ink.V(1.7f, 1.28f, 4f), Ink.Iris, true);
        slab.Box(p + Ink.V(4.45f * s, 1.34f, 0f), Ink.V(.4f, .88f, 4f), Ink.Glass);
        LightAt(p + Vector3.up * 3f, home ? Ink.Honey : Ink.Iris, 3f, 10f);
    }
    /// <summary>
    /// q and z are the lower and higher of Plan.Y[i] and Plan.Y[i+1], so i must stay below the last
    /// index. The platform starts at Plan.Y[i] and the posts stand at the lower level. Example:
    /// Y[i] = 0 and Y[i+1] = 12 give posts 12 - 0 + 5 = 17 tall.
    /// </summary>
    void Station(int i) {
        int q = Mathf.Min(Plan.Y[i], Plan.Y[i + 1]), z = Mathf.Max(Plan.Y[i], Plan.Y[i + 1]);
        Vector3 a = Ink.V(0f, Plan.Y[i], map.A), c = Ink.V(0f, q, map.A);
        // f is built around its own origin and placed at a, so its boxes move with lifts[i]; the
        // posts go into slab and trim and stay fixed.
        Loom f = new();
        f.Box(Vector3.down * .19f, Ink.V(6f, .38f, 6f), Ink.Plate);
        f.Arc(Vector3.up * .03f, 2.44f, .08f, Ink.Ember, 0, 360, false, 48);
        f.Arc(Vector3.up * .03f, 2.22f, .018f, Ink.White, 0, 360, false, 48);
        for (int x = -1; x <= 1; x += 2) {
            f.Box(Ink.V(x * 2.9f, 1f, 0f), Ink.V(.18f, 2f, 6f), Ink.Glass);
            f.Box(Ink.V(x * 2.9f, 2f, 0f), Ink.V(.22f, .14f, 6f), Ink.Ember);
            for (int s = -1; s <= 1; s += 2) {
                Vector3 post = c + Ink.V(x * 3.12f, 0f, s * 2.86f);
                slab.Bar(post, post + Vector3.up * (z - q + 5), .39f, Ink.Glass);
                trim.Bar(post - Vector3.right * x * .22f, post + Vector3.up * (z - q + 5) - Vector3.right * x * .22f, .088f, Ink.Ember);
            }
        }
        lifts[i] = Put(f, "Elevator " + i, a);
        // These colliders repeat the floor and both side walls in the same local coordinates, with
        // lifts[i] as parent.
        Solid(Vector3.down * .19f, Ink.V(6f, .38f, 6f), lifts[i]);
        for (int x = -1; x <= 1; x += 2) Solid(Ink.V(x * 2.9f, 1f, 0f), Ink.V(.18f, 2f, 6f), lifts[i]);
        Loom gate = new();
        // Twelve panels spaced .5 apart are centred from -2.75 to 2.75, each with an ember strip
        // .13 toward -z.
        for (int k = 0; k < 12; k++) { gate.Box(Ink.V(k * .5f - 2.75f, 0, 0), Ink.V(.48f, 5f, .24f), Ink.Night); gate.Box(Ink.V(k * .5f - 2.75f, 0, -.13f), Ink.V(.03f, 5f, .04f), Ink.Ember); }
        // The seal is placed in world space at the +z edge of the platform's starting position and
        // is not given lifts[i] as parent.
        gates[i] = Put(gate, "Transit seal", a + Ink.V(0f, 2.5f, 2.93f));
        Solid(Vector3.zero, Ink.V(6f, 5f, .24f), gates[i]);
        Loom shut = new();
        for (int k = -6; k <= 6; k++) shut.Box(Ink.V(.45f * k, 0, 0), Ink.V(.057f, 4f, .06f), Ink.Ice);
        shut.Box(Vector3.up * 1.86f, Ink.V(6f, .23f, .15f), Ink.Glass);
        // The rear grille is parented to lifts[i] at local z -2.93, opposite the seal, and starts
        // inactive; shutter is reassigned on each call.
        shutter = Put(shut, "Rear gate", Ink.V(0f, 2f, -2.93f), lifts[i]);
        Solid(Vector3.zero, Ink.V(6f, 4f, .16f), shutter);
        shutter.gameObject.SetActive(false);
        // This collider pair is centred at 2.9, so it spans 1.9 to 3.9 above the pair at 1, while
        // the visible walls stop at 2.
        foreach (int side in new[] { -1, 1 }) Solid(Ink.V(side * 2.9f, 2.9f, 0f), Ink.V(.18f, 2f, 6f), lifts[i]);
        Label("L 01     /     SKYLINE EXPRESS", Ink.V(0f, 0f, -.17f), .43f, Ink.White, 0, gates[i]);
    }
    /// <summary>
    /// A socket is built at map.Marks[i] and a key dial 1.84 above it, stored in consoles[i]. The
    /// colour is white for i = 10, honey for i = 1 and ice otherwise.
    /// </summary>
    void Terminal(int i) {
        Vector3 o = map.Marks[i];
        Color c = i == 10 ? Ink.White : i == 1 ? Ink.Honey : Ink.Ice;
        Loom s = new();
        s.Shell(Vector3.zero, Ink.Plate, 24, (0, .62f, .62f, 0), (.1f, .62f, .62f, 0), (.23f, .38f, .38f, 0), (.89f, .28f, .28f, 0), (1.03f, .42f, .42f, 0));
        // Eight struts at 45-degree steps lean inward from radius .432 at height .2 to .298 at
        // .89, each with a short floor arc at the same angle.
        for (int i2 = 0; i2 < 8; i2++) {
            Vector3 d = Ink.Rad(i2 * Mathf.PI / 4);
            s.Bar(Vector3.up * .2f + d * .432f, Vector3.up * .89f + d * .298f, .023f, c);
            s.Arc(Vector3.up * .033f, 1.42f, .14f, c, i2 * 45, 26, false, 8);
        }
        s.Hull(Vector3.up * 1.08f, Ink.V(.8f, .1f, .8f), 1f, c, 8, 1, 0);
        s.Arc(Vector3.up * .02f, 1.62f, .044f, c, 0, 360, false, 48);
        Put(s, "Socket", o);
        Loom k = new();
        // Four 76-degree arcs at 90-degree steps leave 14-degree gaps. Inside them, three
        // 228-degree arcs are turned 120 degrees apart, and the middle one is white.
        for (int j = 0; j < 4; j++) k.Arc(Vector3.zero, .52f, .05f, c, j * 90, 76, true, 12);
        for (int j = 0; j < 3; j++) k.Arc(Vector3.zero, .32f - j * .083f, .03f, j == 1 ? Ink.White : c, j * 120, 228, true, 36);
        // Ticks every 10 degrees are placed with Sin and Cos in the x-y plane, so the dial stands
        // upright; every third tick reaches .64 instead of .58.
        for (int i2 = 0; i2 < 36; i2++) {
            float a = i2 * Mathf.PI / 18f;
            Vector3 d = Ink.V(Mathf.Sin(a), Mathf.Cos(a), 0f);
            k.Bar(d * .54f, d * (i2 % 3 == 0 ? .64f : .58f), .018f, c);
        }
        k.Arc(Vector3.zero, .076f, .08f, Ink.White, 0, 360, true, 18);
        consoles[i] = Put(k, "Key", o + Vector3.up * 1.84f);
        // Only terminal 2 gets the archway and firewall, 5 beyond the socket in z.
        if (i == 2) {
            for (int side = -1; side <= 1; side += 2) {
                Vector3 p = Ink.V(side * 5, o.y, o.z + 5);
                slab.Bar(p, p + Vector3.up * 5, .86f, Ink.Glass);
                Neon(p + Ink.V(0f, 2.55f, -.45f), Ink.V(.18f, 5f, .04f), Ink.Ember, .28f);
            }
            slab.Box(Ink.V(0f, o.y + 5f, o.z + 5f), Ink.V(11f, .65f, 1.1f), Ink.Plate);
            Label("CIVIC   /   ACCESS", Ink.V(0f, o.y + 5f, o.z + 4.42f), .42f, Ink.White);
            Loom gate = new();
            int w = map.Width(0);
            // Fourteen bars spaced .34 apart run from -2.25 to 2.17 around o.y + 2.45, which is
            // about o.y + .2 to o.y + 4.62. Each bar is w*2 long, so map.Width(0) is used as a
            // half width.
            for (int k2 = 0; k2 < 14; k2++) {
                gate.Box(Ink.V(0f, -2.25f + k2 * .34f, 0), Ink.V(w * 2, .056f, .05f), Ink.Ember);
            }
            // With integer division, i = 2 gives 0 + 3, so the firewall is stored in gates[3].
            int district = i / 3 + 3;
            gates[district] = Put(gate, "Firewall", Ink.V(0f, o.y + 2.45f, o.z + 5f));
            Solid(Vector3.zero, Ink.V(w * 2, 5f, .12f), gates[district]);
        }
    }
    Light LightAt(Vector3 p, Color c, float intensity, float range) {
        Light light = Node("Radiance", p).gameObject.AddComponent<Light>();
        light.color = c; light.intensity = intensity; light.range = range; light.type = LightType.Point;
        return light;
    }
    void Plaza() {
        // Ten rings run from radius 2.8 to 6.13, each 318 degrees long. Each start is turned 37
        // degrees further, so the gaps stagger, and rings 0, 3, 6 and 9 are thicker and ice.
        for (int i = 0; i < 10; i++) {
            float radius = 2.8f + i * .37f;
            trim.Arc(Vector3.up * .046f, radius, i % 3 == 0 ? .08f : .02f, i % 3 == 0 ? Ink.Ice : Ink.Steel, i * 37, 318, false, 80);
        }
        // 64 ticks at pi/32 steps make one turn; every fourth runs to 6.9 instead of 6.12.
        for (int i = 0; i < 64; i++) {
            Vector3 d = Ink.Rad(i * Mathf.PI / 32);
            trim.Bar(d * 5.8f + Vector3.up * .05f, d * (i % 4 == 0 ? 6.9f : 6.12f) + Vector3.up * .05f, .045f, Ink.White);
        }
        Loom scanLoom = new();
        for (int i = 0; i < 6; i++) scanLoom.Arc(Vector3.zero, 3.4f + i * .23f, .105f, i % 2 == 0 ? Ink.Ice : Ink.White, i * 34, 278, false, 96);
        scan = Put(scanLoom, "Spectrometer", Vector3.up * 4f);
        Loom stars = new();
        for (int i = 0; i < 55; i++) {
            // 55 steps of .11424 give about 6.283, so the bars go once around the centre; radius,
            // height, width and alpha each come from an R call.
            Vector3 d = Ink.Rad(i * .11424f) * R(.55f, 3.6f);
            stars.Bar(d, d + Vector3.up * R(6, 65f), R(.017f, .08f), Ink.Alpha(i % 3 == 0 ? Ink.White : Ink.Ice, R(.1f, .9f)));
        }
        beam = Put(stars, "Transfer", material: glow);
        LightAt(Ink.V(1f, 4f, 1f), Ink.Ice, 4f, 12f);
        Label("M E R I D I A N     /     0 1", Ink.V(0f, 9.45f, 16f), .64f, Ink.Ice);
        for (int side = -1; side <= 1; side += 2) {
            slab.Bar(Ink.V(side * 6.4f, 9.45f, 16.1f), Ink.V(side * 10.4f, 6f, 16.1f), .26f, Ink.Glass);
            Neon(Ink.V(side * 6.22f, 9.45f, 15.98f), Ink.V(.09f, 1.4f, .03f), Ink.Ice, .28f);
        }
        slab.Box(Ink.V(0f, 9.45f, 16.1f), Ink.V(13, 1.48f, .18f), Ink.Coal);
    }
    /// <summary>
    /// Street pieces are collected in e and pendant rings in fx, and each Loom becomes one object
    /// at the end.
    /// </summary>
    void District() {
        Loom e = new(), fx = new();
        for (int d = 0; d < Plan.Y.Length; d++) {
            float y = Plan.Y[d], hw = map.Width(d);
            Color trimC = d == 0 ? Ink.Ice : d == 1 ? Ink.Iris : d == 2 ? Ink.Ember : Ink.Honey;
            // Railing sections run every 3 along both edges, from Start + 2 to before Finish - 1,
            // set .31 in from hw. On district 0, the stretch 22 < s < 34 gets none.
            for (int z = -1; z <= 1; z += 2) for (float s = map.Start(d) + 2; s < map.Finish(d) - 1; s += 3) {
                if (d == 0 && s > 22 && s < 34) continue;
                Vector3 b = Ink.V(z * (hw - .31f), y, s);
                e.Box(b + Vector3.up * .86f, Ink.V(.15f, .58f, 2.85f), Ink.Coal);
                // The three rails each step up .108 and forward .48, and their lengths shrink from
                // 2.54 to 1.6 to .66.
                for (int i = 0; i < 3; i++) {
                    Vector3 rail = b + Ink.V(-z * .095f, .61f + i * .108f, .48f * i);
                    e.Box(rail, Ink.V(.035f, .024f, 2.54f - i * .94f), i == 0 ? trimC : Ink.Steel);
                }
                // A mast stands 2.45 outward of the railing, only at even whole s and where
                // map.Fixture accepts that spot. Its post leans 1.1 inward up to height 5, and its
                // arm reaches out to a lamp head at about 9.
                if ((int)s % 2 == 0 && map.Fixture(b.x + z * 2.45f, s)) {
                    Vector3 mast = b + Ink.V(z * 2.45f, 0, 0);
                    e.Bar(mast + Vector3.up * 2f, mast + Ink.V(-z * 1.1f, 5f, 0), .36f, Ink.Night);
                    e.Bar(mast + Vector3.up * 2f + Vector3.back * .19f, mast + Ink.V(-z * 1.1f, 5f, -.19f), .07f, trimC);
                    e.Bar(mast + Ink.V(-z * 1.1f, 5f, 0), mast + Ink.V(z * 2, 9f, 0), .32f, Ink.Steel);
                    e.Box(mast + Ink.V(.45f * z, 8.95f, 0), Ink.V(3.6f, .37f, 1.7f), Ink.Glass);
                }
                Vector3 tile = Ink.V(z * (hw - 1.96f), y + .023f, s);
                // Eight slats .19 apart are turned z*32 degrees, so the two edges mirror; the
                // first slat takes the trim colour.
                for (int i = 0; i < 8; i++) {
                    e.Box(tile + Vector3.forward * (i * .19f - .91f), Ink.V(.54f, .02f, .088f), i == 0 ? trimC : Ink.Plate, Quaternion.Euler(0, z * 32f, 0));
                }
            }
            // Chevrons sit every 12 on the centre line from Start + 8, with three strokes stepping
            // back .31 at shades .66, .48 and .30.
            for (float s = map.Start(d) + 8; s < map.Finish(d) - 4; s += 12f) {
                Vector3 p = Ink.V(0f, y + .041f, s);
                for (int z = -1; z <= 1; z += 2) for (int i = 0; i < 3; i++) e.Bar(p + Ink.V(z * .48f, 0, -i * .31f), p + Ink.V(z * .04f, 0, .39f - i * .31f), .049f, Ink.Shade(trimC, .66f - i * .18f));
            }
        }
        // s matches Apartment's s; the unit whose s equals map.Side gets honey and the other gets
        // iris.
        for (int s = -1; s <= 1; s += 2) {
            Color trimC = s == map.Side ? Ink.Honey : Ink.Iris;
            Vector3 p = Ink.V(s * 16, 0f, 28f);
            for (int f = 0; f < 10; f++) {
                // The rows use Apartment's storey heights, 5.2 + 2.6*f, at z -8.29, just beyond
                // that tower's front glass at -8.02.
                Vector3 row = p + Ink.V(0f, 5.2f + f * 2.6f, -8.29f);
                // Eight windows sit at (w - 3.5)*1.06, from -3.71 to 3.71, each with three dark
                // shapes whose heights come from R.
                for (int w = 0; w < 8; w++) {
                    float x = (w - 3.5f) * 1.06f;
                    e.Box(row + Ink.V(x, 1.1f, 0), Ink.V(.98f, 1.72f, .09f), Ink.Shade(trimC, R(.066f, .51f)));
                    e.Box(row + Ink.V(x, 1.88f, -.049f), Ink.V(.9f, .026f, .028f), trimC);
                    for (int m = 0; m < 3; m++) e.Box(row + Ink.V(x + .24f * m - .24f, .53f, -.085f), Ink.V(.19f, R(.11f, .72f), .07f), Ink.Night);
                }
                e.Box(row + Vector3.up * .08f, Ink.V(9f, .16f, 1.21f), Ink.Coal);
                e.Box(row + Ink.V(0f, .71f, -.62f), Ink.V(9.03f, .044f, .032f), Ink.Steel);
            }
            for (int i = 0; i < 7; i++) {
                Vector3 b = p + Ink.V(s * 4.61f, .25f, i * 2.1f - 6.3f);
                e.Box(b + Vector3.up * 2, Ink.V(.11f, 4.4f, 1.92f), Ink.Shade(Ink.Glass, .7f));
                e.Box(b + Ink.V(-s * .083f, 2f, 1), Ink.V(.065f, 4.29f, .027f), trimC);
                for (int j = 0; j < 4; j++) e.Box(b + Ink.V(-s * .09f, 3 + j * .16f, .44f), Ink.V(.033f, .052f, .72f), Ink.Steel);
            }
            // Three pendants hang at x .77*s with drops of 1.45, 1.78 and 2.11 below 4.84; their
            // glow rings go into fx.
            for (int j = 0; j < 3; j++) {
                Vector3 h = p + Ink.V(s * .77f, 4.84f, 4.58f + j * .67f), l = h + Vector3.down * (1.45f + j * .33f);
                e.Bar(h, l, .036f, Ink.Steel);
                e.Shell(l, trimC, 16, (-.3f, 0, 0, 0), (-.23f, .17f, .17f, 0), (0, .22f, .22f, 0), (.19f, .15f, .15f, 0), (.23f, 0, 0, 0));
                fx.Arc(l, .25f, .09f, trimC, 0, 360, false, 48);
            }
        }
        Put(e, "Street furniture");
        Put(fx, "Pendant", material: glow);
    }
}
