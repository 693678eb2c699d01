// Stand-in for Unity (UnityEngine): textures (PNG through StbImageSharp), shaders, materials, meshes, renderers, cameras, terrain.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20, BGRA32 = 14 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        public int anisoLevel = 1;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        public TextureFormat format { get; private set; }
        public bool isReadable => true;
        public int mipmapCount => 1;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.format = format; Resize(width, height);
        }
        internal Texture2D(int width, int height, Color32 fill) : this(width, height) { for (int i = 0; i < pixels.Length; i++) pixels[i] = fill; }
        void Resize(int w, int h) { base.width = Math.Max(1, w); base.height = Math.Max(1, h); pixels = new Color32[base.width * base.height]; }
        public override int width { get => base.width; set { } }
        public override int height { get => base.height; set { } }
        public bool Reinitialize(int w, int h) { Resize(w, h); return true; }
        public bool Resize(int w, int h, TextureFormat f, bool mip) { format = f; Resize(w, h); return true; }
        static Texture2D white, black;
        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4, new Color32(255, 255, 255, 255)) { name = "UnityWhite" };
        public static Texture2D blackTexture => black ??= new Texture2D(4, 4, new Color32(0, 0, 0, 255)) { name = "UnityBlack" };
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public Color32[] GetPixels32(int mip) => GetPixels32();
        public void SetPixels32(Color32[] colors) { if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be width*height"); pixels = (Color32[])colors.Clone(); }
        public void SetPixels32(Color32[] colors, int mip) => SetPixels32(colors);
        public Color[] GetPixels() => pixels.Select(c => (Color)c).ToArray();
        public void SetPixels(Color[] colors) => SetPixels32(colors.Select(c => (Color32)c).ToArray());
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(Mathf.Repeat(u, 1) * width), (int)(Mathf.Repeat(v, 1) * height));
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        public byte[] GetRawTextureData() { var b = new byte[pixels.Length * 4]; for (int i = 0; i < pixels.Length; i++) { b[i * 4] = pixels[i].r; b[i * 4 + 1] = pixels[i].g; b[i * 4 + 2] = pixels[i].b; b[i * 4 + 3] = pixels[i].a; } return b; }
        // Decodes PNG/JPG/BMP/TGA into RGBA32; rows are stored bottom-up as Unity does.
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            try
            {
                var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                format = TextureFormat.RGBA32; Resize(img.Width, img.Height);
                for (int y = 0; y < img.Height; y++)
                    for (int x = 0; x < img.Width; x++)
                    {
                        int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                        pixels[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                    }
                return true;
            }
            catch (Exception) { return false; }
        }
        internal override void AfterAssetClone() => pixels = (Color32[])pixels.Clone();
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100;
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture ? texture.name : "" };
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public bool isSupported => true;
        public int renderQueue = 2000;
        public int maximumLOD = 600;
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!found.TryGetValue(name, out var s) || !s) found[name] = s = new Shader { name = name };
            return s;
        }
        internal static Shader Blank(string name) => new Shader { name = name };
        public static int PropertyToID(string name) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
        internal static string IdToName(int id) => ids.FirstOrDefault(p => p.Value == id).Key ?? "#" + id;
        public static void SetGlobalFloat(string name, float v) => globals[name] = v;
        public static void SetGlobalColor(string name, Color v) => globals[name] = v;
        public static void SetGlobalVector(string name, Vector4 v) => globals[name] = v;
        public static void SetGlobalTexture(string name, Texture v) => globals[name] = v;
        internal static readonly Dictionary<string, object> globals = new Dictionary<string, object>();
    }

    public class Material : Object
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        int queue = -1;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; CopyPropertiesFromMaterial(source); queue = source.queue; }
        public int renderQueue { get => queue >= 0 ? queue : shader ? shader.renderQueue : 2000; set => queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => (Vector4)Get("_MainTex_ST_offset", Vector4.zero); set => props["_MainTex_ST_offset"] = (Vector4)value; }
        public Vector2 mainTextureScale { get => (Vector4)Get("_MainTex_ST_scale", Vector4.one); set => props["_MainTex_ST_scale"] = (Vector4)value; }
        public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new HashSet<string>(value ?? new string[0]); }
        public bool enableInstancing;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;
        object Get(string n, object def) => props.TryGetValue(n, out var v) ? v : def;
        // The stand-in shader declares every property asked for.
        public bool HasProperty(string n) => shader != null || props.ContainsKey(n);
        public bool HasProperty(int id) => HasProperty(Shader.IdToName(id));
        public void SetColor(string n, Color c) => props[n] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.IdToName(id), c);
        public Color GetColor(string n) => Get(n, Color.white) is Color c ? c : Color.white;
        public Color GetColor(int id) => GetColor(Shader.IdToName(id));
        public void SetFloat(string n, float v) => props[n] = v;
        public void SetFloat(int id, float v) => SetFloat(Shader.IdToName(id), v);
        public float GetFloat(string n) => Get(n, 0f) is float f ? f : Get(n, 0f) is int i ? i : 0f;
        public float GetFloat(int id) => GetFloat(Shader.IdToName(id));
        public void SetInt(string n, int v) => props[n] = (float)v;
        public void SetInt(int id, int v) => SetInt(Shader.IdToName(id), v);
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetInteger(string n, int v) => SetInt(n, v);
        public int GetInteger(string n) => GetInt(n);
        public void SetVector(string n, Vector4 v) => props[n] = v;
        public void SetVector(int id, Vector4 v) => SetVector(Shader.IdToName(id), v);
        public Vector4 GetVector(string n) => Get(n, Vector4.zero) is Vector4 v ? v : Get(n, null) is Color c ? (Vector4)c : Vector4.zero;
        public void SetTexture(string n, Texture t) => props[n] = t;
        public void SetTexture(int id, Texture t) => SetTexture(Shader.IdToName(id), t);
        public Texture GetTexture(string n) => Get(n, null) as Texture;
        public Texture GetTexture(int id) => GetTexture(Shader.IdToName(id));
        public void SetFloatArray(string n, float[] v) => props[n] = v;
        public void SetColorArray(string n, Color[] v) => props[n] = v;
        public void SetVectorArray(string n, Vector4[] v) => props[n] = v;
        public void SetMatrix(string n, Matrix4x4 m) => props[n] = m;
        public Matrix4x4 GetMatrix(string n) => Get(n, Matrix4x4.identity) is Matrix4x4 m ? m : Matrix4x4.identity;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void SetOverrideTag(string tag, string value) => props["tag:" + tag] = value;
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => Get("tag:" + tag, defaultValue) as string;
        public void CopyPropertiesFromMaterial(Material m) { props = new Dictionary<string, object>(m.props); keywords = new HashSet<string>(m.keywords); }
        public string[] GetTexturePropertyNames() => props.Where(p => p.Value is Texture).Select(p => p.Key).ToArray();
        internal override void AfterAssetClone() { props = new Dictionary<string, object>(props); keywords = new HashSet<string>(keywords); }
    }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public bool isEmpty => props.Count == 0;
        public void Clear() => props.Clear();
        public void SetColor(string n, Color c) => props[n] = c;
        public void SetColor(int id, Color c) => props[Shader.IdToName(id)] = c;
        public void SetFloat(string n, float v) => props[n] = v;
        public void SetFloat(int id, float v) => props[Shader.IdToName(id)] = v;
        public void SetVector(string n, Vector4 v) => props[n] = v;
        public void SetTexture(string n, Texture t) => props[n] = t;
        public Color GetColor(string n) => props.TryGetValue(n, out var v) && v is Color c ? c : default;
        public float GetFloat(string n) => props.TryGetValue(n, out var v) && v is float f ? f : 0;
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector4[] tans = new Vector4[0];
        Vector2[] uvs = new Vector2[0], uvs2 = new Vector2[0];
        Color[] cols = new Color[0];
        List<int[]> subs = new List<int[]> { new int[0] };
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public IndexFormat indexFormat;
        public Bounds bounds { get; set; }
        public bool isReadable => true;
        public Mesh() { name = ""; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector4[] tangents { get => (Vector4[])tans.Clone(); set => tans = (Vector4[])(value ?? new Vector4[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public Vector2[] uv2 { get => (Vector2[])uvs2.Clone(); set => uvs2 = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = (Color[])(value ?? new Color[0]).Clone(); }
        public Color32[] colors32 { get => cols.Select(c => (Color32)c).ToArray(); set => cols = (value ?? new Color32[0]).Select(c => (Color)c).ToArray(); }
        public int[] triangles
        {
            get => subs.SelectMany(s => s).ToArray();
            set { CheckIndices(value); subs = new List<int[]> { (int[])(value ?? new int[0]).Clone() }; }
        }
        public int vertexCount => verts.Length;
        public int subMeshCount { get => subs.Count; set { while (subs.Count < value) subs.Add(new int[0]); if (value >= 1 && subs.Count > value) subs.RemoveRange(value, subs.Count - value); } }
        void CheckIndices(int[] t) { if (t != null && t.Any(i => i < 0 || i >= verts.Length)) throw new ArgumentException("Mesh.triangles: some indices reference out of bounds vertices."); }
        public int[] GetTriangles(int sub) => (int[])subs[sub].Clone();
        public int[] GetIndices(int sub) => GetTriangles(sub);
        public void SetTriangles(int[] t, int sub, bool calculateBounds = true) { CheckIndices(t); subMeshCount = Math.Max(subMeshCount, sub + 1); subs[sub] = (int[])t.Clone(); if (calculateBounds) RecalculateBounds(); }
        public void SetTriangles(List<int> t, int sub, bool calculateBounds = true) => SetTriangles(t.ToArray(), sub, calculateBounds);
        public void SetIndices(int[] t, MeshTopology topology, int sub, bool calculateBounds = true) => SetTriangles(t, sub, calculateBounds);
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) uv = v.ToArray(); else uv2 = v.ToArray(); }
        public void SetColors(List<Color> v) => colors = v.ToArray();
        public void GetVertices(List<Vector3> v) { v.Clear(); v.AddRange(verts); }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Optimize() { }
        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout) { verts = new Vector3[0]; norms = new Vector3[0]; tans = new Vector4[0]; uvs = new Vector2[0]; uvs2 = new Vector2[0]; cols = new Color[0]; subs = new List<int[]> { new int[0] }; bounds = default; }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero); foreach (var v in verts) b.Encapsulate(v); bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
        public void RecalculateTangents() => tans = new Vector4[verts.Length];
        internal void CopyFrom(Mesh m)
        {
            verts = m.verts; norms = m.norms; tans = m.tans; uvs = m.uvs; uvs2 = m.uvs2; cols = m.cols;
            subs = m.subs.Select(s => s).ToList(); bounds = m.bounds; indexFormat = m.indexFormat;
        }
        internal override void AfterAssetClone() { subs = subs.ToList(); }

        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            if (type == PrimitiveType.Sphere || type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder)
            {
                const int rings = 8, segs = 12; var v = new List<Vector3>(); var t = new List<int>();
                for (int r = 0; r <= rings; r++)
                    for (int s = 0; s <= segs; s++)
                    {
                        float th = Mathf.PI * r / rings, ph = 2 * Mathf.PI * s / segs;
                        var p = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph)) * 0.5f;
                        if (type != PrimitiveType.Sphere) p.y += p.y > 0 ? 0.5f : p.y < 0 ? -0.5f : 0;
                        v.Add(p);
                        if (r < rings && s < segs) { int a = r * (segs + 1) + s, b = a + segs + 1; t.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b }); }
                    }
                m.vertices = v.ToArray(); m.triangles = t.ToArray();
            }
            else if (type == PrimitiveType.Plane || type == PrimitiveType.Quad)
            {
                float s = type == PrimitiveType.Plane ? 5 : 0.5f;
                m.vertices = type == PrimitiveType.Plane
                    ? new[] { new Vector3(-s, 0, -s), new Vector3(s, 0, -s), new Vector3(s, 0, s), new Vector3(-s, 0, s) }
                    : new[] { new Vector3(-s, -s, 0), new Vector3(s, -s, 0), new Vector3(s, s, 0), new Vector3(-s, s, 0) };
                m.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
                m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            }
            else
            {
                var v = new List<Vector3>(); var t = new List<int>();
                foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                {
                    Vector3 a = new Vector3(n.y, n.z, n.x), b = Vector3.Cross(n, a); int i = v.Count;
                    v.Add((n - a - b) * 0.5f); v.Add((n + a - b) * 0.5f); v.Add((n + a + b) * 0.5f); v.Add((n - a + b) * 0.5f);
                    t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
                }
                m.vertices = v.ToArray(); m.triangles = t.ToArray();
            }
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public struct BoneWeight { public int boneIndex0, boneIndex1, boneIndex2, boneIndex3; public float weight0, weight1, weight2, weight3; }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh
        {
            get { if (sharedMesh && !owned) { sharedMesh = Instantiate(sharedMesh); owned = true; } return sharedMesh; }
            set { sharedMesh = value; owned = true; }
        }
        bool owned;
    }

    public class Renderer : Component
    {
        bool on = true;
        Material[] mats = new Material[0];
        bool instanced;
        public bool enabled { get => on; set => on = value; }
        public bool forceRenderingOff, receiveShadows = true, allowOcclusionWhenDynamic = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        public int sortingOrder, sortingLayerID, rendererPriority;
        public string sortingLayerName = "Default";
        public uint renderingLayerMask = 1;
        public bool isVisible => on && !forceRenderingOff && gameObject.activeInHierarchy;
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set { mats = (Material[])(value ?? new Material[0]).Clone(); instanced = false; } }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; instanced = false; } }
        public Material[] materials { get { Instance(); return (Material[])mats.Clone(); } set => sharedMaterials = value; }
        public Material material { get { Instance(); return mats.Length > 0 ? mats[0] : null; } set => sharedMaterial = value; }
        void Instance()
        {
            if (instanced) return; instanced = true;
            for (int i = 0; i < mats.Length; i++) if (mats[i]) mats[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)" };
        }
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public void SetPropertyBlock(MaterialPropertyBlock b) { }
        public void GetPropertyBlock(MaterialPropertyBlock b) { }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;
        public virtual Bounds bounds
        {
            get
            {
                var mesh = LocalMesh(); var b = mesh ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                var wb = new Bounds(transform.TransformPoint(b.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    wb.Encapsulate(transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return wb;
            }
        }
        internal virtual Mesh LocalMesh() => GetComponent<MeshFilter>()?.sharedMesh;
        internal override void AfterClone() { mats = (Material[])mats.Clone(); }
    }
    public sealed class MeshRenderer : Renderer { public Mesh additionalVertexStreams; }
    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen, skinnedMotionVectors = true;
        public Bounds localBounds;
        public SkinQuality quality;
        internal override Mesh LocalMesh() => sharedMesh;
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale) { if (mesh && sharedMesh) mesh.CopyFrom(sharedMesh); else if (mesh) mesh.Clear(); }
        public float GetBlendShapeWeight(int i) => 0;
        public void SetBlendShapeWeight(int i, float w) { }
    }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public float startWidth = 1, endWidth = 1, widthMultiplier = 1;
        public Color startColor = Color.white, endColor = Color.white;
        public bool useWorldSpace = true, loop;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int i, Vector3 p) => points[i] = p;
        public Vector3 GetPosition(int i) => points[i];
        public void SetPositions(Vector3[] p) => points = (Vector3[])p.Clone();
    }
    public sealed class TrailRenderer : Renderer { public float time = 5, startWidth = 1, endWidth = 1; public bool emitting = true; public void Clear() { } }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public sealed class Camera : Behaviour
    {
        internal static readonly List<Camera> cameras = new List<Camera>();
        readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        public float fieldOfView = 60, nearClipPlane = 0.3f, farClipPlane = 1000, depth, orthographicSize = 5;
        public bool orthographic, allowHDR = true, allowMSAA = true;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0);
        public int cullingMask = -1;
        public DepthTextureMode depthTextureMode;
        public RenderTexture targetTexture;
        public Rect rect = new Rect(0, 0, 1, 1);
        public static Camera main => cameras.FirstOrDefault(c => c && c.isActiveAndEnabled && c.CompareTag("MainCamera")) ?? cameras.FirstOrDefault(c => c && c.isActiveAndEnabled);
        public static Camera current => main;
        public static Camera[] allCameras => cameras.Where(c => c && c.isActiveAndEnabled).ToArray();
        internal override void EnterScene() => cameras.Add(this);
        internal override void LeaveScene() => cameras.Remove(this);
        public int pixelWidth => (int)(Screen.width * rect.width);
        public int pixelHeight => (int)(Screen.height * rect.height);
        public Rect pixelRect => new Rect(rect.x * Screen.width, rect.y * Screen.height, pixelWidth, pixelHeight);
        public float aspect { get => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1; set { } }
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
        public Matrix4x4 projectionMatrix
        {
            get => orthographic ? new Matrix4x4 { m00 = 1 / (orthographicSize * aspect), m11 = 1 / orthographicSize, m22 = -2 / (farClipPlane - nearClipPlane), m23 = -(farClipPlane + nearClipPlane) / (farClipPlane - nearClipPlane), m33 = 1 }
                : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set { }
        }
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var v = worldToCameraMatrix.MultiplyPoint3x4(p);
            var c = projectionMatrix * new Vector4(v.x, v.y, v.z, 1);
            float w = c.w != 0 ? c.w : 1;
            return new Vector3((c.x / w + 1) * 0.5f, (c.y / w + 1) * 0.5f, -v.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p) { var v = WorldToViewportPoint(p); return new Vector3(v.x * pixelWidth + pixelRect.x, v.y * pixelHeight + pixelRect.y, v.z); }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float h = orthographic ? orthographicSize : v.z * Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2);
            var local = new Vector3((v.x * 2 - 1) * h * aspect, (v.y * 2 - 1) * h, v.z);
            return transform.TransformPoint(Vector3.Scale(local, Inv(transform.lossyScale)));
        }
        static Vector3 Inv(Vector3 s) => new Vector3(s.x != 0 ? 1 / s.x : 0, s.y != 0 ? 1 / s.y : 0, s.z != 0 ? 1 / s.z : 0);
        public Vector3 ScreenToWorldPoint(Vector3 p) => ViewportToWorldPoint(new Vector3((p.x - pixelRect.x) / pixelWidth, (p.y - pixelRect.y) / pixelHeight, p.z));
        public Vector3 ScreenToViewportPoint(Vector3 p) => new Vector3((p.x - pixelRect.x) / pixelWidth, (p.y - pixelRect.y) / pixelHeight, p.z);
        public Vector3 ViewportToScreenPoint(Vector3 v) => new Vector3(v.x * pixelWidth + pixelRect.x, v.y * pixelHeight + pixelRect.y, v.z);
        public Ray ViewportPointToRay(Vector3 v)
        {
            if (orthographic) return new Ray(ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane)), transform.forward);
            var far = ViewportToWorldPoint(new Vector3(v.x, v.y, 1));
            return new Ray(transform.position, far - transform.position);
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(ScreenToViewportPoint(p));
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) { if (!buffers.TryGetValue(evt, out var l)) buffers[evt] = l = new List<CommandBuffer>(); l.Add(buffer); }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { if (buffers.TryGetValue(evt, out var l)) l.Remove(buffer); }
        public void RemoveCommandBuffers(CameraEvent evt) => buffers.Remove(evt);
        public void RemoveAllCommandBuffers() => buffers.Clear();
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => buffers.TryGetValue(evt, out var l) ? l.ToArray() : new CommandBuffer[0];
        public int commandBufferCount => buffers.Values.Sum(l => l.Count);
        public void Render() { }
        internal override void AfterClone() { }
    }

    public sealed class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1, range = 10, spotAngle = 30;
        public LightType type = LightType.Point;
        public LightShadows shadows;
    }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public static class Graphics
    {
        public struct DrawCall { public Mesh mesh; public Matrix4x4 matrix; public Material material; public int layer, submesh; }
        // Meshes drawn during the current frame, cleared when a frame starts its GUI pass.
        public static readonly List<DrawCall> Drawn = new List<DrawCall>();
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) => DrawMesh(mesh, matrix, material, layer, null, 0);
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex = 0, MaterialPropertyBlock properties = null,
            ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, Transform probeAnchor = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes)
            => Drawn.Add(new DrawCall { mesh = mesh, matrix = matrix, material = material, layer = layer, submesh = submeshIndex });
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) => DrawMesh(mesh, Matrix4x4.TRS(position, rotation, Vector3.one), material, layer);
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
    }

    public sealed class Terrain : Behaviour
    {
        internal static readonly List<Terrain> terrains = new List<Terrain>();
        public TerrainData terrainData;
        public bool drawHeightmap = true, drawTreesAndFoliage = true, drawInstanced;
        public Material materialTemplate;
        public float detailObjectDistance = 80, treeDistance = 5000;
        public static Terrain activeTerrain => terrains.FirstOrDefault(t => t && t.isActiveAndEnabled);
        public static Terrain[] activeTerrains => terrains.Where(t => t && t.isActiveAndEnabled).ToArray();
        internal override void EnterScene() => terrains.Add(this);
        internal override void LeaveScene() => terrains.Remove(this);
        public float SampleHeight(Vector3 worldPosition)
        {
            if (!terrainData) return 0;
            var l = worldPosition - transform.position;
            return terrainData.GetInterpolatedHeight(l.x / terrainData.size.x, l.z / terrainData.size.z);
        }
    }

    public sealed class TerrainData : Object
    {
        float[,] heights = new float[33, 33];
        public Vector3 size = new Vector3(1000, 600, 1000);
        public int heightmapResolution { get => heights.GetLength(0); set => heights = new float[value, value]; }
        public Bounds bounds { get { float max = 0; foreach (var h in heights) max = Math.Max(max, h); return new Bounds(new Vector3(size.x / 2, max * size.y / 2, size.z / 2), new Vector3(size.x, max * size.y, size.z)); } }
        public float[,] GetHeights(int x, int y, int w, int h) { var r = new float[h, w]; for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) r[j, i] = heights[y + j, x + i]; return r; }
        public void SetHeights(int x, int y, float[,] h) { for (int j = 0; j < h.GetLength(0); j++) for (int i = 0; i < h.GetLength(1); i++) heights[y + j, x + i] = h[j, i]; }
        public float GetHeight(int x, int y) => heights[Mathf.Clamp(y, 0, heightmapResolution - 1), Mathf.Clamp(x, 0, heightmapResolution - 1)] * size.y;
        // Bilinear height at normalised (x, y), in world units relative to the terrain.
        public float GetInterpolatedHeight(float x, float y)
        {
            int n = heightmapResolution - 1; float fx = Mathf.Clamp01(x) * n, fy = Mathf.Clamp01(y) * n;
            int ix = Math.Min((int)fx, n - 1), iy = Math.Min((int)fy, n - 1); float tx = fx - ix, ty = fy - iy;
            float a = Mathf.LerpUnclamped(heights[iy, ix], heights[iy, ix + 1], tx), b = Mathf.LerpUnclamped(heights[iy + 1, ix], heights[iy + 1, ix + 1], tx);
            return Mathf.LerpUnclamped(a, b, ty) * size.y;
        }
        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            float e = 1f / Math.Max(1, heightmapResolution - 1);
            float dx = (GetInterpolatedHeight(x + e, y) - GetInterpolatedHeight(x - e, y)) / (2 * e * size.x);
            float dz = (GetInterpolatedHeight(x, y + e) - GetInterpolatedHeight(x, y - e)) / (2 * e * size.z);
            return new Vector3(-dx, 1, -dz).normalized;
        }
    }
    public sealed class TerrainCollider : Collider
    {
        public TerrainData terrainData;
        public override Vector3 ClosestPoint(Vector3 p) => p.y < Height(p) ? p : new Vector3(p.x, Height(p), p.z);
        float Height(Vector3 p) { if (!terrainData) return transform.position.y; var l = p - transform.position; return transform.position.y + terrainData.GetInterpolatedHeight(l.x / terrainData.size.x, l.z / terrainData.size.z); }
        internal override Vector3 Support(Vector3 dir) => transform.position;
        internal override int Cast(Vector3 o, Vector3 d, float r, out float t, out Vector3 normal)
        {
            t = 0; normal = Vector3.up;
            if (o.y - r < Height(o)) return 2;
            for (float s = 0; s < 2000; s += 0.25f)
            {
                var p = o + d * s;
                if (p.y - r <= Height(p)) { t = s; var l = p - transform.position; if (terrainData) normal = terrainData.GetInterpolatedNormal(l.x / terrainData.size.x, l.z / terrainData.size.z); return 1; }
            }
            return 0;
        }
    }
}
