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
        public static void Label(Rect r, string text, GUIStyle style) => Record("Label", r, text, style.normal.textColor * color);
        public static void DrawTexture(Rect r, Texture image) => DrawTexture(r, image, ScaleMode.StretchToFill, true);
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode) => DrawTexture(r, image, mode, true);
        // ScaleToFit letterboxes the texture inside the rect at its own aspect.
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend)
        {
            if (image == null) return;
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
        internal T Get<T>(string key, T def) => settings.TryGetValue(key, out var v) ? (T)v : def;
        internal void Set(string key, object value) => settings[key] = value;
        internal override void AfterClone() => settings = new Dictionary<string, object>(settings);
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) => isPlaying = false;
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
            readonly ParticleSystem p; internal MainModule(ParticleSystem p) { this.p = p; }
            public bool loop { get => p.Get("main.loop", true); set => p.Set("main.loop", value); }
            public float duration { get => p.Get("main.duration", 5f); set => p.Set("main.duration", value); }
            public int maxParticles { get => p.Get("main.maxParticles", 1000); set => p.Set("main.maxParticles", value); }
            public MinMaxCurve startLifetime { get => p.Get("main.startLifetime", new MinMaxCurve(5)); set => p.Set("main.startLifetime", value); }
            public MinMaxCurve startSpeed { get => p.Get("main.startSpeed", new MinMaxCurve(5)); set => p.Set("main.startSpeed", value); }
            public MinMaxCurve startSize { get => p.Get("main.startSize", new MinMaxCurve(1)); set => p.Set("main.startSize", value); }
            public MinMaxCurve gravityModifier { get => p.Get("main.gravityModifier", new MinMaxCurve(0)); set => p.Set("main.gravityModifier", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => p.Get("main.simulationSpace", ParticleSystemSimulationSpace.Local); set => p.Set("main.simulationSpace", value); }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem p; internal EmissionModule(ParticleSystem p) { this.p = p; }
            public MinMaxCurve rateOverTime { get => p.Get("emission.rateOverTime", new MinMaxCurve(10)); set => p.Set("emission.rateOverTime", value); }
            public void SetBursts(Burst[] bursts) => p.Set("emission.bursts", (Burst[])bursts.Clone());
        }
        public struct ShapeModule
        {
            readonly ParticleSystem p; internal ShapeModule(ParticleSystem p) { this.p = p; }
            public ParticleSystemShapeType shapeType { get => p.Get("shape.shapeType", ParticleSystemShapeType.Cone); set => p.Set("shape.shapeType", value); }
            public float angle { get => p.Get("shape.angle", 25f); set => p.Set("shape.angle", value); }
            public float radius { get => p.Get("shape.radius", 1f); set => p.Set("shape.radius", value); }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem p; internal SizeOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.Get("size.enabled", false); set => p.Set("size.enabled", value); }
            public MinMaxCurve size { get => p.Get("size.size", new MinMaxCurve(1)); set => p.Set("size.size", value); }
        }
        public struct CollisionModule
        {
            readonly ParticleSystem p; internal CollisionModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.Get("collision.enabled", false); set => p.Set("collision.enabled", value); }
            public ParticleSystemCollisionType type { get => p.Get("collision.type", ParticleSystemCollisionType.Planes); set => p.Set("collision.type", value); }
            public LayerMask collidesWith { get => p.Get("collision.collidesWith", (LayerMask)(-1)); set => p.Set("collision.collidesWith", value); }
            public MinMaxCurve lifetimeLoss { get => p.Get("collision.lifetimeLoss", new MinMaxCurve(0)); set => p.Set("collision.lifetimeLoss", value); }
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
        public int length => k.Length;
        public Keyframe this[int i] => k[i];
        // Cubic Hermite between keys with their tangents; clamped outside.
        public float Evaluate(float t)
        {
            if (k.Length == 0) return 0;
            if (t <= k[0].time) return k[0].value;
            if (t >= k[k.Length - 1].time) return k[k.Length - 1].value;
            int i = 1; while (k[i].time < t) i++;
            Keyframe a = k[i - 1], b = k[i]; float dt = b.time - a.time, s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * a.outTangent * dt + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * b.inTangent * dt;
        }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            float tan = t1 != t0 ? (v1 - v0) / (t1 - t0) : 0;
            return new AnimationCurve(new Keyframe(t0, v0, 0, tan), new Keyframe(t1, v1, tan, 0));
        }
    }

    // Clips hold Transform curves by relative path and property ("m_LocalPosition.x", "m_LocalScale.y",
    // "localEulerAngles.z", "m_LocalRotation.w"); SampleAnimation poses the object at a time. Blank clips pose nothing.
    public sealed class AnimationClip : Object
    {
        readonly List<(string path, string prop, AnimationCurve curve)> curves = new List<(string, string, AnimationCurve)>();
        public float length => curves.Count == 0 ? 0 : curves.Max(c => c.curve.length > 0 ? c.curve[c.curve.length - 1].time : 0);
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) { curves.RemoveAll(c => c.path == relativePath && c.prop == propertyName); curves.Add((relativePath, propertyName, curve)); }
        public void SampleAnimation(GameObject go, float time)
        {
            foreach (var g in curves.GroupBy(c => c.path))
            {
                var t = go.transform;
                foreach (var part in g.Key.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                    t = t ? Enumerable.Range(0, t.childCount).Select(t.GetChild).FirstOrDefault(c => c.name == part) : null;
                if (!t) continue;
                Vector3 p = t.localPosition, s = t.localScale, e = t.localRotation.eulerAngles; var q = t.localRotation; bool euler = false;
                foreach (var c in g)
                {
                    float v = c.curve.Evaluate(time); int axis = "xyzw".IndexOf(c.prop[c.prop.Length - 1]);
                    if (c.prop.StartsWith("m_LocalPosition")) p[axis] = v;
                    else if (c.prop.StartsWith("m_LocalScale")) s[axis] = v;
                    else if (c.prop.StartsWith("localEulerAngles")) { e[axis] = v; euler = true; }
                    else if (c.prop.StartsWith("m_LocalRotation")) q[axis] = v;
                }
                t.localPosition = p; t.localScale = s; t.localRotation = euler ? Quaternion.Euler(e) : q;
            }
        }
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
        public IEnumerator GetEnumerator() => states.ToArray().GetEnumerator();
        public void AddClip(AnimationClip c, string name) { states.RemoveAll(s => s.name == name); states.Add(new AnimationState { name = name, clip = c }); }
        public void Stop() { }
        internal override void AfterClone() => states = states.Select(s => new AnimationState { name = s.name, clip = s.clip }).ToList();
    }

    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips = new AnimationClip[0]; }
    // States are the controller's clips, by name hash.
    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public int currentStateHash { get; private set; }
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? "")) { crc ^= b; for (int i = 0; i < 8; i++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1)); }
            return (int)~crc;
        }
        public bool HasState(int layer, int stateID) => runtimeAnimatorController && runtimeAnimatorController.animationClips.Any(c => c && StringToHash(c.name) == stateID);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) => currentStateHash = stateHashName;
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
