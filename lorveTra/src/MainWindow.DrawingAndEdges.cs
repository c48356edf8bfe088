/*
 * Runs the free-form drawing tools and the edge-operation picking inside the main window.
 * PlanePoint turns a mouse ray into a snapped point on the work plane. DrawDown and DrawMove use
 * it to grow the shared _drawPts list of DrawNode points and their mirrored curve handles. Enter
 * or a double-click calls FinishDraw, which samples the closed loop, builds an extruded or
 * revolved mesh and adds it as one undoable scene node, while BuildDrawOverlay turns the same
 * state into coloured line segments. EdgeMove and EdgeDown call FindEdge, which projects every
 * visible mesh's sharp edges to screen and returns the nearest one that a scene raycast shows is
 * not hidden. SetDrawKind is the single way in and out of drawing, since it resets the sketch, the
 * view, the buttons and the help pill together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Input;

namespace lorveTra;

public partial class MainWindow
{
    // ---- free-form drawing -----------------------------------------

    private void SelectAll()
    {
        // Only visible top-level children are gathered; with none, the current selection is left
        // as it was rather than cleared.
        var nodes = _scene.Root.Children.Where(n => n.Visible).ToList();
        if (nodes.Count > 0) _scene.SetSelection(nodes);
    }

    /// <summary>
    /// The button's checked state after the click decides the mode: checked starts extrude drawing,
    /// unchecked passes null and ends drawing.
    /// </summary>
    private void Draw_Click(object sender, RoutedEventArgs e) => SetDrawKind(DrawBtn.IsChecked == true ? DrawKind.Extrude : null);
    private void Revolve_Click(object sender, RoutedEventArgs e) => SetDrawKind(RevolveBtn.IsChecked == true ? DrawKind.Revolve : null);

    /// <summary>
    /// A non-null kind turns off the competing tools and clears the selection, while null drops any
    /// half-drawn points; either way the buttons, help pill and status text are brought into line
    /// with _drawKind.
    /// </summary>
    private void SetDrawKind(DrawKind? kind)
    {
        if (kind != null)
        {
            // Drawing and plane-picking are the same kind of "pick a face" mode, so they
            // take each other's place rather than layering.
            SetRuler(false);
            SetMagnet(false);
            if (_planePicking) SetEdgeOp(null);
            // Sculpt, paint and texture modes are left by switching back to the select tool.
            if (Sculpting || Painting || TextureBtn.IsChecked == true) SelectBtn.IsChecked = true;
            _scene.Selected = null;
        }
        else ClearDraw();

        // Orient the plane looking down at the drawing, but only on the
        // *first* click. Re-switching extrude/revolve mid-sketch or re-clicking the same
        // button must not snap the view.
        var fromIdle = kind != null && _drawKind == null;
        // This must come after fromIdle is computed, because fromIdle reads the previous kind.
        _drawKind = kind;
        // An extrude sketch may have points left of the axis, so switching to revolve mid-sketch
        // pulls them and their handles onto the +X side.
        if (kind == DrawKind.Revolve) ClampToAxis();
        if (fromIdle) TopDownView();
        UpdateDrawHelp();

        // Both buttons are set from the kind, so the pair acts like radio buttons: choosing
        // revolve unchecks draw.
        DrawBtn.IsChecked = kind == DrawKind.Extrude;
        RevolveBtn.IsChecked = kind == DrawKind.Revolve;
        Info(kind switch
        {
            DrawKind.Extrude => "Draw shape: click to place points, drag a point to pull its curve handles, double-click or Enter to finish. Backspace removes the last point, Esc cancels.",
            DrawKind.Revolve => "Revolve: draw a profile on the right of the blue axis. Click to place points, drag a point to curve it, double-click or Enter to finish. Esc cancels.",
            _ => "Ready",
        });
    }

    /// <summary>True while a drawing tool is active.</summary>
    private bool IsDrawing => _drawKind != null;

    /// <summary>
    /// Resets only the sketch and leaves _drawKind alone, so the tool stays active; Esc and
    /// SetDrawKind(null) both use it.
    /// </summary>
    private void ClearDraw()
    {
        _drawPts.Clear();
        _drawCur = null;
        _drawDrag = null;
    }

    /// <summary>The ray's hit on the work plane, snapped to the grid, in the
    /// plane's own coordinates. A revolve profile is kept on the +X side.</summary>
    private Vector2? PlanePoint(Ray ray)
    {
        var n = PlaneNormal;
        var denom = Vector3.Dot(ray.Direction, n);
        // A ray nearly parallel to the plane has no usable hit.
        if (MathF.Abs(denom) <= 1e-6f) return null;
        // This is the ray–plane distance along the ray. For example, with the origin 10 above the
        // plane and the direction straight down, denom is -1, the numerator is -10, and t is 10.
        var t = Vector3.Dot(PlaneOrigin - ray.Origin, n) / denom;
        // A hit behind the ray's origin is rejected.
        if (t < 0) return null;
        // The inverted frame maps world to plane space, so X and Y are the in-plane coordinates; a
        // singular frame gives no point.
        if (!Matrix4x4.Invert(_planeFrame, out var inv)) return null;
        var p = Vector3.Transform(ray.Origin + ray.Direction * t, inv);
        var x = SnapToGrid(p.X);
        // For revolve, a click left of the axis lands on the axis itself.
        if (_drawKind == DrawKind.Revolve) x = MathF.Max(x, 0f);
        return new Vector2(x, SnapToGrid(p.Y));
    }

    /// <summary>Keeps a revolve profile on the +X side of its axis as the view turns.</summary>
    private void ClampToAxis()
    {
        foreach (var n in _drawPts)
        {
            n.P = new Vector2(MathF.Max(n.P.X, 0f), n.P.Y);
            if (n.Out is { } o)
            {
                // Clamping Out.X to [0, 2·P.X] keeps its mirror In = 2P − Out in the same range.
                // For example, P=(3,1) and Out=(8,2) become Out=(6,2) and In=(0,0). A node without
                // Out keeps its In unchanged.
                n.Out = new Vector2(Math.Clamp(o.X, 0f, 2 * n.P.X), o.Y);
                n.In = 2 * n.P - n.Out;
            }
        }
    }

    /// <summary>Looks down the plane's normal, with its own up kept up.</summary>
    private void TopDownView()
    {
        // The frame's second row is the plane's local +Y, kept pointing up on screen.
        var frame = _planeFrame;
        var up = new Vector3(frame.M21, frame.M22, frame.M23);
        _gl.ViewAlong(PlaneNormal, up, PlaneOrigin, 260f);
    }

    private void DrawDown(Ray ray, int x, int y)
    {
        // A press that misses the plane is ignored completely and does not touch the double-click
        // timer.
        if (PlanePoint(ray) is not { } p) return;
        var now = Environment.TickCount64;
        // A double-click is a second press within 400 ms and within 6 pixels, counting x and y
        // distance together. For example, presses at (100,100) and (103,102) 250 ms apart give 5 ≤
        // 6, so they count.
        var doubleClick = now - _drawClickTick < 400
            && Math.Abs(x - _drawClickX) + Math.Abs(y - _drawClickY) <= 6;
        // Tick and position are stored on every press, so a third quick press is tested against
        // the second.
        _drawClickTick = now;
        _drawClickX = x;
        _drawClickY = y;
        // A double-click finishes the draw once the outline has three points.
        if (doubleClick && _drawPts.Count >= 3)
        {
            _drawDrag = null; // the second click is a close, not a drag
            FinishDraw();
            return;
        }
        // Snapped points compare exactly, so pressing on an existing point reuses its node and
        // starts dragging its handles instead of adding a duplicate. With fewer than three points,
        // a double-click falls through to here and usually just re-finds the point placed by its
        // first press.
        var node = _drawPts.FirstOrDefault(n => n.P == p)
            ?? new DrawNode { P = p };
        if (!_drawPts.Contains(node)) _drawPts.Add(node);
        _drawDrag = (node, x, y); // mouse-up without movement just places the point
    }

    private void DrawMove(Ray ray, int x, int y, bool leftDown)
    {
        if (PlanePoint(ray) is not { } p) return;
        // Only the left button's state ends a drag here.
        if (!leftDown) _drawDrag = null; // a missed mouse-up must not chain into the next move
        if (_drawDrag is { } drag)
        {
            // While dragging, the trailing preview point is hidden, so the overlay shows just the
            // edited node.
            _drawCur = null;
            // Noise under the drag threshold would otherwise grow spurious handles.
            if (Math.Abs(x - drag.X) + Math.Abs(y - drag.Y) <= 4) return;
            // Out is the raw snapped cursor, so dragging back onto the point removes both handles.
            var n = drag.Node;
            // Out-tangent follows the drag...
            n.Out = p == n.P ? null : p;
            // ...and a revolve profile is kept on its side of the axis by clamping the
            // bulge into the corner rather than dropping it.
            if (_drawKind == DrawKind.Revolve && n.Out is { } o)
                n.Out = new Vector2(MathF.Min(o.X, 2 * n.P.X), o.Y);
            // The in-tangent mirrors the out-tangent, keeping the curve smooth
            // through the point.
            n.In = n.Out is { } qa ? 2 * n.P - qa : null;
        }
        else
        {
            // With no drag, the cursor becomes the trailing preview point that BuildDrawOverlay
            // appends.
            _drawCur = p;
        }
    }

    /// <summary>
    /// The return value says whether the key was used; Backspace with no points and all other keys
    /// return false for the caller to handle.
    /// </summary>
    private bool DrawKey(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                // With fewer than three points, FinishDraw only shows a hint and keeps the sketch.
                FinishDraw();
                return true;
            case Key.Escape:
                // First Esc clears the shape being drawn; pressed again on an empty
                // page it exits the draw tool.
                if (_drawPts.Count > 0) ClearDraw();
                else SetDrawKind(null);
                return true;
            case Key.Back when _drawPts.Count > 0:
                // Removing the last node removes its handles with it.
                _drawPts.RemoveAt(_drawPts.Count - 1);
                return true;
            default:
                return false;
        }
    }

    private void FinishDraw()
    {
        // Does nothing when no draw tool is active.
        if (_drawKind is not { } kind) return;
        if (_drawPts.Count < 3)
        {
            Info("Place at least 3 points, then press Enter or double-click.");
            return;
        }
        var revolve = kind == DrawKind.Revolve;
        try
        {
            // Sampled as a closed loop, so the last segment runs back to the start point.
            var samples = DrawnShapes.Sample(_drawPts, closed: true);
            // Extrude uses DrawHeight, and the returned centre becomes the node's position in
            // AddDrawn.
            var (mesh, center) = revolve
                ? DrawnShapes.Revolve(samples)
                : DrawnShapes.Extrude(samples, DrawHeight);
            AddDrawn(revolve ? "Revolved Shape" : "Drawn Shape", mesh, center);
            // Runs only on success, so after a failure the points stay for editing.
            SetDrawKind(null);
        }
        catch (Exception ex)
        {
            // Any exception from sampling or mesh building is reported and not rethrown.
            Fail(revolve ? "Could not revolve shape" : "Could not create shape", ex);
        }
    }

    private void AddDrawn(string name, EditMesh mesh, Vector2 center)
    {
        // The running counter gives names such as "Drawn Shape 4". The rotation comes from
        // _planeFrame, and the 2D centre is carried into world space through that same frame.
        var node = new SceneNode
        {
            Name = $"{name} {++_counter}",
            Mesh = mesh,
            Color = NewShapeColor(),
            // Drawn on the work plane, so the shape stands as the plane stands;
            // centred on the drawing.
            Rotation = Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(_planeFrame)),
            Position = Vector3.Transform(new Vector3(center, 0), _planeFrame),
        };
        _scene.Add(node);
        _scene.Selected = node;
        // Undo removes the same node instance, and redo re-adds and reselects it.
        _undo.Push($"Add {name} at {Vec(node.Position)} mm",
            () => _scene.Remove(node),
            () => { _scene.Add(node); _scene.Selected = node; });
        // N0 formats the count with thousands separators.
        Info($"{name}: {mesh.TriangleCount:N0} triangles");
    }

    /// <summary>Lines for the drawing surface's points and the outline so far, each
    /// point squared in like the sketch or texture handles. Placed
    /// points are green, the start point larger and pink, and curve handles with
    /// their links amber.</summary>
    private List<(Vector3 Color, Vector3[] Segments)> BuildDrawOverlay()
    {
        var layers = new List<(Vector3, Vector3[])>();
        // Returns no layers when no draw tool is active.
        if (_drawKind is not { } kind) return layers;
        if (kind == DrawKind.Revolve)
        {
            // The profile revolves about the plane's own Y axis, drawn in blue.
            layers.Add((DrawBlue,
            [
                W(new Vector2(0, -_gl.GridHalf)), W(new Vector2(0, _gl.GridHalf)),
            ]));
        }

        // W maps a plane point to world space through the frame, with Z = 0 on the plane.
        Vector3 W(Vector2 s) => Vector3.Transform(new Vector3(s, 0), _planeFrame);
        // The preview point is appended as a handle-free node on a new list, so _drawPts itself is
        // never changed here.
        var cur = _drawCur is { } c ? _drawPts.Append(new DrawNode { P = c }).ToList() : _drawPts;
        if (cur.Count > 1)
        {
            var sampled = DrawnShapes.Sample(cur, closed: false);
            layers.Add((DrawGreen, Segments(sampled.Select(W).ToList())));
            // Once the outline is closed, preview its closing segment - from the last
            // placed point around back to the start - so the result is visible before
            // the draw is finished.
            if (cur.Count > 2)
            {
                // The code treats the closed sample's points beyond the open sample's count as the
                // closing run, and brackets them between the last open sample and the start point.
                var closed = DrawnShapes.Sample(cur, closed: true);
                List<Vector2> loop = [sampled[^1], ..closed.Skip(sampled.Count), closed[0]];
                layers.Add((DrawGreenDim, Segments(loop.Select(W).ToList())));
            }
        }

        // The start point is drawn larger, so the loop's closing point reads at a glance.
        var s0 = _gl.CameraDistance * 0.006f;
        // Marker half-size grows with camera distance, so squares stay about the same size on
        // screen. The start marker is 1.5 times that size and handle ends 0.6 times.
        var handles = new List<Vector3>();
        var normal = new List<Vector3>();
        var start = new List<Vector3>();
        var selected = new List<Vector3>();
        foreach (var node in _drawPts)
        {
            // The check compares identity, so only the first node is drawn pink.
            if (ReferenceEquals(node, _drawPts[0]))
                start.AddRange(Square(W, node.P, s0 * 1.5f)); // pink: the loop closes onto it
            else
                normal.AddRange(Square(W, node.P, s0));
            // Each curving point shows its in-arm and out-arm, with a small
            // marker at each handle's end.
            if (node.In is { } qi)
            {
                // Each arm is one segment pair, from the handle to the point or from the point to
                // the handle.
                handles.Add(W(qi)); handles.Add(W(node.P));
                selected.AddRange(Square(W, qi, s0 * 0.6f));
            }
            if (node.Out is { } qo)
            {
                handles.Add(W(node.P)); handles.Add(W(qo));
                selected.AddRange(Square(W, qo, s0 * 0.6f));
            }
        }
        // Each colour goes in its own layer, and empty lists add no layer.
        if (normal.Count > 0) layers.Add((DrawGreen, normal.ToArray()));
        if (start.Count > 0) layers.Add((DrawStart, start.ToArray()));
        if (handles.Count > 0) layers.Add((DrawAmber, handles.ToArray()));
        if (selected.Count > 0) layers.Add((DrawAmber, selected.ToArray()));

        return layers;
    }

    /// <summary>
    /// Turns a polyline into pairs for line-list drawing: n points give n−1 segments. For example,
    /// [p0,p1,p2] becomes [p0,p1,p1,p2], while 0 or 1 point gives an empty array.
    /// </summary>
    private static Vector3[] Segments(IReadOnlyList<Vector3> pts)
    {
        var line = new Vector3[Math.Max(0, pts.Count - 1) * 2];
        for (var i = 0; i + 1 < pts.Count; i++)
        {
            line[(2 * i)] = pts[i];
            line[(2 * i) + 1] = pts[i + 1];
        }
        return line;
    }

    /// <summary>A curve handle's marker, squared in like the sketch's control points.</summary>
    private static Vector3[] Square(Func<Vector2, Vector3> toWorld, Vector2 c, float s)
    {
        // Corners at ±s around c are mapped to world and returned as four edge pairs, so the side
        // length is 2s.
        var a = toWorld(c + new Vector2(-s, -s));
        var b = toWorld(c + new Vector2(s, -s));
        var d = toWorld(c + new Vector2(s, s));
        var e = toWorld(c + new Vector2(-s, s));
        return [a, b, b, d, d, e, e, a];
    }

    /// <summary>The keys for the active drawing tool.</summary>
    private void UpdateDrawHelp()
    {
        if (_drawKind is not { } kind)
        {
            // When drawing ends, the pill is hidden only if no edge operation still uses it.
            if (_edgeOp == null) HideToolHelp();
            return;
        }
        ShowToolHelp(kind == DrawKind.Revolve ? "REVOLVE" : "DRAW SHAPE",
            kind == DrawKind.Revolve
                ? "Draw half of the profile to the right of the blue axis; it can't cross the axis.\n" +
                  "Click: place a point\nClick and drag: pull curve handles\n" +
                  "Double-click or Enter: close back to the pink start point and revolve a full turn\n" +
                  "Backspace: remove the last point\nEsc: clear the points, then exit"
                : "Draw a closed outline on the work plane; it is extruded 10 mm.\n" +
                  "Click: place a point\nClick and drag: pull curve handles\n" +
                  "Double-click or Enter: close back to the pink start point and finish\n" +
                  "Backspace: remove the last point\nEsc: clear the points, then exit");
    }

    private void HideToolHelp()
    {
        _drawHelp?.Hide();
    }

    private void ShowToolHelp(string title, string body)
    {
        // The pill is built once on first use; later calls only change its text and place it
        // again.
        if (_drawHelp == null)
        {
            _drawHelpTitle = new System.Windows.Controls.TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4),
            };
            // Resource references make the brushes follow theme changes instead of being fixed at
            // creation.
            _drawHelpTitle.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextBrush");
            _drawHelpBody = new System.Windows.Controls.TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
            };
            _drawHelpBody.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "MutedBrush");
            var border = new System.Windows.Controls.Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                MaxWidth = 300,
                Child = new System.Windows.Controls.StackPanel { Children = { _drawHelpTitle, _drawHelpBody } },
            };
            border.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "PanelBrush");
            border.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "LineBrush");
            _drawHelp = new ChildOverlay(this, border, true, 1.0);
        }
        _drawHelpTitle.Text = title;
        _drawHelpBody.Text = body;
        PlaceOverlay(_drawHelp, ViewportHost, 1.0, 0, 12, 6);
    }
    // ---- edge operations ----------------------------------------------

    private void Chamfer_Click(object sender, RoutedEventArgs e) => SetEdgeOp(ChamferBtn.IsChecked == true ? EdgeOp.Chamfer : null);
    private void Fillet_Click(object sender, RoutedEventArgs e) => SetEdgeOp(FilletBtn.IsChecked == true ? EdgeOp.Fillet : null);
    private void Facet_Click(object sender, RoutedEventArgs e) => SetEdgeOp(FacetBtn.IsChecked == true ? EdgeOp.Facet : null);

    /// <summary>
    /// The single way in and out of the edge tools. A non-null op turns off the competing tools
    /// and clears the selection; plane picking runs as an edge operation, so either way it ends
    /// here. The hover, buttons, help pill and status text are then brought into line with _edgeOp.
    /// </summary>
    private void SetEdgeOp(EdgeOp? op)
    {
        if (op != null)
        {
            SetRuler(false);
            SetMagnet(false);
            SetDrawKind(null);
            if (Sculpting || Painting || TextureBtn.IsChecked == true) SelectBtn.IsChecked = true;
            _scene.Selected = null;
        }
        if (_planePicking) SetPlanePicking(false);
        _edgeOp = op;
        _edgeHover = null;
        ChamferBtn.IsChecked = op == EdgeOp.Chamfer;
        FilletBtn.IsChecked = op == EdgeOp.Fillet;
        FacetBtn.IsChecked = op == EdgeOp.Facet;
        if (op is { } edgeOp)
            ShowToolHelp(edgeOp.ToString().ToUpperInvariant(),
                "Hover a sharp edge to light it up\nClick: " + edgeOp.ToString().ToLowerInvariant() +
                " that edge\nEsc: exit");
        else if (!IsDrawing) HideToolHelp();
        Info(op is { } picked ? picked + ": click a sharp edge of a shape. Esc cancels." : "Ready");
    }

    /// <summary>Hover picking: the sharp edge under the cursor lights up in the op's colour.</summary>
    private bool EdgeMove(int x, int y)
    {
        // Returns false with no edge tool, so other move handling still runs; while an operation
        // is busy, nothing highlights.
        if (_edgeOp == null) return false;
        _edgeHover = _edgeBusy ? null : FindEdge(x, y);
        return true;
    }

    /// <summary>Click picking: bakes the op onto the edge under the cursor, as one
    /// undoable step. Always claims the click while the tool is on, so a miss can't
    /// fall through and deselect.</summary>
    private bool EdgeDown(int x, int y)
    {
        if (_edgeOp is not { } op) return false;
        // Clicks during a busy operation are swallowed without picking.
        if (_edgeBusy) return true;
        // Hover is refreshed at the click point, so the highlight matches the edge that is baked.
        _edgeHover = FindEdge(x, y);
        if (_edgeHover is (var node, var edge, _, _)) BakeEdge(node, edge, op);
        else Info("No sharp edge under the cursor. Click closer to an edge.");
        return true;
    }

    private (SceneNode Node, SharpEdge Edge, Vector3 A, Vector3 B)? FindEdge(int x, int y)
    {
        var project = _gl.Projector();
        var cursor = new Vector2(x, y);
        // Screen distance to each edge, so the best candidates are tested for being
        // in front of the whole part before the closest in-front one wins.
        var candidates = new List<(float Dist, float T, SceneNode Node, SharpEdge Edge, Vector3 A, Vector3 B)>();
        foreach (var node in _scene.Nodes)
        {
            if (!node.Visible || node.Mesh == null) continue;
            var world = node.WorldMatrix;
            foreach (var edge in EdgeMods.SharpEdges(node.Mesh))
            {
                var a = Vector3.Transform(edge.A, world);
                var b = Vector3.Transform(edge.B, world);
                var pa = project(a);
                // Edges with an endpoint that cannot be projected are skipped.
                if (pa is not { } vp1) continue;
                var pb = project(b);
                if (pb is not { } vp2) continue;
                var ab = vp2 - vp1;
                var lenSq = ab.LengthSquared();
                // t is the cursor's position along the screen segment, clamped to [0,1]. For
                // example, with ends (0,0) and (10,0) and the cursor at (4,3), t=0.4, the nearest
                // point is (4,0) and d=3. A zero-length segment uses its first end.
                var t = lenSq < 1e-6f ? 0 : Math.Clamp(Vector2.Dot(cursor - vp1, ab) / lenSq, 0f, 1f);
                var d = Vector2.Distance(cursor, vp1 + ab * t);
                if (d > EdgePickPixels) continue;
                candidates.Add((d, t, node, edge, a, b));
            }
        }
        var camera = _gl.CameraPosition;
        // Only the 12 nearest candidates are ray-tested, which bounds the cost.
        foreach (var c in candidates.OrderBy(c => c.Dist).Take(12))
        {
            // The 3D test point sits at the same fraction t between the world endpoints.
            var p = Vector3.Lerp(c.A, c.B, c.T);
            var dist = Vector3.Distance(camera, p);
            if (dist < 1e-3f) continue;
            // An edge lies on its own surface, so a hit within max(0.5, 1% of distance) short of
            // the point still counts as the edge. At 200 units away, that margin is 2.
            var hit = _scene.Raycast(new Ray(camera, (p - camera) / dist));
            // The first shape along that ray is in front; a pick behind it is occluded.
            if (hit == null || hit.T >= dist - Math.Max(0.5f, dist * 0.01f))
                return (c.Node, c.Edge, c.A, c.B);
        }
        // When every tested candidate is hidden or none was near enough, no edge is picked.
        return null;
    }
}
