namespace lorveTra;

using System.Numerics;

/// <summary>Rectangle <see cref="BoxPaint"/> preview: solids under a screen box,
/// and surface paint that rewrites CPU copies of their meshes.</summary>
public static class BoxPaint
{
    /// <summary>Pixel rectangle; <c>X1</c> and <c>Y1</c> lie just past it.</summary>
    public readonly record struct Rect(int X0, int Y0, int X1, int Y1);

    private const float NearW = 0.1f; // clip-space w of the near plane

    /// <summary>A solid whose nearest visible surface falls under the box,
    /// with exactly the triangles that are visible inside it.</summary>
    public sealed record Hit(SceneNode Node, bool[] Visible, int Pixels);

    /// <summary>A polygon corner: clip-space position, model-space position
    /// and color.</summary>
    private readonly record struct Vtx(Vector4 C, Vector3 P, Vector3 Col);

    /// <summary>Model-space triangle <paramref name="t"/> of an indexed mesh,
    /// through <paramref name="m"/>; vertex colors come from
    /// <paramref name="colors"/> and fall back to <paramref name="fallback"/>.</summary>
    private static List<Vtx> Tri(Vector3[] pos, int[] idx, int t, Matrix4x4 m,
        Vector3[]? colors, Vector3 fallback)
    {
        List<Vtx> list = new(3);
        for (int i = 0; i < 3; i++)
        {
            int v = idx[3 * t + i];
            Vector3 p = pos[v];
            list.Add(new Vtx(Vector4.Transform(new Vector4(p, 1), m),
                p, colors != null ? colors[v] : fallback));
        }
        return list;
    }

    /// <summary>One Sutherland-Hodgman pass: the part of the polygon with
    /// dot(<paramref name="k"/>, clip) + <paramref name="d"/> >= 0; new corners
    /// interpolate in clip space and model space so their depth is exact.</summary>
    private static List<Vtx> ClipPoly(List<Vtx> poly, Vector4 k, float d)
    {
        List<Vtx> res = new(poly.Count + 2);
        for (int j = 0; j < poly.Count; j++)
        {
            Vtx A = poly[j], B = poly[(j + 1) % poly.Count];
            float fa = Vector4.Dot(k, A.C) + d, fb = Vector4.Dot(k, B.C) + d;
            if (fa >= 0) res.Add(A);
            if ((fa >= 0) != (fb >= 0))
            {
                float t = fa / (fa - fb); // A + t * (B - A)
                res.Add(new Vtx(Vector4.Lerp(A.C, B.C, t),
                    Vector3.Lerp(A.P, B.P, t), Vector3.Lerp(A.Col, B.Col, t)));
            }
        }
        return res;
    }

    /// <summary>Solids whose nearest surface covers at least one pixel of the
    /// box, each with the triangles that own those pixels.</summary>
    public static List<Hit> Find(IReadOnlyList<SceneNode> nodes, Matrix4x4 viewProj,
        int w, int h, Rect r)
    {
        List<Hit> hits = [];
        int rw = r.X1 - r.X0, rh = r.Y1 - r.Y0;
        if (nodes.Count == 0 || rw <= 0 || rh <= 0) return hits;

        // Rasterize solids, keeping who owns the nearest covered sample.
        float[] depth = new float[rw * rh];
        long[] owner = new long[rw * rh];
        Array.Fill(owner, -1L);

        void Rast(Vtx a, Vtx b, Vtx c, int n, int t)
        {
            // Clip space to box pixels; depth = 1/w is affine in screen
            // space, so it interpolates with the barycentric weights.
            (float ax, float ay, float aw) psA = Pt(a), psB = Pt(b), psC = Pt(c);
            float det = (psB.ax - psA.ax) * (psC.ay - psA.ay) - (psC.ax - psA.ax) * (psB.ay - psA.ay);
            if (MathF.Abs(det) < 1e-9f) return; // sliver: no area, no coverage
            int minX = (int)Math.Clamp(MathF.Floor(MathF.Min(psA.ax, MathF.Min(psB.ax, psC.ax))), 0, rw - 1);
            int maxX = (int)Math.Clamp(MathF.Ceiling(MathF.Max(psA.ax, MathF.Max(psB.ax, psC.ax))), 0, rw - 1);
            int minY = (int)Math.Clamp(MathF.Floor(MathF.Min(psA.ay, MathF.Min(psB.ay, psC.ay))), 0, rh - 1);
            int maxY = (int)Math.Clamp(MathF.Ceiling(MathF.Max(psA.ay, MathF.Max(psB.ay, psC.ay))), 0, rh - 1);
            for (int yy = minY; yy <= maxY; yy++)
            {
                for (int xx = minX; xx <= maxX; xx++)
                {
                    float x = xx + 0.5f, y = yy + 0.5f;
                    float wa = ((psB.ax - x) * (psC.ay - y) - (psC.ax - x) * (psB.ay - y)) / det;
                    float wb = ((psC.ax - x) * (psA.ay - y) - (psA.ax - x) * (psC.ay - y)) / det;
                    float wc = 1 - wa - wb;
                    // A small tolerance keeps pixel centers that sit on a
                    // shared edge from falling through the gap.
                    if (wa < -1e-5f || wb < -1e-5f || wc < -1e-5f) continue;
                    float d = wa * psA.aw + wb * psB.aw + wc * psC.aw;
                    int i = yy * rw + xx;
                    if (d <= depth[i]) continue;
                    depth[i] = d;
                    owner[i] = ((long)n << 32) | (uint)t;
                }
            }
        }

        (float ax, float ay, float aw) Pt(Vtx v)
        {
            float invW = 1 / v.C.W;
            return ((v.C.X * invW + 1) * 0.5f * w - r.X0,
                    (1 - v.C.Y * invW) * 0.5f * h - r.Y0, invW);
        }

        for (int n = 0; n < nodes.Count; n++)
        {
            EditMesh m = nodes[n].Mesh;
            Matrix4x4 mvp = nodes[n].WorldMatrix * viewProj;
            Vector3[] pos = m.Positions;
            int[] idx = m.Indices;
            for (int t = 0; t < idx.Length / 3; t++)
            {
                List<Vtx> poly = Tri(pos, idx, t, mvp, null, default);
                poly = ClipPoly(poly, new(0, 0, 0, 1), -NearW); // behind the camera
                for (int i = 1; i + 1 < poly.Count; i++) Rast(poly[0], poly[i], poly[i + 1], n, t);
            }
        }

        // Resolve solids and their visible triangles.
        int[] pixels = new int[nodes.Count];
        bool[][] vis = new bool[nodes.Count][];
        foreach (long o in owner)
        {
            if (o < 0) continue;
            int n = (int)(o >> 32);
            pixels[n]++;
            vis[n] ??= new bool[nodes[n].Mesh.Indices.Length / 3];
            vis[n][(int)(o & 0xffffffff)] = true;
        }
        for (int n = 0; n < nodes.Count; n++)
            if (pixels[n] > 0) hits.Add(new(nodes[n], vis[n], pixels[n]));
        return hits;
    }

    /// <summary>The visible triangles of <paramref name="mesh"/> painted
    /// solid <paramref name="color"/> where they project into the box,
    /// clipped against its true edges, near plane included, so nothing
    /// spills past the visible part. Original verts that no copied triangle
    /// uses drop out; the rest renumber.</summary>
    public static EditMesh Paint(EditMesh mesh, Vector3 baseColor, bool[] visible,
        Matrix4x4 mvp, int w, int h, Rect r, Vector3 color)
    {
        // The box planes' inward normals, as linear coefficients of a
        // clip-space point: dot(k, (x, y, z, w)) >= 0.
        float sx0 = 2f * r.X0 / w - 1, sx1 = 2f * r.X1 / w - 1;
        float sy0 = 1 - 2f * r.Y0 / h, sy1 = 1 - 2f * r.Y1 / h;
        Vector4[] ks = [new(1, 0, 0, -sx0), new(-1, 0, 0, sx1),
            new(0, 1, 0, -sy1), new(0, -1, 0, sy0)];

        Vector3[] pos = mesh.Positions;
        int[] idx = mesh.Indices;
        Vector3[]? vc = mesh.VertexColors;
        List<Vector3> outPos = new(pos.Length);
        List<Vector3> outCol = new(pos.Length);
        List<int> outIdx = new(idx.Length);
        int[] remap = new int[pos.Length];
        Array.Fill(remap, -1);

        int Map(int v)
        {
            if (remap[v] < 0)
            {
                remap[v] = outPos.Count;
                outPos.Add(pos[v]);
                outCol.Add(vc?[v] ?? baseColor);
            }
            return remap[v];
        }

        void Copy(int t)
        {
            outIdx.Add(Map(idx[3 * t]));
            outIdx.Add(Map(idx[3 * t + 1]));
            outIdx.Add(Map(idx[3 * t + 2]));
        }

        void Emit(List<Vtx> poly, Vector3? paint)
        {
            int[] ids = new int[poly.Count];
            for (int i = 0; i < poly.Count; i++)
            {
                ids[i] = outPos.Count;
                outPos.Add(poly[i].P);
                outCol.Add(paint ?? poly[i].Col);
            }
            for (int i = 1; i + 1 < poly.Count; i++)
            {
                outIdx.Add(ids[0]);
                outIdx.Add(ids[i]);
                outIdx.Add(ids[i + 1]);
            }
        }

        for (int t = 0; t < idx.Length / 3; t++)
        {
            if (!visible[t])
            {
                Copy(t);
                continue;
            }
            List<Vtx> tri = Tri(pos, idx, t, mvp, vc, baseColor);
            // Behind the camera: no area in the box. Otherwise clip the
            // triangle against the box planes progressively, peeling off
            // each plane's outside as a capped piece: near plane, left,
            // right, bottom, top. The inside takes the paint; the caps are
            // exact geometry and keep their own colors.
            List<Vtx> cube = ClipPoly(tri, new(0, 0, 0, 1), -NearW);
            if (cube.Count < 3) { Copy(t); continue; }
            List<List<Vtx>> caps = [ClipPoly(tri, new(0, 0, 0, -1), NearW)];
            List<Vtx> rest = cube;
            foreach (Vector4 k in ks)
            {
                caps.Add(ClipPoly(rest, -k, 0));
                rest = ClipPoly(rest, k, 0);
            }
            if (rest.Count < 3) { Copy(t); continue; }
            Emit(rest, color);
            foreach (List<Vtx> cap in caps)
                if (cap.Count >= 3) Emit(cap, null);
        }
        return new EditMesh([.. outPos], [.. outIdx], [.. outCol]);
    }
}
