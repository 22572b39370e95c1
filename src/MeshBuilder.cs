using System;
using System.Collections.Generic;
using UnityEngine;

namespace DistractionGrenade
{
    // Builds meshes from simple parts.
    //
    // Winding is fixed per triangle, not by convention. Every triangle is checked against the vertex
    // normals it uses and reordered until its geometric normal agrees with them.
    internal class MeshBuilder
    {
        /// <summary>
        /// Parallel lists: index i in pos, nrm and uv is one vertex, and tris holds indices into
        /// them.
        /// </summary>
        private readonly List<Vector3> pos = new List<Vector3>();
        private readonly List<Vector3> nrm = new List<Vector3>();
        private readonly List<Vector2> uv = new List<Vector2>();
        private readonly List<int> tris = new List<int>();

        public int AddVertex(Vector3 p, Vector3 n, Vector2 t)
        {
            pos.Add(p);
            // Normals are stored unit length. Tri sums three of them to judge facing.
            nrm.Add(n.normalized);
            uv.Add(t);
            return pos.Count - 1;
        }

        // Adds a triangle with whichever winding makes it face outward.
        public void Tri(int a, int b, int c)
        {
            Vector3 g = Vector3.Cross(pos[b] - pos[a], pos[c] - pos[a]);
            // The threshold is relative to the squared edge lengths, so a triangle is dropped
            // for its shape, not its size: a sliver or a point at any scale.
            float e = (pos[b] - pos[a]).sqrMagnitude + (pos[c] - pos[b]).sqrMagnitude + (pos[a] - pos[c]).sqrMagnitude;
            if (g.sqrMagnitude <= 1e-12f * e * e)
                return; // a sliver with no area to wind
            // Cross(b-a, c-a) must point along the summed normals. If the dot is exactly 0, the
            // given order is kept.
            if (Vector3.Dot(g, nrm[a] + nrm[b] + nrm[c]) < 0f)
            {
                int swap = b;
                b = c;
                c = swap;
            }
            tris.Add(a);
            tris.Add(b);
            tris.Add(c);
        }

        /// <summary>
        /// Split along the a-c diagonal. Each half is wound on its own, so corner order only sets
        /// the diagonal.
        /// </summary>
        public void Quad(int a, int b, int c, int d)
        {
            Tri(a, b, c);
            Tri(a, c, d);
        }

        // Copies another builder in under a transform (rotate about the origin, then move).
        public void Append(MeshBuilder src, Vector3 offset, Quaternion rot)
        {
            int baseIdx = pos.Count;
            for (int i = 0; i < src.pos.Count; i++)
                AddVertex(rot * src.pos[i] + offset, rot * src.nrm[i], src.uv[i]);
            // Source triangles are copied as already wound. A rotation never mirrors, so their
            // facing still holds.
            foreach (int t in src.tris)
                tris.Add(baseIdx + t);
        }

        // A box with rounded edges and corners. `uvFor` gives each face its rect in the atlas.
        public void RoundedBox(Vector3 c, Vector3 h, float r, int seg, Func<Face, UvRect> uvFor)
        {
            // Keeps the inner box positive on every axis. For h = (0.004, 0.012, 0.003) and r =
            // 0.0025, inner is (0.0015, 0.0095, 0.0005).
            r = Mathf.Min(r, Mathf.Min(h.x, Mathf.Min(h.y, h.z)) * 0.99f);
            Vector3 inner = new Vector3(h.x - r, h.y - r, h.z - r);
            float[] us = Axis(h.x, inner.x, seg);
            float[] vs = Axis(h.y, inner.y, seg);
            float[] ws = Axis(h.z, inner.z, seg);

            Grid(Face.Front, Vector3.forward, (u, v) => new Vector3(-u, v, h.z), us, vs, h.x, h.y);
            Grid(Face.Back, Vector3.back, (u, v) => new Vector3(u, v, -h.z), us, vs, h.x, h.y);
            Grid(Face.Right, Vector3.right, (u, v) => new Vector3(h.x, v, u), ws, vs, h.z, h.y);
            Grid(Face.Left, Vector3.left, (u, v) => new Vector3(-h.x, v, -u), ws, vs, h.z, h.y);
            Grid(Face.Top, Vector3.up, (u, v) => new Vector3(u, h.y, -v), us, ws, h.x, h.z);
            Grid(Face.Bottom, Vector3.down, (u, v) => new Vector3(u, -h.y, v), us, ws, h.x, h.z);
            return;

            // Returns 2(seg+1) samples: -half curving to -inner, then inner curving to half. With
            // seg = 1, half 0.004 and inner 0.0015, that is [-0.004, -0.0015, 0.0015, 0.004].
            float[] Axis(float half, float inner, int seg)
            {
                var a = new List<float>();
                for (int i = 0; i <= seg; i++)
                    a.Add(-half + (half - inner) * (1f - Mathf.Cos(i * Mathf.PI / 2f / seg)));
                for (int i = seg; i >= 0; i--)
                    a.Add(half - (half - inner) * (1f - Mathf.Cos(i * Mathf.PI / 2f / seg)));
                return a.ToArray();
            }

            // (u,v) on this face goes to the cube point pt(u,v). That point is clamped to the inner box and
            // pushed back out by the corner radius along the offset direction.
            void Grid(Face f, Vector3 n, Func<float, float, Vector3> pt, float[] us, float[] vs, float uHalf, float vHalf)
            {
                UvRect uv = uvFor(f);
                int[,] idx = new int[us.Length, vs.Length];
                for (int a = 0; a < us.Length; a++)
                    for (int b = 0; b < vs.Length; b++)
                    {
                        Vector3 q = pt(us[a], vs[b]);
                        Vector3 core = new Vector3(
                            Mathf.Clamp(q.x, -inner.x, inner.x),
                            Mathf.Clamp(q.y, -inner.y, inner.y),
                            Mathf.Clamp(q.z, -inner.z, inner.z));
                        Vector3 dir = q - core;
                        // dir is zero only when r is 0, and then the face normal gives a
                        // sharp-edged box.
                        Vector3 nn = dir.sqrMagnitude > 1e-14f ? dir.normalized : n;
                        idx[a, b] = AddVertex(c + core + nn * r, nn,
                            uv.Map((us[a] + uHalf) / (2f * uHalf), (vs[b] + vHalf) / (2f * vHalf)));
                    }
                // Each face gets (2seg+1)² quads over its own vertices, so faces do not share edge
                // vertices.
                for (int a = 0; a < us.Length - 1; a++)
                    for (int b = 0; b < vs.Length - 1; b++)
                        Quad(idx[a, b], idx[a + 1, b], idx[a + 1, b + 1], idx[a, b + 1]);
            }
        }

        // Flat rectangular panel with the full UV rect.
        public void Panel(Vector3 c, Vector3 n, Vector3 right, Vector3 up, float hw, float hh, UvRect rect)
        {
            int a = AddVertex(c - right * hw - up * hh, n, rect.Map(0, 0));
            int b = AddVertex(c + right * hw - up * hh, n, rect.Map(1, 0));
            int d = AddVertex(c + right * hw + up * hh, n, rect.Map(1, 1));
            int e = AddVertex(c - right * hw + up * hh, n, rect.Map(0, 1));
            // Winding follows n, so n alone decides which side faces out.
            Quad(a, b, d, e);
        }

        // Cylinder along local +Z, capped at the front and optionally at the back.
        // `taper` scales the front ring's radius.
        public void Cylinder(Vector3 baseC, float radius, float length, int seg,
            UvRect side, UvRect cap, float taper = 1f, bool backCap = false)
        {
            Vector3 axis = Vector3.forward;
            // seg+1 vertices per ring. The last repeats the first position so u reaches 1 at the
            // seam. seg must be at least 1.
            int[] back = new int[seg + 1];
            int[] front = new int[seg + 1];
            for (int i = 0; i <= seg; i++)
            {
                float ang = i * 2f * Mathf.PI / seg;
                Vector3 r = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
                float u = (float)i / seg;
                back[i] = AddVertex(baseC + r * radius, r, side.Map(u, 0f));
                // Side normals stay radial and ignore the slope a taper adds.
                front[i] = AddVertex(baseC + r * (radius * taper) + axis * length, r, side.Map(u, 1f));
            }
            for (int i = 0; i < seg; i++)
                Quad(back[i], back[i + 1], front[i + 1], front[i]);
            Disc(baseC + axis * length, radius * taper, axis, seg, cap);
            if (backCap)
                Disc(baseC, radius, -axis, seg, cap);
        }

        // Flat disc centered at `c`, normal toward `normal`, seg triangles fanning from the center.
        public void Disc(Vector3 c, float radius, Vector3 normal, int seg, UvRect cap)
        {
            Vector3 n = normal.normalized;
            // Any helper not near-parallel to n works. The 0.9 cutoff switches to right near the
            // poles.
            Vector3 up0 = Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right;
            Vector3 t = Vector3.Cross(up0, n).normalized;
            Vector3 s = Vector3.Cross(n, t);
            int center = AddVertex(c, n, cap.Center);
            int[] r = new int[seg];
            for (int i = 0; i < seg; i++)
            {
                float ang = i * 2f * Mathf.PI / seg;
                Vector3 p = c + (t * Mathf.Cos(ang) + s * Mathf.Sin(ang)) * radius;
                // The cap UVs trace the circle inscribed in the rect, so the ring needs no seam
                // duplicate. The last fan triangle wraps through the modulo.
                r[i] = AddVertex(p, n, cap.Map(0.5f + 0.5f * Mathf.Cos(ang), 0.5f + 0.5f * Mathf.Sin(ang)));
            }
            for (int i = 0; i < seg; i++)
                Tri(center, r[i], r[(i + 1) % seg]);
        }

        // Open tube from `a` to `b` with `seg` segments around.
        public void Rod(Vector3 a, Vector3 b, float radius, int seg, UvRect side)
        {
            Vector3 axis = (b - a).normalized;
            Vector3 up0 = Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right;
            Vector3 right = Vector3.Cross(up0, axis).normalized;
            Vector3 fwd = Vector3.Cross(axis, right).normalized;
            int[] lo = new int[seg + 1];
            int[] hi = new int[seg + 1];
            for (int i = 0; i <= seg; i++)
            {
                float ang = i * 2f * Mathf.PI / seg;
                Vector3 r = right * Mathf.Cos(ang) + fwd * Mathf.Sin(ang);
                float u = (float)i / seg;
                lo[i] = AddVertex(a + r * radius, r, side.Map(u, 0f));
                hi[i] = AddVertex(b + r * radius, r, side.Map(u, 1f));
            }
            for (int i = 0; i < seg; i++)
                Quad(lo[i], lo[i + 1], hi[i + 1], hi[i]);
        }

        // Smooth latitude/longitude sphere with radial normals.
        public void Sphere(Vector3 c, float radius, int segs, int rings, UvRect rect)
        {
            int[,] idx = new int[segs + 1, rings + 1];
            for (int ring = 0; ring <= rings; ring++)
            {
                // lat runs from -π/2 to π/2. All vertices of the first and last ring coincide, so
                // one half of each pole quad has no area and Tri drops it.
                float v = (float)ring / rings - 0.5f;
                float lat = v * Mathf.PI;
                float y = Mathf.Sin(lat);
                float ringR = Mathf.Cos(lat);
                for (int seg = 0; seg <= segs; seg++)
                {
                    float u = (float)seg / segs - 0.5f;
                    float lon = u * 2f * Mathf.PI;
                    Vector3 dir = new Vector3(Mathf.Sin(lon) * ringR, y, Mathf.Cos(lon) * ringR);
                    idx[seg, ring] = AddVertex(c + dir * radius, dir, rect.Map((float)seg / segs, (float)ring / rings));
                }
            }
            for (int seg = 0; seg < segs; seg++)
                for (int ring = 0; ring < rings; ring++)
                    Quad(idx[seg, ring], idx[seg + 1, ring], idx[seg + 1, ring + 1], idx[seg, ring + 1]);
        }

        // Faceted sphere: cols x rows quads, one flat face per quad. The normal of each quad is the mean of
        // its four corner directions, and each quad maps (0,0)-(1,1) of the rect `uvFor` gives for (col, row).
        public void FacetedSphere(Vector3 c, float radius, int cols, int rows, Func<int, int, UvRect> uvFor)
        {
            Vector3 P(float lat, float lon) => new Vector3(
                Mathf.Sin(lon) * Mathf.Cos(lat), Mathf.Sin(lat), Mathf.Cos(lon) * Mathf.Cos(lat));
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                {
                    // Corners are not shared between quads, which keeps every facet flat-shaded.
                    float v0 = ((float)row / rows - 0.5f) * Mathf.PI;
                    float v1 = ((float)(row + 1) / rows - 0.5f) * Mathf.PI;
                    float u0 = ((float)col / cols - 0.5f) * 2f * Mathf.PI;
                    float u1 = ((float)(col + 1) / cols - 0.5f) * 2f * Mathf.PI;
                    Vector3 d00 = P(v0, u0), d01 = P(v0, u1), d11 = P(v1, u1), d10 = P(v1, u0);
                    Vector3 n = (d00 + d01 + d11 + d10).normalized;
                    UvRect r = uvFor(col, row);
                    int i00 = AddVertex(c + d00 * radius, n, r.Map(0, 0));
                    int i01 = AddVertex(c + d01 * radius, n, r.Map(1, 0));
                    int i11 = AddVertex(c + d11 * radius, n, r.Map(1, 1));
                    int i10 = AddVertex(c + d10 * radius, n, r.Map(0, 1));
                    Quad(i00, i01, i11, i10);
                }
        }

        // Hollow ring along local +Z with outer and inner walls and flat front and back faces. Each face has
        // its own vertices, so the normals stay radial or axial.
        public void Ring(Vector3 c, float rOuter, float rInner, float height, int seg, UvRect side, UvRect face)
        {
            // Returns with no geometry added.
            if (rOuter <= rInner || height <= 0f) return;
            Vector3 axis = Vector3.forward;
            int[] outer = new int[seg + 1];
            int[] outerTop = new int[seg + 1];
            int[] inner = new int[seg + 1];
            int[] innerTop = new int[seg + 1];
            int[] topIn = new int[seg + 1];
            int[] topOut = new int[seg + 1];
            int[] botIn = new int[seg + 1];
            int[] botOut = new int[seg + 1];
            for (int i = 0; i <= seg; i++)
            {
                float ang = i * 2f * Mathf.PI / seg;
                Vector3 r = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
                float u = (float)i / seg;
                outer[i] = AddVertex(c + r * rOuter, r, side.Map(u, 0f));
                outerTop[i] = AddVertex(c + r * rOuter + axis * height, r, side.Map(u, 1f));
                inner[i] = AddVertex(c + r * rInner, -r, side.Map(u, 0f));
                innerTop[i] = AddVertex(c + r * rInner + axis * height, -r, side.Map(u, 1f));
                // Front and back faces get their own vertices with axial normals. Face v is 0 at
                // the inner edge and 1 at the outer.
                topIn[i] = AddVertex(c + r * rInner + axis * height, axis, face.Map(u, 0f));
                topOut[i] = AddVertex(c + r * rOuter + axis * height, axis, face.Map(u, 1f));
                botIn[i] = AddVertex(c + r * rInner, -axis, face.Map(u, 0f));
                botOut[i] = AddVertex(c + r * rOuter, -axis, face.Map(u, 1f));
            }
            for (int i = 0; i < seg; i++)
            {
                Quad(outer[i], outer[i + 1], outerTop[i + 1], outerTop[i]);
                Quad(inner[i], inner[i + 1], innerTop[i + 1], innerTop[i]);
                Quad(topIn[i], topIn[i + 1], topOut[i + 1], topOut[i]);
                Quad(botIn[i], botIn[i + 1], botOut[i + 1], botOut[i]);
            }
        }

        public Mesh ToMesh(string name)
        {
            Mesh m = new Mesh();
            m.name = name;
            m.SetVertices(pos);
            m.SetNormals(nrm);
            m.SetUVs(0, uv);
            // Unity's default 16-bit index format limits one mesh to 65535 vertices.
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            // Tangents are derived from normals and UVs, so those must already be set.
            m.RecalculateTangents();
            // The CPU copy is freed, so scripts cannot read or edit this mesh afterwards.
            m.UploadMeshData(true);
            return m;
        }
    }
}
