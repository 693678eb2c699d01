/*
 * Builds a ten-sided spike mesh from a base ring, a narrower ring at 0.72 of the height, a tip
 * vertex and a centre vertex that closes the base.
 */
using UnityEngine;

namespace Diavolo
{
    // A ten-sided tapered spike with a single top vertex and a base centre vertex.
    public static class SpikeMesh
    {
        public static Mesh Create(float height, float radius)
        {
            // Indices 0 to 9 are the base ring, 10 to 19 the upper ring at 80% radius, 20 the tip,
            // and 21 the base centre at the origin.
            Vector3[] verts = new Vector3[22];
            // Each of the ten sides adds four triangles of three indices: two for the side quad,
            // one to the tip and one to the base centre.
            int[] tris = new int[120];
            for (int i = 0; i < 10; i++)
            {
                float a = i * Mathf.PI * 2f / 10f;
                Vector3 r = new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
                verts[i] = r;
                verts[i + 10] = r * 0.8f + Vector3.up * (height * 0.72f);
            }
            int top = 20, centre = 21;
            verts[top] = Vector3.up * height;
            verts[centre] = Vector3.zero;
            int t = 0;
            for (int i = 0; i < 10; i++)
            {
                int n = (i + 1) % 10;
                tris[t++] = i;
                tris[t++] = i + 10;
                tris[t++] = n;
                tris[t++] = n;
                tris[t++] = i + 10;
                tris[t++] = n + 10;
                tris[t++] = i + 10;
                tris[t++] = top;
                tris[t++] = n + 10;
                tris[t++] = i;
                tris[t++] = n;
                tris[t++] = centre;
            }
            Mesh m = new Mesh
            {
                name = "Grounded impalement spike",
                vertices = verts,
                triangles = tris
            };
            // Because vertices are shared between faces, the computed normals are smoothed across
            // the edges.
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
