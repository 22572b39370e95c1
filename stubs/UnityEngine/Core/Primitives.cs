// Stand-in for Unity's built-in primitive meshes (Unity can't be had here): sphere (r 0.5), capsule and cylinder (r 0.5, height 2),
// cube (1 m) and plane (10 m, XZ), with normals and UVs, clockwise front faces as Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine;

internal static class Primitives
{
    static readonly Mesh[] s_Meshes = new Mesh[5];
    static Material s_Default;
    internal static Material DefaultMaterial => s_Default != null ? s_Default : s_Default = new Material(Shader.Find("Standard")) { name = "Default-Material" };
    internal static Mesh Get(PrimitiveType type) { int i = (int)type; return s_Meshes[i] != null ? s_Meshes[i] : s_Meshes[i] = Build(type); }

    sealed class B
    {
        public readonly List<Vector3> v = new(), n = new List<Vector3>();
        public readonly List<Vector2> uv = new();
        public readonly List<int> t = new();
        void Add(Vector3 p, Vector3 nrm, Vector2 u) { v.Add(p); n.Add(nrm); uv.Add(u); }

        // Surface of revolution about Y from a profile of (radius, height, normal's radial and y parts, v).
        public void Lathe(List<(float r, float y, float nr, float ny, float v)> profile, int seg)
        {
            int b = v.Count;
            foreach (var p in profile)
                for (int i = 0; i <= seg; i++)
                {
                    double a = 2 * Math.PI * i / seg; float c = (float)Math.Cos(a), s = (float)Math.Sin(a);
                    Add(new Vector3(p.r * c, p.y, p.r * s), new Vector3(p.nr * c, p.ny, p.nr * s), new Vector2((float)i / seg, p.v));
                }
            for (int j = 0; j + 1 < profile.Count; j++)
                for (int i = 0; i < seg; i++)
                {
                    int a = b + j * (seg + 1) + i, c = a + seg + 1;
                    t.AddRange(new[] { a, c, a + 1, a + 1, c, c + 1 });
                }
        }

        // A flat grid from corner along U and V; the winding is picked so the front faces the normal.
        public void Grid(Vector3 corner, Vector3 U, Vector3 V, int cells, Vector3 normal)
        {
            int b = v.Count;
            for (int j = 0; j <= cells; j++)
                for (int i = 0; i <= cells; i++)
                    Add(corner + U * ((float)i / cells) + V * ((float)j / cells), normal, new Vector2((float)i / cells, (float)j / cells));
            bool flip = Vector3.Dot(Vector3.Cross(V, U), normal) > 0;
            for (int j = 0; j < cells; j++)
                for (int i = 0; i < cells; i++)
                {
                    int a = b + j * (cells + 1) + i, c = a + cells + 1;
                    t.AddRange(flip ? new[] { a, c, a + 1, a + 1, c, c + 1 } : new[] { a, a + 1, c, a + 1, c + 1, c });
                }
        }

        public void Disc(float y, float r, int seg, bool up)
        {
            int b = v.Count;
            var nrm = up ? Vector3.up : Vector3.down;
            Add(new Vector3(0, y, 0), nrm, new Vector2(0.5f, 0.5f));
            for (int i = 0; i <= seg; i++)
            {
                double a = 2 * Math.PI * i / seg; float c = (float)Math.Cos(a), s = (float)Math.Sin(a);
                Add(new Vector3(r * c, y, r * s), nrm, new Vector2(0.5f + c * 0.5f, 0.5f + s * 0.5f));
            }
            for (int i = 1; i <= seg; i++) t.AddRange(up ? new[] { b, i + 1 + b, i + b } : new[] { b, i + b, i + 1 + b });
        }
    }

    // Half-circle arc of radius 0.5 about height cy, from..to degrees of latitude; v runs over the total height h.
    static void Arc(List<(float, float, float, float, float)> p, float cy, float from, float to, int steps, float h)
    {
        for (int k = 0; k <= steps; k++)
        {
            double phi = (from + (to - from) * k / steps) * Math.PI / 180;
            float c = (float)Math.Cos(phi), s = (float)Math.Sin(phi), y = cy + 0.5f * s;
            p.Add((0.5f * c, y, c, s, y / h + 0.5f));
        }
    }

    /// <summary>
    /// Sphere, capsule and cylinder get other vertex layouts and counts than Unity's built-in
    /// meshes (Unity's sphere has 515 vertices, this one 425), so code reading their vertices sees
    /// other data; cube and plane have Unity's counts of 24 and 121 vertices.
    /// </summary>
    static Mesh Build(PrimitiveType type)
    {
        var b = new B();
        var prof = new List<(float, float, float, float, float)>();
        switch (type)
        {
            case PrimitiveType.Sphere: Arc(prof, 0f, -90, 90, 16, 1f); b.Lathe(prof, 24); break;
            case PrimitiveType.Capsule: Arc(prof, -0.5f, -90, 0, 8, 2f); Arc(prof, 0.5f, 0, 90, 8, 2f); b.Lathe(prof, 24); break;
            case PrimitiveType.Cylinder:
                prof.Add((0.5f, -1f, 1f, 0f, 0f)); prof.Add((0.5f, 1f, 1f, 0f, 1f));
                b.Lathe(prof, 24); b.Disc(1f, 0.5f, 24, true); b.Disc(-1f, 0.5f, 24, false); break;
            case PrimitiveType.Cube:
                foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                {
                    Vector3 u = Math.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up, w = Vector3.Cross(n, u);
                    b.Grid(n * 0.5f - u * 0.5f - w * 0.5f, u, w, 1, n);
                }
                break;
            case PrimitiveType.Plane: b.Grid(new Vector3(-5, 0, -5), new Vector3(10, 0, 0), new Vector3(0, 0, 10), 10, Vector3.up); break;
        }
        var mesh = new Mesh { name = type.ToString(), hideFlags = HideFlags.DontUnloadUnusedAsset };
        mesh.vertices = b.v.ToArray();
        mesh.normals = b.n.ToArray();
        mesh.uv = b.uv.ToArray();
        mesh.triangles = b.t.ToArray();
        mesh.RecalculateBounds();
        return mesh;
    }
}
