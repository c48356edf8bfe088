// Stand-in for the ManifoldSharp library (no registry serves it): our own code, written from
// the program's calls.
namespace ManifoldSharp;

/// <summary>Making a solid of a raw mesh, and simplifying one.</summary>
internal static class Repair
{
    internal static Manifold Flip(Manifold m)
    {
        var t = (int[])m.T.Clone();
        var c = m.C == null ? null : (double[])m.C.Clone();
        int nc = m.NP - 3;
        for (int i = 0; i < t.Length; i += 3)
        {
            (t[i + 1], t[i + 2]) = (t[i + 2], t[i + 1]);
            for (int j = 0; j < nc; j++) (c![(i + 1) * nc + j], c[(i + 2) * nc + j]) = (c[(i + 2) * nc + j], c[(i + 1) * nc + j]);
        }
        return new Manifold(m.P, t, m.NP, c, m.Tol);
    }

    /// <summary>The lenient path of FromMeshGLRobust (and of the shape builders).</summary>
    internal static Manifold Solid(Manifold raw)
    {
        if (raw.Status() != Error.NoError || raw.IsEmpty()) return raw;
        double eps = Csg.Eps(raw, raw);
        var pool = Enumerable.Range(0, raw.NumVert).Select(raw.V).ToList();
        var polys = Enumerable.Range(0, raw.NumTri())
            .Select(t => new Csg.Poly(new[] { raw.T[3 * t], raw.T[3 * t + 1], raw.T[3 * t + 2] }, raw, t, false, true)).ToList();
        var (p, t, c) = Csg.Assemble(pool, polys, raw.NP, eps, 0, 0, join: false);
        int n = t.Count / 3, nc = raw.NP - 3;

        // Copies of a triangle the same way round are kept once; copies opposite ways cancel.
        var keep = new bool[n];
        var seen = new Dictionary<(int, int, int), List<int>>();
        for (int i = 0; i < n; i++)
        {
            int a = t[3 * i], b = t[3 * i + 1], d = t[3 * i + 2];
            var key = a < b && a < d ? (a, b, d) : b < d ? (b, d, a) : (d, a, b);
            var back = (key.Item1, key.Item3, key.Item2);
            if (seen.TryGetValue(key, out var same) && same.Count > 0) continue;
            if (seen.TryGetValue(back, out var other) && other.Count > 0) { keep[other[^1]] = false; other.RemoveAt(other.Count - 1); continue; }
            if (!seen.TryGetValue(key, out same)) seen[key] = same = new();
            same.Add(i); keep[i] = true;
        }

        // Each shell is wound one way: turn triangles to agree with their neighbours across
        // edges that only two triangles share.
        var edges = new Dictionary<(int, int), List<int>>();
        for (int i = 0; i < n; i++)
            if (keep[i])
                for (int k = 0; k < 3; k++)
                {
                    int u = t[3 * i + k], v = t[3 * i + (k + 1) % 3];
                    var key = (Math.Min(u, v), Math.Max(u, v));
                    if (!edges.TryGetValue(key, out var l)) edges[key] = l = new();
                    l.Add(i);
                }
        var flip = new bool[n];
        var done = new bool[n];
        var stack = new Stack<int>();
        bool Runs(int tri, int u, int v)
        {
            for (int k = 0; k < 3; k++)
                if (t[3 * tri + k] == u && t[3 * tri + (k + 1) % 3] == v) return !flip[tri];
            return flip[tri];
        }
        for (int s = 0; s < n; s++)
        {
            if (!keep[s] || done[s]) continue;
            done[s] = true; stack.Push(s);
            while (stack.Count > 0)
            {
                int i = stack.Pop();
                for (int k = 0; k < 3; k++)
                {
                    int u = t[3 * i + k], v = t[3 * i + (k + 1) % 3];
                    var l = edges[(Math.Min(u, v), Math.Max(u, v))];
                    if (l.Count != 2) continue;
                    int j = l[0] == i ? l[1] : l[0];
                    if (done[j]) continue;
                    bool iRuns = Runs(i, u, v);
                    flip[j] = false;
                    if (Runs(j, u, v) == iRuns) flip[j] = true;
                    done[j] = true; stack.Push(j);
                }
            }
        }
        var tt = new List<int>(); var cc = c == null ? null : new List<double>();
        for (int i = 0; i < n; i++)
        {
            if (!keep[i]) continue;
            int[] k = flip[i] ? new[] { 0, 2, 1 } : new[] { 0, 1, 2 };
            foreach (int j in k) { tt.Add(t[3 * i + j]); cc?.AddRange(c!.GetRange((3 * i + j) * nc, nc)); }
        }
        var m = Csg.Finish(p, tt, raw.NP, cc, raw.Tol, eps);
        if (m.Status() != Error.NoError || m.IsEmpty()) return m;

        // Shells: outward, or inward where one lies wholly inside an odd number of others.
        // Overlapping outward shells are then united.
        var shells = Shells(m);
        if (shells.Count == 1) return m.Volume() < 0 ? Flip(m) : m;
        var casters = shells.Select(s => new Csg.Caster(s)).ToList();
        bool anyInward = false;
        for (int i = 0; i < shells.Count; i++)
        {
            var s = shells[i];
            var probe = Enumerable.Range(0, 8).Select(k => s.V(k * s.NumVert / 8)).Distinct().ToList();
            int depth = Enumerable.Range(0, shells.Count).Count(j => j != i && probe.All(q => casters[j].Winding(q) % 2 != 0));
            bool inward = depth % 2 == 1;
            anyInward |= inward;
            if (s.Volume() < 0 != inward) shells[i] = Flip(s);
        }
        return anyInward ? Csg.Compose(shells) : Manifold.BatchBoolean(shells, OpType.Add);
    }

    /// <summary>The mesh's connected pieces, each a solid of its own.</summary>
    internal static List<Manifold> Shells(Manifold m)
    {
        var root = Enumerable.Range(0, m.NumVert).ToArray();
        int Find(int x) { while (root[x] != x) x = root[x] = root[root[x]]; return x; }
        for (int i = 0; i < m.T.Length; i += 3) { root[Find(m.T[i])] = Find(m.T[i + 1]); root[Find(m.T[i + 1])] = Find(m.T[i + 2]); }
        int nc = m.NP - 3;
        var res = new List<Manifold>();
        foreach (var g in Enumerable.Range(0, m.NumTri()).GroupBy(i => Find(m.T[3 * i])))
        {
            var id = new Dictionary<int, int>();
            var p = new List<double>(); var t = new List<int>(); var c = new List<double>();
            foreach (int i in g)
                for (int k = 0; k < 3; k++)
                {
                    int v = m.T[3 * i + k];
                    if (!id.TryGetValue(v, out int o)) { id[v] = o = p.Count / 3; p.AddRange(m.P.Skip(3 * v).Take(3)); }
                    t.Add(o);
                    if (nc > 0) c.AddRange(m.C!.Skip((3 * i + k) * nc).Take(nc));
                }
            res.Add(new Manifold(p.ToArray(), t.ToArray(), m.NP, nc > 0 ? c.ToArray() : null, m.Tol));
        }
        return res;
    }

    /// <summary>Collapses edges shorter than tol, shortest first, where the two ends share no
    /// neighbour but the two across the edge (so the solid stays closed) and no triangle
    /// around the end that moves turns over or flattens.</summary>
    internal static Manifold Simplify(Manifold m, double tol)
    {
        var pos = Enumerable.Range(0, m.NumVert).Select(m.V).ToArray();
        var t = (int[])m.T.Clone();
        int n = m.NumTri();
        var alive = Enumerable.Repeat(true, n).ToArray();
        var around = Enumerable.Range(0, m.NumVert).Select(_ => new List<int>()).ToArray();
        for (int i = 0; i < t.Length; i++) around[t[i]].Add(i / 3);
        D3 Normal(int tri, int from, int to)
        {
            D3 Q(int k) { int v = t[3 * tri + k]; return pos[v == from ? to : v]; }
            return (Q(1) - Q(0)).Cross(Q(2) - Q(0));
        }
        var queue = new PriorityQueue<(int, int), double>();
        for (int i = 0; i < t.Length; i++)
        {
            int u = t[i], v = t[i - i % 3 + (i + 1) % 3];
            double len = (pos[u] - pos[v]).Length;
            if (len < tol) queue.Enqueue((u, v), len);
        }
        while (queue.TryDequeue(out var e, out _))
        {
            var (u, v) = e;
            if (u == v || (pos[u] - pos[v]).Length >= tol) continue;
            var shared = around[u].Where(i => alive[i] && around[v].Contains(i) && Enumerable.Range(0, 3).Any(k => t[3 * i + k] == v)).Distinct().ToList();
            if (shared.Count != 2) continue;
            var nu = around[u].Where(i => alive[i]).SelectMany(i => t.Skip(3 * i).Take(3)).Where(x => x != u).ToHashSet();
            var nv = around[v].Where(i => alive[i]).SelectMany(i => t.Skip(3 * i).Take(3)).Where(x => x != v).ToHashSet();
            nu.IntersectWith(nv);
            if (nu.Count != 2) continue;
            bool ok = true;
            foreach (int i in around[u].Where(i => alive[i] && !shared.Contains(i)).Distinct())
            {
                D3 before = Normal(i, -1, -1), after = Normal(i, u, v);
                if (!(after.Dot(before) > 0) || after.Length < 1e-3 * before.Length) { ok = false; break; }
            }
            if (!ok) continue;
            foreach (int i in shared) alive[i] = false;
            foreach (int i in around[u].Where(i => alive[i]).Distinct().ToList())
            {
                for (int k = 0; k < 3; k++) if (t[3 * i + k] == u) t[3 * i + k] = v;
                around[v].Add(i);
                for (int k = 0; k < 3; k++)
                {
                    int a = t[3 * i + k], b = t[3 * i + (k + 1) % 3];
                    double len = (pos[a] - pos[b]).Length;
                    if (len < tol) queue.Enqueue((a, b), len);
                }
            }
            around[u].Clear();
        }
        var id = new Dictionary<int, int>();
        var p = new List<double>(); var tt = new List<int>(); var c = m.C == null ? null : new List<double>();
        int nc = m.NP - 3;
        for (int i = 0; i < n; i++)
        {
            if (!alive[i]) continue;
            for (int k = 0; k < 3; k++)
            {
                int v = t[3 * i + k];
                if (!id.TryGetValue(v, out int o)) { id[v] = o = p.Count / 3; p.AddRange(new[] { pos[v].X, pos[v].Y, pos[v].Z }); }
                tt.Add(o);
                c?.AddRange(m.C!.Skip((3 * i + k) * nc).Take(nc));
            }
        }
        return new Manifold(p.ToArray(), tt.ToArray(), m.NP, c?.ToArray(), tol);
    }
}
