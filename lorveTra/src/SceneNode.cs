using System.Numerics;

namespace lorveTra;

/// A node in the editor's scene graph (document model + render scene + rules tree in one).
///
/// Identity is per-instance: any number of nodes may share the SAME EditMesh (a copy/import
/// references the original's mesh) — "copy" handling is therefore just a property of the mesh.
public sealed class SceneNode
{
    public string Name { get; set; } = "Node";
    public SceneNode? Parent { get; internal set; }
    public List<SceneNode> Children { get; } = new();

    public Vector3 Position { get; set; } // local translation
    public Quaternion Rotation { get; set; } = Quaternion.Identity; // local orientation
    public Vector3 Scale { get; set; } = Vector3.One; // local scale

    public EditMesh? Mesh { get; set; }
    /// The assigned display color.
    public Vector3 Color { get; set; } = new(0.25f, 0.55f, 0.9f);
    /// Display alpha.
    public float Alpha { get; set; } = 1f;

    public bool Visible { get; set; } = true;

    /// Color the node had at Group time, restored by UnGroup (null = wasn't grouped).
    public Vector3? PreGroupColor { get; set; }
    /// This node is a negative-feature (hole) marker.
    public bool IsHole { get; set; }
    /// This subtree is one consolidated join region.
    public bool IsJoined { get; set; }

    /// Creation memory for rules-tree shape nodes: the template id and the parameters the
    /// mesh was built from.
    public string? ShapeId { get; set; }
    public float[]? ShapeParams { get; set; }
    /// A fun (named gen call) instance: its template id and parameter values.
    public string? GenId { get; set; }
    public Dictionary<string, double>? GenParams { get; set; }
    /// The fun instance's roof child.
    public SceneNode? GenRoof { get; set; }
    /// A text shape's options, from which its mesh was built (null = not a text shape).
    public TextOptions? TextSpec { get; set; }

    /// The mesh together with the creation memory it goes with.
    public NodeShape Shape { set { Mesh = value.Mesh; ShapeId = value.Id; ShapeParams = value.Params; } }

    /// The mesh was edited past its template, so the creation memory no longer describes it.
    public void ResetForEdit() => RestoreShapeData(null, null);

    /// Puts back the creation memory an edit took away.
    public void RestoreShapeData(string? shapeId, float[]? shapeParams)
    {
        ShapeId = shapeId;
        ShapeParams = shapeParams;
    }

    /// Local transform: Scale * Rotation * Translation (row vectors).
    public Matrix4x4 LocalMatrix =>
        Matrix4x4.CreateScale(Scale) *
        Matrix4x4.CreateFromQuaternion(Rotation) *
        Matrix4x4.CreateTranslation(Position);

    public Matrix4x4 WorldMatrix =>
        Parent != null ? LocalMatrix * Parent.WorldMatrix : LocalMatrix;

    public void AddChild(SceneNode child)
    {
        child.Parent?.Children.Remove(child);
        child.Parent = this;
        Children.Add(child);
    }

    public void InsertChild(int index, SceneNode child)
    {
        child.Parent?.Children.Remove(child);
        child.Parent = this;
        Children.Insert(Math.Clamp(index, 0, Children.Count), child);
    }

    /// All descendants (parents before children).
    public IEnumerable<SceneNode> Descendants()
    {
        foreach (var c in Children) { yield return c; foreach (var d in c.Descendants()) yield return d; }
    }

    /// The roots and every descendant, parents before children (the undo snapshot list).
    public static List<SceneNode> Flatten(IEnumerable<SceneNode> roots) =>
        roots.SelectMany(r => new[] { r }.Concat(r.Descendants())).ToList();

    /// Re-point every GenRoof reference in `copies` from the matching `originals` node to that
    /// original's matching copy (same flatten order). A cloned branch would otherwise keep
    /// GenRoof fields pointing at the originals' roofs.
    public static void RelinkCopies(IEnumerable<SceneNode> originals, IEnumerable<SceneNode> copies)
    {
        var o = Flatten(originals);
        var c = Flatten(copies);
        var map = new Dictionary<SceneNode, SceneNode>();
        for (int i = 0; i < o.Count && i < c.Count; i++) map[o[i]] = c[i];
        for (int i = 0; i < o.Count && i < c.Count; i++)
            if (o[i].GenRoof is SceneNode r && map.TryGetValue(r, out var cr)) c[i].GenRoof = cr;
    }
}

/// A mesh with the template id and parameters it was built from; a plain mesh has neither.
public sealed record NodeShape(string? Id, EditMesh Mesh, float[]? Params = null)
{
    public static implicit operator NodeShape(EditMesh mesh) => new(null, mesh);
}
