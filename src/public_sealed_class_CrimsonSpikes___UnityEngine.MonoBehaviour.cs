/*
 * Raises three dark spikes at given ground points, sized to a victim, holds them, then sinks and
 * destroys them. Each spike owns its mesh and material and frees both on destroy.
 */
namespace Diavolo
{
    public sealed class CrimsonSpikes : UnityEngine.MonoBehaviour
    {
        UnityEngine.Mesh mesh; UnityEngine.Material material; float born, height; UnityEngine.Vector3 origin;
        public static void Create(UnityEngine.Vector3[] ground, float victimHeight, float victimWidth)
        {
            // Exactly three points are required; any other input creates nothing.
            if (ground == null || ground.Length != 3) return;
            var shader = DiavoloPresentation.Asset<UnityEngine.Shader>("Assets/CrimsonModel.shader");
            if (!shader) return;
            for (int i = 0; i < 3; i++)
            {
                var go = new UnityEngine.GameObject("King Crimson ground spike " + (i + 1));
                var spike = go.AddComponent<CrimsonSpikes>();
                // Height is 1.25 × the victim height, at least 1.2. Spike width is .075 × the
                // victim width, at least .08.
                spike.height = UnityEngine.Mathf.Max(1.2f, victimHeight * 1.25f);
                // Each spike starts 22% of its height below the ground point; for example, height
                // 2 starts .44 below.
                spike.born = UnityEngine.Time.time; spike.origin = ground[i] - UnityEngine.Vector3.up * (spike.height * .22f);
                go.transform.position = spike.origin;
                spike.mesh = SpikeMesh.Create(spike.height, UnityEngine.Mathf.Max(.08f, victimWidth * .075f));
                go.AddComponent<UnityEngine.MeshFilter>().sharedMesh = spike.mesh;
                spike.material = new UnityEngine.Material(shader);
                spike.material.SetColor("_Color", new UnityEngine.Color(.19f, .12f, .14f)); spike.material.mainTexture = UnityEngine.Texture2D.whiteTexture;
                go.AddComponent<UnityEngine.MeshRenderer>().sharedMaterial = spike.material;
            }
        }
        void Update()
        {
            float age = UnityEngine.Time.time - born;
            if (age > 3.2f) { UnityEngine.Object.Destroy(gameObject); return; }
            // sink stays 0 for 2.5 s, then rises linearly to 1 over .7 s. The spike has dropped
            // its full height by 3.2 s, when it is destroyed.
            float sink = age > 2.5f ? (age - 2.5f) / .7f : 0;
            transform.position = origin - UnityEngine.Vector3.up * height * sink;
        }
        void OnDestroy() { if (mesh) UnityEngine.Object.Destroy(mesh); if (material) UnityEngine.Object.Destroy(material); }
    }
}
