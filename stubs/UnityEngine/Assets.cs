// Stand-in for Unity (UnityEngine): GUI records, particles, animation, AssetBundle (placeholder text bundle), TextAsset.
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
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }

    public sealed class Font : Object { public Font() { } public Font(string name) { this.name = name; } }
    public sealed class RectOffset { public int left, right, top, bottom; public RectOffset() { } public RectOffset(int l, int r, int t, int b) { left = l; right = r; top = t; bottom = b; } public int horizontal => left + right; public int vertical => top + bottom; }
    public sealed class GUIStyleState { public Color textColor = Color.white; public Texture2D background; }
    public sealed class GUIContent
    {
        public string text, tooltip; public Texture image;
        public GUIContent() { } public GUIContent(string text) { this.text = text; } public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public static GUIContent none => new GUIContent("");
    }
    public sealed class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public Font font;
        public bool wordWrap, richText = true, stretchWidth, stretchHeight;
        public TextClipping clipping;
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset();
        public float fixedWidth, fixedHeight;
        public string name = "";
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; font = other.font; wordWrap = other.wordWrap; richText = other.richText;
            clipping = other.clipping; padding = other.padding; margin = other.margin; name = other.name;
        }
        public static GUIStyle none => new GUIStyle();
        float Size => fontSize > 0 ? fontSize : 13;
        public Vector2 CalcSize(GUIContent c) => new Vector2((c.text ?? "").Length * Size * 0.55f + padding.horizontal, Size * 1.3f + padding.vertical);
        public float CalcHeight(GUIContent c, float width)
        {
            float w = CalcSize(c).x; int lines = wordWrap && width > 0 ? Math.Max(1, (int)Math.Ceiling(w / width)) : 1;
            return lines * Size * 1.3f + padding.vertical;
        }
        public float lineHeight => Size * 1.3f;
    }
    public sealed class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle { name = "label", wordWrap = true }, box = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter },
            button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter }, textField = new GUIStyle { name = "textfield" };
        public Font font;
    }

    // What one OnGUI pass drew: kind (Label, DrawTexture, Box, Button), rect, text or texture name, colour and depth.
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
        public static readonly List<GUIDraw> Drawn = new List<GUIDraw>();
        public static Color color = Color.white, backgroundColor = Color.white, contentColor = Color.white;
        public static int depth;
        public static bool enabled = true, changed;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin { get; set; } = new GUISkin();
        internal static void BeginFrame() => Drawn.Clear();
        internal static void Reset() { Drawn.Clear(); color = backgroundColor = contentColor = Color.white; depth = 0; enabled = true; matrix = Matrix4x4.identity; skin = new GUISkin(); }
        static void Record(string kind, Rect r, string text, Color c) => Drawn.Add(new GUIDraw { kind = kind, rect = r, text = text, color = c, depth = depth });
        public static void Label(Rect r, string text) => Label(r, text, skin.label);
        public static void Label(Rect r, string text, GUIStyle style) => Record("Label", r, text, (style ?? skin.label).normal.textColor * color * contentColor);
        public static void Label(Rect r, GUIContent content) => Label(r, content, skin.label);
        public static void Label(Rect r, GUIContent content, GUIStyle style) { if (content.image) DrawTexture(r, content.image); else Label(r, content.text, style); }
        public static void Label(Rect r, Texture image) => DrawTexture(r, image);
        public static void DrawTexture(Rect r, Texture image) => DrawTexture(r, image, ScaleMode.StretchToFill, true, 0);
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode) => DrawTexture(r, image, mode, true, 0);
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend) => DrawTexture(r, image, mode, alphaBlend, 0);
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend, float imageAspect)
        {
            if (image == null) return;
            if (mode == ScaleMode.ScaleToFit && image.width > 0 && image.height > 0)
            {
                float aspect = imageAspect > 0 ? imageAspect : (float)image.width / image.height, ra = r.width / r.height;
                if (ra > aspect) { float w = r.height * aspect; r = new Rect(r.x + (r.width - w) / 2, r.y, w, r.height); }
                else { float h = r.width / aspect; r = new Rect(r.x, r.y + (r.height - h) / 2, r.width, h); }
            }
            Record("DrawTexture", r, image.name, color);
        }
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords) => DrawTexture(r, image);
        public static void Box(Rect r, string text) => Record("Box", r, text, color * backgroundColor);
        public static void Box(Rect r, string text, GUIStyle style) => Box(r, text);
        public static bool Button(Rect r, string text) { Record("Button", r, text, color * backgroundColor); return false; }
        public static bool Button(Rect r, string text, GUIStyle style) => Button(r, text);
    }

    // Particle systems keep their settings; modules are views that write through to the system.
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 7, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, Rectangle = 18 }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        internal Dictionary<string, object> settings = new Dictionary<string, object>();
        internal T Get<T>(string key, T def) => settings.TryGetValue(key, out var v) ? (T)v : def;
        internal void Set(string key, object value) => settings[key] = value;
        internal override void AfterClone() => settings = new Dictionary<string, object>(settings);
        bool playing, emitting;
        float playStarted;
        public bool isPlaying => playing;
        public bool isEmitting => emitting;
        public bool isStopped => !playing;
        public bool isPaused { get; private set; }
        public float time => playing ? Time.time - playStarted : 0;
        public int particleCount { get; private set; }
        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            playing = emitting = true; isPaused = false; playStarted = Time.time;
            particleCount = Math.Min(Get("main.maxParticles", 1000), Get("emission.bursts", new Burst[0]).Sum(b => (int)b.maxCount) + particleCount);
            if (withChildren) foreach (var c in GetComponentsInChildren<ParticleSystem>(true)) if (c != this) c.Play(false);
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior)
        {
            emitting = false; if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) { playing = false; particleCount = 0; }
            if (withChildren) foreach (var c in GetComponentsInChildren<ParticleSystem>(true)) if (c != this) c.Stop(false, behavior);
        }
        public void Pause(bool withChildren = true) => isPaused = true;
        public void Clear(bool withChildren = true) => particleCount = 0;
        public void Emit(int count) { playing = true; particleCount = Math.Min(Get("main.maxParticles", 1000), particleCount + count); }
        public void Simulate(float t, bool withChildren = true, bool restart = true) { }
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public CollisionModule collision => new CollisionModule(this);

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve, curveMin, curveMax;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constantMin = constantMax = constant; curveMultiplier = 1; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; constant = max; curveMultiplier = 1; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; constant = multiplier; }
            public float Evaluate(float time, float lerp = 1) => mode switch
            {
                ParticleSystemCurveMode.Constant => constant,
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, lerp),
                _ => curve != null ? curve.Evaluate(time) * curveMultiplier : curveMultiplier
            };
            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
        }
        public struct MinMaxGradient { public Color color, colorMin, colorMax; public Gradient gradient; public MinMaxGradient(Color c) : this() { color = colorMin = colorMax = c; } public MinMaxGradient(Gradient g) : this() { gradient = g; } public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c); }
        public struct Burst
        {
            public float time; public short minCount, maxCount; public int cycleCount; public float repeatInterval;
            public Burst(float time, short count) { this.time = time; minCount = maxCount = count; cycleCount = 1; repeatInterval = 0.01f; }
            public Burst(float time, short min, short max) { this.time = time; minCount = min; maxCount = max; cycleCount = 1; repeatInterval = 0.01f; }
            public MinMaxCurve count { get => new MinMaxCurve(minCount, maxCount); set { minCount = (short)value.constantMin; maxCount = (short)value.constantMax; } }
        }
        public struct MainModule
        {
            readonly ParticleSystem p; internal MainModule(ParticleSystem p) { this.p = p; }
            public bool loop { get => p.Get("main.loop", true); set => p.Set("main.loop", value); }
            public bool playOnAwake { get => p.Get("main.playOnAwake", true); set => p.Set("main.playOnAwake", value); }
            public bool prewarm { get => p.Get("main.prewarm", false); set => p.Set("main.prewarm", value); }
            public float duration { get => p.Get("main.duration", 5f); set => p.Set("main.duration", value); }
            public int maxParticles { get => p.Get("main.maxParticles", 1000); set => p.Set("main.maxParticles", value); }
            public MinMaxCurve startLifetime { get => p.Get("main.startLifetime", new MinMaxCurve(5)); set => p.Set("main.startLifetime", value); }
            public MinMaxCurve startSpeed { get => p.Get("main.startSpeed", new MinMaxCurve(5)); set => p.Set("main.startSpeed", value); }
            public MinMaxCurve startSize { get => p.Get("main.startSize", new MinMaxCurve(1)); set => p.Set("main.startSize", value); }
            public MinMaxCurve startRotation { get => p.Get("main.startRotation", new MinMaxCurve(0)); set => p.Set("main.startRotation", value); }
            public MinMaxCurve startDelay { get => p.Get("main.startDelay", new MinMaxCurve(0)); set => p.Set("main.startDelay", value); }
            public MinMaxCurve gravityModifier { get => p.Get("main.gravityModifier", new MinMaxCurve(0)); set => p.Set("main.gravityModifier", value); }
            public float gravityModifierMultiplier { get => gravityModifier.constant; set => gravityModifier = value; }
            public MinMaxGradient startColor { get => p.Get("main.startColor", new MinMaxGradient(Color.white)); set => p.Set("main.startColor", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => p.Get("main.simulationSpace", ParticleSystemSimulationSpace.Local); set => p.Set("main.simulationSpace", value); }
            public ParticleSystemScalingMode scalingMode { get => p.Get("main.scalingMode", ParticleSystemScalingMode.Local); set => p.Set("main.scalingMode", value); }
            public float simulationSpeed { get => p.Get("main.simulationSpeed", 1f); set => p.Set("main.simulationSpeed", value); }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem p; internal EmissionModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.Get("emission.enabled", true); set => p.Set("emission.enabled", value); }
            public MinMaxCurve rateOverTime { get => p.Get("emission.rateOverTime", new MinMaxCurve(10)); set => p.Set("emission.rateOverTime", value); }
            public MinMaxCurve rateOverDistance { get => p.Get("emission.rateOverDistance", new MinMaxCurve(0)); set => p.Set("emission.rateOverDistance", value); }
            public int burstCount { get => p.Get("emission.bursts", new Burst[0]).Length; set { } }
            public void SetBursts(Burst[] bursts) => p.Set("emission.bursts", (Burst[])bursts.Clone());
            public int GetBursts(Burst[] bursts) { var b = p.Get("emission.bursts", new Burst[0]); Array.Copy(b, bursts, Math.Min(b.Length, bursts.Length)); return b.Length; }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem p; internal ShapeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.Get("shape.enabled", true); set => p.Set("shape.enabled", value); }
            public ParticleSystemShapeType shapeType { get => p.Get("shape.shapeType", ParticleSystemShapeType.Cone); set => p.Set("shape.shapeType", value); }
            public float angle { get => p.Get("shape.angle", 25f); set => p.Set("shape.angle", value); }
            public float radius { get => p.Get("shape.radius", 1f); set => p.Set("shape.radius", value); }
            public float arc { get => p.Get("shape.arc", 360f); set => p.Set("shape.arc", value); }
            public Vector3 scale { get => p.Get("shape.scale", Vector3.one); set => p.Set("shape.scale", value); }
            public Vector3 position { get => p.Get("shape.position", Vector3.zero); set => p.Set("shape.position", value); }
            public Vector3 rotation { get => p.Get("shape.rotation", Vector3.zero); set => p.Set("shape.rotation", value); }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem p; internal SizeOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.Get("size.enabled", false); set => p.Set("size.enabled", value); }
            public MinMaxCurve size { get => p.Get("size.size", new MinMaxCurve(1)); set => p.Set("size.size", value); }
            public float sizeMultiplier { get => size.curveMultiplier; set { var s = size; s.curveMultiplier = value; size = s; } }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem p; internal ColorOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.Get("color.enabled", false); set => p.Set("color.enabled", value); }
            public MinMaxGradient color { get => p.Get("color.color", new MinMaxGradient(Color.white)); set => p.Set("color.color", value); }
        }
        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem p; internal VelocityOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.Get("velocity.enabled", false); set => p.Set("velocity.enabled", value); }
            public MinMaxCurve x { get => p.Get("velocity.x", new MinMaxCurve(0)); set => p.Set("velocity.x", value); }
            public MinMaxCurve y { get => p.Get("velocity.y", new MinMaxCurve(0)); set => p.Set("velocity.y", value); }
            public MinMaxCurve z { get => p.Get("velocity.z", new MinMaxCurve(0)); set => p.Set("velocity.z", value); }
            public ParticleSystemSimulationSpace space { get => p.Get("velocity.space", ParticleSystemSimulationSpace.Local); set => p.Set("velocity.space", value); }
        }
        public struct CollisionModule
        {
            readonly ParticleSystem p; internal CollisionModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.Get("collision.enabled", false); set => p.Set("collision.enabled", value); }
            public ParticleSystemCollisionType type { get => p.Get("collision.type", ParticleSystemCollisionType.Planes); set => p.Set("collision.type", value); }
            public LayerMask collidesWith { get => p.Get("collision.collidesWith", (LayerMask)(-1)); set => p.Set("collision.collidesWith", value); }
            public MinMaxCurve lifetimeLoss { get => p.Get("collision.lifetimeLoss", new MinMaxCurve(0)); set => p.Set("collision.lifetimeLoss", value); }
            public MinMaxCurve bounce { get => p.Get("collision.bounce", new MinMaxCurve(1)); set => p.Set("collision.bounce", value); }
            public MinMaxCurve dampen { get => p.Get("collision.dampen", new MinMaxCurve(0)); set => p.Set("collision.dampen", value); }
        }
    }
    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public Mesh mesh;
        public float minParticleSize, maxParticleSize = 0.5f, lengthScale = 2, velocityScale;
        public Material trailMaterial;
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
        public Color Evaluate(float t)
        {
            Color c = Sample(colorKeys.Select(k => (k.time, (Vector4)k.color)).ToArray(), t);
            c.a = Sample(alphaKeys.Select(k => (k.time, new Vector4(k.alpha, 0, 0, 0))).ToArray(), t).x;
            return c;
        }
        static Vector4 Sample((float time, Vector4 v)[] keys, float t)
        {
            if (keys.Length == 0) return Vector4.one;
            if (t <= keys[0].time) return keys[0].v;
            for (int i = 1; i < keys.Length; i++) if (t <= keys[i].time) return Vector4.Lerp(keys[i - 1].v, keys[i].v, (t - keys[i - 1].time) / Math.Max(1e-6f, keys[i].time - keys[i - 1].time));
            return keys[keys.Length - 1].v;
        }
    }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }

    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }
    public sealed class AnimationCurve
    {
        Keyframe[] k;
        public AnimationCurve(params Keyframe[] keys) { k = (keys ?? new Keyframe[0]).OrderBy(x => x.time).ToArray(); }
        public Keyframe[] keys { get => (Keyframe[])k.Clone(); set => k = value.OrderBy(x => x.time).ToArray(); }
        public int length => k.Length;
        public Keyframe this[int i] => k[i];
        public WrapMode preWrapMode, postWrapMode;
        public int AddKey(float time, float value) { k = k.Append(new Keyframe(time, value)).OrderBy(x => x.time).ToArray(); return Array.FindIndex(k, x => x.time == time); }
        // Cubic Hermite between keys, using each key's tangents.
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
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        public static AnimationCurve Constant(float t0, float t1, float v) => new AnimationCurve(new Keyframe(t0, v), new Keyframe(t1, v));
    }

    // Clips hold Transform curves ("m_LocalPosition.x", "localEulerAnglesRaw.y", "m_LocalScale.z", "m_LocalRotation.w") by relative path.
    public sealed class AnimationClip : Object
    {
        internal readonly List<(string path, Type type, string prop, AnimationCurve curve)> curves = new List<(string, Type, string, AnimationCurve)>();
        float? len;
        public float frameRate = 30;
        public bool legacy;
        public WrapMode wrapMode;
        public bool empty => curves.Count == 0;
        public float length { get => len ?? (curves.Count == 0 ? 0 : curves.Max(c => c.curve.length > 0 ? c.curve[c.curve.length - 1].time : 0)); set => len = value; }
        public Bounds localBounds;
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) { curves.RemoveAll(c => c.path == relativePath && c.prop == propertyName); if (curve != null) curves.Add((relativePath, type, propertyName, curve)); }
        public void ClearCurves() => curves.Clear();
        public void SampleAnimation(GameObject go, float time)
        {
            foreach (var g in curves.GroupBy(c => c.path))
            {
                var t = string.IsNullOrEmpty(g.Key) ? go.transform : go.transform.Find(g.Key);
                if (!t) continue;
                Vector3 p = t.localPosition, s = t.localScale, e = t.localEulerAngles; var q = t.localRotation; bool euler = false, quat = false;
                foreach (var c in g)
                {
                    float v = c.curve.Evaluate(time); string prop = c.prop; int axis = "xyzw".IndexOf(prop[prop.Length - 1]);
                    if (prop.StartsWith("m_LocalPosition")) p[axis] = v;
                    else if (prop.StartsWith("m_LocalScale")) s[axis] = v;
                    else if (prop.StartsWith("localEulerAngles")) { e[axis] = v; euler = true; }
                    else if (prop.StartsWith("m_LocalRotation")) { q[axis] = v; quat = true; }
                }
                t.localPosition = p; t.localScale = s;
                if (euler) t.localEulerAngles = e; else if (quat) t.localRotation = q;
            }
        }
        internal override void AfterAssetClone() { }
    }

    public enum AnimationCullingType { AlwaysAnimate, BasedOnRenderers, BasedOnClipBounds, BasedOnUserBounds }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }
    public sealed class AnimationState
    {
        public string name; public AnimationClip clip;
        public float time, speed = 1, weight, normalizedSpeed = 1;
        public bool enabled;
        public int layer;
        public WrapMode wrapMode;
        public float length => clip ? clip.length : 0;
        public float normalizedTime { get => length > 0 ? time / length : 0; set => time = value * length; }
    }
    public sealed class Animation : Behaviour, IEnumerable
    {
        List<AnimationState> states = new List<AnimationState>();
        public AnimationClip clip;
        public bool playAutomatically = true, animatePhysics;
        public WrapMode wrapMode;
        public AnimationCullingType cullingType;
        public bool isPlaying => states.Any(s => s.enabled);
        public int GetClipCount() => states.Count;
        public AnimationState this[string name] => states.FirstOrDefault(s => s.name == name);
        public IEnumerator GetEnumerator() => states.ToArray().GetEnumerator();
        public void AddClip(AnimationClip c, string name) { RemoveClip(name); states.Add(new AnimationState { name = name, clip = c, wrapMode = c.wrapMode }); }
        public void RemoveClip(string name) => states.RemoveAll(s => s.name == name);
        public void RemoveClip(AnimationClip c) => states.RemoveAll(s => s.clip == c);
        public bool Play() => clip && Play(clip.name);
        public bool Play(string name) { var s = this[name]; if (s == null) return false; foreach (var o in states) o.enabled = false; s.enabled = true; s.time = 0; s.weight = 1; return true; }
        public bool Play(string name, PlayMode mode) => Play(name);
        public void CrossFade(string name, float fadeLength = 0.3f) => Play(name);
        public void Stop() { foreach (var s in states) { s.enabled = false; s.time = 0; } }
        public void Stop(string name) { var s = this[name]; if (s != null) { s.enabled = false; s.time = 0; } }
        public bool IsPlaying(string name) => this[name]?.enabled ?? false;
        public void Sample() { foreach (var s in states) if (s.enabled && s.clip) s.clip.SampleAnimation(gameObject, s.time); }
        internal override void AfterClone() => states = states.Select(s => new AnimationState { name = s.name, clip = s.clip, time = s.time, speed = s.speed, weight = s.weight, enabled = s.enabled, wrapMode = s.wrapMode }).ToList();
    }

    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips = new AnimationClip[0]; }
    public sealed class Avatar : Object { public bool isHuman, isValid = true; }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public struct AnimatorStateInfo
    {
        public int fullPathHash, shortNameHash; public float normalizedTime, length, speed;
        public bool IsName(string name) => Animator.StringToHash(name) == shortNameHash || Animator.StringToHash(name) == fullPathHash;
    }
    public sealed class Animator : Behaviour
    {
        Dictionary<int, object> parameters = new Dictionary<int, object>();
        Dictionary<int, (int hash, float start)> current = new Dictionary<int, (int, float)>();
        Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        public RuntimeAnimatorController runtimeAnimatorController;
        public Avatar avatar;
        public float speed = 1;
        public bool applyRootMotion, fireEvents = true, keepAnimatorControllerStateOnDisable;
        public AnimatorCullingMode cullingMode;
        public bool isHuman => avatar && avatar.isHuman;
        public int layerCount => Math.Max(1, layerWeights.Count);
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? "")) { crc ^= b; for (int i = 0; i < 8; i++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1)); }
            return (int)~crc;
        }
        public bool HasState(int layer, int stateID) => runtimeAnimatorController && runtimeAnimatorController.animationClips.Any(c => c && StringToHash(c.name) == stateID);
        public void Play(int hash, int layer = -1, float normalizedTime = 0) => current[Math.Max(0, layer)] = (hash, Time.time);
        public void Play(string name, int layer = -1, float normalizedTime = 0) => Play(StringToHash(name), layer, normalizedTime);
        public void CrossFade(int hash, float duration, int layer = -1, float normalizedTime = 0) => Play(hash, layer);
        public void CrossFade(string name, float duration, int layer = -1, float normalizedTime = 0) => Play(StringToHash(name), layer);
        public void CrossFadeInFixedTime(int hash, float duration, int layer = -1, float fixedTime = 0) => Play(hash, layer);
        public void CrossFadeInFixedTime(string name, float duration, int layer = -1, float fixedTime = 0) => Play(StringToHash(name), layer);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => current.TryGetValue(layer, out var s) ? new AnimatorStateInfo { shortNameHash = s.hash, fullPathHash = s.hash, normalizedTime = Time.time - s.start, speed = speed } : default;
        public void SetFloat(string n, float v) => parameters[StringToHash(n)] = v;
        public void SetFloat(int id, float v) => parameters[id] = v;
        public void SetFloat(string n, float v, float damp, float dt) => SetFloat(n, v);
        public float GetFloat(string n) => GetFloat(StringToHash(n));
        public float GetFloat(int id) => parameters.TryGetValue(id, out var v) && v is float f ? f : 0;
        public void SetBool(string n, bool v) => parameters[StringToHash(n)] = v;
        public void SetBool(int id, bool v) => parameters[id] = v;
        public bool GetBool(string n) => GetBool(StringToHash(n));
        public bool GetBool(int id) => parameters.TryGetValue(id, out var v) && v is bool b && b;
        public void SetInteger(string n, int v) => parameters[StringToHash(n)] = v;
        public void SetInteger(int id, int v) => parameters[id] = v;
        public int GetInteger(string n) => parameters.TryGetValue(StringToHash(n), out var v) && v is int i ? i : 0;
        public void SetTrigger(string n) => parameters[StringToHash(n)] = true;
        public void SetTrigger(int id) => parameters[id] = true;
        public void ResetTrigger(string n) => parameters.Remove(StringToHash(n));
        public void ResetTrigger(int id) => parameters.Remove(id);
        public int GetLayerIndex(string name) => -1;
        public float GetLayerWeight(int layer) => layerWeights.TryGetValue(layer, out var w) ? w : layer == 0 ? 1 : 0;
        public void SetLayerWeight(int layer, float w) => layerWeights[layer] = w;
        public void Update(float deltaTime) { }
        public void Rebind() { current.Clear(); }
        public Transform GetBoneTransform(HumanBodyBones bone) => null;
        internal override void AfterClone() { parameters = new Dictionary<int, object>(parameters); current = new Dictionary<int, (int, float)>(); layerWeights = new Dictionary<int, float>(layerWeights); }
    }
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand }

    public sealed class TextAsset : Object
    {
        public TextAsset() : this("") { }
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
        public byte[] bytes => Encoding.UTF8.GetBytes(text);
    }

    // The placeholder bundle is a text file listing one asset path per line. LoadAsset gives a blank
    // asset of the asked type, named after the asset, when the path (or its file name) is listed.
    public sealed class AssetBundle : Object
    {
        static readonly Dictionary<string, AssetBundle> loaded = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);
        readonly string[] paths;
        readonly Dictionary<(string, Type), Object> made = new Dictionary<(string, Type), Object>();
        AssetBundle(string[] paths) { this.paths = paths; }
        public bool isStreamedSceneAssetBundle => false;
        public static AssetBundle LoadFromFile(string path)
        {
            var full = Path.GetFullPath(path);
            if (loaded.TryGetValue(full, out var b) && b) return b;
            if (!File.Exists(full)) { Debug.LogError($"Unable to open archive file: {path}"); return null; }
            var lines = File.ReadAllLines(full).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            b = new AssetBundle(lines) { name = Path.GetFileName(full) };
            loaded[full] = b;
            return b;
        }
        public static AssetBundle[] GetAllLoadedAssetBundles() => loaded.Values.Where(b => b).ToArray();
        public static void UnloadAllAssetBundles(bool unloadAllObjects) { foreach (var b in loaded.Values.ToArray()) b.Unload(unloadAllObjects); }
        public string[] GetAllAssetNames() => paths.Select(p => p.ToLowerInvariant()).ToArray();
        string Resolve(string name) =>
            paths.FirstOrDefault(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase))
            ?? paths.FirstOrDefault(p => string.Equals(Path.GetFileNameWithoutExtension(p), name, StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase));
        public bool Contains(string name) => Resolve(name) != null;
        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        public Object LoadAsset(string name, Type type)
        {
            if (destroyed || name == null) return null;
            var path = Resolve(name);
            if (path == null) return null;
            var t = type == typeof(Object) ? TypeFor(path) : type;
            if (t == null || !typeof(Object).IsAssignableFrom(t)) return null;
            if (made.TryGetValue((path, t), out var o) && o) return o;
            o = Blank(t, Path.GetFileNameWithoutExtension(path));
            if (o != null) made[(path, t)] = o;
            return o;
        }
        public T[] LoadAllAssets<T>() where T : Object => LoadAllAssets(typeof(T)).Cast<T>().ToArray();
        public Object[] LoadAllAssets() => LoadAllAssets(typeof(Object));
        public Object[] LoadAllAssets(Type type) =>
            paths.Where(p => type == typeof(Object) || type.IsAssignableFrom(TypeFor(p) ?? typeof(void))).Select(p => LoadAsset(p, type)).Where(o => o != null).ToArray();
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var o in made.Values) if (o) DestroyImmediate(o);
            made.Clear();
            foreach (var k in loaded.Where(p => p.Value == this).Select(p => p.Key).ToList()) loaded.Remove(k);
            destroyed = true;
        }
        static Type TypeFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".prefab" or ".fbx" or ".obj" => typeof(GameObject),
            ".png" or ".jpg" or ".jpeg" or ".tga" or ".psd" or ".tif" or ".bmp" or ".exr" => typeof(Texture2D),
            ".mat" => typeof(Material),
            ".shader" => typeof(Shader),
            ".anim" => typeof(AnimationClip),
            ".controller" => typeof(RuntimeAnimatorController),
            ".mesh" or ".asset" => typeof(Mesh),
            ".txt" or ".json" or ".bytes" or ".xml" or ".csv" => typeof(TextAsset),
            _ => null
        };
        static Object Blank(Type t, string name)
        {
            Object o;
            if (t == typeof(GameObject)) { using (EngineLoop.Prefabs()) o = new GameObject(name); }
            else if (t == typeof(Texture2D) || t == typeof(Texture)) o = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            else if (t == typeof(Sprite)) o = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name }, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            else if (t == typeof(Material)) o = new Material(Shader.Find("Standard"));
            else if (t == typeof(Shader)) o = Shader.Blank(name);
            else if (typeof(ScriptableObject).IsAssignableFrom(t)) o = ScriptableObject.CreateInstance(t);
            else if (typeof(Component).IsAssignableFrom(t))
            {
                GameObject go; using (EngineLoop.Prefabs()) go = new GameObject(name);
                o = go.GetComponent(t) ?? go.AddComponent(t);
            }
            else if (!t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null) o = (Object)Activator.CreateInstance(t);
            else return null;
            o.name = name;
            return o;
        }
    }
}
