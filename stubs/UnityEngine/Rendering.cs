// Stand-in for Unity (UnityEngine): textures (PNG through StbImageSharp), shaders, materials, meshes, renderers, camera, terrain.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    // RGBA32 pixels, row 0 at the bottom as in Unity.
    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);
        void Resize(int w, int h) { width = Math.Max(1, w); height = Math.Max(1, h); pixels = new Color32[width * height]; }
        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                return white;
            }
        }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) { if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels32: array size must be width*height"); pixels = (Color32[])colors.Clone(); }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        /// <summary>
        /// Apply does nothing in this stub, where the pixel array is the only copy; Unity uploads
        /// the pixels to the GPU and, when makeNoLongerReadable is true, discards the CPU-side
        /// copy.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        // Decodes PNG (and JPG/BMP/TGA) with StbImageSharp; false when the bytes are no image.
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            Resize(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    pixels[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            return true;
        }
        internal override void AfterAssetClone() => pixels = (Color32[])pixels.Clone();
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; internal set; }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        /// <summary>
        /// isSupported is fixed at true, and Find below makes a shader for any non-empty name;
        /// Unity's Shader.Find returns null when it cannot find a shader of that name.
        /// </summary>
        public bool isSupported => true;
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!found.TryGetValue(name, out var s) || !s) found[name] = s = new Shader { name = name };
            return s;
        }
    }

    // Keeps every property set on it by name; the stand-in shader declares any property asked for.
    public class Material : Object
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string n) => true;
        public void SetColor(string n, Color c) => props[n] = c;
        public Color GetColor(string n) => props.TryGetValue(n, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string n, float v) => props[n] = v;
        public void SetInt(string n, int v) => props[n] = (float)v;
        public void SetVector(string n, Vector4 v) => props[n] = v;
        public void SetTexture(string n, Texture t) => props[n] = t;
        public Texture GetTexture(string n) => props.TryGetValue(n, out var v) ? v as Texture : null;
        internal override void AfterAssetClone() => props = new Dictionary<string, object>(props);
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        int[] tris = new int[0];
        public IndexFormat indexFormat;
        public Bounds bounds { get; private set; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public int[] triangles
        {
            get => (int[])tris.Clone();
            // Setting triangles in this stub leaves bounds unchanged until RecalculateBounds is
            // called; Unity recalculates the bounding volume when a triangle array is assigned.
            set { if (value.Any(i => i < 0 || i >= verts.Length)) throw new ArgumentException("Mesh.triangles: some indices reference out of bounds vertices."); tris = (int[])value.Clone(); }
        }
        public int subMeshCount => 1;
        public void MarkDynamic() { }
        public void RecalculateBounds()
        {
            var b = new Bounds(verts.Length > 0 ? verts[0] : Vector3.zero, Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
        // Area-weighted vertex normals from the triangles.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                var f = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
            }
            norms = n.Select(v => v.normalized).ToArray();
        }
        internal void CopyFrom(Mesh m) { verts = m.verts; norms = m.norms; uvs = m.uvs; tris = m.tris; bounds = m.bounds; }
        internal override void AfterAssetClone() { }

        internal static Mesh Primitive(PrimitiveType type)
        {
            var v = new List<Vector3>(); var t = new List<int>();
            if (type == PrimitiveType.Cube)
                foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                {
                    Vector3 a = new Vector3(n.y, n.z, n.x), b = Vector3.Cross(n, a); int i = v.Count;
                    v.AddRange(new[] { (n - a - b) * 0.5f, (n + a - b) * 0.5f, (n + a + b) * 0.5f, (n - a + b) * 0.5f });
                    t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
                }
            else
                for (int r = 0; r <= 8; r++)
                    for (int s = 0; s <= 12; s++)
                    {
                        float th = Mathf.PI * r / 8, ph = 2 * Mathf.PI * s / 12;
                        var p = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph)) * 0.5f;
                        if (type != PrimitiveType.Sphere) p.y += Math.Sign(p.y) * 0.5f;
                        v.Add(p);
                        if (r < 8 && s < 12) { int a = r * 13 + s, b = a + 13; t.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b }); }
                    }
            var m = new Mesh { name = type.ToString(), vertices = v.ToArray(), triangles = t.ToArray() };
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        bool on = true;
        Material[] mats = new Material[0];
        public bool enabled { get => on; set => on = value; }
        public bool forceRenderingOff;
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        // World box around the mesh's bounds.
        public Bounds bounds
        {
            get
            {
                var mesh = this is SkinnedMeshRenderer s ? s.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                var b = mesh ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                var wb = new Bounds(transform.TransformPoint(b.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    wb.Encapsulate(transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return wb;
            }
        }
        internal override void AfterClone() => mats = (Material[])mats.Clone();
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public bool updateWhenOffscreen;
        // No bones are simulated: the baked pose is the shared mesh.
        public void BakeMesh(Mesh mesh) { if (mesh && sharedMesh) mesh.CopyFrom(sharedMesh); }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    // Perspective camera over the 1920x1080 screen; keeps its command buffers per event.
    public sealed class Camera : Behaviour
    {
        internal static readonly List<Camera> cameras = new List<Camera>();
        readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        public float fieldOfView = 60, nearClipPlane = 0.3f, farClipPlane = 1000;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0);
        /// <summary>
        /// The MainCamera tag is not checked here: the first active and enabled camera in the list
        /// is main, whereas Unity's Camera.main looks only at cameras tagged MainCamera.
        /// </summary>
        public static Camera main => cameras.FirstOrDefault(c => c && c.isActiveAndEnabled);
        internal override void EnterScene() => cameras.Add(this);
        internal override void LeaveScene() => cameras.Remove(this);
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = transform.InverseTransformPoint(p); v.z = -v.z;
            var c = Matrix4x4.Perspective(fieldOfView, (float)Screen.width / Screen.height, nearClipPlane, farClipPlane) * new Vector4(v.x, v.y, v.z, 1);
            float w = c.w != 0 ? c.w : 1;
            return new Vector3((c.x / w + 1) * 0.5f * Screen.width, (c.y / w + 1) * 0.5f * Screen.height, -v.z);
        }
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) { if (!buffers.TryGetValue(evt, out var l)) buffers[evt] = l = new List<CommandBuffer>(); l.Add(buffer); }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { if (buffers.TryGetValue(evt, out var l)) l.Remove(buffer); }
    }

    public static class Graphics
    {
        public struct DrawCall { public Mesh mesh; public Matrix4x4 matrix; public Material material; public int submesh; }
        // Meshes drawn during the current frame (cleared when the next frame starts).
        public static readonly List<DrawCall> Drawn = new List<DrawCall>();
        /// <summary>
        /// Nothing is rendered in this stub: the call is only recorded in Drawn, and the layer,
        /// camera, property block, shadow and light probe arguments are dropped.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties,
            ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor, LightProbeUsage lightProbeUsage)
            => Drawn.Add(new DrawCall { mesh = mesh, matrix = matrix, material = material, submesh = submeshIndex });
    }
    public sealed class MaterialPropertyBlock { }

    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData;
        public bool drawHeightmap = true, drawTreesAndFoliage = true;
    }

    // A square heightmap (heights 0..1 scaled by size.y).
    public sealed class TerrainData : Object
    {
        internal float[,] heights = new float[33, 33];
        public Vector3 size = new Vector3(1000, 600, 1000);
        public int heightmapResolution => heights.GetLength(0);
        public Bounds bounds { get { float max = heights.Cast<float>().Max() * size.y; return new Bounds(new Vector3(size.x / 2, max / 2, size.z / 2), new Vector3(size.x, max, size.z)); } }
        public float GetInterpolatedHeight(float x, float y)
        {
            int n = heightmapResolution - 1; float fx = Mathf.Clamp01(x) * n, fy = Mathf.Clamp01(y) * n;
            int ix = Math.Min((int)fx, n - 1), iy = Math.Min((int)fy, n - 1); float tx = fx - ix, ty = fy - iy;
            float a = heights[iy, ix] + (heights[iy, ix + 1] - heights[iy, ix]) * tx, b = heights[iy + 1, ix] + (heights[iy + 1, ix + 1] - heights[iy + 1, ix]) * tx;
            return (a + (b - a) * ty) * size.y;
        }
        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            float e = 1f / (heightmapResolution - 1);
            float dx = (GetInterpolatedHeight(x + e, y) - GetInterpolatedHeight(x - e, y)) / (2 * e * size.x);
            float dz = (GetInterpolatedHeight(x, y + e) - GetInterpolatedHeight(x, y - e)) / (2 * e * size.z);
            return new Vector3(-dx, 1, -dz).normalized;
        }
    }
}
