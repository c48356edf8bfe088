#pragma warning disable CS1998
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace lorveTra;

public partial class MainWindow
{
    private void TopDownView()
    {
        var up = new Vector3(_planeFrame.M21, _planeFrame.M22, _planeFrame.M23);
        _gl.ViewAlong(PlaneNormal, up, PlaneOrigin, 260);
    }

    /// Draw and Revolve insert mode's place-and-drag outline editor.
    private void DrawDown(Ray ray, int x, int y)
    {
        if (PlanePoint(ray) is not { } p)
            return;
        // blender: a double-click (not a drag) on an existing outline closes it
        var now = Environment.TickCount64;
        bool dbl = now - _drawClickTick < 400 && Math.Abs(x - _drawClickX) + Math.Abs(y - _drawClickY) <= 6;
        _drawClickTick = now;
        _drawClickX = x;
        _drawClickY = y;
        if (dbl && _drawPts.Count >= 3)
        {
            _drawDrag = null;
            FinishDraw();
            return;
        }

        // Same point twice (still framed, or a double-click on the same spot) is
        // ONE point, so a sharp corner can never hide on top of itself.
        var hit = _drawPts.FirstOrDefault(n => n.P == p);
        if (hit == null)
            _drawPts.Add(hit = new DrawNode { P = p });
        _drawDrag = (hit, x, y);
    }

    private void DrawMove(Ray ray, int x, int y, bool leftDown)
    {
        if (PlanePoint(ray) is not { } p)
            return;
        if (!leftDown)
            _drawDrag = null;                            // missed the release off-window
        if (_drawDrag is { } d)
        {
            _drawCur = null;                             // the drag owns the viewport now
            if (Math.Abs(x - d.x) + Math.Abs(y - d.y) <= 4)
                return;                                  // rubber band until it's clearly a drag
            d.node.Out = p == d.node.P ? null : p;
            // a Revolve's solid leans right of the axis only: the out handle's reach
            // is capped at twice the point, so its mirrored in handle can't cross
            // the axis. Draw Shape's can.
            if (_drawKind == DrawKind.Revolve && d.node.Out is { } o)
                d.node.Out = new Vector2(Math.Min(o.X, 2 * d.node.P.X), o.Y);
            d.node.In = d.node.Out is { } q ? 2 * d.node.P - q : null;   // mirrored
            return;
        }
        _drawCur = p;                                    // a rubber band on the plane
    }

    private bool DrawKey(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:                              // the app's "commit" key
                FinishDraw();
                return true;
            case Key.Escape:                             // back out one step
                if (_drawPts.Count > 0) ClearDraw();
                else SetDrawKind(null);
                return true;
            case Key.Back:                               // undo the last point
                if (_drawPts.Count > 0)
                {
                    _drawPts.RemoveAt(_drawPts.Count - 1);
                    return true;
                }
                break;
        }
        return false;
    }

    private void FinishDraw()
    {
        if (_drawKind is not { } kind)
            return;
        if (_drawPts.Count < 3)
        {
            Info("Place at least 3 points, then press Enter or double-click.");
            return;
        }
        bool spun = kind == DrawKind.Revolve;
        try
        {
            var poly = DrawnShapes.Sample(_drawPts, closed: true);
            var (mesh, center) = spun ? DrawnShapes.Revolve(poly) : DrawnShapes.Extrude(poly, DrawHeight);
            AddDrawn(spun ? "Revolved Shape" : "Drawn Shape", mesh, center);
            SetDrawKind(null);                  // the tool's single-shot
        }
        catch (Exception ex)
        {
            Fail(spun ? "Could not revolve shape" : "Could not create shape", ex);
        }
    }

    private void AddDrawn(string name, EditMesh mesh, Vector2 center)
    {
        var node = new SceneNode
        {
            Name = $"{name} {++_counter}",
            Mesh = mesh,
            Color = NewShapeColor(),
            Rotation = Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(_planeFrame)),
            Position = Vector3.Transform(new Vector3(center, 0), _planeFrame),
        };
        _scene.Add(node);
        _scene.Selected = node;
        _undo.Push($"Add {name} at {Vec(node.Position)} mm", () => _scene.Remove(node), () =>
        {
            _scene.Add(node);
            _scene.Selected = node;
        });
        Info($"{name}: {mesh.TriangleCount:N0} triangles");
    }

    /// The draw tool's overlay: the outline so far, its points and curve handles.
    private List<(Vector3 color, Vector3[] segs)> BuildDrawOverlay()
    {
        var layers = new List<(Vector3 color, Vector3[] segs)>();
        if (_drawKind is not { } kind)
            return layers;
        Vector3 W(Vector2 s) => Vector3.Transform(new Vector3(s, 0), _planeFrame);

        // a Revolve spins around the plane's local V axis: mark it, as blender does
        if (kind == DrawKind.Revolve)
            layers.Add((DrawBlue, [W(new Vector2(0, -_gl.GridHalf)), W(new Vector2(0, _gl.GridHalf))]));

        // the live outline: all dots so far, plus the rubber band to the cursor
        var live = _drawCur is { } cur
            ? _drawPts.Append(new DrawNode { P = cur }).ToList()
            : _drawPts;
        if (live.Count > 1)
        {
            var ring = DrawnShapes.Sample(live, closed: false);    // the polyline (green solid)
            layers.Add((DrawGreen, Segments(ring.Select(W).ToList())));
            if (live.Count > 2)                                    // preview the closing edge
            {
                var loop = DrawnShapes.Sample(live, closed: true);
                var close = new List<Vector2> { ring[^1] };
                close.AddRange(loop.Skip(ring.Count));
                close.Add(loop[0]);
                layers.Add((DrawGreenDim, Segments(close.Select(W).ToList())));
            }
        }

        // point squares, handle squares, and the tangent arms
        float s = _gl.CameraDistance * 0.006f;
        var arms = new List<Vector3>();
        var quads = new List<Vector3>();
        var start = new List<Vector3>();
        var handles = new List<Vector3>();
        foreach (var n in _drawPts)
        {
            if (ReferenceEquals(n, _drawPts[0]))       // the start point: bigger, pink
                start.AddRange(Square(W, n.P, s * 1.5f));
            else
                quads.AddRange(Square(W, n.P, s));
            if (n.In is { } i)
            {
                arms.Add(W(i));
                arms.Add(W(n.P));
                handles.AddRange(Square(W, i, s * 0.6f));
            }
            if (n.Out is { } o)
            {
                arms.Add(W(n.P));
                arms.Add(W(o));
                handles.AddRange(Square(W, o, s * 0.6f));
            }
        }
        if (quads.Count > 0)   layers.Add((DrawGreen, [.. quads]));
        if (start.Count > 0)   layers.Add((DrawStart, [.. start]));
        if (arms.Count > 0)    layers.Add((DrawAmber, [.. arms]));
        if (handles.Count > 0) layers.Add((DrawAmber, [.. handles]));
        return layers;
    }

    private static Vector3[] Segments(IReadOnlyList<Vector3> pts)     // c[i] -> c[i+1]
    {
        var segs = new Vector3[Math.Max(0, pts.Count - 1) * 2];
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            segs[i * 2] = pts[i];
            segs[i * 2 + 1] = pts[i + 1];
        }
        return segs;
    }

    private static Vector3[] Square(Func<Vector2, Vector3> toWorld, Vector2 c, float s) // four segments
    {
        var a = toWorld(c + new Vector2(-s, -s));
        var b = toWorld(c + new Vector2(s, -s));
        var d = toWorld(c + new Vector2(s, s));
        var e = toWorld(c + new Vector2(-s, s));
        return [a, b, b, d, d, e, e, a];
    }

    /// The tool's blender-style corner help: visible while the tool is active.
    private void UpdateDrawHelp()
    {
        if (_drawKind is not { } kind)
        {
            if (_edgeOp is null)     // an edge tool keeps its help up
                HideToolHelp();
            return;
        }
        var revolve = kind == DrawKind.Revolve;
        ShowToolHelp(revolve ? "REVOLVE" : "DRAW SHAPE", revolve
            ? "Draw half of the profile to the right of the blue axis; it can't cross the axis.\nClick: place a point\nClick and drag: pull curve handles\nDouble-click or Enter: close back to the pink start point and revolve a full turn\nBackspace: remove the last point\nEsc: clear the points, then exit"
            : "Draw a closed outline on the work plane; it is extruded 10 mm.\nClick: place a point\nClick and drag: pull curve handles\nDouble-click or Enter: close back to the pink start point and finish\nBackspace: remove the last point\nEsc: clear the points, then exit");
    }

    /// Shared by the draw tool and the edge tools: both keep the viewport's corner
    /// help up while they're active.
    private void HideToolHelp()
    {
        if (_drawHelp != null)
            _drawHelp.IsOpen = false;
    }

    private void ShowToolHelp(string title, string body)
    {
            if (_drawHelp == null)
            {
                _drawHelpTitle = new TextBlock
                {
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 4),
                };
                _drawHelpTitle.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                _drawHelpBody = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, };
                _drawHelpBody.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                _drawHelp = new Popup
                {
                    // pinned to the viewport's top-right corner
                    PlacementTarget = ViewportHost,
                    Placement = PlacementMode.Custom,
                    CustomPopupPlacementCallback = (size, target, _) =>
                        [new CustomPopupPlacement(new Point(target.Width - size.Width - 12, 12), PopupPrimaryAxis.None)],
                    AllowsTransparency = true,
                    PopupAnimation = PopupAnimation.None,
                    Child = new Border
                    {
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(10, 8, 10, 8),
                        MaxWidth = 300,
                        Child = new StackPanel { Children = { _drawHelpTitle, _drawHelpBody } },
                    },
                };
                var frame = (Border)_drawHelp.Child;
                frame.SetResourceReference(Border.BackgroundProperty, "OverlayBrush");
                frame.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            }
            _drawHelpTitle.Text = title;
            _drawHelpBody.Text = body;
            _drawHelp.IsOpen = true;
    }

    private void Chamfer_Click(object sender, RoutedEventArgs e) =>
        SetEdgeOp(ChamferBtn.IsChecked == true ? EdgeOp.Chamfer : null);

    private void Fillet_Click(object sender, RoutedEventArgs e) =>
        SetEdgeOp(FilletBtn.IsChecked == true ? EdgeOp.Fillet : null);

    private void Facet_Click(object sender, RoutedEventArgs e) =>
        SetEdgeOp(FacetBtn.IsChecked == true ? EdgeOp.Facet : null);

    /// The edge tools' hover: true when an edge tool owns the mouse.
    private bool EdgeMove(int x, int y)
    {
        if (_edgeOp is null)
            return false;
        _edgeHover = _edgeBusy ? null : FindEdge(x, y);
        return true;
    }

    private bool EdgeDown(int x, int y)
    {
        if (_edgeOp is not { } op)
            return false;
        if (_edgeBusy)
            return true;
        var found = FindEdge(x, y);
        _edgeHover = found;
        if (found is { } hit)
            BakeEdge(hit.node, hit.edge, op);
        else
            Info("No sharp edge under the cursor. Click closer to an edge.");
        return true;
    }

    /// The nearest sharp edge within EdgePickPixels of the cursor that the camera
    /// can see unblocked, or null.
    private (SceneNode node, SharpEdge edge, Vector3 a, Vector3 b)? FindEdge(int x, int y)
    {
        var project = _gl.Projector();
        var cursor = new Vector2(x, y);
        var near = new List<(float dist, float t, SceneNode node, SharpEdge edge, Vector3 a, Vector3 b)>();
        foreach (var node in _scene.Nodes)
        {
            if (!node.Visible || node.Mesh == null)
                continue;
            var world = node.WorldMatrix;
            foreach (var edge in EdgeMods.SharpEdges(node.Mesh))
            {
                var a = Vector3.Transform(edge.A, world);
                var b = Vector3.Transform(edge.B, world);
                if (project(a) is not { } sa || project(b) is not { } sb)
                    continue;
                var d = sb - sa;
                float len2 = d.LengthSquared();
                float t = len2 < 1e-6f ? 0f : Math.Clamp(Vector2.Dot(cursor - sa, d) / len2, 0f, 1f);
                float dist = Vector2.Distance(cursor, sa + d * t);
                if (dist <= EdgePickPixels)
                    near.Add((dist, t, node, edge, a, b));
            }
        }

        // nearest first; the first the camera sees without a surface in front wins
        var eye = _gl.CameraPosition;
        foreach (var c in near.OrderBy(e => e.dist).Take(12))
        {
            var p = Vector3.Lerp(c.a, c.b, c.t);
            float dist = Vector3.Distance(eye, p);
            if (dist < 0.001f)
                continue;
            var hit = _scene.Raycast(new Ray(eye, (p - eye) / dist));
            if (hit == null || hit.T >= dist - Math.Max(0.5f, dist * 0.01f))
                return (c.node, c.edge, c.a, c.b);
        }
        return null;
    }

    /// The hovered edge in red: three lines side by side, widened toward the camera.
    private List<(Vector3 color, Vector3[] segs)> BuildEdgeOverlay()
    {
        var layers = new List<(Vector3 color, Vector3[] segs)>();
        if (_edgeOp is null || _edgeHover is not { } hover)
            return layers;
        var (_, _, a, b) = hover;
        var eye = _gl.CameraPosition;
        var mid = (a + b) * 0.5f;
        var side = Vector3.Cross(Vector3.Normalize(b - a), Vector3.Normalize(mid - eye));
        float width = side.Length() < 0.0001f ? 0f : Vector3.Distance(eye, mid) * 0.0015f;
        if (width > 0)
            side = Vector3.Normalize(side) * width;
        foreach (float k in new[] { -1f, 0f, 1f })
            layers.Add((EdgeRed, [a + side * k, b + side * k]));
        return layers;
    }

    private bool EyedropperActive =>
        _eyeOn && !_rulerOn && !_magnetOn && !_planePicking && !IsDrawing && _edgeOp is null;
}
