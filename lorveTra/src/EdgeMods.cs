using System.Numerics;
using System.Runtime.CompilerServices;
using ManifoldSharp;

namespace lorveTra;

public enum EdgeOp { Chamfer, Fillet, Facet }

/// <summary>Finds and modifies the edges of a shape in edit mode.</summary>
public static class EdgeMods
{
    private const float SharpDegrees = 30f;
    private const int FilletSegments = 12;

    private static readonly ConditionalWeakTable<EditMesh, Entry> Cache = new();

    /// <summary>The sharp edges of a shape's outline, each run of collinear edges between the
    /// same two faces merged into one. Recomputed only when the shape changes.</summary>
    public static IReadOnlyList<SharpEdge> SharpEdges(EditMesh mesh)
    {
        var entry = Cache.GetValue(mesh, _ => new Entry());
        if (entry.Version != mesh.Version)
        {
            entry.Edges = Find(Solid(mesh));
            entry.Version = mesh.Version;
        }
        return entry.Edges;
    }

    /// <summary>The shape rebuilt as one solid from its connected shells, or the shape itself
    /// when that can't be done. Recomputed only when the shape changes.</summary>
    private static EditMesh Solid(EditMesh mesh)
    {
        var entry = Cache.GetValue(mesh, _ => new Entry());
        if (entry.SolidVersion != mesh.Version || entry.Solid is null)
        {
            entry.Solid = Fuse(mesh) ?? mesh;
            entry.SolidVersion = mesh.Version;
        }
        return entry.Solid;
    }

    /// <summary>Joins the facets across their shared edges into shells and unions the shells
    /// into one solid through Manifold.<para/>
    /// Returns null when there's only one shell, too many, or the union fails.</summary>
    private static EditMesh? Fuse(EditMesh mesh)
    {
        var pos = mesh.Positions;
        var src = mesh.Indices;

        var canon = new Dictionary<(int, int, int), int>();
        var id = new int[pos.Length];
        for (int i = 0; i < pos.Length; i++)
        {
            var p = pos[i];
            var key = ((int)MathF.Round(p.X * 1000), (int)MathF.Round(p.Y * 1000), (int)MathF.Round(p.Z * 1000));
            if (!canon.TryGetValue(key, out int c)) canon[key] = c = canon.Count;
            id[i] = c;
        }

        int tris = src.Length / 3;
        var normal = new Vector3[tris];
        var edges = new Dictionary<(int, int), List<(int Tri, bool Fwd)>>();
        var axis = new Dictionary<(int, int), Vector3>();
        for (int t = 0; t < tris; t++)
        {
            var n = Vector3.Cross(pos[src[t * 3 + 1]] - pos[src[t * 3]], pos[src[t * 3 + 2]] - pos[src[t * 3]]);
            normal[t] = n.LengthSquared() > 1e-18f ? Vector3.Normalize(n) : Vector3.Zero;

            for (int e = 0; e < 3; e++)
            {
                int a = id[src[t * 3 + e]];
                int b = id[src[t * 3 + (e + 1) % 3]];
                if (a == b) continue; // a sliver the welding collapsed

                var key = a < b ? (a, b) : (b, a);
                if (!edges.TryGetValue(key, out var uses)) edges[key] = uses = new List<(int, bool)>(2);
                uses.Add((t, a < b));

                // The edge's direction, running from the lower corner id to the higher.
                var d = pos[src[t * 3 + (e + 1) % 3]] - pos[src[t * 3 + e]];
                axis[key] = a < b ? d : -d;
            }
        }

        var same = new int[tris];
        for (int i = 0; i < tris; i++) same[i] = i;
        int Root(int x) { while (same[x] != x) x = same[x] = same[same[x]]; return x; }
        foreach (var ((a, b), uses) in edges)
        {
            var c = axis[(a, b)];
            if (c.LengthSquared() < 1e-18f) continue; // a zero-length edge

            var fwd = uses.Where(u => u.Fwd).Select(u => u.Tri).ToList();
            var back = uses.Where(u => !u.Fwd).Select(u => u.Tri).ToList();

            // An edge used unevenly in its two directions joins nothing.
            if (fwd.Count != back.Count) continue;

            if (fwd.Count == 1)
            {
                same[Root(back[0])] = Root(fwd[0]);
                continue;
            }

            var bx = Vector3.Normalize(c);
            var pairs = new List<(float Angle, int F, int B)>();
            foreach (int f in fwd)
            {
                var w = Vector3.Cross(normal[f], bx);
                foreach (int k in back)
                {
                    var o = -Vector3.Cross(normal[k], bx);
                    float angle = MathF.Atan2(Vector3.Dot(bx, Vector3.Cross(o, w)), Vector3.Dot(o, w));
                    if (angle < 1e-4f) angle += MathF.Tau;
                    pairs.Add((angle, f, k));
                }
            }

            // Pair faces up in order of the angle they fold over at, each face at most once.
            var paired = new HashSet<int>();
            foreach (var (_, f, k) in pairs.OrderBy(p => p.Angle))
            {
                if (paired.Contains(f) || paired.Contains(k)) continue;
                paired.Add(f); paired.Add(k);
                same[Root(k)] = Root(f);
            }
        }

        var groups = new Dictionary<int, List<int>>();
        for (int t = 0; t < tris; t++)
        {
            int r = Root(t);
            if (!groups.TryGetValue(r, out var g)) groups[r] = g = new List<int>();
            g.Add(t * 3);
        }
        if (groups.Count < 2 || groups.Count > 64) return null;

        Manifold? solid = null;
        foreach (var g in groups.Values)
        {
            var map = new Dictionary<int, int>();
            var pos2 = new List<Vector3>();
            var tri2 = new int[g.Count * 3];
            for (int t = 0; t < g.Count; t++)
                for (int e = 0; e < 3; e++)
                {
                    int v = src[g[t] + e];
                    if (!map.TryGetValue(v, out int w)) { map[v] = w = pos2.Count; pos2.Add(pos[v]); }
                    tri2[t * 3 + e] = w;
                }
            var m = ToManifold(pos2.ToArray(), tri2);
            if (m is null) return null;
            solid = solid is null ? m : solid.Union(m);
        }
        if (solid is null || solid.Status() != Error.NoError || solid.NumTri() == 0) return null;
        return ToMesh(solid);
    }

    private static List<SharpEdge> Find(EditMesh mesh)
    {
        var pos = mesh.Positions;
        var idx = mesh.Indices;

        // A vertex's position is quantised to a thousandth, so equal corners of two faces
        // land on the same id.
        var ids = new Dictionary<(int, int, int), int>();
        var canonPos = new List<Vector3>();
        int Adm(Vector3 p)
        {
            var key = ((int)MathF.Round(p.X * 1000), (int)MathF.Round(p.Y * 1000), (int)MathF.Round(p.Z * 1000));
            if (!ids.TryGetValue(key, out int i)) { i = canonPos.Count; canonPos.Add(p); ids[key] = i; }
            return i;
        }
        var id = new int[pos.Length];
        for (int i = 0; i < pos.Length; i++) id[i] = Adm(pos[i]);

        // How many faces share each canonical edge, with the first two faces' normals and
        // far corners.
        var acc = new Dictionary<(int, int), Acc>();
        for (int t = 0; t + 2 < idx.Length; t += 3)
        {
            var a = pos[idx[t]]; var b = pos[idx[t + 1]]; var c = pos[idx[t + 2]];
            var n = Vector3.Cross(b - a, c - a);
            float m = n.Length();
            if (m < 1e-9f) continue;
            n /= m;

            for (int e = 0; e < 3; e++)
            {
                int p = id[idx[t + e]], q = id[idx[t + (e + 1) % 3]];
                if (p == q) continue; // a sliver the welding collapsed

                var third = pos[idx[t + (e + 2) % 3]];
                var key = p < q ? (p, q) : (q, p);
                if (!acc.TryGetValue(key, out var u)) acc[key] = u = new Acc();
                if (u.Count == 0) { u.N1 = n; u.F1 = third; }
                else if (u.Count == 1) { u.N2 = n; u.F2 = third; }
                u.Count++;
            }
        }

        // Faces folding by less than this angle meet smoothly, not at a sharp edge.
        const float smooth = SharpDegrees * MathF.PI / 180f;
        float cosSharp = MathF.Cos(smooth);

        var split = new List<(int A, int B, Acc U)>();
        var open = new List<(int A, int B, Vector3 N, Vector3 F)>();
        foreach (var ((p, q), u) in acc)
        {
            if (u.Count == 2)
            {
                if (Vector3.Dot(u.N1, u.N2) < cosSharp) split.Add((p, q, u));
            }
            else if (u.Count == 1) open.Add((p, q, u.N1, u.F1));
        }

        MatchOpenEdges(open, canonPos, cosSharp, split, Adm);
        return Chain(split, canonPos);
    }

    /// <summary>Open edges lying on a common line are split at each other's ends; every span
    /// covered by exactly two of them whose faces fold sharply is added as a sharp edge.</summary>
    private static void MatchOpenEdges(
        List<(int A, int B, Vector3 N, Vector3 F)> open, List<Vector3> pts, float cosSharp,
        List<(int A, int B, Acc U)> sharp, Func<Vector3, int> id)
    {
        // Group the coincident segments by the line they lie on.
        var lines = new Dictionary<(int, int, int, int, int, int), Line>();
        foreach (var (a, b, n, f) in open)
        {
            var d = pts[b] - pts[a];
            float len = d.Length();
            if (len < 1e-3f) continue;
            d /= len;
            if (d.X < -1e-4f || (MathF.Abs(d.X) <= 1e-4f && (d.Y < -1e-4f || (MathF.Abs(d.Y) <= 1e-4f && d.Z < 0)))) d = -d;

            var origin = pts[a] - d * Vector3.Dot(pts[a], d);
            var key = ((int)MathF.Round(d.X * 100), (int)MathF.Round(d.Y * 100), (int)MathF.Round(d.Z * 100),
                       (int)MathF.Round(origin.X * 100), (int)MathF.Round(origin.Y * 100), (int)MathF.Round(origin.Z * 100));
            if (!lines.TryGetValue(key, out var line)) lines[key] = line = new Line { Dir = d, Origin = origin };
            float s = Vector3.Dot(pts[a], line.Dir), t = Vector3.Dot(pts[b], line.Dir);
            line.Segs.Add((MathF.Min(s, t), MathF.Max(s, t), n, f));
        }

        foreach (var line in lines.Values)
        {
            if (line.Segs.Count < 2) continue;

            // Subdivide at every endpoint so each span is covered by whole segments only.
            var marks = new List<float>();
            foreach (var (lo, hi, _, _) in line.Segs) { marks.Add(lo); marks.Add(hi); }
            marks.Sort();

            for (int j = 0; j + 1 < marks.Count; j++)
            {
                float lo = marks[j], hi = marks[j + 1];
                if (hi - lo < 1e-3f) continue;

                var seen = new List<(float Lo, float Hi, Vector3 N, Vector3 F)>(3);
                foreach (var seg in line.Segs)
                    if (seg.Lo <= lo + 1e-3f && seg.Hi >= hi - 1e-3f) { seen.Add(seg); if (seen.Count > 2) break; }
                if (seen.Count != 2 || Vector3.Dot(seen[0].N, seen[1].N) >= cosSharp) continue;

                var u = new Acc { Count = 2, N1 = seen[0].N, F1 = seen[0].F, N2 = seen[1].N, F2 = seen[1].F };
                sharp.Add((id(line.Origin + line.Dir * lo), id(line.Origin + line.Dir * hi), u));
            }
        }
    }

    /// <summary>Two edges lie between the same faces when one's two face normals are each the other's.</summary>
    private static bool SameFaces(Acc x, Acc y) =>
        Vector3.Dot(x.N1, y.N1) > 0.999f && Vector3.Dot(x.N2, y.N2) > 0.999f ||
        Vector3.Dot(x.N1, y.N2) > 0.999f && Vector3.Dot(x.N2, y.N1) > 0.999f;

    /// <summary>Links collinear sharp edges between the same two faces end to end into single edges.</summary>
    private static List<SharpEdge> Chain(List<(int A, int B, Acc U)> sharp, List<Vector3> pts)
    {
        var at = new Dictionary<int, List<int>>();
        for (int i = 0; i < sharp.Count; i++)
            foreach (int v in new[] { sharp[i].A, sharp[i].B })
            {
                if (!at.TryGetValue(v, out var list)) at[v] = list = new List<int>();
                list.Add(i);
            }

        var used = new bool[sharp.Count];
        var edges = new List<SharpEdge>();
        for (int start = 0; start < sharp.Count; start++)
        {
            if (used[start]) continue;
            used[start] = true;
            int a = sharp[start].A, b = sharp[start].B;
            var dir = Vector3.Normalize(pts[b] - pts[a]);

            // Extends the run from one end through the unused edges that go on in direction m.
            int Grow(int from, Vector3 m)
            {
                while (true)
                {
                    int next = -1, other = -1;
                    foreach (int j in at[from])
                    {
                        if (used[j] || !SameFaces(sharp[start].U, sharp[j].U)) continue;
                        int f = sharp[j].A == from ? sharp[j].B : sharp[j].A;
                        if (Vector3.Dot(Vector3.Normalize(pts[f] - pts[from]), m) < 0.9999f) continue;
                        next = j; other = f; break;
                    }
                    if (next < 0) return from;
                    used[next] = true;
                    from = other;
                }
            }

            b = Grow(b, dir);
            a = Grow(a, -dir);

            var uj = sharp[start].U;
            edges.Add(new SharpEdge(pts[a], pts[b], uj.N1, uj.F1, uj.N2, uj.F2));
        }
        return edges;
    }

    /// <summary>Chamfers or rounds one edge of the shape: at an outside corner material is cut
    /// away along the edge, at an inside corner it's added. <paramref name="scale"/> is the
    /// shape's stored scale: its geometry lives in unit space, so it's scaled up first and the
    /// result comes back at that full size, to be installed with a unit scale.</summary>
    public static EditMesh Apply(EditMesh mesh, Vector3 scale, SharpEdge edge, EdgeOp op, float size, int segments,
        IProgress<double>? progress = null)
    {
        if (!(size > 0)) throw new ArgumentException("The size must be positive.");
        if (MathF.Abs(scale.X) < 1e-6f || MathF.Abs(scale.Y) < 1e-6f || MathF.Abs(scale.Z) < 1e-6f)
            throw new ArgumentException("The shape is scaled flat, so its edges can't be modified.");

        int segs = op == EdgeOp.Chamfer ? 1 : op == EdgeOp.Fillet ? FilletSegments : Math.Max(1, segments);

        // A mirroring scale turns the triangles inside out, so their winding is flipped back.
        bool mirrored = scale.X * scale.Y * scale.Z < 0;
        mesh = Solid(mesh);

        var pos = new Vector3[mesh.Positions.Length];
        for (int i = 0; i < pos.Length; i++) pos[i] = mesh.Positions[i] * scale;
        var tris = (int[])mesh.Indices.Clone();
        if (mirrored) FlipWinding(tris);

        var mfd = ToManifold(pos, tris) ?? throw new InvalidOperationException("The shape must be a closed (watertight) solid.");
        double before = mfd.Volume();

        if (progress is not null) progress.Report(0.2);

        // The edge at full size; normals are scaled by the inverse so they stay
        // perpendicular to their faces.
        var a = edge.A * scale;
        var b = edge.B * scale;
        var n1 = Vector3.Normalize(edge.N1 / scale);
        var n2 = Vector3.Normalize(edge.N2 / scale);
        var e = Vector3.Normalize(b - a);

        // Each face's direction across the edge, pointed at the far corner of that face.
        Vector3 Along(Vector3 n, Vector3 far)
        {
            var along = Vector3.Normalize(Vector3.Cross(n, e));
            return Vector3.Dot(far - a, along) < 0 ? -along : along;
        }
        var d1 = Along(n1, edge.Far1 * scale);
        var d2 = Along(n2, edge.Far2 * scale);

        // Whether the two faces meet at an outside corner or an inside one decides the sign
        // of the operation, read straight off the two faces.
        bool convex = Vector3.Dot(d2, n1) < 0;

        // Nudged off both faces so the booleans don't land coplanar with them.
        var pad = (n1 + n2) * 0.02f * (convex ? 1 : -1);

        // The material: a chamfer is flat across, a fillet a quarter turn.
        var operand = convex ? Cutter(a + pad, b + pad, e, d1, d2, size, size, segs) : Cutter(a + pad, b + pad, e, d1, d2, size, 0, segs);

        if (progress is not null) progress.Report(0.5);
        var result = convex ? mfd.Difference(operand) : mfd.Union(operand);

        if (progress is not null) progress.Report(0.8);
        if (result.Status() != Error.NoError || result.NumTri() == 0 || !(result.Volume() > before * 0.05))
            throw new InvalidOperationException("The size is too large for this edge. Try a smaller one.");

        return ToMesh(result);
    }

    /// <summary>Rebuilds a solid as an edit mesh, at the size and winding it has.</summary>
    private static EditMesh ToMesh(Manifold solid)
    {
        var gl = solid.GetMeshGL();
        int stride = (int)gl.NumProp;
        var pos = new List<Vector3>(gl.VertProperties.Count / stride);
        for (int i = 0; i + stride <= gl.VertProperties.Count; i += stride)
            pos.Add(new Vector3(gl.VertProperties[i], gl.VertProperties[i + 1], gl.VertProperties[i + 2]));

        var tris = new int[gl.TriVerts.Count];
        for (int i = 0; i < tris.Length; i++) tris[i] = (int)gl.TriVerts[i];
        return Generators.Finish(pos, tris, 35f, null, false);
    }

    private static void FlipWinding(int[] idx)
    {
        for (int i = 0; i + 2 < idx.Length; i += 3) (idx[i + 1], idx[i + 2]) = (idx[i + 2], idx[i + 1]);
    }

    /// <summary>Splits every triangle that has another vertex lying inside one of its edges:
    /// it's fanned from a new centre vertex through its corners and those points, so Manifold
    /// finds matching edges on both sides.</summary>
    private static List<uint> HealTJunctions(IList<float> vp, List<uint> tris)
    {
        int n = vp.Count / 3;
        var p = new Vector3[n];
        for (int i = 0; i < n; i++) p[i] = new Vector3(vp[i * 3], vp[i * 3 + 1], vp[i * 3 + 2]);

        var order = Enumerable.Range(0, n).OrderBy(i => p[i].X).ToArray();
        var xs = order.Select(i => p[i].X).ToArray();
        var cache = new Dictionary<(uint, uint), uint[]>();

        // The vertices lying strictly inside the edge u-v, ordered from u.
        uint[] Splits(uint u, uint v)
        {
            var key = u < v ? (u, v) : (v, u);
            if (!cache.TryGetValue(key, out var hit))
            {
                var a = p[(int)key.Item1]; var b = p[(int)key.Item2];
                var along = b - a;
                float len = along.Length();
                var found = new List<(float T, uint I)>();
                if (len > 0.008f)
                {
                    // Only a vertex within the edge's x range can lie on it.
                    float xlo = MathF.Min(a.X, b.X) - 0.002f, xhi = MathF.Max(a.X, b.X) + 0.002f;
                    int i = Array.BinarySearch(xs, xlo);
                    if (i < 0) i = ~i;
                    for (; i < n && xs[i] <= xhi; i++)
                    {
                        uint c = (uint)order[i];
                        if (c == key.Item1 || c == key.Item2) continue;
                        float t = Vector3.Dot(p[(int)c] - a, along) / (len * len);
                        if (t * len <= 0.002f || (1 - t) * len <= 0.002f) continue;
                        if (Vector3.Distance(p[(int)c], a + along * t) > 0.002f) continue;
                        found.Add((t, c));
                    }
                }
                hit = found.OrderBy(f => f.T).Select(f => f.I).ToArray();
                cache[key] = hit;
            }
            if (u < v) return hit;
            var flip = (uint[])hit.Clone();
            Array.Reverse(flip);
            return flip;
        }

        var result = new List<uint>(tris.Count);
        for (int t = 0; t + 2 < tris.Count; t += 3)
        {
            uint a = tris[t], b = tris[t + 1], c = tris[t + 2];
            var sa = Splits(a, b); var sb = Splits(b, c); var sc = Splits(c, a);
            if (sa.Length + sb.Length + sc.Length == 0)
            {
                result.Add(a); result.Add(b); result.Add(c); continue;
            }

            var ring = new List<uint> { a };
            ring.AddRange(sa); ring.Add(b);
            ring.AddRange(sb); ring.Add(c);
            ring.AddRange(sc);

            // Fan from the triangle's centre through its corners and split points.
            uint mid = (uint)(vp.Count / 3);
            var centre = (p[(int)a] + p[(int)b] + p[(int)c]) / 3;
            vp.Add(centre.X); vp.Add(centre.Y); vp.Add(centre.Z);
            for (int k = 0; k < ring.Count; k++)
            {
                result.Add(mid); result.Add(ring[k]); result.Add(ring[(k + 1) % ring.Count]);
            }
        }
        return result;
    }

    private static Manifold? ToManifold(Vector3[] pos, int[] idx)
    {
        // Weld coincident vertices by quantised position before handing the mesh to Manifold.
        var verts = new Dictionary<(long, long, long), uint>();
        var mesh = new ManifoldSharp.MeshGL { NumProp = 3 };
        var map = new uint[pos.Length];
        for (int i = 0; i < map.Length; i++)
        {
            var p = pos[i];
            var key = ((long)Math.Round(p.X * 1e4), (long)Math.Round(p.Y * 1e4), (long)Math.Round(p.Z * 1e4));
            if (!verts.TryGetValue(key, out uint v))
            {
                v = (uint)verts.Count;
                verts[key] = v;
                mesh.VertProperties.Add(p.X);
                mesh.VertProperties.Add(p.Y);
                mesh.VertProperties.Add(p.Z);
            }
            map[i] = v;
        }

        var tris = new List<uint>(idx.Length);
        for (int i = 0; i + 2 < idx.Length; i += 3)
        {
            var a = map[idx[i]];
            var b = map[idx[i + 1]];
            var c = map[idx[i + 2]];
            if (a == b || b == c || a == c) continue; // collapsed by the weld just above
            tris.Add(a); tris.Add(b); tris.Add(c);
        }

        foreach (var v in HealTJunctions(mesh.VertProperties, tris)) mesh.TriVerts.Add(v);

        // The robust import is only a fallback for a mesh the plain one rejects.
        var result = ManifoldSharp.Manifold.FromMeshGL(mesh);
        if (result.Status() != Error.NoError)
            result = ManifoldSharp.Manifold.FromMeshGLRobust(mesh);

        return result.Status() == Error.NoError && result.NumTri() > 0 ? result : null;
    }

    private sealed class Entry
    {
        public EditMesh? Solid;
        public int Version = -1;
        public IReadOnlyList<SharpEdge> Edges = Array.Empty<SharpEdge>();
        public int SolidVersion = -1;
    }

    /// <summary>The faces met at one edge: how many, and the first two's normals and far
    /// corners.</summary>
    private sealed class Acc
    {
        public int Count;
        public Vector3 N1, F1, N2, F2;
    }

    /// <summary>One collinear run of open-edge segments, with each end's scalar position along
    /// their shared direction.</summary>
    private sealed class Line
    {
        public Vector3 Dir, Origin;
        public readonly List<(float Lo, float Hi, Vector3 N, Vector3 F)> Segs = new();
    }

    /// <summary>The material between an edge's corner and a quarter-circle arc of radius
    /// <paramref name="r"/>, along the edge and extended by <paramref name="ext"/> past either
    /// end.</summary>
    private static Manifold Cutter(Vector3 a, Vector3 b, Vector3 e, Vector3 d1, Vector3 d2, float r, float ext, int segs)
    {
        var c = a + d1 * r + d2 * r;
        var profile = new List<Vector3> { a };
        for (int i = 0; i <= segs; i++)
        {
            float t = (MathF.PI / 2) * (1f - (float)i / segs);
            profile.Add(c - (d1 * (MathF.Cos(t) * r) + d2 * (MathF.Sin(t) * r)));
        }

        int n = profile.Count;
        var lo = a - e * ext;
        var hi = b + e * ext;
        var pts = new List<Vector3>();
        foreach (var p in profile) pts.Add(p + (lo - a));
        foreach (var p in profile) pts.Add(p + (hi - a));

        var idx = new List<int>();
        for (int i = 1; i < n - 1; i++)
        {
            idx.AddRange(new[] { 0, i + 1, i });
            idx.AddRange(new[] { n, n + i, n + i + 1 });
        }
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            idx.AddRange(new[] { i, j, n + j });
            idx.AddRange(new[] { i, n + j, n + i });
        }

        // Turn the solid outward if the profile's direction wound it inside out.
        double volume = 0;
        for (int t = 0; t < idx.Count; t += 3)
            volume += Vector3.Dot(pts[idx[t]] - pts[0], Vector3.Cross(pts[idx[t + 1]] - pts[0], pts[idx[t + 2]] - pts[0])) / 6;
        if (volume < 0) FlipWinding(idx);

        return ToManifold(pts.ToArray(), idx.ToArray())
               ?? throw new InvalidOperationException("Could not build the cutting shape for this edge.");
    }

    private static void FlipWinding(List<int> idx)
    {
        for (int i = 0; i + 2 < idx.Count; i += 3) (idx[i + 1], idx[i + 2]) = (idx[i + 2], idx[i + 1]);
    }
}
