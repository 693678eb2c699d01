/*
 * Draws a faint hologram of nearby geometry. Each Draw detaches the command buffer from the
 * previous camera and updates _Center and _Opacity on the shared material. At most every 0.25 s,
 * or sooner once the center moves 2 units, it refills the buffer from nearby mesh renderers and
 * terrains, then attaches it at BeforeForwardAlpha. MeshFilter lookups and terrain meshes are
 * cached per object across rebuilds, and Dispose frees the buffer, the material and those meshes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Diavolo
{
    /// <summary>
    /// Redraws nearby scenery and terrain with a hologram material through a
    /// camera command buffer.
    /// </summary>
    public sealed class GroundHologram
    {
        readonly Material material;
        /// <summary>
        /// Null results are cached too, so renderers without a filter are not queried again.
        /// </summary>
        readonly Dictionary<Renderer, MeshFilter> filters = new();
        readonly Dictionary<Terrain, Mesh> terrainMeshes = new();
        readonly CommandBuffer commands;
        Camera camera;
        float nextBuild;
        Vector3 lastCenter;
        public GroundHologram(Shader shader)
        {
            material = new Material(shader);
            commands = new CommandBuffer { name = "Diavolo faint ground hologram" };
        }
        public void Draw(Camera target, IEnumerable<KeyValuePair<Renderer, bool>> scenery, Terrain[] terrains, Vector3 center, float opacity)
        {
            Detach();
            material.SetVector("_Center", center);
            material.SetFloat("_Opacity", opacity);
            // A rebuild is skipped only while both the timer is pending and the center has moved
            // less than 2 (squared 4); the material parameters above still refresh on every call.
            if (Time.time < nextBuild && (center - lastCenter).sqrMagnitude < 4f)
            {
                camera = target;
                camera.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, commands);
                return;
            }
            nextBuild = Time.time + 0.25f;
            lastCenter = center;
            commands.Clear();
            foreach (KeyValuePair<Renderer, bool> pair in scenery)
            {
                Renderer renderer = pair.Key;
                // Skipped: destroyed, flagged true, disabled or non-mesh renderers, bounds farther
                // than 48 (2304 = 48²), or bounds lying more than 5 above or 10 below the center.
                if (!renderer || pair.Value || !renderer.enabled || renderer is not MeshRenderer ||
                    renderer.bounds.SqrDistance(center) > 2304f || renderer.bounds.min.y > center.y + 5f ||
                    renderer.bounds.max.y < center.y - 10f)
                    continue;
                if (!filters.TryGetValue(renderer, out MeshFilter filter))
                {
                    filter = renderer.GetComponent<MeshFilter>();
                    filters[renderer] = filter;
                }
                if (!filter || !filter.sharedMesh) continue;
                // One draw per submesh, all with shader pass 0.
                for (int submesh = 0; submesh < filter.sharedMesh.subMeshCount; submesh++)
                    commands.DrawMesh(filter.sharedMesh, renderer.localToWorldMatrix, material, submesh, 0);
            }
            foreach (Terrain terrain in terrains)
            {
                if (!terrain || !terrain.terrainData)
                    continue;
                Bounds bounds = terrain.terrainData.bounds;
                // terrainData bounds are local, so the terrain position moves them into world
                // space.
                bounds.center += terrain.transform.position;
                if (bounds.SqrDistance(center) > 2304f) continue;
                if (!terrainMeshes.TryGetValue(terrain, out Mesh mesh))
                {
                    mesh = MakeTerrain(terrain.terrainData);
                    terrainMeshes.Add(terrain, mesh);
                }
                commands.DrawMesh(mesh, terrain.transform.localToWorldMatrix, material, 0, 0);
            }

            camera = target;
            camera.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, commands);
        }
        /// <summary>Builds a coarse mesh from the terrain heightmap.</summary>
        static Mesh MakeTerrain(TerrainData data)
        {
            // A coarse grid keeps memory bounded while still honoring the
            // terrain's heightmap and normals.
            int grid = Mathf.Min(data.heightmapResolution, 129);
            Vector3[] vertices = new Vector3[grid * grid], normals = new Vector3[grid * grid];
            int[] triangles = new int[(grid - 1) * (grid - 1) * 6];
            // Next free slot in triangles; each interior cell writes six indices.
            int strip = 0;
            for (int z = 0; z < grid; z++)
                for (int x = 0; x < grid; x++)
                {
                    // With grid 129, u and v step by 1/128 from 0 to 1.
                    float u = x / (float)(grid - 1), v = z / (float)(grid - 1);
                    int id = z * grid + x;
                    vertices[id] = new Vector3(u * data.size.x, data.GetInterpolatedHeight(u, v), v * data.size.z);
                    normals[id] = data.GetInterpolatedNormal(u, v);
                    if (x < grid - 1 && z < grid - 1)
                    {
                        // Two triangles per cell: with grid 3, id 0 gives (0, 3, 1) and (1, 3, 4).
                        triangles[strip++] = id; triangles[strip++] = id + grid; triangles[strip++] = id + 1;
                        triangles[strip++] = id + 1; triangles[strip++] = id + grid; triangles[strip++] = id + grid + 1;
                    }
                }
            Mesh terrainMesh = new Mesh { name = "Erased terrain hologram", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, vertices = vertices, normals = normals, triangles = triangles };
            terrainMesh.RecalculateBounds();
            return terrainMesh;
        }
        /// <summary>
        /// Harmless when nothing is attached; clearing camera stops a second removal.
        /// </summary>
        public void Detach() { if (camera) camera.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, commands); camera = null; }
        /// <summary>
        /// The released command buffer is not recreated, so no Draw may follow Dispose.
        /// </summary>
        public void Dispose() { Detach(); commands.Release(); Object.Destroy(material); foreach (Mesh mesh in terrainMeshes.Values) if (mesh) Object.Destroy(mesh); terrainMeshes.Clear(); }
    }
}
