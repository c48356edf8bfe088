/*
 * Turns triangle soup from the importers into an indexed mesh. Importers call Add for each corner
 * position and Tri for each triangle, then call Build. Build passes the result through
 * SplitCreases, which gives each smooth patch around a vertex its own copy of that vertex.
 */
using System.Collections.Generic;
using System;
using System.Numerics;
using System.IO;
using System.Linq;

namespace lorveTra;

public static partial class FileIO
{
    /// <summary>Welds coincident vertices by quantised position, drops degenerate
    /// triangles and splits the vertices along creases.</summary>
    private sealed class Welder
    {
        private readonly List<Vector3> _p = new();
        private readonly List<int> _i = new();
        private readonly Dictionary<(int, int, int), int> _map = new();
        /// <summary>
        /// A 90-degree edge gives a normal dot product of 0 and is split; a 20-degree bend gives
        /// about 0.94 and stays joined.
        /// </summary>
        private const float CreaseCos = 0.866f; // about 30 degrees between face normals; sharper is a crease

        public int Add(Vector3 p)
        {
            // Positions are keyed in thousandths: 1.0004 and 0.9996 both give 1000 and merge,
            // while 1.0006 gives 1001. The first position seen for a key is the one kept.
            var key = ((int)MathF.Round(p.X * 1000), (int)MathF.Round(p.Y * 1000), (int)MathF.Round(p.Z * 1000));
            if (!_map.TryGetValue(key, out int i))
            {
                i = _p.Count;
                _p.Add(p);
                _map[key] = i;
            }

            return i;
        }

        public void Tri(int a, int b, int c)
        {
            // Triangles the weld collapsed onto a repeated vertex are dropped, which also keeps
            // each vertex at most once per kept triangle.
            if (a == b || b == c || a == c)
                return;
            _i.Add(a);
            _i.Add(b);
            _i.Add(c);
        }

        public EditMesh Build()
        {
            // Throws rather than returning an empty mesh when no triangles were read or every one
            // was dropped.
            if (_i.Count == 0)
                throw new InvalidDataException("No triangles found.");
            var (pos, idx) = SplitCreases(_p.ToArray(), _i.ToArray());
            return new EditMesh(pos, idx, null);
        }

        /// <summary>Splits each vertex into one copy per smooth patch of the triangles
        /// around it: two of those triangles join a patch across an edge through the
        /// vertex when their normals lie within the crease angle, and patches join
        /// through any chain of such edges.</summary>
        private static (Vector3[] pos, int[] idx) SplitCreases(Vector3[] pos, int[] idx)
        {
            int tc = idx.Length / 3;
            var norm = new Vector3[tc];
            var tris = new List<int>[pos.Length];
            var edgeTris = new Dictionary<(int, int), List<int>>();

            for (int t = 0; t < tc; t++)
            {
                Vector3 a = pos[idx[3 * t]], b = pos[idx[3 * t + 1]], c = pos[idx[3 * t + 2]];
                Vector3 n = Vector3.Cross(b - a, c - a);
                // Degenerate triangles get a zero normal, whose dot product with any normal is 0,
                // so they never join a patch.
                norm[t] = n.LengthSquared() > 1e-20f ? Vector3.Normalize(n) : Vector3.Zero;
                for (int j = 0; j < 3; j++)
                {
                    int v = idx[3 * t + j];
                    (tris[v] ??= new()).Add(t);
                    int o = idx[3 * t + (j + 1) % 3];
                    // Edges are keyed with the smaller index first, so both windings of an edge
                    // reach the same entry.
                    var k = v < o ? (v, o) : (o, v);
                    if (!edgeTris.TryGetValue(k, out var l))
                        edgeTris[k] = l = new List<int>(2);
                    l.Add(t);
                }
            }

            var newPos = new List<Vector3>(pos.Length);
            var newIdx = new int[idx.Length];
            for (int v = 0; v < pos.Length; v++)
            {
                // Unreferenced vertices are dropped.
                if (tris[v] is not List<int> tv)
                    continue;
                var slot = new Dictionary<int, int>(tv.Count); // triangle → union-find node
                for (int i = 0; i < tv.Count; i++)
                    slot[tv[i]] = i;
                var parent = Enumerable.Range(0, tv.Count).ToArray();

                // Union-find over this vertex's triangles, with path halving.
                int Find(int x)
                {
                    while (parent[x] != x)
                    {
                        parent[x] = parent[parent[x]];
                        x = parent[x];
                    }

                    return x;
                }

                foreach (int t in tv)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        int a = idx[3 * t + j], b = idx[3 * t + (j + 1) % 3];
                        // Only the two edges of t that pass through v can link triangles at v.
                        if (a != v && b != v)
                            continue;
                        int o = a == v ? b : a;
                        foreach (int s in edgeTris[v < o ? (v, o) : (o, v)])
                            if (s != t && Vector3.Dot(norm[t], norm[s]) >= CreaseCos)
                                parent[Find(slot[t])] = Find(slot[s]);
                    }
                }

                // Each patch, identified by its union-find root, gets one new vertex at the same
                // position, and every corner of that patch's triangles at v is pointed at it. A
                // cube corner with three faces at 90 degrees becomes three vertices.
                var patchId = new Dictionary<int, int>();
                foreach (int t in tv)
                {
                    int root = Find(slot[t]);
                    if (!patchId.TryGetValue(root, out int id))
                    {
                        id = newPos.Count;
                        newPos.Add(pos[v]);
                        patchId[root] = id;
                    }

                    for (int j = 0; j < 3; j++)
                        if (idx[3 * t + j] == v)
                            newIdx[3 * t + j] = id;
                }
            }

            return (newPos.ToArray(), newIdx);
        }
    }
}
