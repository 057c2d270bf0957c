/*
 * Builds a procedural tail mesh: a tube of elliptical rings swept along a curved centre line, then
 * plates and spines placed on that same surface. Radius and Center map u, from 0 at the base to 1
 * at the tip, to ring size and position. Vertices and UVs go into shared lists, while triangles
 * are kept per submesh, offset by the vertex count where each piece starts.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Runtime mesh for a sweeping armoured tail with three submeshes:
/// body, overlapping plates and spines.</summary>
public static class ForgeDragonTailMesh
{
    public static Mesh Build()
    {
        const int segments = 45, sides = 14;
        var vertices = new List<Vector3>();
        var uv = new List<Vector2>();
        var tris = new[] { new List<int>(), new List<int>(), new List<int>() };
        // Ring 44 gives u = 1, so 45 rings span base to tip. Each ring adds sides + 1 = 15
        // vertices, and the last repeats the first angle so U can run from 0 to 1 without
        // wrapping.
        for (var i = 0; i <= 44; i++)
        {
            var u = i / 44f;
            var ring = Radius(u);
            var centre = Center(u);
            for (var s = 0; s <= sides; s++)
            {
                var a = s * Mathf.PI * 2f / sides;
                vertices.Add(centre + new Vector3(Mathf.Cos(a) * ring, Mathf.Sin(a) * ring * .78f, 0));
                uv.Add(new Vector2((float)s / sides, u * 5f));
            }
        }
        for (var r = 0; r < segments - 1; r++)
            for (var s = 0; s < sides; s++)
            {
                // Vertex a is on ring r, and b is the same side on ring r + 1. The two triangles
                // close the quad between them.
                var a = r * (sides + 1) + s;
                var b = a + sides + 1;
                tris[0].AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
            }
        // Overlapping plates go into submesh 1.
        for (var i = 0; i < 25; i++)
        {
            // Plate rings run from u = .025 to .025 + 24 × .037 = .913, short of the tip. Odd
            // rings shift by half a plate, so the rows stagger.
            var u = .025f + i * .037f;
            var ring = Radius(u);
            for (var s = 0; s < 9; s++)
            {
                var a = (s + i % 2 * .5f) * Mathf.PI * 2f / 9f;
                var outward = new Vector3(Mathf.Cos(a), Mathf.Sin(a) * .78f, 0).normalized;
                var tangent = new Vector3(-Mathf.Sin(a), Mathf.Cos(a), 0);
                var p = Center(u) + new Vector3(Mathf.Cos(a) * ring, Mathf.Sin(a) * ring * .78f, 0);
                var half = ring * .34f;
                var thick = Mathf.Lerp(.24f, .09f, u);
                var apex = p + outward * ring * .1f;
                int b = vertices.Count;
                vertices.AddRange(new[] {
                    p - tangent * half - Vector3.forward * thick * .6f,
                    p + tangent * half - Vector3.forward * thick * .6f,
                    p + tangent * half * .8f + Vector3.forward * thick * .35f,
                    p + Vector3.forward * thick,
                    p - tangent * half * .8f + Vector3.forward * thick * .35f,
                    apex });
                for (var k = 0; k < 6; k++) uv.Add(new Vector2(k % 2, k / 5f));
                // Five triangles fan from the apex (b + 5) over the five outline points, and the
                // modulo joins point 4 back to point 0.
                for (var k = 0; k < 5; k++) tris[1].AddRange(new[] { b + 5, b + k, b + (k + 1) % 5 });
            }
            // Even i below 23 gives 12 spines, at i = 0, 2 … 22.
            if (i % 2 == 0 && i < 23)
            {
                // A small spine on top of every second plate ring, in submesh 2.
                var mount = Center(u) + Vector3.up * ring * .74f;
                int b = vertices.Count;
                var w = ring * .24f;
                var h = ring * .63f;
                vertices.AddRange(new[] { mount + new Vector3(-w, 0, -.15f), mount + new Vector3(w, 0, -.15f), mount + new Vector3(w, 0, .19f), mount + new Vector3(-w, 0, .19f), mount + new Vector3(0, h, .32f) });
                for (var k = 0; k < 5; k++) uv.Add(new Vector2(k % 2, k / 4f));
                // Four triangles join the top point b + 4 to each base edge, leaving the base
                // open.
                tris[2].AddRange(new[] { b, b + 4, b + 1, b + 1, b + 4, b + 2, b + 2, b + 4, b + 3, b + 3, b + 4, b });
            }
        }
        var m = new Mesh { name = "Collector / sweeping armoured tail" };
        m.SetVertices(vertices); m.SetUVs(0, uv); m.subMeshCount = 3;
        for (var i = 0; i < 3; i++) m.SetTriangles(tris[i], i);
        m.RecalculateNormals(); m.RecalculateBounds(); return m;
    }
    /// <summary>
    /// Radius falls from .765 at u = 0 to .055 at u = 1.
    /// </summary>
    private static float Radius(float u) => .055f + .71f * Mathf.Pow(1f - u, .72f);
    private static Vector3 Center(float u)
    {
        var p = Mathf.PI * u * 1.5f;
        return new Vector3(Mathf.Sin(u * Mathf.PI) * .55f, Mathf.Sin(p) * .12f, -3.7f + u * 8.5f);
    }
}
