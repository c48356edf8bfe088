/*
 * Defines a mutable triangle-list builder. Callers add vertices with
 * Add, join the returned indices with Tri, then optionally paint, transform and Fix the winding
 * before ToEdit hands plain arrays on. FromEdit and Append bring meshes back in and merge them.
 * When Col is set, it must hold one entry per vertex in P.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace lorveTra;

public static partial class Generators
{
    // ---------------- edit-mesh pipeline helpers ----------------

    /// <summary>Triangle-list EditMesh builder: Add returns the index, Tri takes ready indices</summary>
    private sealed class Tm
    {
        public readonly List<Vector3> P = [];
        public List<Vector3> Col;
        public readonly List<int> I = [];
        /// <summary>
        /// Paint only covers the vertices present now, so call it after the last Add.
        /// </summary>
        public Tm Paint(Vector3 c) { Col = Enumerable.Repeat(c, P.Count).ToList(); return this; }
        public int Add(Vector3 p) { P.Add(p); return P.Count - 1; }
        public void Tri(int a, int b, int c) => I.AddRange([a, b, c]);
        public Tm Xf(Matrix4x4 m)
        {
            for (int k = 0; k < P.Count; k++) P[k] = Vector3.Transform(P[k], m);
            return this;
        }

        /// <summary>Signed volume of the triangle soup (positive for outward-wound closed geometry) — detects a uniformly negative mesh</summary>
        public double Volume()
        {
            double v = 0;
            // Each triangle adds six times the signed volume of its tetrahedron with the origin;
            // for example, corners (1,0,0), (0,1,0), (0,0,1) add 1, giving 1/6.
            for (int k = 0; k < I.Count; k += 3) v += Vector3.Dot(P[I[k]], Vector3.Cross(P[I[k + 1]], P[I[k + 2]]));
            return v / 6;
        }

        /// <summary>Flip every triangle's winding when the whole soup came out inside-out</summary>
        public Tm Fix()
        {
            // Swapping the last two indices reverses a triangle; the flip is all-or-nothing, so
            // mixed winding stays mixed and zero volume is left alone.
            if (Volume() < 0) for (int k = 0; k < I.Count; k += 3) (I[k + 1], I[k + 2]) = (I[k + 2], I[k + 1]);
            return this;
        }

        /// <summary>Lowest Z in the soup</summary>
        public float MinZ => P.Count == 0 ? 0 : P.Min(p => p.Z);
        public EditMesh ToEdit() => new(P.ToArray(), I.ToArray(), Col?.ToArray());
        /// <summary>Lift an EditMesh back into the builder, keeping its vertex colours when it has any</summary>
        public static Tm FromEdit(EditMesh m)
        {
            Tm t = new();
            t.P.AddRange(m.Positions);
            t.I.AddRange(m.Indices);
            if (m.VertexColors is { } colors) t.Col = colors.ToList();
            return t;
        }

        /// <summary>Merge <paramref name="o"/> in: its vertices follow ours, its indices are offset, colours default to white where one side has none</summary>
        public void Append(Tm o)
        {
            if (Col != null || o.Col != null)
            {
                // Our side is padded with white first so that colours stay one per vertex.
                Col ??= Enumerable.Repeat(Vector3.One, P.Count).ToList();
                Col.AddRange(o.Col ?? Enumerable.Repeat(Vector3.One, o.P.Count).ToList());
            }
            // b is read before the AddRange, so with 4 vertices ours, the other mesh's index 0
            // becomes 4.
            int b = P.Count;
            P.AddRange(o.P);
            foreach (int t in o.I) I.Add(t + b);
        }
    }
}
