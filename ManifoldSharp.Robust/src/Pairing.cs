using ManifoldSharp.Linalg;

namespace ManifoldSharp.Robust;

/// <summary>Vertex-split planning for non-manifold edges. An edge
/// shared by exactly two opposite half-edges pairs them directly; an
/// edge shared by more forms a fan whose half-edges are paired around
/// the edge, so that each vertex can be split into one copy per
/// connected set of corners.
///
/// Returns <c>null</c> whenever no consistent pairing is found.</summary>
public static class Pairing
{
    private const int Unpaired = int.MaxValue;
    private const int MaxAttempts = 4;

    /// <summary><c>null</c> when the pairing cannot be resolved;
    /// otherwise one split rank per triangle corner,
    /// <c>PlanVertexSplits(tris, vt)[3T+i]</c> naming the split copy
    /// of vertex <c>tris[T][i]</c>. Fans that are not separated are
    /// flipped until nothing changes, within a budget of four
    /// attempts; once every fan separates, each flip is retried
    /// undone in order and the undo is kept only when every fan stays
    /// separated.</summary>
    public static uint[]? PlanVertexSplits(IReadOnlyList<UVec3> tris, VertTables vt)
    {
        ArgumentNullException.ThrowIfNull(tris);
        var halfs = new List<(EdgeKey Key, int Id, bool Forward, uint Opposite)>(3 * tris.Count);
        for (var f = 0; f < tris.Count; f++)
        {
            var tri = tris[f];
            for (var i = 0; i < 3; i++)
            {
                var a = tri[i];
                var b = tri[(i + 1) % 3];
                if (a == b)
                {
                    return null;
                }
                halfs.Add((GraphTypes.EdgeKey(a, b), 3 * f + i, a < b, tri[(i + 2) % 3]));
            }
        }
        halfs.Sort();
        var basePartner = new int[3 * tris.Count];
        Array.Fill(basePartner, Unpaired);
        var fans = new List<Fan>();
        var run = 0;
        while (run < halfs.Count)
        {
            var key = halfs[run].Key;
            var end = run + 1;
            while (end < halfs.Count && halfs[end].Key == key)
            {
                end++;
            }
            var start = run;
            var size = end - run;
            run = end;
            if (size == 2)
            {
                var x = halfs[start];
                var y = halfs[start + 1];
                if (x.Forward == y.Forward)
                {
                    return null;
                }
                basePartner[x.Id] = y.Id;
                basePartner[y.Id] = x.Id;
            }
            else
            {
                if (size % 2 != 0)
                {
                    return null;
                }
                fans.Add(new Fan(key, halfs.GetRange(start, size)));
            }
        }
        if (fans.Count == 0)
        {
            return SplitFromPartners(tris, basePartner);
        }
        var budget = MaxAttempts;
        bool flipped;
        do
        {
            var attempt = TryAttempt(tris, basePartner, fans, vt, ref budget);
            if (attempt is null)
            {
                return null;
            }
            if (attempt.Separated.All(static s => s))
            {
                return Settle(tris, basePartner, fans, vt, ref budget, attempt);
            }
            flipped = false;
            for (var i = 0; i < fans.Count; i++)
            {
                if (!attempt.Separated[i] && !fans[i].Flip)
                {
                    fans[i].Flip = true;
                    flipped = true;
                }
            }
        }
        while (flipped);
        return null;
    }

    private static Attempt? TryAttempt(IReadOnlyList<UVec3> tris, int[] basePartner, IReadOnlyList<Fan> fans, VertTables vt, ref int budget)
    {
        if (budget == 0)
        {
            return null;
        }
        budget--;
        var partner = (int[])basePartner.Clone();
        foreach (var fan in fans)
        {
            if (!PairFan(fan, vt, partner))
            {
                return null;
            }
        }
        var plan = SplitFromPartners(tris, partner);
        var counts = SplitEdgeCounts(tris, plan);
        if (counts is null)
        {
            return null;
        }
        var separated = new bool[fans.Count];
        for (var i = 0; i < fans.Count; i++)
        {
            separated[i] = FanSeparated(fans[i], tris, plan, counts);
        }
        return new Attempt(plan, separated, counts.Values.All(static e => e.Forward == 1 && e.Backward == 1));
    }

    private static uint[]? Settle(IReadOnlyList<UVec3> tris, int[] basePartner, List<Fan> fans, VertTables vt, ref int budget, Attempt accepted)
    {
        for (var i = 0; i < fans.Count; i++)
        {
            if (!fans[i].Flip || budget == 0)
            {
                continue;
            }
            fans[i].Flip = false;
            var attempt = TryAttempt(tris, basePartner, fans, vt, ref budget);
            if (attempt is not null && attempt.Separated.All(static s => s))
            {
                accepted = attempt;
            }
            else
            {
                fans[i].Flip = true;
            }
        }
        return accepted.EdgesOk ? accepted.Plan : null;
    }

    /// <summary>Pair one fan's half-edges in their radial order
    /// around the edge: each half whose direction equals the fan's
    /// flip flag is paired with the next one, which must run the
    /// other way. Pairs accumulate in <paramref name="partner"/>.
    /// False when the radial walk fails, does not cover every half,
    /// or leaves a half unpaired.</summary>
    private static bool PairFan(Fan fan, VertTables vt, int[] partner)
    {
        var walked = Cells.RadialFan(fan.Key.Head, fan.Key.Tail, fan.Halfs, vt);
        if (walked is null)
        {
            return false;
        }
        var (pairs, order) = walked.Value;
        if (pairs.Count != fan.Halfs.Count || order.Count != pairs.Count)
        {
            return false;
        }
        var n = pairs.Count;
        for (var i = 0; i < n; i++)
        {
            if (pairs[i].Forward != fan.Flip)
            {
                continue;
            }
            var j = (i + 1) % n;
            if (pairs[j].Forward == fan.Flip)
            {
                return false;
            }
            partner[pairs[i].Id] = pairs[j].Id;
            partner[pairs[j].Id] = pairs[i].Id;
        }
        foreach (var h in fan.Halfs)
        {
            if (partner[h.Id] == Unpaired)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Unite the corners joined across each paired edge,
    /// then number each vertex's distinct corner sets in the order
    /// they are first met, giving every corner its split rank.</summary>
    private static uint[] SplitFromPartners(IReadOnlyList<UVec3> tris, int[] partner)
    {
        var halfs = 3 * tris.Count;
        var sets = new DisjointSets((uint)Math.Max(halfs, 1));
        for (var h = 0; h < halfs; h++)
        {
            var p = partner[h];
            if (p == Unpaired || p < h)
            {
                continue;
            }
            var (t, i) = (h / 3, h % 3);
            var (u, j) = (p / 3, p % 3);
            sets.Unite((uint)h, (uint)(3 * u + (j + 1) % 3));
            sets.Unite((uint)(3 * t + (i + 1) % 3), (uint)p);
        }
        var ranks = new Dictionary<uint, uint>();
        var count = new Dictionary<uint, uint>();
        var plan = new uint[halfs];
        for (var h = 0; h < halfs; h++)
        {
            var root = sets.Find((uint)h);
            var id = tris[h / 3][h % 3];
            if (!ranks.TryGetValue(root, out var rank))
            {
                count.TryGetValue(id, out rank);
                count[id] = rank + 1;
                ranks.Add(root, rank);
            }
            plan[h] = rank;
        }
        return plan;
    }

    private static (uint Old, uint New) SplitVert(IReadOnlyList<UVec3> tris, uint[] plan, int h)
    {
        return (tris[h / 3][h % 3], plan[h]);
    }

    /// <summary>Forward and backward counts of every edge of the
    /// split mesh, keyed by its ordered pair of split vertices.
    /// <c>null</c> when an edge would collapse onto a single split
    /// vertex.</summary>
    private static Dictionary<(EdgeKey OldEdge, EdgeKey NewEdge), EdgePair>? SplitEdgeCounts(IReadOnlyList<UVec3> tris, uint[] plan)
    {
        var counts = new Dictionary<(EdgeKey, EdgeKey), EdgePair>();
        for (var t = 0; t < tris.Count; t++)
        {
            for (var i = 0; i < 3; i++)
            {
                var a = SplitVert(tris, plan, 3 * t + i);
                var b = SplitVert(tris, plan, 3 * t + (i + 1) % 3);
                if (a == b)
                {
                    return null;
                }
                var forward = Less(a, b);
                var key = forward ? (a, b) : (b, a);
                counts.TryGetValue(key, out var pair);
                counts[key] = forward ? (pair.Forward + 1, pair.Backward) : (pair.Forward, pair.Backward + 1);
            }
        }
        return counts;
    }

    /// <summary>Separated when every half-edge of the fan lands on a
    /// split edge used exactly once in each direction.</summary>
    private static bool FanSeparated(Fan fan, IReadOnlyList<UVec3> tris, uint[] plan, Dictionary<(EdgeKey OldEdge, EdgeKey NewEdge), EdgePair> counts)
    {
        foreach (var (_, id, _, _) in fan.Halfs)
        {
            var a = SplitVert(tris, plan, id);
            var b = SplitVert(tris, plan, 3 * (id / 3) + (id % 3 + 1) % 3);
            var key = Less(a, b) ? (a, b) : (b, a);
            if (!counts.TryGetValue(key, out var pair) || pair.Forward != 1 || pair.Backward != 1)
            {
                return false;
            }
        }
        return true;
    }

    private static bool Less((uint Mesh, uint Vert) a, (uint Mesh, uint Vert) b)
    {
        return a.Mesh == b.Mesh ? a.Vert < b.Vert : a.Mesh < b.Mesh;
    }

    private sealed class Fan
    {
        public readonly EdgeKey Key;
        public readonly List<(EdgeKey Key, int Id, bool Forward, uint Opposite)> Halfs;
        public bool Flip;

        public Fan(EdgeKey key, List<(EdgeKey Key, int Id, bool Forward, uint Opposite)> halfs)
        {
            Key = key;
            Halfs = halfs;
        }
    }

    private sealed class Attempt
    {
        public readonly uint[] Plan;
        public readonly bool[] Separated;
        public readonly bool EdgesOk;

        public Attempt(uint[] plan, bool[] separated, bool edgesOk)
        {
            Plan = plan;
            Separated = separated;
            EdgesOk = edgesOk;
        }
    }
}
