/*
 * Stand-in for the Unity engine's rendering, GUI, physics and post-processing surface: meshes,
 * materials, textures, cameras with real projection math, GUI calls recorded as the text they
 * draw, and Linecast against box colliders. Nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, DefaultHDR = 9, Default = 7 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum EventType { MouseDown, MouseUp, KeyDown = 4, Repaint = 7, Layout = 8 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public sealed class Mesh : Object
    {
        Vector3[] verts = Array.Empty<Vector3>();
        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get => verts; set => verts = value ?? Array.Empty<Vector3>(); }
        public Vector2[] uv { get; set; }
        public Color[] colors { get; set; }
        public Color32[] colors32 { get; set; }
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Bounds bounds { get; set; }
        public void SetVertices(List<Vector3> list) => verts = list.ToArray();
        public void SetColors(List<Color> list) => colors = list.ToArray();
        public void SetColors(List<Color32> list) => colors32 = list.ToArray();
        /// <summary>
        /// The submesh index is ignored and the list replaces the whole triangle array. Unity sets
        /// only the indices of the named submesh.
        /// </summary>
        public void SetTriangles(List<int> list, int submesh, bool calculateBounds = true) { triangles = list.ToArray(); if (calculateBounds) RecalculateBounds(); }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (var v in verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
        /// <summary>
        /// Does nothing, so the mesh stays readable. In Unity, passing true frees the CPU-side copy
        /// after upload.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void MarkDynamic() { }
        public void Clear() { verts = Array.Empty<Vector3>(); triangles = Array.Empty<int>(); colors = null; colors32 = null; uv = null; }
        /// <summary>
        /// A primitive gets only a name and unit bounds, with no vertices or triangles, unlike
        /// Unity's built-in primitive meshes.
        /// </summary>
        internal static Mesh Primitive(PrimitiveType type) { var m = new Mesh { name = type.ToString() }; m.bounds = new Bounds(Vector3.zero, Vector3.one); return m; }
    }

    /// <summary>
    /// mesh returns the shared mesh itself. Unity's MeshFilter.mesh makes a private copy on first
    /// access.
    /// </summary>
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// material returns the shared material itself. Unity's Renderer.material makes a
        /// per-renderer copy on first access.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; }
        /// <summary>The mesh's bounds carried through the object's transform.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var local = mesh ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                var m = transform.localToWorldMatrix;
                var result = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    result.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return result;
            }
        }
    }
    public sealed class MeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new();
        /// <summary>
        /// Any name yields a shader, created on first request. Unity's Shader.Find returns null
        /// when no shader has that name.
        /// </summary>
        public static Shader Find(string name) { if (!found.TryGetValue(name, out var s) || !s) found[name] = s = new Shader { name = name }; return s; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new();
        public Shader shader { get; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; renderQueue = source.renderQueue; mainTexture = source.mainTexture; color = source.color; enableInstancing = source.enableInstancing; foreach (var p in source.values) values[p.Key] = p.Value; }
        public int renderQueue { get; set; } = 2000;
        public Texture mainTexture { get; set; }
        public Color color { get; set; } = Color.white;
        public bool enableInstancing { get; set; }
        public void SetInt(string name, int value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void EnableKeyword(string keyword) => values[keyword] = true;
        public int GetInt(string name) => values.TryGetValue(name, out var v) ? (int)v : 0;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }
    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) { this.width = width; this.height = height; isReadable = true; }
        public bool isReadable { get; internal set; }
        public static Texture2D whiteTexture => white ? white : white = new Texture2D(4, 4) { name = "UnityWhite" };
        internal void Resize(int w, int h) { width = w; height = h; }
    }
    public sealed class RenderTexture : Texture
    {
        bool created;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default) { this.width = width; this.height = height; }
        public bool Create() => created = true;
        public void Release() => created = false;
        public bool IsCreated() => created;
    }

    public sealed class Light : Behaviour { public Color color { get; set; } public float intensity { get; set; } public float range { get; set; } public LightType type { get; set; } }
    public sealed class Font : Object { Material mat; public Material material => mat ??= new Material(Shader.Find("GUI/Text Shader")); }
    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public Font font { get; set; } public int fontSize { get; set; } public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; } public TextAlignment alignment { get; set; } public Color color { get; set; } public string text { get; set; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public readonly Type m_Type0; public RequireComponent(Type type) { m_Type0 = type; } }

    public sealed class Camera : Behaviour
    {
        Matrix4x4? view, projection; float? aspectValue;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public bool allowHDR { get; set; }
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public bool useOcclusionCulling { get; set; } = true;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public float aspect { get => aspectValue ?? (targetTexture ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height); set => aspectValue = value; }
        public void ResetAspect() => aspectValue = null;
        public Matrix4x4 worldToCameraMatrix { get => view ?? Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.localToWorldMatrix.inverse; set => view = value; }
        public Matrix4x4 projectionMatrix { get => projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); set => projection = value; }
        public void ResetProjectionMatrix() => projection = null;
        public void ResetWorldToCameraMatrix() => view = null;
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var eye = worldToCameraMatrix.MultiplyPoint3x4(p);
            var clip = projectionMatrix * new Vector4(eye.x, eye.y, eye.z, 1f);
            float w = Mathf.Abs(clip.w) < 1e-6f ? 1e-6f : clip.w;
            return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -eye.z);
        }
        /// <summary>Replaces the near plane with the given camera-space plane (oblique clipping).</summary>
        public Matrix4x4 CalculateObliqueMatrix(Vector4 plane)
        {
            var m = projectionMatrix;
            var q = m.inverse * new Vector4(Mathf.Sign(plane.x), Mathf.Sign(plane.y), 1f, 1f);
            var c = plane * (2f / Vector4.Dot(plane, q));
            m[2, 0] = c.x - m[3, 0]; m[2, 1] = c.y - m[3, 1]; m[2, 2] = c.z - m[3, 2]; m[2, 3] = c.w - m[3, 3];
            return m;
        }
        public void Render() { }
    }

    public struct RenderParams
    {
        public Material material; public Camera camera; public ShadowCastingMode shadowCastingMode; public bool receiveShadows; public Bounds worldBounds;
        public RenderParams(Material mat) { material = mat; camera = null; shadowCastingMode = ShadowCastingMode.On; receiveShadows = true; worldBounds = default; }
    }
    public static class Graphics { public static void RenderMeshInstanced(RenderParams rp, Mesh mesh, int submesh, Matrix4x4[] instances, int count, int start) { } }
    /// <summary>
    /// Both answers are fixed at true, where Unity reports what the graphics hardware supports.
    /// </summary>
    public static class SystemInfo { public static bool supportsInstancing => true; public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true; }
    public static class GL { public static bool invertCulling { get; set; } }
    /// <summary>
    /// The size is a fixed 1920 by 1080 unless set, and the safe area is always the whole screen.
    /// Unity reads both from the display.
    /// </summary>
    public static class Screen { public static int width { get; set; } = 1920; public static int height { get; set; } = 1080; public static Rect safeArea => new(0, 0, width, height); }

    public sealed class Event { public static Event current { get; set; } = new(); public EventType type { get; set; } = EventType.Layout; }
    public sealed class GUIStyleState { public Color textColor { get; set; } }
    public sealed class GUIContent { public string text; public GUIContent(string text) { this.text = text; } }
    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { wordWrap = other.wordWrap; font = other.font; fontSize = other.fontSize; alignment = other.alignment; normal.textColor = other.normal.textColor; }
        public bool wordWrap { get; set; } public Font font { get; set; } public int fontSize { get; set; } = 13; public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; } = new();
        /// <summary>Lines of roughly half a font size per character, wrapped to the width.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            int lines = 0;
            foreach (var part in (content.text ?? "").Split('\n')) lines += Math.Max(1, (int)Math.Ceiling(part.Length * fontSize * 0.5f / Math.Max(1f, width)));
            return lines * fontSize * 1.2f;
        }
    }
    public sealed class GUISkin { public GUIStyle label { get; } = new(); }
    /// <summary>Immediate-mode GUI: each Label is recorded as the text it draws, cleared every frame.</summary>
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static GUISkin skin { get; } = new();
        public static readonly List<string> Drawn = new();
        internal static void BeginFrame() => Drawn.Clear();
        public static void DrawTexture(Rect position, Texture image, ScaleMode mode = ScaleMode.StretchToFill, bool alphaBlend = true) { }
        public static void Label(Rect position, string text, GUIStyle style) { if (!string.IsNullOrEmpty(text)) Drawn.Add(text); }
    }

    public class Collider : Component { public bool enabled { get; set; } = true; public bool isTrigger { get; set; } }
    public sealed class BoxCollider : Collider { public Vector3 center { get; set; } public Vector3 size { get; set; } = Vector3.one; }
    public sealed class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get; set; }
        public bool isKinematic { get; set; }
    }
    public static class Physics
    {
        /// <summary>Whether the segment meets any enabled box collider on the mask's layers.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -1, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            // Only box colliders are tested. Unity's Linecast also hits sphere, capsule, mesh and
            // other collider types.
            foreach (var box in Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None))
            {
                if (!box.enabled || (layerMask & (1 << box.gameObject.layer)) == 0 || box.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                Vector3 a = box.transform.InverseTransformPoint(start), b = box.transform.InverseTransformPoint(end), d = b - a;
                Vector3 lo = box.center - box.size * 0.5f, hi = box.center + box.size * 0.5f;
                float t0 = 0f, t1 = 1f; bool hit = true;
                for (int i = 0; i < 3 && hit; i++)
                {
                    if (Mathf.Abs(d[i]) < 1e-8f) { if (a[i] < lo[i] || a[i] > hi[i]) hit = false; continue; }
                    float u = (lo[i] - a[i]) / d[i], v = (hi[i] - a[i]) / d[i];
                    if (u > v) (u, v) = (v, u);
                    t0 = Mathf.Max(t0, u); t1 = Mathf.Min(t1, v); if (t0 > t1) hit = false;
                }
                if (hit) return true;
            }
            return false;
        }
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class PostProcessResources : ScriptableObject { }
    public struct LayerMask { public int value; public static implicit operator int(LayerMask m) => m.value; public static implicit operator LayerMask(int v) => new() { value = v }; }
    public sealed class PostProcessLayer : Behaviour
    {
        public enum Antialiasing { None, FastApproximateAntialiasing, SubpixelMorphologicalAntialiasing, TemporalAntialiasing }
        public PostProcessResources resources { get; private set; }
        public void Init(PostProcessResources resources) => this.resources = resources;
        public Transform volumeTrigger { get; set; }
        public LayerMask volumeLayer { get; set; }
        public Antialiasing antialiasingMode { get; set; }
        public bool finalBlitToCameraTarget { get; set; }
    }
    public sealed class PostProcessVolume : Behaviour { public bool isGlobal { get; set; } public float priority { get; set; } public PostProcessProfile sharedProfile { get; set; } }
    public sealed class PostProcessProfile : ScriptableObject
    {
        public readonly List<PostProcessEffectSettings> settings = new();
        /// <summary>
        /// Adding a type already in the list adds a second copy. The post-processing stack's
        /// AddSettings throws when that effect already exists.
        /// </summary>
        public T AddSettings<T>() where T : PostProcessEffectSettings, new() { var s = ScriptableObject.CreateInstance<T>(); settings.Add(s); return s; }
    }
    public class ParameterOverride<T> { public T value; public bool overrideState; public void Override(T x) { overrideState = true; value = x; } }
    public sealed class FloatParameter : ParameterOverride<float> { }
    public sealed class BoolParameter : ParameterOverride<bool> { }
    public sealed class ColorParameter : ParameterOverride<Color> { }
    public enum GradingMode { LowDefinitionRange, HighDefinitionRange, External }
    public sealed class GradingModeParameter : ParameterOverride<GradingMode> { }
    public class PostProcessEffectSettings : ScriptableObject { public BoolParameter enabled = new(); }
    public sealed class Bloom : PostProcessEffectSettings { public FloatParameter intensity = new(), threshold = new(), softKnee = new(), diffusion = new(); }
    public sealed class Vignette : PostProcessEffectSettings { public ColorParameter color = new(); public FloatParameter intensity = new(), smoothness = new(); public BoolParameter rounded = new(); }
    public sealed class ColorGrading : PostProcessEffectSettings { public GradingModeParameter gradingMode = new(); public FloatParameter contrast = new(), saturation = new(); }
}
