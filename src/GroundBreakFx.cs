/*
 * Spawns short-lived stone debris where the ground is struck. Send runs only on the server: it
 * shows the effect locally when the server is also a client and broadcasts a GroundBreakMessage,
 * whose receivers show it only when they are not the server, so a host never sees it twice. Show
 * drops up to 18 cubes onto world geometry across the disc, and each GroundFragment flies under
 * its own gravity, shrinks and is destroyed.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Networking;

namespace Diavolo
{
    public static class GroundBreakFx
    {
        /// <summary>
        /// Shared by all fragments and created on first use; if the shader is not found, Show
        /// spawns nothing.
        /// </summary>
        static Material stone;
        public static void Send(Vector3 point, float radius) { if (NetworkServer.active) { if (NetworkClient.active) Show(point, radius); new GroundBreakMessage(point, radius).Send(NetworkDestination.Clients); } }
        public static void Show(Vector3 point, float radius)
        {
            if (!stone)
            {
                Shader shader = DiavoloPresentation.Asset<Shader>("Assets/CrimsonModel.shader");
                if (!shader) return;
                stone = new Material(shader) { color = new Color(0.16f, 0.13f, 0.13f) };
            }
            for (int n = 0; n < 18; n++)
            {
                // The golden-angle spiral with square-root radii spreads the points evenly over
                // the disc: n = 0 sits at about 0.17 × radius, n = 17 at about 0.99 × radius.
                float angle = n * 137.508f, distance = radius * Mathf.Sqrt((n + 0.5f) / 18f);
                Vector3 side = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * distance;
                // Spots with no world surface within 4 below a point 2 above are skipped.
                if (!Physics.Raycast(point + side + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                GameObject block = GameObject.CreatePrimitive(PrimitiveType.Cube);
                block.name = "Crimson ground fracture";
                // The collider is removed so debris never blocks or is hit by physics queries.
                Collider collider = block.GetComponent<Collider>(); collider.enabled = false; Object.Destroy(collider);
                block.AddComponent<ErasureVisible>();
                block.GetComponent<Renderer>().sharedMaterial = stone;
                block.transform.position = hit.point;
                block.transform.rotation = Quaternion.Euler(20f, angle, 15f);
                // Blocks grow with radius: radius 6 gives 0.58 × 0.18 × 0.93.
                block.transform.localScale = new Vector3(0.25f + radius * 0.055f, 0.18f, 0.45f + radius * 0.08f);
                GroundFragment fragment = block.AddComponent<GroundFragment>();
                // Thrown outward at 2 and upward at 3 plus a quarter of the distance from the
                // center.
                fragment.Velocity = side.normalized * 2f + Vector3.up * (3f + distance * 0.25f);
            }
        }
    }

    public sealed class GroundFragment : MonoBehaviour
    {
        public Vector3 Velocity;
        float age;
        void Update()
        {
            age += Time.deltaTime;
            Velocity += Time.deltaTime * 12f * Vector3.down;
            transform.position += Time.deltaTime * Velocity;
            transform.Rotate(30f * Time.deltaTime, 50f * Time.deltaTime, 0f, Space.Self);
            // After 0.65 s the scale decays by a factor of e^-7 per second until destruction at
            // 1.1 s.
            if (age > 0.65f) transform.localScale *= Mathf.Exp(-7f * Time.deltaTime);
            if (age > 1.1f) Object.Destroy(gameObject);
        }
    }

    public sealed class GroundBreakMessage : INetMessage
    {
        Vector3 position;
        float radius;
        public GroundBreakMessage() { }
        public GroundBreakMessage(Vector3 p, float r) { position = p; radius = r; }
        public void Serialize(NetworkWriter w) { w.Write(position); w.Write(radius); }
        public void Deserialize(NetworkReader r) { position = r.ReadVector3(); radius = r.ReadSingle(); }
        /// <summary>
        /// Received radii are clamped to 1..10 before showing.
        /// </summary>
        public void OnReceived() { if (!NetworkServer.active) GroundBreakFx.Show(position, Mathf.Clamp(radius, 1f, 10f)); }
    }
}
