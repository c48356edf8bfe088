// Stand-in for the ManifoldSharp library (no registry serves it): our own code, written from
// the program's calls.
namespace ManifoldSharp;

internal readonly record struct D3(double X, double Y, double Z)
{
    public static D3 operator +(D3 a, D3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static D3 operator -(D3 a, D3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static D3 operator *(D3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public double Dot(D3 b) => X * b.X + Y * b.Y + Z * b.Z;
    public D3 Cross(D3 b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
    public double Length => Math.Sqrt(Dot(this));
    public D3 Unit => Length > 0 ? this * (1 / Length) : this;
    public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
    public override string ToString() => $"({X}, {Y}, {Z})";
}

/// <summary>The points p with N·p = W; N is a unit vector or zero.</summary>
internal readonly record struct Plane(D3 N, double W)
{
    public double Dist(D3 p) => N.Dot(p) - W;
    public static Plane Of(D3 a, D3 b, D3 c) { var n = (b - a).Cross(c - a).Unit; return new(n, n.Dot(a)); }
}

internal readonly record struct Box(D3 Lo, D3 Hi)
{
    /// <summary>The bounds of points given as x, y, z after one another.</summary>
    public static Box Of(ReadOnlySpan<double> xyz)
    {
        if (xyz.Length == 0) return new(new(0, 0, 0), new(-1, -1, -1));
        double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue }, hi = { double.MinValue, double.MinValue, double.MinValue };
        for (int i = 0; i < xyz.Length; i++) { lo[i % 3] = Math.Min(lo[i % 3], xyz[i]); hi[i % 3] = Math.Max(hi[i % 3], xyz[i]); }
        return new(new(lo[0], lo[1], lo[2]), new(hi[0], hi[1], hi[2]));
    }
    public bool Overlaps(Box o, double eps) =>
        Lo.X <= o.Hi.X + eps && o.Lo.X <= Hi.X + eps && Lo.Y <= o.Hi.Y + eps && o.Lo.Y <= Hi.Y + eps && Lo.Z <= o.Hi.Z + eps && o.Lo.Z <= Hi.Z + eps;
    public Box Join(Box o) => new(new(Math.Min(Lo.X, o.Lo.X), Math.Min(Lo.Y, o.Lo.Y), Math.Min(Lo.Z, o.Lo.Z)), new(Math.Max(Hi.X, o.Hi.X), Math.Max(Hi.Y, o.Hi.Y), Math.Max(Hi.Z, o.Hi.Z)));
    /// <summary>The largest coordinate in size: the tolerance of a boolean grows with it.</summary>
    public double Scale => Math.Max(Math.Max(Math.Max(Math.Abs(Lo.X), Math.Abs(Lo.Y)), Math.Max(Math.Abs(Lo.Z), Math.Abs(Hi.X))), Math.Max(Math.Abs(Hi.Y), Math.Abs(Hi.Z)));
}

/// <summary>Boxes of items in a tree of boxes, split at the middle item along the longest side,
/// built and searched with a stack of its own (no recursion): finds the items whose boxes meet a
/// given box.</summary>
internal sealed class BoxTree
{
    readonly Box[] boxes;
    readonly int[] items;
    readonly List<(Box B, int Lo, int Hi, int Kid)> nodes = new();   // Kid < 0: a leaf of items[Lo..Hi)

    public BoxTree(Box[] boxes, IEnumerable<int> ids)
    {
        this.boxes = boxes;
        items = ids.ToArray();
        if (items.Length == 0) return;
        var key = new double[items.Length];
        var todo = new Stack<(int Node, int Lo, int Hi)>();
        nodes.Add(default);
        todo.Push((0, 0, items.Length));
        while (todo.Count > 0)
        {
            var (node, lo, hi) = todo.Pop();
            Box b = boxes[items[lo]], mids = new(Mid(items[lo]), Mid(items[lo]));
            for (int i = lo + 1; i < hi; i++) { b = b.Join(boxes[items[i]]); mids = mids.Join(new Box(Mid(items[i]), Mid(items[i]))); }
            if (hi - lo <= 4) { nodes[node] = (b, lo, hi, -1); continue; }
            var size = mids.Hi - mids.Lo;
            int axis = size.X >= size.Y && size.X >= size.Z ? 0 : size.Y >= size.Z ? 1 : 2;
            for (int i = lo; i < hi; i++) key[i] = Mid(items[i])[axis];
            Select(key, lo, hi - 1, (lo + hi) / 2);
            int kid = nodes.Count;
            nodes.Add(default); nodes.Add(default);
            nodes[node] = (b, lo, hi, kid);
            todo.Push((kid, lo, (lo + hi) / 2));
            todo.Push((kid + 1, (lo + hi) / 2, hi));
        }
    }

    D3 Mid(int i) => (boxes[i].Lo + boxes[i].Hi) * 0.5;

    /// <summary>Reorders items[lo..hi] (with their keys) so that the k-th lies in its sorted
    /// place, with none larger before it and none smaller after it.</summary>
    void Select(double[] key, int lo, int hi, int k)
    {
        while (lo < hi)
        {
            double pivot = key[(lo + hi) / 2];
            int i = lo, j = hi;
            while (i <= j)
            {
                while (key[i] < pivot) i++;
                while (key[j] > pivot) j--;
                if (i > j) break;
                (key[i], key[j]) = (key[j], key[i]);
                (items[i], items[j]) = (items[j], items[i]);
                i++; j--;
            }
            if (k <= j) hi = j; else if (k >= i) lo = i; else return;
        }
    }

    /// <summary>The items whose boxes come within eps of q, into hits (cleared first).</summary>
    public void Find(Box q, double eps, List<int> hits)
    {
        hits.Clear();
        if (nodes.Count == 0) return;
        Span<int> todo = stackalloc int[128];   // halving at every level: far deeper than needed
        int n = 0;
        todo[n++] = 0;
        while (n > 0)
        {
            var (b, lo, hi, kid) = nodes[todo[--n]];
            if (!b.Overlaps(q, eps)) continue;
            if (kid >= 0) { todo[n++] = kid; todo[n++] = kid + 1; continue; }
            for (int i = lo; i < hi; i++) if (boxes[items[i]].Overlaps(q, eps)) hits.Add(items[i]);
        }
    }
}

/// <summary>The booleans: every triangle of one solid that meets the other is cut by the planes
/// of the triangles it meets (and, where they lie in one plane, by their edges), each piece is
/// kept or dropped by where it lies (inside, outside, or on a face of the other solid facing the
/// same or the other way), and the kept pieces are welded, freed of T-junctions and triangulated
/// again. Triangles away from the other solid pass through untouched. No static state, no
/// recursion: safe from several threads at once.</summary>
internal static class Csg
{
    enum Where : byte { Out, In, Same, Opposite }

    /// <summary>A polygon to output: ids into the point pool, and the triangle of Src whose
    /// properties it takes. Loose polygons are pieces of a cut triangle: they are welded, checked
    /// for T-junctions and joined again where they can be.</summary>
    internal readonly record struct Poly(int[] V, Manifold Src, int Tri, bool Flip, bool Loose);

    /// <summary>A plane to cut a triangle by, where its line (along Dir) runs from Lo to Hi: a
    /// piece that the line crosses elsewhere is not cut. A zero Dir cuts all through.</summary>
    internal readonly record struct Cut(Plane P, D3 Dir, double Lo, double Hi);

    internal static double Eps(Manifold a, Manifold b) =>
        Math.Max(Math.Max(a.Tol, b.Tol), 1e-6 * Math.Max(1, Math.Max(a.Bounds.Scale, b.Bounds.Scale)));

    internal static Manifold Boolean(Manifold a, Manifold b, OpType op)
    {
        if (a.Status() != Error.NoError) return a;
        if (b.Status() != Error.NoError) return b;
        double eps = Eps(a, b);
        if (a.IsEmpty() || b.IsEmpty() || !a.Bounds.Overlaps(b.Bounds, eps))
            return op == OpType.Add ? Compose(new[] { a, b }) : op == OpType.Subtract ? a : Manifold.Empty();
        var pool = new List<D3>(a.NumVert + b.NumVert);
        var sa = new Side(a, pool, b.Bounds, eps);
        var sb = new Side(b, pool, a.Bounds, eps);
        Pairs(sa, sb, eps);
        var polys = new List<Poly>();
        Collect(sa, sb, true, op, pool, polys, eps);
        Collect(sb, sa, false, op, pool, polys, eps);
        var (p, t, c) = Assemble(pool, polys, Math.Max(a.NP, b.NP), eps, a.NumVert, a.NumVert + b.NumVert);
        return Finish(p, t, Math.Max(a.NP, b.NP), c, Math.Max(a.Tol, b.Tol), eps);
    }

    /// <summary>Solids side by side in one mesh, with no boolean between them.</summary>
    internal static Manifold Compose(IReadOnlyList<Manifold> parts)
    {
        var live = parts.Where(m => !m.IsEmpty()).ToList();
        if (live.Count == 1) return live[0];
        int np = parts.Max(m => m.NP), nc = np - 3;
        var p = new List<double>(); var t = new List<int>(); var c = nc > 0 ? new List<double>() : null;
        foreach (var m in live)
        {
            int at = p.Count / 3;
            p.AddRange(m.P);
            t.AddRange(m.T.Select(v => v + at));
            if (c != null)
                for (int k = 0; k < m.T.Length; k++)
                    for (int j = 0; j < nc; j++) c.Add(j < m.NP - 3 ? m.C![k * (m.NP - 3) + j] : 0);
        }
        return new Manifold(p.ToArray(), t.ToArray(), np, c?.ToArray(), parts.Max(m => m.Tol));
    }

    /// <summary>One operand of a boolean: its triangles near the other operand, with the planes
    /// that cut them and the other's triangles that lie in their plane.</summary>
    sealed class Side
    {
        public readonly Manifold M;
        public readonly int Base;
        public readonly List<int> Near = new();
        public readonly bool[] IsNear;
        public readonly Plane[] Pl;
        public readonly Box[] Bx;
        public readonly List<Cut>?[] Cuts;
        public readonly List<int>?[] Copl;

        public Side(Manifold m, List<D3> pool, Box other, double eps)
        {
            M = m; Base = pool.Count;
            for (int v = 0; v < m.NumVert; v++) pool.Add(m.V(v));
            int n = m.NumTri();
            IsNear = new bool[n]; Pl = new Plane[n]; Bx = new Box[n]; Cuts = new List<Cut>?[n]; Copl = new List<int>?[n];
            for (int t = 0; t < n; t++)
            {
                var (a, b, c) = Corner(t);
                Bx[t] = new Box(new D3(Math.Min(a.X, Math.Min(b.X, c.X)), Math.Min(a.Y, Math.Min(b.Y, c.Y)), Math.Min(a.Z, Math.Min(b.Z, c.Z))),
                    new D3(Math.Max(a.X, Math.Max(b.X, c.X)), Math.Max(a.Y, Math.Max(b.Y, c.Y)), Math.Max(a.Z, Math.Max(b.Z, c.Z))));
                if (!Bx[t].Overlaps(other, eps)) continue;
                IsNear[t] = true; Near.Add(t); Pl[t] = Plane.Of(a, b, c);
            }
        }

        public (D3, D3, D3) Corner(int t) => (M.V(M.T[3 * t]), M.V(M.T[3 * t + 1]), M.V(M.T[3 * t + 2]));
        public int[] Ids(int t) => new[] { Base + M.T[3 * t], Base + M.T[3 * t + 1], Base + M.T[3 * t + 2] };

        /// <summary>The planes through the triangle's edges, upright on it, facing its inside.</summary>
        public Plane[] EdgePlanes(int t)
        {
            var (a, b, c) = Corner(t);
            var n = Pl[t].N;
            Plane Side(D3 p, D3 q) { var m = n.Cross(q - p).Unit; return new(m, m.Dot(p)); }
            return new[] { Side(a, b), Side(b, c), Side(c, a) };
        }

        public bool Inside(int t, D3 q) => EdgePlanes(t).All(e => e.Dist(q) >= 0);

        /// <summary>The triangle's edge planes, each to cut along its edge alone.</summary>
        public IEnumerable<Cut> EdgeCuts(int t)
        {
            var (a, b, c) = Corner(t);
            var corner = new[] { a, b, c };
            return EdgePlanes(t).Select((e, i) =>
            {
                D3 p = corner[i], q = corner[(i + 1) % 3], dir = (q - p).Unit;
                return new Cut(e, dir, dir.Dot(p), dir.Dot(q));
            });
        }
    }

    /// <summary>Finds the pairs of near triangles that meet, and records for each the planes it
    /// must be cut by.</summary>
    static void Pairs(Side sa, Side sb, double eps)
    {
        var tree = new BoxTree(sb.Bx, sb.Near);
        var hits = new List<int>();
        foreach (int t in sa.Near)
        {
            tree.Find(sa.Bx[t], eps, hits);
            foreach (int u in hits) Meet(sa, t, sb, u, eps);
        }
    }

    static void Meet(Side sa, int ta, Side sb, int tb, double eps)
    {
        Plane pa = sa.Pl[ta], pb = sb.Pl[tb];
        if (pa.N.Length == 0 || pb.N.Length == 0) return;
        var (a0, a1, a2) = sa.Corner(ta);
        var (b0, b1, b2) = sb.Corner(tb);
        double da0 = pb.Dist(a0), da1 = pb.Dist(a1), da2 = pb.Dist(a2), db0 = pa.Dist(b0), db1 = pa.Dist(b1), db2 = pa.Dist(b2);
        static int Count(double x, double y, double z, double lim) => (x > lim ? 1 : 0) + (y > lim ? 1 : 0) + (z > lim ? 1 : 0);
        int posA = Count(da0, da1, da2, eps), negA = Count(-da0, -da1, -da2, eps);
        int posB = Count(db0, db1, db2, eps), negB = Count(-db0, -db1, -db2, eps);
        if (posA == 3 || negA == 3 || posB == 3 || negB == 3) return;
        D3[] va = { a0, a1, a2 }, vb = { b0, b1, b2 };
        double[] da = { da0, da1, da2 }, db = { db0, db1, db2 };
        if (posA + negA == 0 || posB + negB == 0)
        {
            if (!Overlap2D(va, vb, pa.N, eps)) return;
            (sa.Copl[ta] ??= new()).Add(tb);
            (sb.Copl[tb] ??= new()).Add(ta);
            (sa.Cuts[ta] ??= new()).AddRange(sb.EdgeCuts(tb));
            (sb.Cuts[tb] ??= new()).AddRange(sa.EdgeCuts(ta));
            return;
        }
        // Where the planes meet: the stretches of that line in each triangle must overlap.
        // Each is cut where the other's stretch lies, or all through where the planes are
        // too near parallel to tell the line.
        var dir = pa.N.Cross(pb.N);
        double la = double.MinValue, ha = double.MaxValue, lb = la, hb = ha;
        if (dir.Length > 1e-12)
        {
            dir = dir.Unit;
            (la, ha) = Stretch(va, da, dir, eps);
            (lb, hb) = Stretch(vb, db, dir, eps);
            if (Math.Min(ha, hb) - Math.Max(la, lb) < -eps) return;
        }
        else dir = new D3(0, 0, 0);
        (sa.Cuts[ta] ??= new()).Add(new Cut(pb, dir, lb, hb));
        (sb.Cuts[tb] ??= new()).Add(new Cut(pa, dir, la, ha));
    }

    static (double, double) Stretch(D3[] v, double[] d, D3 dir, double eps)
    {
        double lo = double.MaxValue, hi = double.MinValue;
        void Take(D3 p) { double s = dir.Dot(p); lo = Math.Min(lo, s); hi = Math.Max(hi, s); }
        for (int i = 0; i < 3; i++)
        {
            int j = (i + 1) % 3;
            if (Math.Abs(d[i]) <= eps) Take(v[i]);
            if ((d[i] > eps && d[j] < -eps) || (d[i] < -eps && d[j] > eps)) Take(v[i] + (v[j] - v[i]) * (d[i] / (d[i] - d[j])));
        }
        return (lo, hi);
    }

    /// <summary>Whether two triangles in one plane share more than an edge or a point.</summary>
    static bool Overlap2D(D3[] a, D3[] b, D3 n, double eps)
    {
        foreach (var tri in new[] { a, b })
            for (int i = 0; i < 3; i++)
            {
                var axis = n.Cross(tri[(i + 1) % 3] - tri[i]).Unit;
                double la = a.Min(axis.Dot), ha = a.Max(axis.Dot), lb = b.Min(axis.Dot), hb = b.Max(axis.Dot);
                if (ha <= lb + eps || hb <= la + eps) return false;
            }
        return true;
    }

    /// <summary>Cuts triangle t by its planes, each piece only where the cut's stretch crosses
    /// it. A cut point on an edge is made once for both pieces that share that edge; a piece
    /// left whole beside a cut one gets that point put into its edge when assembled.</summary>
    static List<int[]> Split(Side s, int t, List<D3> pool, double eps)
    {
        var frags = new List<int[]> { s.Ids(t) };
        var made = new Dictionary<(int, int, int), int>();
        var cuts = s.Cuts[t]!;
        for (int k = 0; k < cuts.Count; k++)
        {
            var (pl, dir, from, to) = cuts[k];
            var next = new List<int[]>(frags.Count + 2);
            foreach (var poly in frags)
            {
                int n = poly.Length;
                var d = new double[n]; var sg = new int[n];
                for (int i = 0; i < n; i++) { d[i] = pl.Dist(pool[poly[i]]); sg[i] = d[i] > eps ? 1 : d[i] < -eps ? -1 : 0; }
                if (!sg.Contains(1) || !sg.Contains(-1)) { next.Add(poly); continue; }
                if (dir.Length > 0)
                {
                    // Where the line crosses the piece: apart from the stretch to cut along, the
                    // piece stays whole.
                    double lo = double.MaxValue, hi = double.MinValue;
                    for (int i = 0; i < n; i++)
                    {
                        int j = (i + 1) % n;
                        if (sg[i] != 0 && sg[i] * sg[j] >= 0) continue;
                        var x = sg[i] == 0 ? pool[poly[i]] : pool[poly[i]] + (pool[poly[j]] - pool[poly[i]]) * (d[i] / (d[i] - d[j]));
                        lo = Math.Min(lo, dir.Dot(x)); hi = Math.Max(hi, dir.Dot(x));
                    }
                    if (Math.Min(hi, to) - Math.Max(lo, from) < -eps) { next.Add(poly); continue; }
                }
                var front = new List<int>(n + 1); var back = new List<int>(n + 1);
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    if (sg[i] >= 0) front.Add(poly[i]);
                    if (sg[i] <= 0) back.Add(poly[i]);
                    if (sg[i] * sg[j] >= 0) continue;
                    int u = poly[i], v = poly[j]; double du = d[i], dv = d[j];
                    if (u > v) { (u, v) = (v, u); (du, dv) = (dv, du); }
                    if (!made.TryGetValue((u, v, k), out int x))
                    {
                        made[(u, v, k)] = x = pool.Count;
                        pool.Add(pool[u] + (pool[v] - pool[u]) * (du / (du - dv)));
                    }
                    front.Add(x); back.Add(x);
                }
                next.Add(front.ToArray()); next.Add(back.ToArray());
            }
            frags = next;
        }
        return frags;
    }

    static void Collect(Side s, Side o, bool isA, OpType op, List<D3> pool, List<Poly> polys, double eps)
    {
        bool flip = !isA && op == OpType.Subtract;
        bool keepFar = isA ? op != OpType.Intersect : op == OpType.Add;
        Caster? cast = null;
        // Uncut triangles that share a corner lie on the same side of the other solid (a
        // triangle that its surface touches, even at a corner, has a cut), so one count serves
        // each piece of them joined at their corners.
        var piece = new int[s.M.NumVert];
        for (int v = 0; v < piece.Length; v++) piece[v] = v;
        int Find(int x) { while (piece[x] != x) x = piece[x] = piece[piece[x]]; return x; }
        foreach (int t in s.Near)
            if (s.Cuts[t] == null)
            {
                piece[Find(s.M.T[3 * t])] = Find(s.M.T[3 * t + 1]);
                piece[Find(s.M.T[3 * t + 1])] = Find(s.M.T[3 * t + 2]);
            }
        var inside = new sbyte[piece.Length];   // 0: not yet counted, 1: outside, 2: inside
        for (int t = 0; t < s.M.NumTri(); t++)
        {
            if (!s.IsNear[t]) { if (keepFar) polys.Add(new Poly(s.Ids(t), s.M, t, flip, false)); continue; }
            // Cut finely: a corner within the cut's tolerance of a plane counts as on it, which
            // at a grazing angle leaves a wide strip on the wrong side that the other solid's
            // pieces (ray cast exactly) do not mirror, so both cover it. A tenth of eps narrows
            // that strip tenfold; the slivers cut instead are welded away.
            var frags = s.Cuts[t] == null ? new List<int[]> { s.Ids(t) } : Split(s, t, pool, eps / 10);
            foreach (var f in frags)
            {
                var q = new D3(0, 0, 0);
                foreach (int v in f) q += pool[v];
                q *= 1.0 / f.Length;
                var where = Where.Out;
                var face = s.Copl[t]?.FirstOrDefault(u => o.Inside(u, q), -1) ?? -1;
                if (face >= 0) where = s.Pl[t].N.Dot(o.Pl[face].N) > 0 ? Where.Same : Where.Opposite;
                else if (s.Cuts[t] == null)
                {
                    int r = Find(s.M.T[3 * t]);
                    if (inside[r] == 0) inside[r] = (sbyte)((cast ??= new Caster(o.M)).Winding(q) > 0 ? 2 : 1);
                    if (inside[r] == 2) where = Where.In;
                }
                else if ((cast ??= new Caster(o.M)).Winding(q) > 0) where = Where.In;
                bool keep = op switch
                {
                    OpType.Add => where == Where.Out || (isA && where == Where.Same),
                    OpType.Intersect => where == Where.In || (isA && where == Where.Same),
                    _ => isA ? where is Where.Out or Where.Opposite : where == Where.In,
                };
                if (keep) polys.Add(new Poly(f, s.M, t, flip, s.Cuts[t] != null));
            }
        }
    }

    /// <summary>Winding numbers of a closed mesh, counted along a ray in a direction that no
    /// axis-aligned or regular shape lines up with. Each edge is measured from its lower vertex
    /// id, so a ray through a shared edge counts in exactly one of its two triangles.</summary>
    internal sealed class Caster
    {
        static readonly D3 Dir = new D3(0.5309, 0.3719, 0.7613).Unit;
        static readonly D3 U = new D3(0.2207, -0.9178, 0.2944).Cross(Dir).Unit;
        static readonly D3 W = Dir.Cross(U);
        readonly Manifold m;
        readonly double[] pu, pv, pd;
        readonly BoxTree tree;
        readonly List<int> hits = new();   // so one caster serves one thread at a time

        public Caster(Manifold mesh)
        {
            m = mesh;
            int n = m.NumVert, nt = m.NumTri();
            pu = new double[n]; pv = new double[n]; pd = new double[n];
            for (int i = 0; i < n; i++) { var p = m.V(i); pu[i] = U.Dot(p); pv[i] = W.Dot(p); pd[i] = Dir.Dot(p); }
            var bx = new Box[nt];
            for (int t = 0; t < nt; t++)
            {
                int a = m.T[3 * t], b = m.T[3 * t + 1], c = m.T[3 * t + 2];
                bx[t] = new Box(new D3(Math.Min(pu[a], Math.Min(pu[b], pu[c])), Math.Min(pv[a], Math.Min(pv[b], pv[c])), 0),
                    new D3(Math.Max(pu[a], Math.Max(pu[b], pu[c])), Math.Max(pv[a], Math.Max(pv[b], pv[c])), 0));
            }
            tree = new BoxTree(bx, Enumerable.Range(0, nt));
        }

        (double, int) Edge(int i, int j, double qu, double qv)
        {
            bool turn = i > j;
            if (turn) (i, j) = (j, i);
            double o = (pu[j] - pu[i]) * (qv - pv[i]) - (pv[j] - pv[i]) * (qu - pu[i]);
            int s = o >= 0 ? 1 : -1;
            return turn ? (-o, -s) : (o, s);
        }

        public int Winding(D3 q)
        {
            double qu = U.Dot(q), qv = W.Dot(q), qd = Dir.Dot(q);
            int w = 0;
            tree.Find(new Box(new D3(qu, qv, 0), new D3(qu, qv, 0)), 0, hits);
            foreach (int t in hits)
            {
                int a = m.T[3 * t], b = m.T[3 * t + 1], c = m.T[3 * t + 2];
                var (e0, s0) = Edge(b, c, qu, qv);
                var (e1, s1) = Edge(c, a, qu, qv);
                var (e2, s2) = Edge(a, b, qu, qv);
                if (s0 != s1 || s1 != s2) continue;
                double sum = e0 + e1 + e2;
                if (sum == 0) continue;
                if ((e0 * pd[a] + e1 * pd[b] + e2 * pd[c]) / sum > qd) w += s0;
            }
            return w;
        }
    }

    /// <summary>Welds the polygons' points within 4 eps, where the cuts of two solids meeting at
    /// a grazing angle land apart (ids below lockA merge with one another only where they
    /// coincide, as the copies of a vertex where solids touch do; ids below lockB merge into
    /// those below lockA; the rest into any), puts every point that lies on a polygon's
    /// edge into that edge, joins the pieces of a plane again (with join) and triangulates.
    /// Returns positions, triangles and the extra properties of each corner, taken from the
    /// source triangle.</summary>
    internal static (List<D3> P, List<int> T, List<double>? C) Assemble(List<D3> pool, List<Poly> polys, int np, double eps, int lockA, int lockB, bool join = true)
    {
        var rep = new int[pool.Count];
        for (int i = 0; i < rep.Length; i++) rep[i] = i;
        var loose = new bool[pool.Count];
        foreach (var p in polys) if (p.Loose) foreach (int v in p.V) loose[v] = true;
        // Whole triangles that no piece touches pass as they are.
        var whole = new List<Poly>();
        var rest = new List<Poly>();
        foreach (var p in polys) (p.Loose || loose[p.V[0]] || loose[p.V[1]] || loose[p.V[2]] ? rest : whole).Add(p);
        polys = rest;
        double weld = 4 * eps, h = 2 * weld;
        (long, long, long) Cell(D3 p) => ((long)Math.Floor(p.X / h), (long)Math.Floor(p.Y / h), (long)Math.Floor(p.Z / h));
        var grid = new Dictionary<(long, long, long), List<int>>();
        for (int i = 0; i < pool.Count; i++)
        {
            if (!loose[i]) continue;
            int limit = i < lockA ? 0 : i < lockB ? lockA : int.MaxValue;
            var (lx, ly, lz) = Cell(pool[i] - new D3(weld, weld, weld));
            var (hx, hy, hz) = Cell(pool[i] + new D3(weld, weld, weld));
            for (long cx = lx; cx <= hx && rep[i] == i; cx++)
                for (long cy = ly; cy <= hy && rep[i] == i; cy++)
                    for (long cz = lz; cz <= hz && rep[i] == i; cz++)
                        if (grid.TryGetValue((cx, cy, cz), out var l))
                            foreach (int r in l)
                            {
                                double d = (pool[r] - pool[i]).Length;
                                if ((r < limit && d <= weld) || d == 0) { rep[i] = r; break; }
                            }
            if (rep[i] == i) { var k = Cell(pool[i]); if (!grid.TryGetValue(k, out var l)) grid[k] = l = new(); l.Add(i); }
        }
        var rings = new List<List<int>>(polys.Count);
        foreach (var p in polys)
        {
            var r = new int[p.V.Length];
            for (int k = 0; k < r.Length; k++) r[k] = rep[p.V[p.Flip ? r.Length - 1 - k : k]];
            rings.Add(Ring(r));
        }

        // Points that may lie on another polygon's edge, in a grid.
        var isPt = new bool[pool.Count];
        for (int i = 0; i < polys.Count; i++) if (polys[i].Loose && rings[i].Count >= 3) foreach (int v in rings[i]) isPt[v] = true;
        // Cubes as large as the pieces' edges are long on average: the points crowd along the
        // cuts, and a segment then passes few cubes of few points each.
        double length = 0;
        int edges = 0;
        for (int i = 0; i < polys.Count; i++)
            if (polys[i].Loose && rings[i].Count >= 3)
                foreach (var (u, v) in Edges(rings[i])) { length += (pool[v] - pool[u]).Length; edges++; }
        var onEdges = new Grid(Enumerable.Range(0, pool.Count).Where(i => isPt[i]).ToList(), pool, eps, length / Math.Max(1, edges));
        var stamp = new int[pool.Count];
        int edgeNo = 0;
        // Each polygon with the points lying on its edges put in.
        var full = new List<List<int>>(polys.Count);
        var found = new List<(double, int)>();
        foreach (var r in rings)
        {
            if (r.Count < 3 || !r.Any(v => isPt[v])) { full.Add(r); continue; }
            var ring = new List<int>(r.Count);
            full.Add(ring);
            for (int i = 0; i < r.Count; i++)
            {
                int u = r[i], v = r[(i + 1) % r.Count];
                ring.Add(u);
                if (!isPt[u] || !isPt[v]) continue;
                D3 a = pool[u], e = pool[v] - a;
                double len2 = e.Dot(e), len = Math.Sqrt(len2);
                found.Clear();
                edgeNo++;
                foreach (int w in onEdges.Along(a, pool[v]))
                {
                    if (w == u || w == v || stamp[w] == edgeNo) continue;
                    stamp[w] = edgeNo;
                    double s = (pool[w] - a).Dot(e) / len2;
                    if (s * len <= eps || (1 - s) * len <= eps) continue;
                    if ((a + e * s - pool[w]).Length <= eps) found.Add((s, w));
                }
                found.Sort();
                foreach (var (_, w) in found) ring.Add(w);
            }
        }
        // The kept pieces that lie in one plane of one solid, with the same properties all over,
        // are joined again into outlines with their holes bridged in; where that fails, or the
        // properties vary, they stay as they are.
        var faces = new List<(List<int> Ring, int Poly, bool Bridged)>(polys.Count);
        for (int i = 0; i < polys.Count; i++) if ((!join || !polys[i].Loose) && full[i].Count >= 3) faces.Add((full[i], i, false));
        var keys = new Dictionary<(Manifold, int), (Manifold, long, long, long, long, string)>();
        (Manifold, long, long, long, long, string) Key(Poly p) =>
            keys.TryGetValue((p.Src, p.Tri), out var k) ? k : keys[(p.Src, p.Tri)] = FaceKey(p, eps);
        foreach (var g in Enumerable.Range(0, polys.Count).Where(i => join && polys[i].Loose && full[i].Count >= 3).GroupBy(i => Key(polys[i])))
        {
            var members = g.ToList();
            var joined = members.Count > 1 ? Join(members.SelectMany(i => Edges(full[i])), pool) : null;
            if (joined != null) faces.AddRange(joined.Select(l => (l, members[0], true)));
            else faces.AddRange(members.Select(i => (full[i], i, false)));
        }
        // Points that a straight run of edges only passes through are dropped.
        var nb = new (int A, int B, int N)[pool.Count];
        foreach (var (ring, _, _) in faces)
            for (int i = 0; i < ring.Count; i++)
            {
                int v = ring[i];
                for (int side = 0; side < 2; side++)
                {
                    int w = ring[(i + (side == 0 ? ring.Count - 1 : 1)) % ring.Count];
                    var (x, y, n) = nb[v];
                    if (w != x && w != y || n == 0) nb[v] = n == 0 ? (w, -1, 1) : n == 1 ? (x, w, 2) : (x, y, 3);
                }
            }
        bool Through(int v)
        {
            var q = nb[v];
            if (q.N != 2 || !loose[v]) return false;
            D3 a = pool[q.A], e = pool[q.B] - a;
            double s = (pool[v] - a).Dot(e) / e.Dot(e);
            return s > 0 && s < 1 && (a + e * s - pool[v]).Length <= eps;
        }
        var drop = Enumerable.Range(0, pool.Count).Where(Through).ToHashSet();
        var outP = new List<D3>(pool.Count); var outT = new List<int>(3 * (whole.Count + faces.Count)); var outC = np > 3 ? new List<double>(outT.Capacity * (np - 3)) : null;
        var id = new int[pool.Count];
        Array.Fill(id, -1);
        void Add(int v)
        {
            if (id[v] < 0) { id[v] = outP.Count; outP.Add(pool[v]); }
            outT.Add(id[v]);
        }
        // A whole triangle's corners keep their own properties.
        foreach (var (v, src, st, flip, _) in whole)
        {
            int nc = src.NP - 3;
            for (int k = 0; k < 3; k++)
            {
                Add(v[flip ? 2 - k : k]);
                if (outC != null) for (int j = 0; j < np - 3; j++) outC.Add(j < nc ? src.C![((3 * st) + (flip ? 2 - k : k)) * nc + j] : 0);
            }
        }
        foreach (var (r, pi, bridged) in faces)
        {
            var ring = drop.Count == 0 || !r.Any(drop.Contains) ? r : Ring(r.Where(v => !drop.Contains(v)));
            if (ring.Count < 3) continue;
            var (_, src, st, _, _) = polys[pi];
            void Corner(int v)
            {
                Add(v);
                if (outC != null) Props(src, st, pool[v], np, outC);
            }
            if (ring.Count == 3) { Corner(ring[0]); Corner(ring[1]); Corner(ring[2]); continue; }
            foreach (var loop in bridged ? new[] { ring } : Loops(ring))
                foreach (var (x, y, z) in EarClip(loop, pool, eps)) { Corner(x); Corner(y); Corner(z); }
        }
        return (outP, outT, outC);
    }

    /// <summary>The points in order, each run of one point taken once (a ring of fewer than
    /// three points is a sliver that wraps nothing).</summary>
    static List<int> Ring(IEnumerable<int> points)
    {
        var r = new List<int>(points.TryGetNonEnumeratedCount(out int n) ? n : 4);
        foreach (int v in points) if (r.Count == 0 || r[^1] != v) r.Add(v);
        while (r.Count > 1 && r[0] == r[^1]) r.RemoveAt(r.Count - 1);
        return r;
    }

    /// <summary>What groups pieces to join: the solid, the plane and the properties (when the
    /// same at all three corners of the source triangle).</summary>
    static (Manifold, long, long, long, long, string) FaceKey(Poly p, double eps)
    {
        var m = p.Src; int t = p.Tri, nc = m.NP - 3;
        var pl = Plane.Of(m.V(m.T[3 * t]), m.V(m.T[3 * t + 1]), m.V(m.T[3 * t + 2]));
        string props = "";
        if (nc > 0)
        {
            var c = m.C!.AsSpan(3 * t * nc, 3 * nc);
            props = c[..nc].SequenceEqual(c.Slice(nc, nc)) && c[..nc].SequenceEqual(c.Slice(2 * nc, nc)) ? string.Join(",", c[..nc].ToArray()) : "t" + t;
        }
        return (m, (long)Math.Round(pl.N.X * 1e6), (long)Math.Round(pl.N.Y * 1e6), (long)Math.Round(pl.N.Z * 1e6), (long)Math.Round(pl.W / eps), props);
    }

    /// <summary>Pieces of one plane joined: their outlines, each hole bridged into the outline
    /// around it. Null where the outlines do not close or a hole finds no way out.</summary>
    static List<List<int>>? Join(IEnumerable<(int, int)> halfEdges, List<D3> pool)
    {
        var loops = OpenLoops(halfEdges, pool, false, true)?.SelectMany(Loops).ToList();
        if (loops == null) return null;
        var area = loops.Select(l => Edges(l).Aggregate(new D3(0, 0, 0), (n, e) => n + pool[e.Item1].Cross(pool[e.Item2]))).ToList();
        var n = area.Aggregate(new D3(0, 0, 0), (x, y) => x + y).Unit;
        if (n.Length == 0) return null;
        int k = Math.Abs(n.X) >= Math.Abs(n.Y) && Math.Abs(n.X) >= Math.Abs(n.Z) ? 0 : Math.Abs(n.Y) >= Math.Abs(n.Z) ? 1 : 2;
        (double U, double V) Flat(int v) { var q = pool[v]; return k == 0 ? (q.Y, q.Z) : k == 1 ? (q.Z, q.X) : (q.X, q.Y); }
        var outer = new List<List<int>>(); var holes = new List<List<int>>();
        for (int i = 0; i < loops.Count; i++)
        {
            double s = area[i].Dot(n);
            if (s == 0) return null;
            (s > 0 ? outer : holes).Add(loops[i]);
        }
        if (holes.Count == 0) return outer;
        bool Inside((double U, double V) q, List<int> ring)
        {
            bool inside = false;
            foreach (var (a, b) in Edges(ring))
            {
                var (pa, pb) = (Flat(a), Flat(b));
                if ((pa.V > q.V) != (pb.V > q.V) && q.U < pa.U + (q.V - pa.V) * (pb.U - pa.U) / (pb.V - pa.V)) inside = !inside;
            }
            return inside;
        }
        var mine = outer.Select(_ => new List<List<int>>()).ToList();
        foreach (var h in holes)
        {
            var q = Flat(h[0]);
            int best = -1;
            for (int i = 0; i < outer.Count; i++)
                if (Inside(q, outer[i]) && (best < 0 || Math.Abs(area[loops.IndexOf(outer[i])].Dot(n)) < Math.Abs(area[loops.IndexOf(outer[best])].Dot(n)))) best = i;
            if (best < 0) return null;
            mine[best].Add(h);
        }
        bool Cross((double U, double V) a, (double U, double V) b, (double U, double V) c, (double U, double V) d)
        {
            double O((double U, double V) p, (double U, double V) q, (double U, double V) r) => (q.U - p.U) * (r.V - p.V) - (q.V - p.V) * (r.U - p.U);
            return O(a, b, c) * O(a, b, d) < 0 && O(c, d, a) * O(c, d, b) < 0;
        }
        for (int i = 0; i < outer.Count; i++)
        {
            var ring = outer[i];
            var left = mine[i].OrderByDescending(h => h.Max(v => Flat(v).U)).ToList();
            double turning = Math.Sign(Edges(ring).Sum(e => Flat(e.Item1).U * Flat(e.Item2).V - Flat(e.Item1).V * Flat(e.Item2).U));
            // Whether the way from ring[ci] to q leaves into the region, between the edge out
            // and the edge in: of the copies of a point the ring passes more than once (where
            // holes were bridged in before), only one holds a given way.
            bool Holds(int ci, (double U, double V) q)
            {
                var (v, a, b) = (Flat(ring[ci]), Flat(ring[(ci + 1) % ring.Count]), Flat(ring[(ci + ring.Count - 1) % ring.Count]));
                double Turn((double U, double V) d)
                {
                    double x = a.U - v.U, y = a.V - v.V, du = d.U - v.U, dv = d.V - v.V;
                    double t = Math.Atan2(turning * (x * dv - y * du), x * du + y * dv);
                    return t <= 0 ? t + 2 * Math.PI : t;
                }
                return Turn(q) < Turn(b);
            }
            while (left.Count > 0)
            {
                var h = left[0]; left.RemoveAt(0);
                int hi = h.IndexOf(h.MaxBy(v => Flat(v).U));
                var hp = Flat(h[hi]);
                bool Visible(int ci)
                {
                    var cp = Flat(ring[ci]);
                    var mid = ((cp.U + hp.U) / 2, (cp.V + hp.V) / 2);
                    bool Blocked(List<int> r) => Edges(r).Any(e => e.Item1 != ring[ci] && e.Item2 != ring[ci] && e.Item1 != h[hi] && e.Item2 != h[hi]
                        && Cross(hp, cp, Flat(e.Item1), Flat(e.Item2)));
                    bool Through(List<int> r) => r.Any(w =>
                    {
                        if (w == ring[ci] || w == h[hi]) return false;
                        var wp = Flat(w);
                        double du = cp.U - hp.U, dv = cp.V - hp.V, l2 = du * du + dv * dv, t = ((wp.U - hp.U) * du + (wp.V - hp.V) * dv) / l2;
                        return t > 0 && t < 1 && Math.Pow((wp.U - hp.U) * dv - (wp.V - hp.V) * du, 2) <= 1e-18 * l2 * l2;
                    });
                    return !(!Holds(ci, hp) || Blocked(ring) || Blocked(h) || left.Any(Blocked) || Through(ring) || Through(h) || left.Any(Through)
                        || !Inside(mid, ring) || Inside(mid, h) || left.Any(r => Inside(mid, r)));
                }
                int at = -1, shared = h.FindIndex(ring.Contains);
                if (shared >= 0)
                {
                    hi = shared;
                    var way = Flat(h[(hi + 1) % h.Count]);
                    at = Enumerable.Range(0, ring.Count).Where(c => ring[c] == h[hi]).OrderBy(c => Holds(c, way) ? 0 : 1).First();
                }
                else
                {
                    // The ring's edge met first by a ray from the hole's rightmost point to the
                    // right; of its ends and the ring's points in the triangle that the ray, the
                    // edge and the hole point span, the one nearest the ray's direction.
                    double best = double.MaxValue;
                    int e0 = -1;
                    for (int j = 0; j < ring.Count; j++)
                    {
                        var (pa, pb) = (Flat(ring[j]), Flat(ring[(j + 1) % ring.Count]));
                        if ((pa.V > hp.V) == (pb.V > hp.V)) continue;
                        double x = pa.U + (hp.V - pa.V) * (pb.U - pa.U) / (pb.V - pa.V);
                        if (x >= hp.U && x < best) { best = x; e0 = j; }
                    }
                    if (e0 >= 0)
                    {
                        int m = Flat(ring[e0]).U >= Flat(ring[(e0 + 1) % ring.Count]).U ? e0 : (e0 + 1) % ring.Count;
                        var mp = Flat(ring[m]);
                        double Side((double U, double V) a, (double U, double V) b, (double U, double V) q) => (b.U - a.U) * (q.V - a.V) - (b.V - a.V) * (q.U - a.U);
                        (double, double) ip = (best, hp.V);
                        double angle = double.MaxValue;
                        for (int j = 0; j < ring.Count; j++)
                        {
                            var q = Flat(ring[j]);
                            double s1 = Side(hp, ip, q), s2 = Side(ip, mp, q), s3 = Side(mp, hp, q);
                            bool inside = (s1 >= 0 && s2 >= 0 && s3 >= 0) || (s1 <= 0 && s2 <= 0 && s3 <= 0);
                            if (!inside || q.U < hp.U || (q.U == hp.U && q.V == hp.V)) continue;
                            double a = Math.Abs(q.V - hp.V) / Math.Max(q.U - hp.U, 1e-300);
                            if (a < angle || (a == angle && q.U < Flat(ring[m]).U)) { angle = a; m = j; }
                        }
                        at = m;
                    }
                }
                if (at >= 0 && shared < 0 && !Visible(at)) at = -1;
                if (at < 0) at = Enumerable.Range(0, ring.Count).OrderBy(c => Math.Pow(Flat(ring[c]).U - hp.U, 2) + Math.Pow(Flat(ring[c]).V - hp.V, 2))
                    .Where(Visible).DefaultIfEmpty(-1).First();
                if (at < 0) return null;
                // In at ring[at], round the hole from h[hi] back to it, and out again; a hole that
                // touches the outline at that very point needs no way in.
                bool touch = ring[at] == h[hi];
                var spliced = ring.Take(at + 1).ToList();
                for (int j = touch ? 1 : 0; j <= h.Count; j++) spliced.Add(h[(hi + j) % h.Count]);
                spliced.AddRange(ring.Skip(touch ? at + 1 : at));
                ring = spliced;
            }
            outer[i] = ring;
        }
        return outer;
    }

    static IEnumerable<(int, int)> Edges(List<int> ring) => ring.Select((v, i) => (v, ring[(i + 1) % ring.Count]));

    /// <summary>The half-edges that no half-edge running the other way cancels, walked into
    /// loops. Null when they do not close, or (with outward) when a loop winds against the
    /// whole: the outline of a hole.</summary>
    static List<List<int>>? OpenLoops(IEnumerable<(int, int)> halfEdges, List<D3> pool, bool outward, bool trace = false)
    {
        var count = new Dictionary<(int, int), int>();
        var whole = new D3(0, 0, 0);
        foreach (var (u, v) in halfEdges)
        {
            whole += pool[u].Cross(pool[v]);
            if (count.GetValueOrDefault((v, u)) > 0) count[(v, u)]--;
            else count[(u, v)] = count.GetValueOrDefault((u, v)) + 1;
        }
        var open = new Dictionary<int, List<int>>();
        foreach (var ((u, v), k) in count)
            for (int i = 0; i < k; i++)
            {
                if (!open.TryGetValue(u, out var l)) open[u] = l = new();
                l.Add(v);
            }
        var loops = new List<List<int>>();
        var starts = open.Keys.ToList();
        int nextStart = 0;
        while (open.Count > 0)
        {
            while (!open.ContainsKey(starts[nextStart])) nextStart++;
            int start = starts[nextStart], cur = start, prev = -1;
            var loop = new List<int>();
            do
            {
                if (!open.TryGetValue(cur, out var l) || loop.Count > count.Count) return null;
                loop.Add(cur);
                // Tracing a face of the plane: of several ways on, the one that keeps the region
                // on the left, turning as far counter-clockwise from the way back as there is.
                int at = l.Count - 1;
                if (trace && prev >= 0 && l.Count > 1)
                {
                    D3 back = pool[prev] - pool[cur];
                    at = Enumerable.Range(0, l.Count).MaxBy(i =>
                    {
                        D3 way = pool[l[i]] - pool[cur];
                        double turn = Math.Atan2(whole.Unit.Dot(back.Cross(way)), back.Dot(way));
                        return turn <= 0 ? turn + 2 * Math.PI : turn;
                    });
                }
                int next = l[at];
                l.RemoveAt(at);
                if (l.Count == 0) open.Remove(cur);
                prev = cur; cur = next;
            } while (cur != start);
            var n = new D3(0, 0, 0);
            foreach (var (u, v) in Edges(loop)) n += pool[u].Cross(pool[v]);
            if (outward && !(n.Dot(whole) > 0)) return null;
            loops.Add(loop);
        }
        return loops;
    }

    /// <summary>Points hashed in cubes of a given size, each under every cube that the box of
    /// half-side eps round it reaches; walking the cubes that a segment passes through then meets
    /// every point within eps of the segment.</summary>
    sealed class Grid
    {
        readonly double cell;
        readonly List<D3> pool;
        readonly Dictionary<(long, long, long), List<int>> cubes = new();

        public Grid(List<int> ids, List<D3> pool, double eps, double size)
        {
            this.pool = pool;
            cell = Math.Max(size, 8 * eps);
            foreach (int i in ids)
            {
                var (lo, hi) = (At(pool[i] - new D3(eps, eps, eps)), At(pool[i] + new D3(eps, eps, eps)));
                for (long x = lo.Item1; x <= hi.Item1; x++)
                    for (long y = lo.Item2; y <= hi.Item2; y++)
                        for (long z = lo.Item3; z <= hi.Item3; z++)
                        {
                            if (!cubes.TryGetValue((x, y, z), out var l)) cubes[(x, y, z)] = l = new List<int>(2);
                            l.Add(i);
                        }
            }
        }

        (long, long, long) At(D3 p) => ((long)Math.Floor(p.X / cell), (long)Math.Floor(p.Y / cell), (long)Math.Floor(p.Z / cell));

        /// <summary>The points in the cubes from a to b, stepping into whichever cube the
        /// segment enters next.</summary>
        public IEnumerable<int> Along(D3 a, D3 b)
        {
            var c = At(a); var end = At(b);
            long[] at = { c.Item1, c.Item2, c.Item3 }, stop = { end.Item1, end.Item2, end.Item3 };
            var d = b - a;
            var step = new int[3]; var next = new double[3]; var delta = new double[3];
            for (int k = 0; k < 3; k++)
            {
                step[k] = Math.Sign(d[k]);
                next[k] = step[k] == 0 ? double.MaxValue : ((at[k] + (step[k] > 0 ? 1 : 0)) * cell - a[k]) / d[k];
                delta[k] = step[k] == 0 ? double.MaxValue : cell / Math.Abs(d[k]);
            }
            long left = Math.Abs(stop[0] - at[0]) + Math.Abs(stop[1] - at[1]) + Math.Abs(stop[2] - at[2]) + 3;
            while (true)
            {
                if (cubes.TryGetValue((at[0], at[1], at[2]), out var l)) foreach (int i in l) yield return i;
                if ((at[0] == stop[0] && at[1] == stop[1] && at[2] == stop[2]) || --left < 0) yield break;
                int k = next[0] <= next[1] && next[0] <= next[2] ? 0 : next[1] <= next[2] ? 1 : 2;
                if (next[k] > 1) yield break;
                at[k] += step[k]; next[k] += delta[k];
            }
        }
    }

    /// <summary>The extra properties at point p of triangle t, interpolated from its corners
    /// (zero for properties the source does not carry), added to into.</summary>
    static void Props(Manifold m, int t, D3 p, int np, List<double> into)
    {
        int nc = m.NP - 3, at = into.Count;
        for (int j = 3; j < np; j++) into.Add(0);
        if (nc <= 0) return;
        D3 a = m.V(m.T[3 * t]), b = m.V(m.T[3 * t + 1]), c = m.V(m.T[3 * t + 2]);
        var n = (b - a).Cross(c - a);
        double nn = n.Dot(n);
        var w = nn > 0 ? new D3(n.Dot((b - p).Cross(c - p)), n.Dot((c - p).Cross(a - p)), n.Dot((a - p).Cross(b - p))) * (1 / nn) : new D3(1, 0, 0);
        for (int j = 0; j < Math.Min(nc, np - 3); j++)
            for (int k = 0; k < 3; k++) into[at + j] += w[k] * m.C![(3 * t + k) * nc + j];
    }

    /// <summary>A ring that passes a point twice (a sliver whose point lies on two of its edges)
    /// split there into simple loops.</summary>
    static IEnumerable<List<int>> Loops(List<int> ring)
    {
        var cur = new List<int>(ring.Count);
        var at = new Dictionary<int, int>(ring.Count);
        foreach (int v in ring)
        {
            if (!at.TryGetValue(v, out int i)) { at[v] = cur.Count; cur.Add(v); continue; }
            if (cur.Count - i >= 3) yield return cur.GetRange(i, cur.Count - i);
            for (int j = i + 1; j < cur.Count; j++) at.Remove(cur[j]);
            cur.RemoveRange(i + 1, cur.Count - i - 1);
        }
        if (cur.Count >= 3) yield return cur;
    }

    /// <summary>Triangulates a flat polygon by cutting ears. An ear should stand more than eps
    /// off its base and hold no other point of the polygon within eps, so points lying on an
    /// edge stay vertices of it and no sliver is made while a better ear is left. What no ear
    /// can be cut from (a polygon flat within rounding) is fanned: its edges are shared with
    /// its neighbours, so it must still be covered; a fan triangle on a point twice (where a
    /// bridged ring passes it again) would only run an edge there and back, and is left out.</summary>
    static List<(int, int, int)> EarClip(List<int> ring, List<D3> pool, double eps)
    {
        var res = new List<(int, int, int)>();
        var n = new D3(0, 0, 0);
        for (int i = 0; i < ring.Count; i++) n += pool[ring[i]].Cross(pool[ring[(i + 1) % ring.Count]]);
        n = n.Unit;
        var v = new List<int>(ring);
        int start = 0;
        // The search goes on from where the last ear was cut, so a polygon takes no more than a
        // few rounds of it.
        int Ear(double tol)
        {
            for (int step = 0; step < v.Count; step++)
            {
                int i = (start + step) % v.Count;
                int ip = (i + v.Count - 1) % v.Count, iq = (i + 1) % v.Count;
                D3 p = pool[v[ip]], c = pool[v[i]], q = pool[v[iq]];
                double baseLen = (q - p).Length;
                if (!(n.Dot((c - p).Cross(q - p)) > Math.Max(tol, 1e-12 * (c - p).Length) * baseLen)) continue;
                bool free = true;
                for (int j = 0; j < v.Count && free; j++)
                {
                    if (j == ip || j == i || j == iq || v[j] == v[ip] || v[j] == v[i] || v[j] == v[iq]) continue;
                    var x = pool[v[j]];
                    free = !(n.Dot((c - p).Cross(x - p)) >= -tol * (c - p).Length && n.Dot((q - c).Cross(x - c)) >= -tol * (q - c).Length
                        && n.Dot((p - q).Cross(x - q)) >= -tol * baseLen);
                }
                if (free) return i;
            }
            return -1;
        }
        while (v.Count > 3 && n.Length > 0)
        {
            int ear = Ear(eps);
            if (ear < 0) ear = Ear(0);
            if (ear < 0) break;
            res.Add((v[(ear + v.Count - 1) % v.Count], v[ear], v[(ear + 1) % v.Count]));
            v.RemoveAt(ear);
            start = Math.Max(0, ear - 1);
        }
        for (int i = 1; i + 1 < v.Count; i++)
            if (v[0] != v[i] && v[i] != v[i + 1] && v[i + 1] != v[0]) res.Add((v[0], v[i], v[i + 1]));
        return res;
    }

    /// <summary>Builds the solid from assembled triangles: NotManifold when it is not closed.</summary>
    internal static Manifold Finish(List<D3> p, List<int> t, int np, List<double>? c, double tol, double eps)
    {
        var tri = t.ToArray();
        if (!Manifoldize(p, tri, out var origin))
        {
            if (!Seal(p, t, np, c, eps)) return Manifold.Fail(Error.NotManifold);
            Cancel(t, c, np - 3);
            tri = t.ToArray();
            if (!Manifoldize(p, tri, out origin)) return Manifold.Fail(Error.NotManifold);
        }
        var pos = new double[3 * origin.Count];
        for (int i = 0; i < origin.Count; i++) { var q = p[origin[i]]; pos[3 * i] = q.X; pos[3 * i + 1] = q.Y; pos[3 * i + 2] = q.Z; }
        return new Manifold(pos, tri, np, c?.ToArray(), tol);
    }

    /// <summary>Drops pairs of triangles on the same three vertices wound opposite ways: a sheet
    /// of no volume, such as a crack's filling laid over a stray triangle.</summary>
    internal static void Cancel(List<int> t, List<double>? c, int nc)
    {
        var keep = new bool[t.Count / 3];
        var seen = new Dictionary<(int, int, int), List<int>>();
        for (int i = 0; i < keep.Length; i++)
        {
            int a = t[3 * i], b = t[3 * i + 1], d = t[3 * i + 2];
            var key = a < b && a < d ? (a, b, d) : b < d ? (b, d, a) : (d, a, b);
            if (seen.TryGetValue((key.Item1, key.Item3, key.Item2), out var back) && back.Count > 0) { keep[back[^1]] = false; back.RemoveAt(back.Count - 1); continue; }
            if (!seen.TryGetValue(key, out var same)) seen[key] = same = new();
            same.Add(i); keep[i] = true;
        }
        int o = 0;
        for (int i = 0; i < keep.Length; i++)
        {
            if (!keep[i]) continue;
            for (int k = 0; k < 3; k++) t[3 * o + k] = t[3 * i + k];
            if (c != null) for (int j = 0; j < 3 * nc; j++) c[3 * o * nc + j] = c[3 * i * nc + j];
            o++;
        }
        t.RemoveRange(3 * o, t.Count - 3 * o);
        c?.RemoveRange(3 * o * nc, c.Count - 3 * o * nc);
    }

    /// <summary>Closes the cracks that rounding leaves where faces meet at a grazing angle (a
    /// point judged on a plane within eps moves a cut by eps over the sine of the angle): each
    /// loop of half-edges without a partner is filled with triangles, if it is thin (its area at
    /// most 100 eps times its perimeter). False when a loop is not thin or does not close.</summary>
    static bool Seal(List<D3> p, List<int> t, int np, List<double>? c, double eps)
    {
        var loops = OpenLoops(Enumerable.Range(0, t.Count).Select(h => (t[h], t[h - h % 3 + (h % 3 + 1) % 3])), p, false);
        if (loops == null) return false;
        int nc = np - 3;
        var props = new Dictionary<int, int>();
        for (int h = 0; h < t.Count; h++) props.TryAdd(t[h], h);
        foreach (var loop in loops)
        {
            loop.Reverse();
            var n = new D3(0, 0, 0);
            double perimeter = 0;
            foreach (var (u, v) in Edges(loop)) { n += p[u].Cross(p[v]); perimeter += (p[v] - p[u]).Length; }
            if (n.Length / 2 > 100 * eps * perimeter) return false;
            foreach (var sub in Loops(loop))
                foreach (var (x, y, z) in EarClip(sub, p, eps))
                    foreach (int v in new[] { x, y, z })
                    {
                        t.Add(v);
                        if (c != null) for (int j = 0; j < nc; j++) c.Add(c[props[v] * nc + j]);
                    }
        }
        return true;
    }

    /// <summary>Pairs each half-edge with one running the other way (where more than two
    /// triangles meet at an edge, the two that bound the same wedge of solid), then gives each
    /// fan of triangles around a vertex its own copy of the vertex, so every edge ends up with
    /// exactly two triangles. Renumbers tri in place; origin tells each new vertex's old one.
    /// False when some half-edge has no partner: the surface is open.</summary>
    internal static bool Manifoldize(List<D3> p, int[] tri, out List<int> origin)
    {
        origin = new List<int>();
        int nh = tri.Length;
        static int Next(int h) => h - h % 3 + (h % 3 + 1) % 3;
        static int Prev(int h) => h - h % 3 + (h % 3 + 2) % 3;
        var key = new long[nh];
        var byKey = new int[nh];
        for (int h = 0; h < nh; h++)
        {
            int u = tri[h], v = tri[Next(h)];
            if (u == v) return false;
            key[h] = ((long)Math.Min(u, v) << 32) | (uint)Math.Max(u, v);
            byKey[h] = h;
        }
        Array.Sort((long[])key.Clone(), byKey);
        var mate = new int[nh];
        for (int s = 0, e; s < nh; s = e)
        {
            for (e = s + 1; e < nh && key[byKey[e]] == key[byKey[s]]; e++) { }
            int a = (int)(key[byKey[s]] >> 32), b = (int)(key[byKey[s]] & 0xffffffff);
            if (e - s == 2)
            {
                int h0 = byKey[s], h1 = byKey[s + 1];
                if ((tri[h0] == a) == (tri[h1] == a)) return false;
                mate[h0] = h1; mate[h1] = h0;
                continue;
            }
            var l = new ArraySegment<int>(byKey, s, e - s);
            if (2 * l.Count(h => tri[h] == a) != l.Count) return false;
            // Round the edge a→b by the right hand: a triangle running a→b has solid on its
            // clockwise side, so it pairs with the triangle just before it.
            var ax = (p[b] - p[a]).Unit;
            var r1 = (Math.Abs(ax.X) < 0.6 ? new D3(1, 0, 0) : new D3(0, 1, 0)).Cross(ax).Unit;
            var r2 = ax.Cross(r1);
            var order = l.OrderBy(h => { var d = p[tri[Prev(h)]] - p[a]; return Math.Atan2(d.Dot(r2), d.Dot(r1)); }).ToList();
            bool alternate = Enumerable.Range(0, order.Count).All(i => (tri[order[i]] == a) != (tri[order[(i + 1) % order.Count]] == a));
            // Where rounding muddles the order (a needle edge), the partners are taken as listed.
            if (!alternate) order = l.Where(h => tri[h] == b).Zip(l.Where(h => tri[h] == a), (g, h) => new[] { g, h }).SelectMany(x => x).ToList();
            for (int i = 0; i < order.Count; i++)
            {
                int h = order[i], g = order[(i + order.Count - 1) % order.Count];
                if (tri[h] != a) continue;
                mate[h] = g; mate[g] = h;
            }
        }
        var parent = new int[nh];
        for (int h = 0; h < nh; h++) parent[h] = h;
        int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
        for (int h = 0; h < nh; h++) parent[Find(h)] = Find(mate[Prev(h)]);
        var copy = new int[nh];
        Array.Fill(copy, -1);
        var src = (int[])tri.Clone();
        for (int h = 0; h < nh; h++)
        {
            int root = Find(h);
            if (copy[root] < 0) { copy[root] = origin.Count; origin.Add(src[h]); }
            tri[h] = copy[root];
        }
        return true;
    }
}
