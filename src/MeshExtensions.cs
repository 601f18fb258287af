using System.Collections.Generic;
using UnityEngine;

public static class MeshExtensions
{
    /// <summary>
    /// The points of the mesh, in the mesh's own space, whose UV is the given uv: for every triangle
    /// whose UV triangle holds uv, its barycentric weights applied to the triangle's vertices. Empty
    /// when no triangle covers uv. A uv on a shared edge or on mirrored UVs gives each distinct point once.
    /// </summary>
    public static Vector3[] GetMappedPoints(this Mesh mesh, Vector2 uv)
    {
        const float eps = 1e-5f;
        Vector3[] vertices = mesh.vertices;
        Vector2[] uvs = mesh.uv;
        int[] triangles = mesh.triangles;
        List<Vector3> points = new List<Vector3>();
        if (uvs.Length < vertices.Length)
        {
            return points.ToArray();
        }

        for (int i = 0; i + 2 < triangles.Length; i += 3)
        {
            int ia = triangles[i], ib = triangles[i + 1], ic = triangles[i + 2];
            Vector2 a = uvs[ia], b = uvs[ib], c = uvs[ic];

            // uv = a + v*(b-a) + w*(c-a), solved with 2D cross products; a degenerate UV triangle has none.
            float det = (b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y);
            if (Mathf.Abs(det) < 1e-12f)
            {
                continue;
            }
            float v = ((uv.x - a.x) * (c.y - a.y) - (c.x - a.x) * (uv.y - a.y)) / det;
            float w = ((b.x - a.x) * (uv.y - a.y) - (uv.x - a.x) * (b.y - a.y)) / det;
            float u = 1f - v - w;
            if (u < -eps || v < -eps || w < -eps)
            {
                continue;
            }

            Vector3 p = vertices[ia] * u + vertices[ib] * v + vertices[ic] * w;
            bool known = false;
            foreach (Vector3 q in points)
            {
                if ((q - p).sqrMagnitude < eps * eps)
                {
                    known = true;
                    break;
                }
            }
            if (!known)
            {
                points.Add(p);
            }
        }
        return points.ToArray();
    }
}
