/*
 * Builds a spike mesh of 22 vertices and 40 triangles: a base ring at the full radius, a shaft-top
 * ring at 80% of the radius and 72% of the height, a tip and a base centre.
 */
using UnityEngine;

namespace Diavolo;

/// <summary>
/// A ten-sided spike rising from the floor: a slightly tapered shaft,
/// a pointed tip and a closed base.
/// </summary>
public static class SpikeMesh
{
	public static Mesh Create(float height, float radius)
	{
		var vertices = new Vector3[22];
		var triangles = new int[120];
		for (var i = 0; i < 10; i++)
		{
			var angle = i * Mathf.PI * 2f / 10f;
			var direction = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
			vertices[i] = direction;
			// Height 2 puts the upper ring at 1.44.
			vertices[i + 10] = direction * 0.8f + Vector3.up * (height * 0.72f);
		}

		var tip = 20;
		var center = tip + 1;
		vertices[tip] = Vector3.up * height;
		vertices[center] = Vector3.zero;
		var index = 0;
		// Each of the ten sides adds four triangles, two for the shaft quad, one to the tip and
		// one to the base centre, filling all 120 indices.
		for (var i = 0; i < 10; i++)
		{
			var next = (i + 1) % 10;
			triangles[index++] = i;
			triangles[index++] = i + 10;
			triangles[index++] = next;
			triangles[index++] = next;
			triangles[index++] = i + 10;
			triangles[index++] = next + 10;
			triangles[index++] = i + 10;
			triangles[index++] = tip;
			triangles[index++] = next + 10;
			triangles[index++] = i;
			triangles[index++] = next;
			triangles[index++] = center;
		}

		var mesh = new Mesh { name = "Grounded impalement spike" };
		mesh.vertices = vertices;
		mesh.triangles = triangles;
		// Because ring vertices are shared, the recalculated normals are averaged across
		// neighbouring faces.
		mesh.RecalculateNormals();
		mesh.RecalculateBounds();
		return mesh;
	}
}
