using System.Numerics;
using System.Runtime.CompilerServices;

namespace lorveTra;

// Transform gizmo: a wireframe box around the selection with axis arrows
// (resize along one frame axis), corner cubes (resize from the opposite
// corner on the frame's bottom face), a lift handle atop (lift) and rotation
// handles (one per world axis). Dragging moves the whole selection. A single
// selection's box is aligned to the node's rotation and resize writes Scale,
// anchoring on the opposite face or corner. Drag state snapshots each node's
// start transform and is pure maths over the drag-start ray, so there is no
// accumulated-delta drift. Shift = uniform resize.
public sealed class SelectionTool
{
    // Cached local-space bounds per mesh, refreshed when the mesh version
    // changes. A mutable class entry is read and overwritten in place
    // (no allocation churn per mesh version).
    private static readonly ConditionalWeakTable<EditMesh, BoundsEntry> BoundsCache = new();
    private sealed class BoundsEntry
    {
        public Vector3 Min, Max;
        public int Version = -1;
    }

    // X red, Y green, Z blue.
    private static readonly Vector3[] AxisColors =
    {
        new(0.85f, 0.33f, 0.31f), new(0.30f, 0.69f, 0.42f), new(0.29f, 0.53f, 0.91f),
    };
    private static readonly Vector3 CornerColor = new(0.88f, 0.63f, 0.19f);
    private static readonly Vector3 LiftColor   = new(1f, 0f, 1f);
    private static readonly Vector3 HotColor    = new(1f, 1f, 0.75f);    // hover/active white-cream
    internal static readonly Vector3 FrameColor = new(0.55f, 0.85f, 1f);    // single selection: whole frame
    internal static readonly Vector3 GroupRootColor  = new(0.8f, 0.6f, 1f);   // a selected Group node
    internal static readonly Vector3 JoinedFrameColor = new(0.55f, 1f, 0.6f);   // selected node is part of a Join
    internal static readonly Vector3 MultiFrameColor = new(1f, 0.85f, 0.3f);  // overall combined box

    private enum DragKind { None, Move, Lift, Resize, Rotate }

    public SelFrame? Frame { get; private set; }
    public bool Dragging => _kind != DragKind.None;
    public string Label => _label;
    public List<Handle> Handles { get; } = new();
    // Drag-start world transforms, for the transient drag overlays.
    public IReadOnlyList<(SceneNode Node, Xform Start)> Starts => _starts;

    public void SetHot(Handle? h) => _hot = h?.Key;

    public static Vector3 Unit(int i) => i == 0 ? Vector3.UnitX : i == 1 ? Vector3.UnitY : Vector3.UnitZ;

    private static float Comp(Vector3 v, int i) => i == 0 ? v.X : i == 1 ? v.Y : v.Z;
    private static Vector3 With(Vector3 v, int i, float x) =>
        i == 0 ? new Vector3(x, v.Y, v.Z) : i == 1 ? new Vector3(v.X, x, v.Z) : new Vector3(v.X, v.Y, x);

    private static float Snap(float v, float step) => step > 0 ? MathF.Round(v / step) * step : v;

    // Orthonormal basis around a unit axis; b×c ≡ axis.
    private static (Vector3 b, Vector3 c) Perp(Vector3 a)
    {
        var r = MathF.Abs(a.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX;
        var b = Vector3.Normalize(Vector3.Cross(a, r));
        return (b, Vector3.Cross(a, b));
    }

    private static bool RayPlane(Ray r, Vector3 point, Vector3 normal, out Vector3 p)
    {
        float d = Vector3.Dot(r.Direction, normal);
        p = default;
        if (MathF.Abs(d) < 1e-6f) return false;
        float t = Vector3.Dot(point - r.Origin, normal) / d;
        if (t < 0) return false; // behind the eye
        p = r.Origin + r.Direction * t;
        return true;
    }

    // The camera-facing plane through a point that contains axis — projections
    // onto it stay reliable at oblique angles (a floor/box-height plane
    // degenerates at top-down).
    private static Vector3 AxisPlaneNormal(Vector3 point, Vector3 cam, Vector3 axis)
    {
        var v = Vector3.Normalize(point - cam);
        var n = v - axis * Vector3.Dot(v, axis);
        return n.LengthSquared() < 1e-6f ? v : Vector3.Normalize(n);
    }

    private static IEnumerable<SceneNode> MeshNodes(SceneNode n) =>
        (n.Mesh != null ? new[] { n } : System.Array.Empty<SceneNode>()).Concat(n.Descendants().Where(d => d.Mesh != null));

    private static bool MeshBounds(EditMesh m, out Vector3 min, out Vector3 max)
    {
        var e = BoundsCache.GetOrCreateValue(m);
        if (e.Version != m.Version)
        {
            var mn = new Vector3(float.MaxValue);
            var mx = new Vector3(float.MinValue);
            foreach (var v in m.Positions) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            e.Min = mn;
            e.Max = mx;
            e.Version = m.Version;
        }
        min = e.Min;
        max = e.Max;
        return m.Positions.Length > 0;
    }

    private static IEnumerable<Vector3> BoxCorners(Vector3 min, Vector3 max)
    {
        for (int c = 0; c < 8; c++)
            yield return new Vector3(
                (c & 1) != 0 ? max.X : min.X,
                (c & 2) != 0 ? max.Y : min.Y,
                (c & 4) != 0 ? max.Z : min.Z);
    }

    // Union of the visible mesh bounds under the node, expressed in the
    // node's own space.
    internal static bool LocalBounds(SceneNode node, out Vector3 min, out Vector3 max)
    {
        min = new Vector3(float.MaxValue);
        max = new Vector3(float.MinValue);
        if (!Matrix4x4.Invert(node.WorldMatrix, out var inv)) return false;
        bool any = false;
        foreach (var m in MeshNodes(node))
        {
            if (!m.Visible || !MeshBounds(m.Mesh, out var bn, out var bx)) continue;
            var toLocal = m.WorldMatrix * inv;
            foreach (var c in BoxCorners(bn, bx))
            {
                var p = Vector3.Transform(c, toLocal);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
                any = true;
            }
        }
        return any;
    }

    public static SelFrame? FrameOf(IReadOnlyList<SceneNode> roots)
    {
        if (roots.Count == 0) return null;
        if (roots.Count == 1)
        {
            // Local bounds, oriented by the node's world rotation: the frame's
            // Z is the rotated axis nearest world Z, its X the remaining one
            // nearest world X, each flipped to point along +Z/+X.
            var node = roots[0];
            if (!LocalBounds(node, out var lmin, out var lmax)) return null;
            if (!Matrix4x4.Decompose(node.WorldMatrix, out var ws, out var wq, out _)) return null;
            wq = Quaternion.Normalize(wq);
            var size = (lmax - lmin) * new Vector3(MathF.Abs(ws.X), MathF.Abs(ws.Y), MathF.Abs(ws.Z));
            var col = new Vector3[3];
            for (int a = 0; a < 3; a++) col[a] = Vector3.Transform(Unit(a), wq);
            int zAxis = 0;
            for (int a = 1; a < 3; a++) if (MathF.Abs(col[a].Z) > MathF.Abs(col[zAxis].Z) + 1e-4f) zAxis = a;
            int xAxis = -1;
            for (int a = 0; a < 3; a++) if (a != zAxis && (xAxis < 0 || MathF.Abs(col[a].X) > MathF.Abs(col[xAxis].X) + 1e-4f)) xAxis = a;
            int yAxis = 3 - zAxis - xAxis;
            float zSign = col[zAxis].Z < 0 ? -1f : 1f, xSign = col[xAxis].X < 0 ? -1f : 1f;
            var p = col[zAxis] * zSign;
            var q = col[xAxis] * xSign;
            var dir = Vector3.Cross(p, q);
            float ySign = Vector3.Dot(dir, col[yAxis]) < 0 ? -1f : 1f;
            var oq = Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(new Matrix4x4(
                q.X, q.Y, q.Z, 0, dir.X, dir.Y, dir.Z, 0, p.X, p.Y, p.Z, 0, 0, 0, 0, 1)));
            var map = new[] { xAxis, yAxis, zAxis };
            return new SelFrame
            {
                Node = node,
                Q = oq,
                Center = Vector3.Transform((lmin + lmax) / 2, node.WorldMatrix),
                Size = new Vector3(Comp(size, xAxis), Comp(size, yAxis), Comp(size, zAxis)),
                LocalMin = lmin, LocalMax = lmax,
                Map = map,
                Sgn = new[] { xSign, ySign, zSign },
            };
        }
        // Multi: one world AABB over all roots' mesh descendants.
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        bool any = false;
        foreach (var r in roots)
        foreach (var n in MeshNodes(r))
        {
            if (!n.Visible || !MeshBounds(n.Mesh, out var a, out var b)) continue;
            var m = n.WorldMatrix;
            foreach (var c in BoxCorners(a, b))
            {
                var p = Vector3.Transform(c, m);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
                any = true;
            }
        }
        return any ? new SelFrame { Center = (min + max) / 2, Size = max - min } : null;
    }

    public void Layout(IReadOnlyList<SceneNode> roots, Vector3 cam)
    {
        float Sc(Vector3 at) => Vector3.Distance(cam, at) * 0.009f;
        Handles.Clear();
        Frame = FrameOf(roots);
        var f = Frame;
        if (f == null) return;

        // World AABB of the frame's corners (they can be tilted).
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        for (int c = 0; c < 8; c++)
        {
            min = Vector3.Min(min, f.Corner(c));
            max = Vector3.Max(max, f.Corner(c));
        }
        var center = (min + max) / 2;
        var size = max - min;

        if (f.Single)
        {
            // Face arrows on both sides of each frame axis.
            for (int i = 0; i < 3; i++)
            foreach (int sg in new[] { -1, 1 })
            {
                var dir = f.Axis(i) * sg;
                var anchor = f.Center + dir * (Comp(f.Size, i) / 2);
                float s = Sc(anchor);
                Handles.Add(new Handle
                {
                    Kind = HandleKind.Face, Anchor = anchor, Dir = dir, Axis = i, Sign = sg,
                    Scale = s, Center = anchor + dir * (s * 3.3f), Radius = s * 1.4f, Color = AxisColors[i],
                });
            }
            // Corner cubes on the frame's bottom face.
            foreach (int hx in new[] { -1, 1 })
            foreach (int hy in new[] { -1, 1 })
            {
                var at = f.Center + Vector3.Transform(new Vector3(hx * f.Size.X / 2, hy * f.Size.Y / 2, -f.Size.Z / 2), f.Q);
                float s = Sc(at);
                Handles.Add(new Handle
                {
                    Kind = HandleKind.Corner, Anchor = at, Hx = hx, Hy = hy,
                    Scale = s, Center = at, Radius = s * 1.1f, Color = CornerColor,
                });
            }
        }

        // Lift handle atop the box.
        var top = f.Single ? f.Center + f.Axis(2) * (f.Size.Z / 2) : new Vector3(center.X, center.Y, max.Z);
        float ls = Sc(top);
        Handles.Add(new Handle
        {
            Kind = HandleKind.Lift, Anchor = top, Dir = Vector3.UnitZ, Scale = ls,
            Center = top + Vector3.UnitZ * (ls * 11.4f), Radius = ls * 1.4f, Color = LiftColor,
        });

        // Rotation handles: one per world axis, beside the adjacent edge so
        // they clear the box.
        float gap = Vector3.Distance(cam, center) * 0.08f;
        for (int i = 0; i < 3; i++)
        {
            int j = (i + 1) % 3;
            var at = center + Unit(j) * (Comp(size, j) / 2 + gap);
            float s = Sc(at) * 1.25f;
            Handles.Add(new Handle
            {
                Kind = HandleKind.Rotate, Anchor = at, Center = at, Along = Unit((i + 2) % 3), Axis = i,
                Scale = s, Radius = s * 1.4f, Color = AxisColors[i],
            });
        }
        _bboxCenter = center;
        _bboxSize = size;
    }

    public List<(Vector3 color, Vector3[] lines)> BuildLines(IReadOnlyList<SceneNode> roots)
    {
        var groups = new List<(Vector3, Vector3[])>();
        if (roots.Count == 1)
        {
            var f = FrameOf(roots);
            if (f != null)
                groups.Add((SingleFrameColor(roots[0]), FrameLines(f)));
            return groups;
        }
        // Each node's own frame, then the overall combined box on top.
        foreach (var rt in roots)
        {
            var f = FrameOf(new[] { rt });
            if (f != null) groups.Add((FrameColor, FrameLines(f)));
        }
        var overall = FrameOf(roots);
        if (overall != null) groups.Add((MultiFrameColor, FrameLines(overall)));
        return groups;
    }

    // Group roots, joined nodes and plain nodes each get their own frame colour.
    private static Vector3 SingleFrameColor(SceneNode n) =>
        n.Children.Count > 0 ? GroupRootColor : n.IsJoined ? JoinedFrameColor : FrameColor;

    private static Vector3[] FrameLines(SelFrame f)
    {
        // 12 edges on the frame's 8 corners.
        var t = new List<Vector3>(24);
        for (int i = 0; i < 8; i++)
            for (int a = 0; a < 3; a++)
                if ((i >> a & 1) == 0)
                {
                    t.Add(f.Corner(i));
                    t.Add(f.Corner(i | (1 << a)));
                }
        return t.ToArray();
    }

    public List<(Vector3 color, Vector3[] pts)> BuildTriangles()
    {
        var groups = new List<(Vector3, Vector3[])>();
        if (Dragging) return groups; // overlays carry the drag
        var solids = new List<(Vector3, Vector3[])>();
        foreach (var h in Handles)
        {
            var tris = new List<Vector3>();

            float s = h.Scale;
            switch (h.Kind)
            {
                case HandleKind.Face:
                    Cone(tris, h.Anchor + h.Dir * (s * 2.4f), h.Dir, 0.7f * s, 1.8f * s);
                    break;
                case HandleKind.Lift:
                    Cone(tris, h.Anchor + h.Dir * (s * 10.5f), h.Dir, 0.7f * s, 1.8f * s);
                    break;
                case HandleKind.Corner:
                {
                    float x = 0.58f * s;
                    Box(tris, h.Center, Vector3.UnitX * x, Vector3.UnitY * x, Vector3.UnitZ * x);
                    break;
                }
                case HandleKind.Rotate:
                {
                    // Axis-drag fixture: bar + two end cones along `Along`.
                    var (u, v) = Perp(h.Along);
                    Box(tris, h.Center, h.Along * (0.5f * s), u * (0.15f * s), v * (0.15f * s));
                    Cone(tris, h.Center + h.Along * (0.5f * s), h.Along, 0.6f * s, 0.8f * s);
                    Cone(tris, h.Center - h.Along * (0.5f * s), -h.Along, 0.6f * s, 0.8f * s);
                    break;
                }
            }
            var pts = tris.ToArray();
            // Inflated black shell first (outline), the coloured handle after.
            groups.Add((Vector3.Zero, Inflate(pts, 1.35f)));
            bool hot = _hot.HasValue && _hot.Value == h.Key;
            solids.Add((hot ? HotColor : h.Color, pts));
        }

        groups.AddRange(solids);
        return groups;
    }

    private static Vector3[] Inflate(Vector3[] pts, float factor)
    {
        if (pts.Length == 0) return pts;
        var mn = pts[0];
        var mx = pts[0];
        foreach (var w in pts)
        {
            mn = Vector3.Min(mn, w);
            mx = Vector3.Max(mx, w);
        }
        var c = (mn + mx) * 0.5f;
        var a = new Vector3[pts.Length];
        for (int i = 0; i < pts.Length; i++)
            a[i] = c + (pts[i] - c) * factor;
        return a;
    }

    private static void Cone(List<Vector3> t, Vector3 baseC, Vector3 dir, float r, float h, int seg = 14)
    {
        var (u, v) = Perp(dir);
        var tip = baseC + dir * h;
        for (int i = 0; i < seg; i++)
        {
            float a0 = 2 * MathF.PI * i / seg;
            float a1 = 2 * MathF.PI * (i + 1) / seg;
            var p0 = baseC + (u * MathF.Cos(a0) + v * MathF.Sin(a0)) * r;
            var p1 = baseC + (u * MathF.Cos(a1) + v * MathF.Sin(a1)) * r;
            t.Add(tip); t.Add(p0); t.Add(p1);
            t.Add(baseC); t.Add(p1); t.Add(p0);
        }
    }

    private static void Box(List<Vector3> t, Vector3 c, Vector3 ex, Vector3 ey, Vector3 ez)
    {
        Vector3 P(int i) =>
            c + ex * (((i & 1) != 0) ? 1 : -1) + ey * (((i & 2) != 0) ? 1 : -1) + ez * (((i & 4) != 0) ? 1 : -1);
        void Quad(int a, int b, int cc, int d)
        {
            t.Add(P(a)); t.Add(P(b)); t.Add(P(cc));
            t.Add(P(a)); t.Add(P(cc)); t.Add(P(d));
        }
        Quad(0, 1, 3, 2); Quad(4, 5, 7, 6); Quad(0, 1, 5, 4);
        Quad(2, 3, 7, 6); Quad(0, 2, 6, 4); Quad(1, 3, 7, 5);
    }

    public Handle? HitTest(Ray ray)
    {
        Handle? hit = null;
        float best = float.MaxValue;
        foreach (var h in Handles)
        {
            var oc = ray.Origin - h.Center;
            float b = Vector3.Dot(oc, ray.Direction);
            float disc = b * b - (oc.LengthSquared() - h.Radius * h.Radius);
            if (disc < 0) continue;
            float sq = MathF.Sqrt(disc);
            // Skip spheres entirely behind the ray origin; from inside one,
            // the hit distance is 0.
            if (-b + sq < 0) continue;
            float t = MathF.Max(0, -b - sq);
            if (t < best) { best = t; hit = h; }
        }
        return hit;
    }

    private List<(SceneNode node, Xform start)> _starts = new();
    private (HandleKind, int, int, int, int)? _hot;
    private DragKind _kind;
    private SelFrame? _f;
    private Vector3 _bboxCenter, _bboxSize; // overall AABB from the last Layout
    private Vector3 _planePoint, _planeNormal, _p0, _center, _anchorLocal, _anchorWorld;
    private string _label = "Move";
    private int _axis, _sign, _hx, _hy;
    private float _a0;

    private void BeginCommon(IReadOnlyList<SceneNode> roots)
    {
        _starts = roots.Select(r => (r, Xform.From(r))).ToList();
    }

    public bool BeginMove(IReadOnlyList<SceneNode> roots, Vector3 hitPoint)
    {
        if (roots.Count == 0) return false;
        BeginCommon(roots);
        _kind = DragKind.Move;
        _label = "Move";
        _planePoint = _p0 = hitPoint;
        _planeNormal = Vector3.UnitZ; // floor-parallel drag plane
        return true;
    }

    public bool BeginHandle(Handle h, IReadOnlyList<SceneNode> roots, Ray ray, Vector3 cam)
    {
        if (roots.Count == 0 || Frame is not { } frame) return false;
        _f = frame;
        BeginCommon(roots);
        switch (h.Kind)
        {
            case HandleKind.Lift:
                _kind = DragKind.Lift;
                _label = "Lift";
                _planePoint = h.Center;
                _planeNormal = AxisPlaneNormal(h.Center, cam, Vector3.UnitZ);
                _p0 = RayPlane(ray, _planePoint, _planeNormal, out var p) ? p : h.Center;
                return true;
            case HandleKind.Rotate:
                _kind = DragKind.Rotate;
                _label = "Rotate";
                _axis = h.Axis;
                _center = _bboxCenter;
                _planePoint = _center;
                _planeNormal = Unit(_axis);
                _a0 = RayPlane(ray, _planePoint, _planeNormal, out var r) ? RotAngle(r - _center, _axis) : 0f;
                return true;
        }
        if (!frame.Single || frame.Node is not { } node) return false;
        _kind = DragKind.Resize;
        _label = "Resize";
        _axis = h.Axis;
        _sign = h.Sign;
        _hx = h.Hx;
        _hy = h.Hy;
        var lc = (frame.LocalMin + frame.LocalMax) / 2;
        if (h.Kind == HandleKind.Face)
        {
            // Anchor = opposite face center, plane through it ⟂ the face.
            int a3 = frame.Map[_axis];
            _anchorLocal = With(lc, a3, _sign * frame.Sgn[_axis] > 0 ? Comp(frame.LocalMin, a3) : Comp(frame.LocalMax, a3));
            _planeNormal = AxisPlaneNormal(h.Anchor, cam, frame.Axis(_axis));
        }
        else
        {
            // Anchor = opposite corner on the frame's bottom face; each sign
            // reads its own frame axis's extent. Drag plane is that bottom face.
            int fi0 = frame.Map[0];
            int fi1 = frame.Map[1];
            int fi2 = frame.Map[2];
            _anchorLocal = With(With(With(lc, fi0, _hx * frame.Sgn[0] > 0 ? Comp(frame.LocalMin, fi0) : Comp(frame.LocalMax, fi0)),
                fi1, _hy * frame.Sgn[1] > 0 ? Comp(frame.LocalMin, fi1) : Comp(frame.LocalMax, fi1)),
                fi2, frame.Sgn[2] > 0 ? Comp(frame.LocalMin, fi2) : Comp(frame.LocalMax, fi2));
            _planeNormal = frame.Axis(2);
        }
        _anchorWorld = Vector3.Transform(_anchorLocal, node.WorldMatrix);
        _planePoint = h.Anchor;
        _p0 = RayPlane(ray, _planePoint, _planeNormal, out var q) ? q : h.Anchor;
        return true;
    }

    // Angle of d around axis i, UI convention (Euler reading X,Y,Z).
    private static float RotAngle(Vector3 d, int i) => MathF.Atan2(Comp(d, (i + 2) % 3), Comp(d, (i + 1) % 3));

    public void Drag(Ray ray, bool shift, float snap)
    {
        if (_kind == DragKind.None) return;
        if (!RayPlane(ray, _planePoint, _planeNormal, out var p)) return;
        switch (_kind)
        {
            case DragKind.Move:
                {
                    var delta = p - _p0;
                    delta.Z = 0; // Move is horizontal (Lift owns z)
                    if (snap > 0)
                    {
                        var p0 = _starts[0].start.Position;
                        delta.X = Snap(p0.X + delta.X, snap) - p0.X;
                        delta.Y = Snap(p0.Y + delta.Y, snap) - p0.Y;
                    }
                    foreach (var (node, start) in _starts)
                        node.Position = start.Position + delta;
                    break;
                }
            case DragKind.Lift:
                {
                    float dz = Vector3.Dot(p - _p0, Vector3.UnitZ);
                    float dzSnap = Snap(dz, snap);
                    foreach (var (node, start) in _starts)
                        node.Position = start.Position + new Vector3(0, 0, dzSnap);
                    break;
                }
            case DragKind.Rotate:
                {
                    // Wrap the delta to (-π, π] so a grab crossing ±π doesn't
                    // jump a full turn.
                    float da = RotAngle(p - _center, _axis) - _a0;
                    da = MathF.Atan2(MathF.Sin(da), MathF.Cos(da));
                    const float step = MathF.PI / 12; // 15°
                    if (snap > 0) da = MathF.Round(da / step) * step;
                    // Each node turns about the selection's center.
                    var q = Quaternion.CreateFromAxisAngle(Unit(_axis), da);
                    foreach (var (node, start) in _starts)
                    {
                        node.Rotation = q * start.Rotation;
                        node.Position = _center + Vector3.Transform(start.Position - _center, q);
                    }
                    break;
                }
            case DragKind.Resize:
                DragResize(p, shift, snap);
                break;
        }
    }

    // Resize writes { Scale, Position }. Face: one frame axis from the drag
    // along it. Corner: the frame's X/Y from the drag in frame space. ⇧ scales
    // uniformly. The opposite anchor (face center or corner) stays put via
    // Position = start.Position + (anchorWorld − anchor under the new scale),
    // brought into the parent's space.
    private void DragResize(Vector3 p, bool shift, float snap)
    {
        if (_f is not { } f || _starts.Count == 0) return;
        var (node, start) = _starts[0];
        Vector3 scale;
        if (_hx == 0 && _hy == 0)
        {
            float size = Comp(f.Size, _axis);
            if (size < 1e-4f) return; // flat on this axis: nothing to scale
            float d = Vector3.Dot(p - _p0, f.Axis(_axis));
            float r = MathF.Max(.5f, Snap(size + _sign * d, snap)) / size;
            scale = shift ? new Vector3(r) : With(Vector3.One, f.Map[_axis], r);
        }
        else
        {
            var dl = Vector3.Transform(p - _p0, Quaternion.Inverse(f.Q));
            float sx = f.Size.X < 1e-4f ? 1 : MathF.Max(.5f, Snap(f.Size.X + _hx * dl.X, snap)) / f.Size.X;
            float sy = f.Size.Y < 1e-4f ? 1 : MathF.Max(.5f, Snap(f.Size.Y + _hy * dl.Y, snap)) / f.Size.Y;
            scale = shift ? new Vector3((sx + sy) / 2) : With(With(Vector3.One, f.Map[0], sx), f.Map[1], sy);
        }
        node.Scale = start.Scale * scale;
        node.Position = start.Position;
        var delta = _anchorWorld - Vector3.Transform(_anchorLocal, node.WorldMatrix);
        // World→parent-local: the displacement `delta` is in WORLD space, but
        // Position is the node's parent-local translation. For a node nested
        // under a rotated or scaled parent, dropping `delta` into Position
        // un-transformed would shove the anchor the wrong way. Identity when
        // there's no parent.
        if (node.Parent != null && Matrix4x4.Invert(node.Parent.WorldMatrix, out var invParent))
            delta = Vector3.TransformNormal(delta, invParent);
        node.Position = start.Position + delta;
    }

    // End the live drag.
    public void End() { _kind = DragKind.None; }
}
