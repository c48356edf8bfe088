/*
 * Handles boolean operations, colour painting, paint clearing and picking the work plane inside
 * the main window. Boolean and ApplyPaintsAsync share one pattern. They capture their inputs on
 * the UI thread, run the heavy mesh work through MeshBoolean.RunBig, then swap the results into
 * the scene nodes and _quickJoin slots and call Reconcile. Brush painting is a three-step
 * sequence. PaintDown starts a stroke on one body, PaintMove adds spaced points to it, and PaintUp
 * hands the points to ApplyPaintsAsync, while the _sBusy flag blocks new strokes until a job ends.
 * The work plane lives in _planeFrame: TargetPlane raycasts the scene or the grid plate, and
 * FrameFrom turns the chosen point and normal into the grid's transform.
 */
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace lorveTra;

/// <summary>
/// Shell: panel wiring, mode toggles, host callbacks.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The first visible mesh node is the base, and the result takes its colour. Each result gets a
    /// name numbered by ++_counter. The predicate passed last reports whether every input node is
    /// still in the scene.
    /// </summary>
    async void Boolean(BoolOp op)
    {
        var roots = _scene.SelectedRoots();
        // Distinct keeps a node reached from two selected roots from being counted twice. Hidden
        // meshes are filtered out before the count check, so a selection of two shapes fails when
        // one of them is hidden.
        var nodes = roots.SelectMany(MeshNodes).Distinct().Where(n => n.Visible).ToList();
        if (nodes.Count < 2)
        {
            Info("Select two or more shapes (Shift+click). The first selected is the base.");
            return;
        }
        // A single open mesh rejects the whole operation before any work starts.
        if (nodes.Any(n => !n.Mesh!.IsClosed()))
        {
            Info("Booleans need closed (watertight) shapes; some selected meshes have open edges.");
            return;
        }
        // Slots, colour and inputs are all taken before the await, so later selection changes
        // cannot alter what gets replaced.
        var slots = SlotsOf(roots);
        var color = nodes[0].Color;
        var inputs = BoolInputs(nodes);
        Info($"{op}...");
        // The window is disabled for the duration of the await, and the finally block re-enables
        // it even when the boolean throws.
        IsEnabled = false;
        ShowBusy($"{op} in progress...", false);
        EditMesh? result = null;
        string? error = null;
        try
        {
            var progress = BusyProgress();
            result = await MeshBoolean.RunBig(() => MeshBoolean.Boolean(inputs, op, progress));
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            HideBusy();
            IsEnabled = true;
        }
        // An exception message is reported in preference to the empty-result message.
        if (error != null) { Info(error); return; }
        if (result is null) { Info("The result is empty."); return; }
        ReplaceWithMesh(slots, result, $"{op} {NamesOf(nodes)}", color, $"{op} {++_counter}",
            () => nodes.All(_scene.Contains), true);
    }

    // Paint: with Paint on, drag over a body to blend a color onto it. A stroke records points; on
    // release they map into the body's scaled frame and the whole stroke runs through
    // SculptEngine.Paint off the UI thread. Painted shapes are multicolor and locked: the
    // Multicolor control can't be turned off for them.
    bool Painting => PaintBtn.IsChecked == true;
    bool FillOn => PaintFillBtn.IsChecked == true;

    // Bodies whose color is per vertex.
    static bool IsPainted(SceneNode n) => n.Mesh?.VertexColors != null;

    /// <summary>
    /// Returns while PaintPanel is still null. Any toggle drops an unfinished stroke and the hover
    /// circle so no stale overlay remains.
    /// </summary>
    void PaintModeChanged()
    {
        if (PaintPanel is null) return;
        var on = Painting;
        PaintPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        CancelPaintStroke();
        _pHover = null;
        if (!on) return;
        UpdatePaintChip();
        Info("Pick a color, then drag over a body to paint it. Clear Paint removes paint. [ and ] change size.");
    }

    void SetPaintColor(Vector3 color)
    {
        _paintColor = color;
        UpdatePaintChip();
        Info("Brush color set. Drag over a body to paint it.");
    }

    void UpdatePaintChip()
    {
        if (PaintColorChip is null) return;
        PaintColorChip.Background = new SolidColorBrush(
            System.Windows.Media.Color.FromRgb(ToByte(_paintColor.X), ToByte(_paintColor.Y), ToByte(_paintColor.Z)));
    }

    /// <summary>
    /// When any mesh under the selected roots is painted, Multicolor is forced on and disabled;
    /// otherwise it is re-enabled. With nothing selected the button keeps its last state.
    /// </summary>
    void UpdatePaintLock()
    {
        if (MulticolorBtn is null || _scene.Selected is null) return;
        var painted = _scene.SelectedRoots().SelectMany(MeshNodes).Any(IsPainted);
        if (painted) MulticolorBtn.IsChecked = true;
        MulticolorBtn.IsEnabled = !painted;
    }

    void PaintHelp_Click(object sender, RoutedEventArgs e) =>
        MessageDialog.Show(this, PaintHelpText, "Paint");

    /// <summary>
    /// Shows the tolerance slider only while Fill is on.
    /// </summary>
    void PaintFill_Changed(object sender, RoutedEventArgs e)
    {
        if (PaintTolPanel is null) return;
        PaintTolPanel.Visibility = FillOn ? Visibility.Visible : Visibility.Collapsed;
        if (FillOn) PaintBoxBtn.IsChecked = false; // the two region tools are mutually exclusive
        if (FillOn && Painting) Info("Fill: click a side to paint it. Raise Tolerance to include a rough or bumpy surface.");
    }

    /// <summary>
    /// Ignored while a paint job is running. Every press first discards the previous stroke, and
    /// the hit body becomes the selection.
    /// </summary>
    void PaintDown(Ray ray)
    {
        if (_sBusy) return;
        CancelPaintStroke();
        var hit = _scene.Raycast(ray);
        if (hit is null || hit.Node.Mesh is null) return;
        if (!ReferenceEquals(hit.Node, _scene.Selected)) _scene.Selected = hit.Node;
        if (FillOn)
        {
            // Fill paints the side or plane under the click as one paint job.
            var tri = hit.Triangle;
            // Colour and tolerance are copied into locals so the background fill uses the values
            // at click time, not later slider changes.
            var fillColor = _paintColor;
            float tolerance = (float)PaintTolSlider.Value;
            _ = ApplyPaintAsync(hit.Node, (m, b, p) => SculptEngine.FillRegion(m, tri, fillColor, b, tolerance, p),
                $"fill {Hex(fillColor)}");
            return;
        }
        // _pPts keeps the hit as HitPoint returns it, for later mapping by ToScaled. _pTrail keeps
        // the world point and world normal for the overlay.
        _pTarget = hit.Node;
        var sp = HitPoint(hit);
        _pPts.Add(sp);
        _pTrail.Add(new StrokePt(hit.WorldPoint, WorldNormal(hit.Node, sp.N)));
        _pLastWorld = hit.WorldPoint;
        _pStroking = true;
    }

    /// <summary>
    /// During a stroke only the target body is raycast, so the brush never jumps onto another body.
    /// The hover circle still follows even after the point cap is reached.
    /// </summary>
    void PaintMove(Ray ray, bool leftDown)
    {
        if (_sBusy) return;
        // While a stroke is down it stays on its own body; a miss on that body adds nothing.
        if (_pStroking && leftDown && _pTarget is { } blocked)
        {
            var bh = Scene.RaycastNode(blocked, ray);
            if (bh is null) return;
            var sp = HitPoint(bh);
            var tn = new StrokePt(bh.WorldPoint, WorldNormal(blocked, sp.N));
            _pHover = tn;
            if (_pPts.Count >= MaxStrokePoints) return;
            // Spacing is 30% of the brush size with a floor of 0.2. Size 2 gives 0.6, and size 0.5
            // gives 0.15, which is raised to 0.2. Distance is measured from the last recorded
            // point, not the last hover.
            var spacing = MathF.Max((float)PaintSizeSlider.Value * 0.3f, 0.2f);
            if (Vector3.Distance(bh.WorldPoint, _pLastWorld) < spacing) return;
            _pPts.Add(sp);
            _pTrail.Add(tn);
            _pLastWorld = bh.WorldPoint;
            return;
        }
        // Outside a stroke, hover comes from a whole-scene raycast and is null unless a body with
        // a mesh is hit.
        var hit = _scene.Raycast(ray);
        _pHover = hit is { Node.Mesh: not null }
            ? new StrokePt(hit.WorldPoint, WorldNormal(hit.Node, LocalNormal(hit.Node, hit.Triangle, hit.WorldPoint)))
            : null;
    }

    /// <summary>
    /// A release while busy or without an active stroke only clears the stroke.
    /// </summary>
    void PaintUp()
    {
        if (_sBusy) { CancelPaintStroke(); return; }
        if (!_pStroking || _pTarget is not { } target) { CancelPaintStroke(); return; }
        var scale = target.Scale;
        // Stroke points map from world space into the body's scaled frame, the frame the mesh and
        // its colors live in, the same frame the sculpt stroke uses.
        var pts = _pPts.Select(p => ToScaled(p, scale)).ToList();
        // Settings are read at release time; radius is half the size, so size 4 paints with radius
        // 2.
        float size = (float)PaintSizeSlider.Value, strength = (float)PaintStrengthSlider.Value;
        var color = _paintColor;
        float radius = size / 2;
        bool feather = PaintFeatherBox.IsChecked == true;
        // Clearing is safe here because pts is a new list built by ToList. It also removes the
        // trail from the overlay at once.
        CancelPaintStroke();
        _ = ApplyPaintAsync(target,
            (m, b, p) => SculptEngine.Paint(m, pts, radius, strength, color, b, feather, p),
            $"brush {Hex(color)}");
    }

    void CancelPaintStroke() { _pStroking = false; _pPts.Clear(); _pTrail.Clear(); }

    /// <summary>
    /// Returns true when the key was handled. The first Esc cancels a stroke, and a further Esc
    /// switches to Select.
    /// </summary>
    bool PaintKey(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                if (_pStroking) CancelPaintStroke(); else SelectBtn.IsChecked = true;
                return true;
            case Key.OemOpenBrackets:
            case Key.OemCloseBrackets:
                // The size is scaled by 1.15 and rounded to two decimals, with a floor of 0.1. For
                // example, 1.00 becomes 1.15 on ] and 0.87 on [.
                double ratio = e.Key == Key.OemCloseBrackets ? 1.15 : 1 / 1.15;
                PaintSizeSlider.Value = Math.Max(0.1, Math.Round(PaintSizeSlider.Value * ratio, 2));
                return true;
        }
        return false;
    }

    // Apply each job's body scale, run the paint off the UI thread, and reseat the body with the
    // result. Undo puts the old meshes back.
    Task ApplyPaintAsync(SceneNode node, Func<EditMesh, Vector3, IProgress<double>, EditMesh> paint, string what) =>
        ApplyPaintsAsync([(node, paint)], what);

    /// <summary>
    /// Nothing runs if a job is already busy, the list is empty, or any node lacks a mesh. The olds
    /// snapshot keeps mesh, scale, ShapeId and ShapeParams for Undo.
    /// </summary>
    async Task ApplyPaintsAsync(IReadOnlyList<(SceneNode Node, Func<EditMesh, Vector3, IProgress<double>, EditMesh> Paint)> jobs, string what)
    {
        if (_sBusy || jobs.Count == 0 || jobs.Any(j => j.Node.Mesh is null)) return;
        _sBusy = true;
        var olds = jobs.Select(j => (j.Node, Mesh: j.Node.Mesh!, j.Node.Scale, j.Node.ShapeId, j.Node.ShapeParams)).ToList();
        // Each source mesh has its node's scale baked in. That is why Replace later resets Scale
        // to One.
        var srcs = jobs.Select(j => WithScaleApplied(j.Node.Mesh!, j.Node.Scale)).ToList();
        var baseColors = jobs.Select(j => j.Node.Color).ToList();
        Info("Painting in progress. This may take a moment.");
        ShowBusy("Painting...", true);
        try
        {
            var progress = BusyProgress();
            // Time-bounded wait: a paint that runs too long must not hold the app. On timeout the
            // body is left as it was.
            var task = MeshBoolean.RunBig(() =>
            {
                var outs = new List<EditMesh>(jobs.Count);
                for (int i = 0; i < jobs.Count; i++)
                {
                    int k = i;
                    var p = new Progress<double>(f => progress.Report((k + f) / jobs.Count));
                    outs.Add(jobs[i].Paint(srcs[i], baseColors[i], p));
                }
                return outs;
            });
            // After 30 seconds the wait gives up and returns. The background task is not stopped,
            // and its result is never applied; the finally block still clears _sBusy.
            if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(30))) != task)
            {
                Info("Paint was cancelled after 30 seconds. The body was not changed.");
                return;
            }
            var results = await task;
            // The body is reseated as a custom shape holding the supplied mesh.
            void Replace(SceneNode n, (SceneNode N, EditMesh Mesh, Vector3 Scale, string ShapeId, float[]? ShapeParams) o, EditMesh m)
            {
                // The _quickJoin slot, when the node has one, is updated together with the node's
                // mesh, and _editMesh follows if the node is selected.
                if (SlotIndex(n) is int i) _quickJoin[i] = n.Mesh = m; else n.Mesh = m;
                if (ReferenceEquals(n, _scene.Selected)) _editMesh = m;
                // Every Replace marks the node as a custom shape with unit scale. Undo therefore
                // restores Scale and ShapeId explicitly afterwards.
                n.Scale = Vector3.One; n.ShapeId = CustomShapeId; n.ShapeParams = o.ShapeParams; n.Color = o.N.Color;
            }
            void Redo()
            {
                for (int i = 0; i < jobs.Count; i++) Replace(jobs[i].Node, olds[i], results[i]);
                _scene.Reconcile();
                _modeler?.ViewSelectionChanged();
            }
            void Undo()
            {
                for (int i = 0; i < jobs.Count; i++)
                {
                    Replace(jobs[i].Node, olds[i], olds[i].Mesh);
                    jobs[i].Node.Scale = olds[i].Scale; jobs[i].Node.ShapeId = olds[i].ShapeId;
                }
                _scene.Reconcile();
                _modeler?.ViewSelectionChanged();
            }
            // The change is applied once here, and the same closures, sharing one results list, go
            // onto the undo stack.
            Redo();
            string name = jobs.Count == 1 ? jobs[0].Node.Name : $"{jobs.Count} bodies";
            _undo.Push($"Paint {name} ({what})", Redo, Undo);
            Info("Paint done. Painted shapes are multicolor and locked. Clear Paint removes the paint.");
        }
        catch (Exception ex)
        {
            Info("Paint failed. The body was not changed.");
            MessageDialog.Show(this, "Could not paint: " + ex.Message, "Paint");
        }
        finally
        {
            _sBusy = false;
            HideBusy();
        }
    }

    /// <summary>
    /// Only painted mesh nodes under the selected roots are affected.
    /// </summary>
    void ClearPaint_Click(object sender, RoutedEventArgs e)
    {
        var nodes = _scene.SelectedRoots().SelectMany(MeshNodes).Distinct().Where(IsPainted).ToList();
        if (nodes.Count == 0) { Info("The selection has no paint to clear."); return; }
        var painted = nodes.Select(n => n.Mesh!).ToList();
        // Rebuilding from cloned positions and indices drops the vertex colours. The plain meshes
        // share no arrays with the painted ones kept for undo.
        var plain = painted
            .Select((m, i) => WithScaleApplied(new EditMesh((Vector3[])m.Positions.Clone(), (int[])m.Indices.Clone()), nodes[i].Scale))
            .ToList();
        var olds = nodes.Select(n => (n.Scale, n.ShapeId, n.ShapeParams, n.Color)).ToList();
        void Apply(List<EditMesh> meshes)
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                var n = nodes[i];
                if (SlotIndex(n) is int s) _quickJoin[s] = n.Mesh = meshes[i]; else n.Mesh = meshes[i];
                // Apply resets scale, shape id and params, and sets the node colour to
                // ColorFromHex(null); undo then restores the earlier values.
                n.Scale = Vector3.One; n.ShapeId = CustomShapeId; n.ShapeParams = null; n.Color = ColorFromHex(null);
                if (ReferenceEquals(n, _scene.Selected)) _editMesh = meshes[i];
            }
            _scene.Reconcile();
            _modeler?.ViewSelectionChanged();
        }
        Apply(plain);
        _undo.Push("Clear paint " + NamesOf(nodes), () => Apply(plain), () =>
        {
            Apply(painted);
            for (int i = 0; i < nodes.Count; i++)
                (nodes[i].Scale, nodes[i].ShapeId, nodes[i].ShapeParams, nodes[i].Color) = olds[i];
            _scene.Reconcile();
            _modeler?.ViewSelectionChanged();
        });
        Info("Paint cleared. Shapes return to their node color.");
    }

    // Overlay for the renderer: the brush circle and stroke trail, in world space.
    // Off while a paint is being computed.
    List<(Vector3 Color, Vector3[] Lines)> BuildPaintOverlay()
    {
        var list = new List<(Vector3, Vector3[])>();
        // Fill and Box use no brush circle: Fill aims by a click, Box by a rectangle on the canvas.
        if (!Painting || FillOn || BoxOn || _sBusy) return list;
        float size = (float)PaintSizeSlider.Value;
        // One brush circle is drawn at every recorded stroke point. The hover circle appears only
        // when no stroke is down.
        foreach (var sp in _pTrail)
            list.Add((PaintPreview, SculptEngine.PreviewLines(SculptTool.Smooth, BrushShape.Sphere,
                size, size / 2, false, sp.P, sp.N)));
        if (_pHover is { } h && !_pStroking)
            list.Add((PaintPreview, SculptEngine.PreviewLines(SculptTool.Smooth, BrushShape.Sphere,
                size, size / 2, false, h.P, h.N)));
        return list;
    }

    // Work plane: _planeFrame is the grid's world transform; its translation is the origin, its z
    // axis the normal. It starts at the ground plate and a pick sets a new one.
    Vector3 PlaneOrigin => _planeFrame.Translation;

    /// <summary>
    /// TransformNormal ignores the frame's translation, so only its rotation turns UnitZ into the
    /// plane normal.
    /// </summary>
    Vector3 PlaneNormal => Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitZ, _planeFrame));

    static Matrix4x4 FrameFrom(Vector3 origin, Vector3 normal)
    {
        var nz = Vector3.Normalize(normal);
        // Deterministic x for a given normal, continuous enough for everyday tilts between the picks.
        var nx = Vector3.Normalize(Vector3.Cross(MathF.Abs(nz.Z) < 0.9f ? Vector3.UnitZ : Vector3.UnitY, nz));
        var ny = Vector3.Cross(nz, nx);
        // The rows are the frame axes in System.Numerics row-vector order, and the translation is
        // applied after the rotation.
        return new Matrix4x4(nx.X, nx.Y, nx.Z, 0, ny.X, ny.Y, ny.Z, 0, nz.X, nz.Y, nz.Z, 0, 0, 0, 0, 1)
               * Matrix4x4.CreateTranslation(origin);
    }

    void SetPlane(Vector3 origin, Vector3 normal)
    {
        _planeFrame = FrameFrom(origin, normal);
        _gl.GridFrame = _planeFrame;
    }

    void ResetPlane()
    {
        _planeFrame = Matrix4x4.Identity;
        _gl.GridFrame = _planeFrame;
        Info("Work plane reset to the ground plate.");
    }

    /// <summary>
    /// Switching on first turns off ruler, magnet, drawing and edge tools, so a click goes only to
    /// the plane pick. Switching off clears the hover preview.
    /// </summary>
    void SetPlanePicking(bool on)
    {
        if (on)
        {
            SetRuler(false);
            SetMagnet(false);
            SetDrawKind(null);
            SetEdgeOp(null);
            SelectBtn.IsChecked = true;
        }
        _planePicking = on;
        WorkplaneBtn.IsChecked = on;
        if (!on) _gl.PlaneHover = null;
        Info(on ? "Click a face or the plate to set the work plane. Esc cancels." : "Ready");
    }

    // Where the pick lands, and the world normal of what it lands on: a face's normal flipped
    // toward the camera (a pick is about where to set the thing, not which way it points), or the
    // plane's own normal when the picked spot is on the plate itself. Null if the ray hits neither.
    (Vector3 Origin, Vector3 Normal)? TargetPlane(Ray ray)
    {
        var hit = _scene.Raycast(ray);
        if (hit is not null)
        {
            var nw = FaceNormal(hit);
            // A face normal pointing along the ray is flipped, so it faces the camera.
            if (Vector3.Dot(nw, ray.Direction) > 0) nw = -nw;
            return (hit.WorldPoint, nw);
        }
        // Falls back to the current plate, whose normal is used as it is. Rays parallel to the
        // plate, and hits behind the ray origin, return null.
        var n = PlaneNormal;
        float facing = Vector3.Dot(ray.Direction, n);
        if (MathF.Abs(facing) <= 1e-6f) return null;
        // Ray–plane distance: a ray from (0,0,10) along (0,0,-1) meets a plate at the origin with
        // normal Z at facing = -1 and t = -10/-1 = 10, so wp = (0,0,0).
        float t = Vector3.Dot(PlaneOrigin - ray.Origin, n) / facing;
        if (t < 0) return null;
        var wp = ray.Origin + ray.Direction * t;
        Matrix4x4.Invert(_planeFrame, out var fiwInv);
        // The hit is taken into plate coordinates so it can be checked against the grid's
        // half-size in x and y.
        var q = Vector3.Transform(wp, fiwInv);
        if (MathF.Abs(q.X) > _gl.GridHalf || MathF.Abs(q.Y) > _gl.GridHalf) return null;
        return (wp, n);
    }

    void UpdatePlaneHover(Ray ray)
    {
        var t = TargetPlane(ray);
        _gl.PlaneHover = t is { } h ? FrameFrom(h.Origin, h.Normal) : null;
    }

    /// <summary>
    /// A miss leaves picking mode on, so the user can click again.
    /// </summary>
    void PickPlane(Ray ray)
    {
        if (TargetPlane(ray) is { } t)
        {
            SetPlane(t.Origin, t.Normal);
            SetPlanePicking(false);
            Info("Work plane set.");
        }
        else Info("Click a face or the plate to set the work plane. Esc cancels.");
    }

    /// <summary>
    /// Vertices are transformed to world space before the cross product, so the node's scale and
    /// rotation shape the normal. The winding sets its direction, and a near-zero-area triangle
    /// falls back to UnitZ.
    /// </summary>
    static Vector3 FaceNormal(Hit hit)
    {
        var m = hit.Node.Mesh!;
        var ff = hit.Node.WorldMatrix;
        int i = hit.Triangle * 3;
        var a = Vector3.Transform(m.Positions[m.Indices[i]], ff);
        var b = Vector3.Transform(m.Positions[m.Indices[i + 1]], ff);
        var c = Vector3.Transform(m.Positions[m.Indices[i + 2]], ff);
        var nw = Vector3.Cross(b - a, c - a);
        return nw.LengthSquared() > 1e-18f ? Vector3.Normalize(nw) : Vector3.UnitZ;
    }

    /// <summary>
    /// Lazily yields every vertex of the root and its descendants in world space, skipping nodes
    /// without a mesh.
    /// </summary>
    static IEnumerable<Vector3> WorldPoints(SceneNode root) =>
        root.Descendants().Prepend(root)
            .Where(n => n.Mesh != null)
            .SelectMany(n => n.Mesh!.Positions.Select(v => Vector3.Transform(v, n.WorldMatrix)));

    /// <summary>
    /// 0 selects X, 1 selects Y, and any other value, including negative ones, selects Z.
    /// </summary>
    static float AxisOf(Vector3 v, int axis) => axis switch
    {
        0 => v.X,
        1 => v.Y,
        _ => v.Z,
    };
}
