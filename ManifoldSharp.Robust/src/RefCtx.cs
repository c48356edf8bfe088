namespace ManifoldSharp.Robust;

/// <summary>
/// Source provenance across a boolean: per operand mesh, a
/// mesh+coplanar+tri reference for every triangle, and the relation
/// table keyed by mesh id.
/// </summary>
public sealed class RefCtx
{
    private RefCtx(List<TriRef>[] triRef, SortedDictionary<int, Relation> relations, bool[] expectFlip)
    {
        TriRefs = triRef;
        Relations = relations;
        ExpectFlip = expectFlip;
    }

    /// <summary>Per operand mesh, one provenance reference per
    /// triangle. Pieces index as
    /// <c>TriRefs[piece.Mesh][piece.Tri]</c>.</summary>
    public List<TriRef>[] TriRefs { get; }

    /// <summary>Relation table keyed by mesh id.</summary>
    public SortedDictionary<int, Relation> Relations { get; }

    /// <summary>Per operand mesh, the flip a piece is expected to
    /// carry: false for operand 0, the invert flag for operand 1.
    /// Pieces that differ get their own relation row.</summary>
    public bool[] ExpectFlip { get; }

    /// <summary>Contexts for a two-operand boolean. Operand 0 keeps
    /// its own provenance and relations; operand 1's refs are
    /// rebased onto fresh reserved ids and its relations re-keyed with
    /// back-side XOR-ed with <paramref name="invertB"/>.</summary>
    public static RefCtx ForOperands(ManifoldImpl a, ManifoldImpl b, bool invertB)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        var (refsA, relationsA) = OperandRefs(a);
        var (refsB, relationsB) = OperandRefs(b);
        var offset = (int)ManifoldImpl.ReserveIds((uint)relationsB.Count);
        for (var i = 0; i < refsB.Count; i++)
        {
            var r = refsB[i];
            r.MeshId += offset;
            refsB[i] = r;
        }
        foreach (var (id, value) in relationsB)
        {
            var relation = value;
            relation.BackSide ^= invertB;
            relationsA[id + offset] = relation;
        }
        return new RefCtx([refsA, refsB], relationsA, [false, invertB]);
    }

    /// <summary>Contexts for a single operand; reference-less
    /// operands get one reference per triangle.</summary>
    public static RefCtx ForSingle(ManifoldImpl a)
    {
        ArgumentNullException.ThrowIfNull(a);
        var (refs, relations) = OperandRefs(a);
        return new RefCtx([refs, new List<TriRef>()], relations, new bool[2]);
    }

    /// <summary>Contexts for composing meshes: each mesh keeps its own
    /// relations, renumbered from 1 in order, and its triangles are
    /// offset into one contiguous coplanar-id space.</summary>
    public static RefCtx ForCompose(IReadOnlyList<ManifoldImpl> meshes)
    {
        ArgumentNullException.ThrowIfNull(meshes);
        var refs = new List<TriRef>();
        var relations = new SortedDictionary<int, Relation>();
        var meshOffset = 1;
        var coplanarOffset = 0;
        foreach (var mesh in meshes)
        {
            var (meshRefs, meshRelations) = OperandRefs(mesh);
            var rebase = new Dictionary<int, int>();
            foreach (var (id, relation) in meshRelations)
            {
                rebase[id] = meshOffset;
                relations[meshOffset] = relation;
                meshOffset++;
            }
            foreach (var r in meshRefs)
            {
                var shifted = r;
                shifted.MeshId = rebase.TryGetValue(r.MeshId, out var mapped) ? mapped : r.MeshId;
                shifted.CoplanarId = r.CoplanarId + coplanarOffset;
                refs.Add(shifted);
            }
            coplanarOffset += mesh.NumTri();
        }
        return new RefCtx([refs, new List<TriRef>()], relations, new bool[2]);
    }

    /// <summary>Output references, one per piece, and the relation
    /// table they refer to. Each source mesh with a piece whose flip
    /// differs from its operand's expectation gets a freshly reserved
    /// id whose relation copies the source's with back-side inverted;
    /// those pieces take the new id.</summary>
    public (List<TriRef> Refs, SortedDictionary<int, Relation> Relations) OutputRefs(IReadOnlyList<Piece> pieces)
    {
        ArgumentNullException.ThrowIfNull(pieces);
        var deviating = new SortedSet<int>();
        foreach (var piece in pieces)
        {
            if (Deviates(piece))
            {
                deviating.Add(Source(piece).MeshId);
            }
        }
        var relations = new SortedDictionary<int, Relation>(Relations);
        var remap = new Dictionary<int, int>();
        if (deviating.Count != 0)
        {
            var next = (int)ManifoldImpl.ReserveIds((uint)deviating.Count);
            foreach (var id in deviating)
            {
                var relation = relations.TryGetValue(id, out var existing) ? existing : new Relation();
                relation.BackSide = !relation.BackSide;
                relations[next] = relation;
                remap[id] = next;
                next++;
            }
        }
        var refs = new List<TriRef>(pieces.Count);
        foreach (var piece in pieces)
        {
            var r = Source(piece);
            if (Deviates(piece))
            {
                r.MeshId = remap[r.MeshId];
            }
            refs.Add(r);
        }
        return (refs, relations);
    }

    /// <summary>Per-operand refs and relation snapshot. A mesh without
    /// a reference per triangle gets one reference per triangle under
    /// a freshly reserved mesh id with its own relation row.</summary>
    private static (List<TriRef> Refs, SortedDictionary<int, Relation> Relations) OperandRefs(ManifoldImpl imp)
    {
        if (imp.MeshRelation.TriRef.Count == imp.NumTri())
        {
            return ([.. imp.MeshRelation.TriRef], new SortedDictionary<int, Relation>(imp.MeshRelation.MeshIdTransform));
        }
        var meshId = (int)ManifoldImpl.ReserveIds(1);
        var refs = new List<TriRef>(imp.NumTri());
        for (var t = 0; t < imp.NumTri(); t++)
        {
            refs.Add(new TriRef(meshId, meshId, -1, t));
        }
        var identity = new Relation
        {
            OriginalId = meshId,
        };
        return (refs, new SortedDictionary<int, Relation> { [meshId] = identity });
    }

    private bool Deviates(Piece p)
    {
        return p.Flipped != ExpectFlip[(int)p.Mesh];
    }

    private TriRef Source(Piece p)
    {
        return TriRefs[(int)p.Mesh][p.Tri];
    }
}
