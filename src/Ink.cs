/*
 * Palette and small vector helpers used by the mesh code; C unpacks 0xRRGGBB, so C(0xff392a) gives
 * red 255, green 57, blue 42, fully opaque.
 */
using UnityEngine;

namespace JalbeVex
{

    internal static class Ink
    {
        public static Color C(int n) => (Color)new Color32((byte)(n >> 16), (byte)(n >> 8), (byte)n, 255);
        /// <summary>
        /// Scales only RGB and keeps alpha; factors above 1 can push channels past 1.
        /// </summary>
        public static Color Shade(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a);
        public static Color Alpha(Color c, float f) => new Color(c.r, c.g, c.b, f);
        public static Vector3 V(float x, float y, float z) => new(x, y, z);
        /// <summary>
        /// Unit vector in the XZ plane: 0 points along +Z, π/2 along +X.
        /// </summary>
        public static Vector3 Rad(float a) => V(Mathf.Sin(a), 0, Mathf.Cos(a));
        public static readonly Color Night = C(0x091422), Glass = C(0x1a3548), Plate = C(0x253e51);
        public static readonly Color Coal = C(0x0a0c17), Mist = C(0x264561), White = C(0xd3fcff), Ice = C(0x36eaff), Ember = C(0xff392a);
        public static readonly Color Honey = C(0xffae57), Iris = C(0x9174ff), Steel = C(0x7495a7);
    }

}
