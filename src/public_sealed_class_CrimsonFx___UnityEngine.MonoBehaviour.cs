/*
 * Spawns short-lived billboard sprite bursts. Burst loads a shader and a named texture, then
 * builds an object with a shared unit quad and its own material. The attached component turns to
 * the main camera each frame while growing and fading, then destroys itself and frees its
 * material.
 */
namespace Diavolo
{
    public sealed class CrimsonFx : UnityEngine.MonoBehaviour
    {
        UnityEngine.Material material;
        float born, duration, size;
        /// <summary>
        /// One mesh is shared by every burst. It is built on first use and is not destroyed with
        /// any effect.
        /// </summary>
        static UnityEngine.Mesh quad;
        public static void Burst(UnityEngine.Vector3 position, string texture, float size, float duration)
        {
            var shader = DiavoloPresentation.Asset<UnityEngine.Shader>("Assets/CrimsonFX.shader");
            UnityEngine.Texture sprite = DiavoloPresentation.Asset<UnityEngine.Texture2D>("Assets/Textures/" + texture + ".png");
            // If either asset is missing, no effect is created.
            if (!shader || !sprite) return;
            if (!quad)
            {
                quad = new UnityEngine.Mesh { name = "Crimson effect quad" };
                // A unit quad centred on the origin in the XY plane, so the scale set each frame
                // equals the world size.
                quad.vertices = new[] { new UnityEngine.Vector3(-.5f, -.5f), new UnityEngine.Vector3(.5f, -.5f), new UnityEngine.Vector3(.5f, .5f), new UnityEngine.Vector3(-.5f, .5f) };
                quad.uv = new[] { UnityEngine.Vector2.zero, UnityEngine.Vector2.right, UnityEngine.Vector2.one, UnityEngine.Vector2.up };
                quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                quad.RecalculateBounds();
            }
            var go = new UnityEngine.GameObject("EOH Crimson effect");
            go.transform.position = position;
            go.AddComponent<UnityEngine.MeshFilter>().sharedMesh = quad;
            var fx = go.AddComponent<CrimsonFx>();
            // Each burst owns its material so its fade leaves others untouched; OnDestroy frees
            // it.
            fx.material = new UnityEngine.Material(shader);
            fx.material.mainTexture = sprite;
            go.AddComponent<UnityEngine.MeshRenderer>().sharedMaterial = fx.material;
            fx.born = UnityEngine.Time.time; fx.duration = duration; fx.size = size;
        }
        void LateUpdate()
        {
            // t is the fraction of lifetime elapsed; at 1 or more the effect is removed.
            float t = (UnityEngine.Time.time - born) / duration;
            if (t >= 1f) { UnityEngine.Object.Destroy(gameObject); return; }
            if (UnityEngine.Camera.main) transform.rotation = UnityEngine.Camera.main.transform.rotation;
            // Scale grows from .6 to 1.3 × size. For example, size 2 halfway through gives 1.9.
            transform.localScale = UnityEngine.Vector3.one * size * UnityEngine.Mathf.Lerp(.6f, 1.3f, t);
            // A crimson tint whose alpha falls linearly from .8 to 0 over the lifetime.
            material.SetColor("_Color", new UnityEngine.Color(1f, .08f, .18f, (1f - t) * .8f));
        }
        void OnDestroy() { if (material) UnityEngine.Object.Destroy(material); }
    }
}
