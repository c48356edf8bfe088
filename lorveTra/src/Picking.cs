using System.Numerics;

namespace lorveTra;

/// A picked point (the new selection tools' notion of "what's under the cursor").
public sealed record Hit(SceneNode Node, int Triangle, float T, Vector3 WorldPoint, Vector3 LocalPoint);

public sealed class Scene
{
    /// Raised by the scene's own structural and selection methods; NotifyChanged lets other
    /// code report changes it made itself.
    public event Action? Changed;
    public void NotifyChanged() => Changed?.Invoke();

    /// The selected nodes. Any number of selected nodes (ctrl+click toggles; plain click replaces).
    private readonly List<SceneNode> _selection = new();
    public IReadOnlyList<SceneNode> Selection => _selection;
    public SceneNode? Selected // last of the selection (focus item)
    {
        get => _selection.Count > 0 ? _selection[^1] : null;
        set => SetSelection(value == null ? Array.Empty<SceneNode>() : new[] { value });
    }

    public void SetSelection(IEnumerable<SceneNode> nodes)
    {
        var list = nodes.Distinct().ToList();
        if (list.SequenceEqual(_selection)) return;
        _selection.Clear(); _selection.AddRange(list);
        Changed?.Invoke();
    }

    public void ToggleSelection(SceneNode node)
    {
        if (!_selection.Remove(node)) _selection.Add(node);
        Changed?.Invoke();
    }

    /// Highlighted := the node or any of its ancestors is selected (groups highlight whole).
    public bool IsHighlighted(SceneNode node)
    {
        for (SceneNode? n = node; n != null; n = n.Parent)
            if (_selection.Contains(n)) return true;
        return false;
    }

    /// A hole marker inside a group stays hidden unless it is highlighted.
    public bool IsHiddenGroupedHole(SceneNode node) =>
        node.IsHole && node.Parent is SceneNode p && p != Root && !IsHighlighted(node);

    public List<SceneNode> SelectedRoots() =>
        _selection.Where(s => { for (var n = s.Parent; n != null; n = n.Parent) if (_selection.Contains(n)) return false; return true; }).ToList();

    /// The top-level scene node containing (or being) this node.
    public SceneNode TopLevel(SceneNode node)
    {
        var n = node;
        while (n.Parent != null && n.Parent != Root) n = n.Parent;
        return n;
    }

    /// Top-level nodes (children of Root).
    public SceneNode Root { get; } = new() { Name = "Root" };

    public void Add(SceneNode node, SceneNode? parent = null)
    {
        (parent ?? Root).AddChild(node);
        Changed?.Invoke();
    }

    /// Places `node` under `parent` at a specific child index.
    public void Insert(SceneNode node, SceneNode parent, int index)
    {
        parent.InsertChild(index, node);
        Changed?.Invoke();
    }

    public bool Contains(SceneNode node)
    {
        for (SceneNode? n = node; n != null; n = n.Parent)
            if (n == Root) return true;
        return false;
    }

    public void Remove(SceneNode node)
    {
        _selection.RemoveAll(s => { for (SceneNode? n = s; n != null; n = n.Parent) if (n == node) return true; return false; });
        node.Parent?.Children.Remove(node);
        node.Parent = null;
        Changed?.Invoke();
    }

    public IEnumerable<SceneNode> Nodes => Root.Descendants();

    /// Nearest triangle hit, rays in WORLD space; hidden nodes are ignored. The reported
    /// triangle indexes Node.Mesh (local points are exact local-space picks).
    public Hit? Raycast(Ray ray)
    {
        Hit? best = null;
        foreach (var node in Nodes)
        {
            if (!node.Visible || node.Mesh == null) continue;
            var h = RaycastNode(node, ray);
            if (h != null && (best == null || h.T < best.T)) best = h;
        }
        return best;
    }

    public static Hit? RaycastNode(SceneNode node, Ray ray)
    {
        if (node.Mesh == null) return null;
        if (!Matrix4x4.Invert(node.WorldMatrix, out var inv)) return null;
        var rl = new Ray(Vector3.Transform(ray.Origin, inv), Vector3.TransformNormal(ray.Direction, inv));
        if (!node.Mesh.Raycast(rl, out float t, out int tri)) return null;
        return new Hit(node, tri, t, ray.Origin + ray.Direction * t, rl.Origin + rl.Direction * t);
    }
}
