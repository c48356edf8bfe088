// Stand-in for the ManifoldSharp library (no registry serves it): our own code, written from
// the program's calls.
using ManifoldSharp.Linalg;

namespace ManifoldSharp;

/// <summary>A closed, outward-oriented triangle mesh (a solid), immutable: every operation
/// returns a new one. Vertices are welded by position; extra vertex properties (NP - 3 of them,
/// such as a colour) are kept per triangle corner.</summary>
public sealed class Manifold
{
    internal readonly double[] P;
    internal readonly int[] T;
    internal readonly int NP;
    internal readonly double[]? C;
    internal readonly double Tol;
    internal readonly Box Bounds;
    readonly Error status;

    internal Manifold(double[] p, int[] t, int np = 3, double[]? c = null, double tol = 0, Error status = Error.NoError)
    {
        P = p; T = t; NP = np; C = np > 3 ? c ?? new double[t.Length * (np - 3)] : null; Tol = tol; this.status = status;
        Bounds = Box.Of(p);
    }

    internal int NumVert => P.Length / 3;
    internal D3 V(int i) => new(P[3 * i], P[3 * i + 1], P[3 * i + 2]);
    internal static Manifold Fail(Error e) => new(Array.Empty<double>(), Array.Empty<int>(), 3, null, 0, e);

    public static Manifold Empty() => new(Array.Empty<double>(), Array.Empty<int>());

    /// <summary>The mesh as given, with the merge lists applied: NotManifold unless every edge
    /// has exactly two triangles running it opposite ways.</summary>
    public static Manifold FromMeshGL(MeshGL mesh)
    {
        var (m, err) = Read(mesh);
        if (err != Error.NoError) return Fail(err);
        var h = new HashSet<(int, int)>();
        for (int i = 0; i < m.T.Length; i++)
            if (!h.Add((m.T[i], m.T[i - i % 3 + (i + 1) % 3]))) return Fail(Error.NotManifold);
        foreach (var (u, v) in h) if (u == v || !h.Contains((v, u))) return Fail(Error.NotManifold);
        return m;
    }

    /// <summary>The lenient import: welds points that lie together, drops degenerate and
    /// doubled triangles, splits edges at points lying on them, orients each shell (outward, or
    /// inward where it lies inside an odd number of others), and unites overlapping shells.</summary>
    public static Manifold FromMeshGLRobust(MeshGL mesh)
    {
        var (m, err) = Read(mesh);
        if (err != Error.NoError) return Fail(err);
        return Repair.Solid(m);
    }

    /// <summary>The mesh's vertices, merge lists applied, with no check of its shape.</summary>
    static (Manifold, Error) Read(MeshGL mesh)
    {
        int np = (int)mesh.NumProp;
        if (np < 3 || mesh.VertProperties.Count % np != 0 || mesh.TriVerts.Count % 3 != 0) return (Empty(), Error.InvalidConstruction);
        int nv = mesh.VertProperties.Count / np;
        if (mesh.TriVerts.Any(v => v >= nv)) return (Empty(), Error.InvalidIndex);
        if (mesh.MergeFromVert.Count != mesh.MergeToVert.Count || mesh.MergeFromVert.Concat(mesh.MergeToVert).Any(v => v >= nv))
            return (Empty(), Error.MergeIndexOutOfBounds);
        var root = new int[nv];
        for (int i = 0; i < nv; i++) root[i] = i;
        int Find(int x) { while (root[x] != x) x = root[x] = root[root[x]]; return x; }
        for (int i = 0; i < mesh.MergeFromVert.Count; i++) root[Find((int)mesh.MergeFromVert[i])] = Find((int)mesh.MergeToVert[i]);
        var id = new int[nv];
        Array.Fill(id, -1);
        var p = new List<double>();
        var t = new int[mesh.TriVerts.Count];
        var c = np > 3 ? new double[t.Length * (np - 3)] : null;
        var vp = mesh.VertProperties;
        for (int i = 0; i < t.Length; i++)
        {
            int v = (int)mesh.TriVerts[i], r = Find(v);
            if (id[r] < 0) { id[r] = p.Count / 3; p.Add(vp[r * np]); p.Add(vp[r * np + 1]); p.Add(vp[r * np + 2]); }
            t[i] = id[r];
            for (int j = 3; j < np; j++) c![i * (np - 3) + j - 3] = vp[v * np + j];
        }
        return (new Manifold(p.ToArray(), t, np, c), Error.NoError);
    }

    public static Manifold Extrude(List<List<Vec2>> polygons, double height) => Extrude(polygons, height, 0, 0, new Vec2(1, 1));

    /// <summary>The region lifted from z = 0 to height in divisions + 1 layers, turned by
    /// twistDegrees and scaled towards scaleTop on the way up (to a point when that is zero).</summary>
    public static Manifold Extrude(List<List<Vec2>> polygons, double height, int divisions, double twistDegrees, Vec2 scaleTop)
    {
        if (!(height > 0) || CrossSection.Fill(CrossSection.Clean(polygons)) is not { } f || f.Tris.Count == 0) return Empty();
        int layers = Math.Max(0, divisions) + 1, n = f.Pts.Count;
        bool apex = scaleTop.X == 0 && scaleTop.Y == 0;
        var p = new List<double>();
        for (int k = 0; k <= layers; k++)
        {
            double s = (double)k / layers, a = twistDegrees * s * Math.PI / 180, sx = 1 + (scaleTop.X - 1) * s, sy = 1 + (scaleTop.Y - 1) * s;
            if (k == layers && apex) { p.AddRange(new[] { 0, 0, height }); break; }
            foreach (var q in f.Pts)
            {
                double x = q.X * sx, y = q.Y * sy;
                p.AddRange(new[] { x * Math.Cos(a) - y * Math.Sin(a), x * Math.Sin(a) + y * Math.Cos(a), height * s });
            }
        }
        var t = new List<int>();
        for (int i = 0; i < f.Tris.Count; i += 3)
        {
            t.AddRange(new[] { f.Tris[i], f.Tris[i + 2], f.Tris[i + 1] });
            if (!apex) t.AddRange(new[] { f.Tris[i] + layers * n, f.Tris[i + 1] + layers * n, f.Tris[i + 2] + layers * n });
        }
        foreach (var ring in f.Rings)
            for (int i = 0; i < ring.Count; i++)
            {
                int u = ring[i], v = ring[(i + 1) % ring.Count];
                for (int k = 0; k < layers; k++)
                {
                    int lo = k * n, hi = (k + 1) * n;
                    if (apex && k == layers - 1) { t.AddRange(new[] { u + lo, v + lo, hi }); continue; }
                    t.AddRange(new[] { u + lo, v + lo, v + hi, u + lo, v + hi, u + hi });
                }
            }
        return Repair.Solid(new Manifold(p.ToArray(), t.ToArray()));
    }

    /// <summary>The region's part right of the y axis swept about that axis, which becomes z:
    /// (x, y) goes to (x cos a, x sin a, y) for a from 0 to degrees, in segments steps a full
    /// turn; a partial sweep is closed by the region at both ends.</summary>
    public static Manifold Revolve(List<List<Vec2>> polygons, int segments, double degrees)
    {
        if (CrossSection.Fill(CrossSection.Clean(polygons, rightOfAxis: true)) is not { } f || f.Tris.Count == 0) return Empty();
        bool full = degrees >= 360 || degrees <= -360;
        int steps = Math.Max(3, full ? segments : (int)Math.Ceiling(Math.Max(3, segments) * Math.Abs(degrees) / 360));
        int copies = full ? steps : steps + 1, n = f.Pts.Count;
        double turn = (full ? 360 : degrees) * Math.PI / 180 / steps;
        var p = new List<double>();
        var at = new int[n, copies];
        for (int i = 0; i < n; i++)
            for (int k = 0; k < copies; k++)
            {
                var q = f.Pts[i];
                if (q.X == 0 && k > 0) { at[i, k] = at[i, 0]; continue; }
                at[i, k] = p.Count / 3;
                p.AddRange(new[] { q.X * Math.Cos(turn * k), q.X * Math.Sin(turn * k), q.Y });
            }
        var t = new List<int>();
        foreach (var ring in f.Rings)
            for (int i = 0; i < ring.Count; i++)
            {
                int u = ring[i], v = ring[(i + 1) % ring.Count];
                for (int k = 0; k < steps; k++)
                {
                    int k1 = (k + 1) % copies;
                    if (at[u, k] != at[u, k1]) t.AddRange(new[] { at[u, k], at[u, k1], at[v, k] });
                    if (at[v, k] != at[v, k1]) t.AddRange(new[] { at[v, k], at[u, k1], at[v, k1] });
                }
            }
        if (!full)
            for (int i = 0; i < f.Tris.Count; i += 3)
            {
                t.AddRange(new[] { at[f.Tris[i], 0], at[f.Tris[i + 1], 0], at[f.Tris[i + 2], 0] });
                t.AddRange(new[] { at[f.Tris[i], steps], at[f.Tris[i + 2], steps], at[f.Tris[i + 1], steps] });
            }
        return Repair.Solid(new Manifold(p.ToArray(), t.ToArray()));
    }

    /// <summary>Unites (Add), subtracts the rest from the first (Subtract) or intersects the
    /// parts. Parts are united in groups whose bounds overlap, a group pairwise in a balanced
    /// tree (the pairs of a level at once), and the groups then simply put side by side.</summary>
    public static Manifold BatchBoolean(IReadOnlyList<Manifold> parts, OpType op)
    {
        if (parts.Count == 0) return Empty();
        if (op == OpType.Subtract) return parts.Count == 1 ? parts[0] : parts[0].Difference(BatchBoolean(parts.Skip(1).ToList(), OpType.Add));
        if (op == OpType.Intersect) return parts.Skip(1).Aggregate(parts[0], (a, b) => a.Intersection(b));
        if (parts.FirstOrDefault(m => m.status != Error.NoError) is { } bad) return bad;
        var groups = new List<List<Manifold>>();
        var order = parts.Where(m => !m.IsEmpty()).OrderBy(m => m.Bounds.Lo.X).ToList();
        var group = new int[order.Count];
        var root = Enumerable.Range(0, order.Count).ToArray();
        int Find(int x) { while (root[x] != x) x = root[x] = root[root[x]]; return x; }
        var live = new List<int>();
        for (int i = 0; i < order.Count; i++)
        {
            var b = order[i].Bounds;
            live.RemoveAll(j => order[j].Bounds.Hi.X < b.Lo.X - Csg.Eps(order[j], order[i]));
            foreach (int j in live) if (order[j].Bounds.Overlaps(b, Csg.Eps(order[j], order[i]))) root[Find(j)] = Find(i);
            live.Add(i);
        }
        var united = new List<Manifold>();
        foreach (var g in Enumerable.Range(0, order.Count).GroupBy(Find))
        {
            var level = g.Select(i => order[i]).ToList();
            while (level.Count > 1)
            {
                var pairs = level;
                var next = new Manifold[(pairs.Count + 1) / 2];
                Parallel.For(0, next.Length, i => next[i] = 2 * i + 1 < pairs.Count ? Csg.Boolean(pairs[2 * i], pairs[2 * i + 1], OpType.Add) : pairs[2 * i]);
                level = next.ToList();
            }
            if (level[0].status != Error.NoError) return level[0];
            united.Add(level[0]);
        }
        return united.Count == 0 ? Empty() : Csg.Compose(united);
    }

    public Manifold Union(Manifold other) => Csg.Boolean(this, other, OpType.Add);
    public Manifold Difference(Manifold other) => Csg.Boolean(this, other, OpType.Subtract);
    public Manifold Intersection(Manifold other) => Csg.Boolean(this, other, OpType.Intersect);

    /// <summary>A copy that treats features closer than tolerance as one: edges shorter than
    /// it are collapsed where that keeps the solid closed and no triangle turns over, and later
    /// operations weld and compare at that distance.</summary>
    public Manifold SetTolerance(double tolerance)
    {
        if (status != Error.NoError) return this;
        if (!(tolerance > Tol)) return new Manifold(P, T, NP, C, Math.Max(0, tolerance));
        return Repair.Simplify(this, tolerance);
    }

    /// <summary>The part on the side of the plane normal·x = originOffset that the normal points to.</summary>
    public Manifold TrimByPlane(Vec3 normal, double originOffset)
    {
        var n = new D3(normal.X, normal.Y, normal.Z).Unit;
        if (status != Error.NoError || IsEmpty() || n.Length == 0) return this;
        var mid = (Bounds.Lo + Bounds.Hi) * 0.5;
        double r = (Bounds.Hi - Bounds.Lo).Length + Math.Abs(n.Dot(mid) - originOffset) + 1;
        var u = (Math.Abs(n.X) < 0.6 ? new D3(1, 0, 0) : new D3(0, 1, 0)).Cross(n).Unit;
        var w = n.Cross(u);
        var o = mid + n * (originOffset - n.Dot(mid));
        var corner = new List<double>();
        for (int i = 0; i < 8; i++)
        {
            var q = o + u * ((i & 1) == 0 ? -r : r) + w * ((i & 2) == 0 ? -r : r) + n * ((i & 4) == 0 ? 0 : 2 * r);
            corner.AddRange(new[] { q.X, q.Y, q.Z });
        }
        // u, w, n make a right-handed frame, so these are the box's faces wound outward. The
        // cut face wears the solid's average properties (its colour).
        int[] faces = { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
        int nc = NP - 3;
        var mean = Enumerable.Range(0, Math.Max(0, nc)).Select(j => Enumerable.Range(0, T.Length).Average(k => C![k * nc + j])).ToArray();
        var cap = Enumerable.Range(0, faces.Length * nc).Select(k => mean[k % nc]).ToArray();
        return Csg.Boolean(this, new Manifold(corner.ToArray(), faces, NP, cap), OpType.Intersect);
    }

    public Error Status() => status;
    public int NumTri() => T.Length / 3;
    public bool IsEmpty() => T.Length == 0;

    public double Volume()
    {
        double v = 0;
        for (int i = 0; i < T.Length; i += 3) v += V(T[i]).Dot(V(T[i + 1]).Cross(V(T[i + 2])));
        return v / 6;
    }

    /// <summary>The mesh: one vertex record for each vertex and set of properties (a vertex
    /// whose corners differ in colour has several), with the merge lists tying those together.</summary>
    public MeshGL GetMeshGL()
    {
        var gl = new MeshGL { NumProp = (uint)NP };
        int nc = NP - 3;
        var records = new List<(float[] Props, uint Id)>?[NumVert];
        for (int i = 0; i < T.Length; i++)
        {
            int v = T[i];
            var props = new float[nc];
            for (int j = 0; j < nc; j++) props[j] = (float)C![i * nc + j];
            var list = records[v] ??= new();
            int at = list.FindIndex(r => r.Props.AsSpan().SequenceEqual(props));
            if (at < 0)
            {
                uint k = (uint)(gl.VertProperties.Count / NP);
                gl.VertProperties.AddRange(new[] { (float)P[3 * v], (float)P[3 * v + 1], (float)P[3 * v + 2] });
                gl.VertProperties.AddRange(props);
                if (list.Count > 0) { gl.MergeFromVert.Add(k); gl.MergeToVert.Add(list[0].Id); }
                list.Add((props, k));
                at = list.Count - 1;
            }
            gl.TriVerts.Add(list[at].Id);
        }
        return gl;
    }
}
