// Stand-in for Unity (UnityEngine): GUI records, particle settings, animation clips/curves, AssetBundle (placeholder text bundle).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public sealed class GUIStyleState { public Color textColor = Color.white; }
    public sealed class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public TextAnchor alignment;
        public int fontSize;
        public bool wordWrap;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { normal = new GUIStyleState { textColor = other.normal.textColor }; alignment = other.alignment; fontSize = other.fontSize; wordWrap = other.wordWrap; }
    }
    public sealed class GUISkin { public GUIStyle label = new GUIStyle { wordWrap = true }; }

    // One thing an OnGUI pass drew: kind (Label or DrawTexture), rect, text or texture name, colour, GUI.depth.
    public struct GUIDraw
    {
        public string kind, text;
        public Rect rect;
        public Color color;
        public int depth;
        public override string ToString() => $"{kind} {rect} \"{text}\" {color} depth {depth}";
    }

    public static class GUI
    {
        // What the last frame's OnGUI pass drew.
        public static readonly List<GUIDraw> Drawn = new List<GUIDraw>();
        public static Color color = Color.white;
        public static int depth;
        public static GUISkin skin { get; } = new GUISkin();
        internal static void BeginFrame() => Drawn.Clear();
        internal static void Reset() { Drawn.Clear(); color = Color.white; depth = 0; }
        static void Record(string kind, Rect r, string text, Color c) => Drawn.Add(new GUIDraw { kind = kind, rect = r, text = text, color = c, depth = depth });
        public static void Label(Rect r, string text) => Label(r, text, skin.label);
        /// <summary>
        /// Records the label in Drawn instead of drawing it, and works outside an OnGUI pass too;
        /// the recorded colour is the style's text colour multiplied by GUI.color, and only the
        /// text colour, not the style's alignment, size or wrapping, is kept.
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle style) => Record("Label", r, text, style.normal.textColor * color);
        public static void DrawTexture(Rect r, Texture image) => DrawTexture(r, image, ScaleMode.StretchToFill, true);
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode) => DrawTexture(r, image, mode, true);
        // ScaleToFit letterboxes the texture inside the rect at its own aspect.
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend)
        {
            if (image == null) return;
            // Only ScaleToFit changes the recorded rect here. ScaleAndCrop is recorded with the
            // full rect just like StretchToFill, whereas Unity crops the texture to fill the rect.
            // alphaBlend is ignored.
            if (mode == ScaleMode.ScaleToFit && r.height > 0)
            {
                float aspect = (float)image.width / image.height;
                if (r.width / r.height > aspect) { float w = r.height * aspect; r = new Rect(r.x + (r.width - w) / 2, r.y, w, r.height); }
                else { float h = r.width / aspect; r = new Rect(r.x, r.y + (r.height - h) / 2, r.width, h); }
            }
            Record("DrawTexture", r, image.name, color);
        }
    }

    // Particle systems keep their settings; the modules are views that write through to their system.
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }
    public enum ParticleSystemCollisionType { Planes, World }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        internal Dictionary<string, object> settings = new Dictionary<string, object>();
        internal void Set(string key, object value) => settings[key] = value;
        internal override void AfterClone() => settings = new Dictionary<string, object>(settings);
        /// <summary>
        /// Play and Stop do nothing in this stub, so no particles are emitted or simulated, unlike
        /// in Unity.
        /// </summary>
        public void Play() { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) { }
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public CollisionModule collision => new CollisionModule(this);

        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { constantMin = constantMax = constant; curveMultiplier = 1; }
            public MinMaxCurve(float min, float max) : this() { constantMin = min; constantMax = max; curveMultiplier = 1; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
        }
        public struct Burst
        {
            public float time; public short minCount, maxCount;
            public Burst(float time, short count) { this.time = time; minCount = maxCount = count; }
        }
        public struct MainModule
        {
            /// <summary>
            /// Module properties here are write-only and only store the value under a string key in
            /// the owning system's settings; Unity's modules can also be read back.
            /// </summary>
            readonly ParticleSystem p; internal MainModule(ParticleSystem p) { this.p = p; }
            public bool loop { set => p.Set("main.loop", value); }
            public float duration { set => p.Set("main.duration", value); }
            public int maxParticles { set => p.Set("main.maxParticles", value); }
            public MinMaxCurve startLifetime { set => p.Set("main.startLifetime", value); }
            public MinMaxCurve startSpeed { set => p.Set("main.startSpeed", value); }
            public MinMaxCurve startSize { set => p.Set("main.startSize", value); }
            public MinMaxCurve gravityModifier { set => p.Set("main.gravityModifier", value); }
            public ParticleSystemSimulationSpace simulationSpace { set => p.Set("main.simulationSpace", value); }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem p; internal EmissionModule(ParticleSystem p) { this.p = p; }
            public MinMaxCurve rateOverTime { set => p.Set("emission.rateOverTime", value); }
            public void SetBursts(Burst[] bursts) => p.Set("emission.bursts", (Burst[])bursts.Clone());
        }
        public struct ShapeModule
        {
            readonly ParticleSystem p; internal ShapeModule(ParticleSystem p) { this.p = p; }
            public ParticleSystemShapeType shapeType { set => p.Set("shape.shapeType", value); }
            public float angle { set => p.Set("shape.angle", value); }
            public float radius { set => p.Set("shape.radius", value); }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem p; internal SizeOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { set => p.Set("size.enabled", value); }
            public MinMaxCurve size { set => p.Set("size.size", value); }
        }
        public struct CollisionModule
        {
            readonly ParticleSystem p; internal CollisionModule(ParticleSystem p) { this.p = p; }
            public bool enabled { set => p.Set("collision.enabled", value); }
            public ParticleSystemCollisionType type { set => p.Set("collision.type", value); }
            public LayerMask collidesWith { set => p.Set("collision.collidesWith", value); }
            public MinMaxCurve lifetimeLoss { set => p.Set("collision.lifetimeLoss", value); }
        }
    }
    public sealed class ParticleSystemRenderer : Renderer { }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }
    public sealed class AnimationCurve
    {
        readonly Keyframe[] k;
        public AnimationCurve(params Keyframe[] keys) { k = keys.OrderBy(x => x.time).ToArray(); }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            float tan = t1 != t0 ? (v1 - v0) / (t1 - t0) : 0;
            return new AnimationCurve(new Keyframe(t0, v0, 0, tan), new Keyframe(t1, v1, tan, 0));
        }
    }

    // Clips are blank (no curves): 0 s long, and SampleAnimation poses nothing.
    public sealed class AnimationClip : Object
    {
        public float length => 0;
        public void SampleAnimation(GameObject go, float time) { }
    }

    public enum AnimationCullingType { AlwaysAnimate, BasedOnRenderers }
    public sealed class AnimationState
    {
        public string name; public AnimationClip clip;
        public float length => clip ? clip.length : 0;
    }
    public sealed class Animation : Behaviour, IEnumerable
    {
        List<AnimationState> states = new List<AnimationState>();
        public AnimationCullingType cullingType;
        /// <summary>
        /// states is never filled in this stub, so enumerating an Animation yields nothing, whereas
        /// Unity yields an AnimationState for each clip on the component. Stop does nothing.
        /// </summary>
        public IEnumerator GetEnumerator() => states.ToArray().GetEnumerator();
        public void Stop() { }
    }

    // No controller: the animator has no states.
    public sealed class Animator : Behaviour
    {
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? "")) { crc ^= b; for (int i = 0; i < 8; i++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1)); }
            return (int)~crc;
        }
        public bool HasState(int layer, int stateID) => false;
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) { }
    }

    // The placeholder bundle is a text file listing one asset path per line. LoadAsset gives a blank asset of the
    // asked type named after the asset (file name without extension) when the path or its file name is listed
    // (case-insensitive), else null; the same asset comes back on later loads. GameObjects are prefabs.
    public sealed class AssetBundle : Object
    {
        static readonly Dictionary<string, AssetBundle> loaded = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);
        readonly string[] paths;
        readonly Dictionary<(string, Type), Object> made = new Dictionary<(string, Type), Object>();
        AssetBundle(string[] paths) { this.paths = paths; }
        public static AssetBundle LoadFromFile(string path)
        {
            var full = Path.GetFullPath(path);
            // Loading the same full path again returns the cached bundle here. Unity instead
            // reports that a bundle with the same files is already loaded and returns null.
            if (loaded.TryGetValue(full, out var b)) return b;
            if (!File.Exists(full)) { Debug.LogError($"Unable to open archive file: {path}"); return null; }
            return loaded[full] = new AssetBundle(File.ReadAllLines(full).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray()) { name = Path.GetFileName(full) };
        }
        public T LoadAsset<T>(string name) where T : Object
        {
            var path = paths.FirstOrDefault(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase))
                ?? paths.FirstOrDefault(p => string.Equals(Path.GetFileNameWithoutExtension(p), name, StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase));
            if (path == null) return null;
            if (made.TryGetValue((path, typeof(T)), out var o) && o) return (T)o;
            o = Blank(typeof(T), Path.GetFileNameWithoutExtension(path));
            if (o != null) made[(path, typeof(T))] = o;
            return o as T;
        }
        static Object Blank(Type t, string name)
        {
            Object o;
            if (t == typeof(GameObject)) { using (EngineLoop.Prefabs()) o = new GameObject(name); }
            else if (t == typeof(Texture2D) || t == typeof(Texture)) o = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            else if (t == typeof(Sprite)) o = new Sprite { texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name } };
            else if (t == typeof(Material)) o = new Material(Shader.Find("Standard"));
            else if (t == typeof(Shader)) o = new Shader();
            else if (typeof(ScriptableObject).IsAssignableFrom(t)) o = ScriptableObject.CreateInstance(t);
            else if (!t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null && !typeof(Component).IsAssignableFrom(t)) o = (Object)Activator.CreateInstance(t);
            else return null;
            o.name = name;
            return o;
        }
    }
}
