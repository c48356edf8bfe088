using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace lorveTra
{
    // Paint: blending a color onto a body with a smooth gradient between its vertices. Painted
    // shapes are multicolor and locked: the color controls do not change them, and Allow
    // Multicolor stays on. Fill paints just the flat side or plane under the click, with a crisp
    // edge that stops at neighboring faces.
    public partial class MainWindow
    {
        // Combines the visible meshes under the selection; the first selected is the base and gives
        // the result its color.
        private async void Boolean(BoolOp op)
        {
            List<SceneNode> roots = _scene.SelectedRoots();
            List<SceneNode> nodes = roots.SelectMany(MeshNodes).Distinct().Where(n => n.Visible).ToList();
            if (nodes.Count < 2) { Info("Select two or more shapes (Shift+click). The first selected is the base."); return; }
            if (nodes.Any(n => !n.Mesh!.IsClosed())) { Info("Booleans need closed (watertight) shapes; some selected meshes have open edges."); return; }
            List<Slot> slots = SlotsOf(roots);
            Vector3 color = nodes[0].Color;
            List<(EditMesh, Matrix4x4)> inputs = BoolInputs(nodes);
            Info($"{op}...");
            IsEnabled = false;
            ShowBusy($"{op} in progress...", false);
            EditMesh? result = null;
            string? error = null;
            try
            {
                IProgress<double> progress = BusyProgress();
                result = await MeshBoolean.RunBig(() => MeshBoolean.Boolean(inputs, op, progress));
            }
            catch (Exception ex) { error = ex.Message; }
            finally
            {
                HideBusy();
                IsEnabled = true;
            }
            if (error != null) { Info(error); return; }
            if (result == null) { Info("The result is empty."); return; }
            ReplaceWithMesh(slots, result, $"{op} {NamesOf(nodes)}", color, $"{op} {++_counter}", () => nodes.All(_scene.Contains), true);
        }

        private void PaintHelp_Click(object sender, RoutedEventArgs e) => MessageDialog.Show(this, PaintHelpText, "Paint");

        // The fill tolerance row and the Box "cannot be on with Fill" rule follow the Fill toggle.
        private void PaintFill_Changed(object sender, RoutedEventArgs e)
        {
            if (PaintTolPanel is null) return; // while the controls are still being built
            PaintTolPanel.Visibility = FillOn ? Visibility.Visible : Visibility.Collapsed;
            if (FillOn) PaintBoxBtn.IsChecked = false;
            if (FillOn && Painting) Info("Fill: click a side to paint it. Raise Tolerance to include a rough or bumpy surface.");
        }

        private bool Painting => PaintBtn.IsChecked == true;
        private bool FillOn => PaintFillBtn.IsChecked == true;

        private static bool IsPainted(SceneNode n) => n.Mesh?.VertexColors != null;

        // Entering or leaving Paint mode resets the tool: any open stroke is canceled.
        private void PaintModeChanged()
        {
            if (PaintPanel is null) return; // while the controls are still being built
            bool on = Painting;
            PaintPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            CancelPaintStroke();
            _pHover = null;
            if (on) { UpdatePaintChip(); Info("Pick a color, then drag over a body to paint it. Clear Paint removes paint. [ and ] change size."); }
        }

        // Sets the brush color and updates the chip.
        private void SetPaintColor(Vector3 color)
        {
            _paintColor = color;
            UpdatePaintChip();
            Info("Brush color set. Drag over a body to paint it.");
        }

        private void UpdatePaintChip()
        {
            if (PaintColorChip is null) return;
            PaintColorChip.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(ToByte(_paintColor.X), ToByte(_paintColor.Y), ToByte(_paintColor.Z)));
        }

        // Painted shapes stay multicolor: Allow Multicolor is checked and disabled whenever a painted mesh
        // is selected.
        private void UpdatePaintLock()
        {
            if (MulticolorBtn is null || _scene.Selected is null) return;
            bool paintedSel = _scene.SelectedRoots().SelectMany(MeshNodes).Any(IsPainted);
            if (paintedSel) MulticolorBtn.IsChecked = true;
            MulticolorBtn.IsEnabled = !paintedSel;
        }

        // ----- stroke handling (left mouse in Paint mode) -----

        private void PaintDown(Ray ray)
        {
            if (_sBusy) return;
            CancelPaintStroke();
            Hit? h = _scene.Raycast(ray);
            if (h?.Node.Mesh == null) return; // missed, or no mesh
            if (!ReferenceEquals(h.Node, _scene.Selected)) _scene.Selected = h.Node;
            if (FillOn) // one click paints the whole flat side or plane under it, with a crisp edge at the faces around it
            {
                int tri = h.Triangle;
                Vector3 fillColor = _paintColor;
                float tolerance = (float)PaintTolSlider.Value;
                _ = ApplyPaintAsync(h.Node, (m, b, p) => SculptEngine.FillRegion(m, tri, fillColor, b, tolerance, p), "fill " + Hex(fillColor));
                return;
            }
            _pTarget = h.Node;
            StrokePt start = HitPoint(h);
            _pPts.Add(start);
            _pTrail.Add(new StrokePt(h.WorldPoint, WorldNormal(h.Node, start.N)));
            _pLastWorld = h.WorldPoint;
            _pStroking = true;
        }

        private void PaintMove(Ray ray, bool leftDown)
        {
            if (_sBusy) return;
            if (_pStroking && leftDown && _pTarget is { } node)
            {
                Hit? h = Scene.RaycastNode(node, ray);
                if (h is null) return;
                StrokePt pt = HitPoint(h);
                _pHover = new StrokePt(h.WorldPoint, WorldNormal(node, pt.N));
                if (_pPts.Count >= MaxStrokePoints) return; // cap sample points, not the outline
                float spacing = MathF.Max((float)PaintSizeSlider.Value * 0.3f, 0.2f);
                if (Vector3.Distance(h.WorldPoint, _pLastWorld) < spacing) return;
                _pPts.Add(pt);
                _pTrail.Add(_pHover.Value);
                _pLastWorld = h.WorldPoint;
                return;
            }
            Hit? hr = _scene.Raycast(ray);
            _pHover = hr?.Node?.Mesh is null
                ? null
                : new StrokePt(hr.WorldPoint, WorldNormal(hr.Node, LocalNormal(hr.Node, hr.Triangle, hr.WorldPoint)));
        }

        private void PaintUp()
        {
            if (_sBusy) { CancelPaintStroke(); return; }
            if (!_pStroking || _pTarget is not { } node) { CancelPaintStroke(); return; }
            // The paint runs on the mesh with its scale applied, so samples go to scaled units.
            Vector3 sc = node.Scale;
            List<StrokePt> pts = _pPts.Select(p => ToScaled(p, sc)).ToList();
            float size = (float)PaintSizeSlider.Value, strength = (float)PaintStrengthSlider.Value;
            Vector3 color = _paintColor;
            float radius = size / 2f;
            bool feather = PaintFeatherBox.IsChecked == true;
            CancelPaintStroke();
            _ = ApplyPaintAsync(node, (m, b, p) => SculptEngine.Paint(m, pts, radius, strength, color, b, feather, p), "brush " + Hex(color));
        }

        private void CancelPaintStroke() { _pStroking = false; _pPts.Clear(); _pTrail.Clear(); }

        // Esc ends the stroke, or leaves Paint mode; [ and ] shrink and grow the brush.
        private bool PaintKey(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    if (_pStroking) CancelPaintStroke();
                    else SelectBtn.IsChecked = true;
                    return true;
                case Key.OemOpenBrackets:
                case Key.OemCloseBrackets:
                    double factor = e.Key == Key.OemCloseBrackets ? 1.15 : 1.0 / 1.15;
                    PaintSizeSlider.Value = Math.Max(0.1, Math.Round(PaintSizeSlider.Value * factor, 2));
                    return true;
                default:
                    return false;
            }
        }

        // Run the paint off the UI thread on the same busy overlay and executor as the other heavy
        // jobs; the whole batch becomes one undoable step. After 30 seconds the paint is given up
        // and the bodies stay unchanged.
        private Task ApplyPaintAsync(SceneNode node, Func<EditMesh, Vector3, IProgress<double>, EditMesh> paint, string what) =>
            ApplyPaintsAsync([(node, paint)], what);

        private async Task ApplyPaintsAsync(IReadOnlyList<(SceneNode Node, Func<EditMesh, Vector3, IProgress<double>, EditMesh> Paint)> jobs, string what)
        {
            if (_sBusy || jobs.Count == 0 || jobs.Any(j => j.Node.Mesh is null)) return;
            _sBusy = true;
            var olds = jobs.Select(j => (j.Node, j.Node.Mesh!, j.Node.Scale, j.Node.ShapeId, j.Node.ShapeParams)).ToList();
            var srcs = jobs.Select(j => WithScaleApplied(j.Node.Mesh!, j.Node.Scale)).ToList();
            var baseColors = jobs.Select(j => j.Node.Color).ToList();
            Info("Painting in progress. This may take a moment.");
            ShowBusy("Painting...", showProgress: true);
            try
            {
                IProgress<double> progress = BusyProgress();
                Task<List<EditMesh>> work = MeshBoolean.RunBig(() => jobs.Select((j, i) => j.Paint(srcs[i], baseColors[i], progress)).ToList());
                if (await Task.WhenAny(work, Task.Delay(TimeSpan.FromSeconds(30))) != work)
                {
                    Info("Paint was cancelled after 30 seconds. The body was not changed.");
                    return;
                }
                List<EditMesh> results = await work;
                for (int i = 0; i < jobs.Count; i++)
                {
                    jobs[i].Node.Shape = olds[i].Item5 is { } sp && olds[i].Item4 is { } sid
                        ? new NodeShape(sid, results[i], [..sp])
                        : olds[i].Item4 is { } id ? new NodeShape(id, results[i]) : results[i];
                    jobs[i].Node.Scale = Vector3.One;
                }
                string what2 = jobs.Count == 1 ? jobs[0].Node.Name : $"{jobs.Count} bodies";
                _undo.Push($"Paint {what2} ({what})", () => { for (int i = 0; i < jobs.Count; i++) SetMesh(jobs[i].Node, olds[i].Item2, olds[i].Item3, olds[i].Item4, olds[i].Item5, false); },
                                                  () => { for (int i = 0; i < jobs.Count; i++) SetMesh(jobs[i].Node, results[i], Vector3.One, olds[i].Item4, olds[i].Item5, false); });
                Info("Paint done. Painted shapes are multicolor and locked. Clear Paint removes the paint.");
            }
            catch (Exception ex) { Info("Paint failed. The body was not changed."); MessageDialog.Show(this, "Could not paint: " + ex.Message, "Paint"); }
            finally
            {
                _sBusy = false;
                HideBusy();
            }
        }

        // Removes paint from the selected bodies: the paint is stored in the mesh as vertex colors,
        // so each painted mesh returns to its node color. Vertices stay in place.
        private void ClearPaint_Click(object sender, RoutedEventArgs e)
        {
            List<SceneNode> nodes = _scene.SelectedRoots().SelectMany(MeshNodes).Distinct().Where(IsPainted).ToList();
            if (nodes.Count == 0) { Info("The selection has no paint to clear."); return; }
            List<EditMesh> painted = nodes.Select(n => n.Mesh!).ToList(), plain = painted.Select(m => new EditMesh((Vector3[])m.Positions.Clone(), (int[])m.Indices.Clone(), null)).ToList();
            SetMeshes(nodes, plain);
            _undo.Push("Clear paint " + NamesOf(nodes), () => SetMeshes(nodes, painted, false), () => SetMeshes(nodes, plain));
            Info("Paint cleared. Shapes return to their node color.");
        }

        // Puts a mesh back on a body with its scale and creation memory; notify raises the scene's
        // change so the panels and the paint lock follow at once (a history step leaves that to the
        // history's own refresh).
        private void SetMesh(SceneNode node, EditMesh mesh, Vector3 scale, string? shapeId, float[]? shapeParams, bool notify = true)
        {
            node.Shape = new NodeShape(shapeId, mesh, shapeParams);
            node.Scale = scale;
            if (notify) _scene.NotifyChanged();
        }

        // Gives each body the mesh at its index; scale and creation memory stay.
        private void SetMeshes(List<SceneNode> nodes, List<EditMesh> meshes, bool notify = true)
        {
            for (int i = 0; i < nodes.Count; i++) nodes[i].Mesh = meshes[i];
            if (notify) _scene.NotifyChanged();
        }

        // ----- brush preview (shared overlay with sculpt lines) -----

        // Circle outlines on the surface: the brush footprint where it sits, plus the path it has
        // crossed in the current stroke, in world space.
        private List<(Vector3 Color, Vector3[] Lines)> BuildPaintOverlay()
        {
            List<(Vector3 Color, Vector3[] Lines)> probes = [];
            if (!Painting || FillOn || BoxOn || _sBusy) return probes;
            float size = (float)PaintSizeSlider.Value;
            foreach (StrokePt p in _pTrail) probes.Add((PaintPreview, SculptEngine.PreviewLines(SculptTool.Smooth, BrushShape.Sphere, size, size / 2f, false, p.P, p.N)));
            if (_pHover is { } h && !_pStroking) probes.Add((PaintPreview, SculptEngine.PreviewLines(SculptTool.Smooth, BrushShape.Sphere, size, size / 2f, false, h.P, h.N)));
            return probes;
        }

        // ----- work plane -----

        // Work plane: a movable drawing surface, by default the ground plate at z = 0. Picking plants
        // it on a clicked face or on a clicked point of the plate.

        // The work plane's origin point.
        private Vector3 PlaneOrigin => _planeFrame.Translation;

        // The plane's normal: its local Z direction in world space.
        private Vector3 PlaneNormal => Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitZ, _planeFrame));

        // A world-space frame for a plane through a point with a normal: Z along the normal, X and Y in
        // the plane (X is built from world Z, or from world Y when the normal is near vertical).
        private static Matrix4x4 FrameFrom(Vector3 origin, Vector3 normal)
        {
            Vector3 z = Vector3.Normalize(normal);
            Vector3 x = Vector3.Normalize(Vector3.Cross(MathF.Abs(z.Z) < 0.9f ? Vector3.UnitZ : Vector3.UnitY, z));
            Vector3 y = Vector3.Cross(z, x);
            return new Matrix4x4(x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, 0, 0, 0, 1) * Matrix4x4.CreateTranslation(origin);
        }

        // Moves and reorients the plane.
        private void SetPlane(Vector3 origin, Vector3 normal)
        {
            _planeFrame = FrameFrom(origin, normal);
            _gl.GridFrame = _planeFrame;
        }

        // Returns the plane to the ground plate.
        private void ResetPlane()
        {
            _planeFrame = Matrix4x4.Identity;
            _gl.GridFrame = _planeFrame;
            Info("Work plane reset to the ground plate.");
        }

        // Turns plane picking on or off. Picking turns off the ruler, the magnet and the drawing tools.
        private void SetPlanePicking(bool on)
        {
            if (on) { SetRuler(false); SetMagnet(false); SetDrawKind(null); SetEdgeOp(null); SelectBtn.IsChecked = true; }
            _planePicking = on;
            WorkplaneBtn.IsChecked = on;
            if (!on) _gl.PlaneHover = null;
            Info(on ? "Click a face or the plate to set the work plane. Esc cancels." : "Ready");
        }

        // Clicking a face plants the plane on it, facing you; clicking the plate moves the plane to
        // the clicked point.
        private void PickPlane(Ray ray)
        {
            (Vector3 P, Vector3 N)? target = TargetPlane(ray);
            if (target is { } t)
            {
                SetPlane(t.P, t.N);
                SetPlanePicking(false);
                Info("Work plane set.");
                return;
            }
            Info("Click a face or the plate to set the work plane. Esc cancels.");
        }

        // What a click at the cursor would plant on, without changing anything: a face of the model,
        // facing the viewer, else a point on the current plane inside the grid. Null when neither fits.
        private (Vector3 P, Vector3 N)? TargetPlane(Ray ray)
        {
            Hit hit = _scene.Raycast(ray);
            if (hit != null)
            {
                Vector3 n = FaceNormal(hit);
                if (Vector3.Dot(n, ray.Direction) > 0f) n = -n; // face the viewer
                return (hit.WorldPoint, n);
            }
            Vector3 plateNormal = PlaneNormal;
            float denom = Vector3.Dot(ray.Direction, plateNormal);
            if (MathF.Abs(denom) <= 1e-6f) return null;
            float t = Vector3.Dot(PlaneOrigin - ray.Origin, plateNormal) / denom;
            if (t < 0f) return null;
            Vector3 p = ray.Origin + ray.Direction * t;
            Matrix4x4.Invert(_planeFrame, out Matrix4x4 inverse);
            Vector3 plateLocal = Vector3.Transform(p, inverse);
            return MathF.Abs(plateLocal.X) <= _gl.GridHalf && MathF.Abs(plateLocal.Y) <= _gl.GridHalf
                ? (p, plateNormal)
                : null;
        }

        // The outline a click would turn into. A null result clears the preview.
        private void UpdatePlaneHover(Ray ray)
        {
            (Vector3 P, Vector3 N)? plate = TargetPlane(ray);
            _gl.PlaneHover = plate is { } p ? FrameFrom(p.P, p.N) : (Matrix4x4?)null;
        }

        // The world-space normal of the hit triangle; world Z for a degenerate triangle.
        private static Vector3 FaceNormal(Hit hit)
        {
            EditMesh mesh = hit.Node.Mesh!;
            Matrix4x4 world = hit.Node.WorldMatrix;
            int i = hit.Triangle * 3;
            Vector3 a = Vector3.Transform(mesh.Positions[mesh.Indices[i]], world);
            Vector3 b = Vector3.Transform(mesh.Positions[mesh.Indices[i + 1]], world);
            Vector3 c = Vector3.Transform(mesh.Positions[mesh.Indices[i + 2]], world);
            Vector3 n = Vector3.Cross(b - a, c - a);
            return n.LengthSquared() > 1e-18f ? Vector3.Normalize(n) : Vector3.UnitZ;
        }

        // All mesh vertices of a node and its descendants, in world space.
        private static IEnumerable<Vector3> WorldPoints(SceneNode root) =>
            root.Descendants().Prepend(root).Where(n => n.Mesh != null)
                .SelectMany(n => n.Mesh!.Positions.Select(v => Vector3.Transform(v, n.WorldMatrix)));

        // One coordinate of a point: 0 = X, 1 = Y, anything else = Z.
        private static float AxisOf(Vector3 v, int axis) => axis switch
        {
            0 => v.X,
            1 => v.Y,
            _ => v.Z,
        };
    }
}
