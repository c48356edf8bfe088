/*
 * Turns pointer and key input in sculpt mode into body edits, and sends every mesh change through
 * ApplySculptAsync. Mouse moves gather spaced stroke points into _sPts, body-local, alongside
 * world-space _sTrail for the preview. Mouse-up snapshots them in scaled body space together with
 * the slider values and hands a work delegate to ApplySculptAsync. ApplySculptAsync runs the work
 * off the UI thread, trims anything pushed below the grid with KeepAboveGrid and ClipAboveFloor,
 * installs the result with the scale baked in, and pushes undo. _sBusy lets only one edit run at a
 * time, and _sOriginals keeps each body's pre-sculpt state for Restore; text creation and editing
 * push their own undo steps.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Numerics;
using Silk.NET.OpenGL;

namespace lorveTra
{
    public partial class MainWindow : Window
    {
        // === sculpt interaction ===
        /// <summary>Fill-hole mode: click the open hole to cap it (no drag).</summary>
        private void FillHoleAt(Ray ray)
        {
            // The target is the body under the ray, else the current sculpt target, else one taken
            // from the selection.
            var node = ClaimHit(ray)?.Node ?? _sTarget ?? SculptTargetFromSelection();
            if (node?.Mesh == null) { Info("Select a body first, then click on its hole."); return; }
            _sTarget = node;
            // A non-invertible world matrix ends the click without any message.
            if (!Matrix4x4.Invert(node.WorldMatrix, out var inv)) return;
            var sc = SafeScale(node.Scale);
            // Origin and direction go into local space and are then multiplied by the scale,
            // matching the mesh that ApplySculptAsync hands to the work, which has the scale
            // applied; the direction is not renormalised.
            var origin = Vector3.Transform(ray.Origin, inv) * sc;
            var dir = Vector3.TransformNormal(ray.Direction, inv) * sc;
            // Tolerance is half the brush size, e.g. size 4 gives 2.
            float tol = (float)SizeSlider.Value / 2f;
            // computes inline so "No open hole" returns to the user instead of dying as a background fault
            _ = ApplySculptAsync("Fill hole", node, false, (m, _) => SculptEngine.FillHoleAtRay(m, origin, dir, tol));
        }

        private void SculptMove(Ray ray, int x, int y, bool leftDown)
        {
            var tool = CurTool;
            // While an edit runs, moves change nothing, not even the hover preview.
            if (_sBusy) return;
            if (tool == SculptTool.Fix && leftDown && _dragDot >= 0 && _sTarget is SceneNode tn)
            {
                // A dot only follows the pointer after more than 4 pixels of Manhattan movement
                // since the press (dx 3 plus dy 2 is 5, so it moves); if the ray misses the body
                // the dot stays where it was.
                if (Math.Abs(x - _downX) + Math.Abs(y - _downY) > 4)
                    if (Scene.RaycastNode(tn, ray) is Hit h2) _dots[_dragDot] = HitPoint(h2);
                return;
            }
            if (_sStroking && leftDown && _sTarget is SceneNode tgt)
            {
                // A miss keeps the previous end point and hover.
                if (Scene.RaycastNode(tgt, ray) is not Hit h) { return; }
                var local = HitPoint(h);
                _sEnd = local; _sHover = new StrokePt(h.WorldPoint, WorldNormal(tgt, local.N)); // keep tip visibility current
                // Past MaxStrokePoints the end point and hover still update but no more points are
                // stored.
                if (_sPts.Count >= MaxStrokePoints) { return; }
                float size = (float)SizeSlider.Value;
                // Spacing between stored points: push-like tools use a quarter of the size, smooth
                // strokes 40 percent, both at least 0.2, and other tools 1.3 times the size; for
                // size 2 that is 0.5, 0.8 or 2.6, measured in world units from the last stored
                // point.
                float step = SculptEngine.IsPushLike(tool) ? MathF.Max(size * 0.25f, 0.2f)
                           : SmoothStrokeBox.IsChecked == true ? MathF.Max(size * 0.4f, 0.2f) : size * 1.3f;
                if (Vector3.Distance(h.WorldPoint, _sLastWorld) < step) { return; }
                // _sPts gets the body-local point and _sTrail the world point with its normal, so
                // the two lists stay the same length; _sHover was set just above, so the
                // null-forgiving read holds.
                _sPts.Add(local); _sTrail.Add(_sHover!.Value); _sLastWorld = h.WorldPoint;
                return;
            }
            // Outside a stroke the hover is raycast against the whole scene, so any body can show
            // the brush tip.
            var target = _scene.Raycast(ray);
            _sHover = target?.Node?.Mesh is null ? null
                : new StrokePt(target.WorldPoint, WorldNormal(target.Node!, LocalNormal(target.Node!, target.Triangle, target.WorldPoint)));
        }

        private void SculptUp(int x, int y)
        {
            // Releasing during a running edit only drops the stroke.
            if (_sBusy) { CancelStroke(); return; }
            var tool = CurTool;
            if (tool == SculptTool.Fix)
            {
                bool dragged = _dragDot >= 0; _dragDot = -1;
                // Releasing after a dot drag only ends the drag; a click with 4 pixels of movement
                // or less adds a new dot where the ray hits.
                if (dragged || Math.Abs(x - _downX) + Math.Abs(y - _downY) > 4) return;
                if (ClaimHit(_gl.ScreenRay(x, y)) is Hit h) _dots.Add(HitPoint(h));
                return;
            }
            if (!_sStroking || _sTarget is not SceneNode node) { CancelStroke(); return; }
            // The points are copied so the edit works on its own list, independent of later
            // changes to the stroke state.
            var ptsRaw = _sPts.ToList();
            // A drag shorter than one spacing step stores only its first point, so the end point
            // is appended to give the tool two points.
            if (_sEnd is { } e && ptsRaw.Count == 1 && Vector3.Distance(e.P, ptsRaw[0].P) > 0f) { ptsRaw.Add(e); }
            // The add flag and tool are read before CancelStroke.
            bool add = _sAdd;
            var tool2 = CurTool;
            CancelStroke();
            var scale = node.Scale;
            // Points go into scaled body space, the same space as the mesh the work will receive.
            var scaledPts = ptsRaw.Select(p => ToScaled(p, scale)).ToList();
            var opts = new SculptOptions(CurShape, (float)SizeSlider.Value, (float)DepthSlider.Value,
                (float)StrengthSlider.Value, add, SmoothStrokeBox.IsChecked == true); // captured now, not by the async lambda
            // Tools that report progress run staged so the busy panel shows their progress.
            _ = ApplySculptAsync(SculptEngine.Label(tool2), node, SculptEngine.ReportsProgress(tool2),
                (m, ct) => SculptEngine.Run(tool2, m, scaledPts, opts, ct));
        }

        /// <summary>Returns the index of a dot near the ray inside the target's screen-space size, or -1.</summary>
        private int DotAt(Ray ray)
        {
            if (_sTarget is not SceneNode n) return -1;
            var m = n.WorldMatrix;
            // Pick radius is 1.3 times half the dot size plus 1 percent of the camera distance;
            // dot size 2 at distance 100 gives 1.3 plus 1, so 2.3.
            float slop = (float)DotSlider.Value * 0.5f * 1.3f + _gl.CameraDistance * 0.01f;
            int best = -1; float bestD = slop;
            var dir = Vector3.Normalize(ray.Direction);
            for (int i = 0; i < _dots.Count; i++)
            {
                // Dots are stored in body-local space and moved to world space for the test.
                var to = Vector3.Transform(_dots[i].P, m) - ray.Origin;
                // Dots behind the ray origin are skipped.
                if (Vector3.Dot(to, dir) < 0) continue;
                // With a unit direction, the cross product length is the dot's perpendicular
                // distance from the ray; the nearest dot inside the radius wins.
                float d = Vector3.Cross(dir, to).Length();
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Returns true when the key was handled; false lets the caller process it.
        /// </summary>
        private bool SculptKey(KeyEventArgs e)
        {
            var tool = CurTool;
            switch (e.Key)
            {
                case Key.Escape:
                    if (_sStroking) CancelStroke(); else SelectBtn.IsChecked = true;
                    return true;
                case Key.OemOpenBrackets:
                case Key.OemCloseBrackets:
                    // Brackets resize the dot size in Fix mode and the brush size otherwise.
                    var slider = tool == SculptTool.Fix ? DotSlider : SizeSlider;
                    double k = e.Key == Key.OemCloseBrackets ? 1.15 : 1 / 1.15;
                    // Each press scales by 15 percent, rounds to two decimals and never goes below
                    // 0.1; 2 becomes 2.3 upward or 1.74 downward.
                    slider.Value = Math.Max(0.1, Math.Round(slider.Value * k, 2));
                    return true;
                case Key.Back:
                    // Backspace removes the last dot only in Fix mode; in other tools it falls
                    // through and is reported as unhandled.
                    if (tool == SculptTool.Fix) { if (_dots.Count > 0) _dots.RemoveAt(_dots.Count - 1); return true; }
                    break;
                case Key.Enter:
                    if (tool == SculptTool.Fix) { ApplyFix(1.0f); return true; }
                    break;
            }
            return false;
        }

        private void LastDot_Click(object s, RoutedEventArgs e) { if (_dots.Count > 0) _dots.RemoveAt(_dots.Count - 1); }
        private void ClearDots_Click(object s, RoutedEventArgs e) => _dots.Clear();

        /// <summary>Tag carries the strength fraction; "custom" reads the FixCustomBox percentage.</summary>
        private void SculptFix_Click(object sender, RoutedEventArgs e)
        {
            // A sender without a string Tag counts as full strength.
            string tag = (sender as FrameworkElement)?.Tag as string ?? "1";
            float strength;
            if (tag == "custom")
            {
                // The custom box is read in the current culture with a trailing percent sign
                // removed; unreadable text becomes 50, and the clamp maps "150%" to 1.0 and "25"
                // to 0.25.
                if (!float.TryParse(FixCustomBox.Text.Trim().TrimEnd('%'), NumberStyles.Float,
                        CultureInfo.CurrentCulture, out float pct)) pct = 50f;
                strength = Math.Clamp(pct, 1f, 100f) / 100f;
            }
            else strength = float.Parse(tag, CultureInfo.InvariantCulture);
            ApplyFix(strength);
        }

        private void ApplyFix(float strength)
        {
            var node = _sTarget ?? SculptTargetFromSelection();
            if (node == null) { Info("Click on a body to choose what to fix first."); return; }
            // The fix needs at least 3 dots around the bump.
            if (_dots.Count < 3) { Info("Place at least 3 dots around the bump."); return; }
            var scale = node.Scale;
            // Dots go into scaled body space to match the mesh the work receives.
            var scaled = _dots.Select(d => ToScaled(d, scale)).ToList();
            float dotSize = (float)DotSlider.Value;
            // computes inline so failures (e.g. "Fix did not change the shape.") return to the
            // user with the body untouched, instead of dying as a background fault
            _ = ApplySculptAsync("Fix surface", node, true, (m, p) => SculptEngine.FixSurface(m, scaled, dotSize, strength, p));
        }

        /// <summary>Keeps the on-screen dots on the displayed node when its scale is baked into
        /// the mesh (bake) or taken back out of it.</summary>
        private void RescaleDots(SceneNode node, Vector3 scale, bool bake)
        {
            // Only the current target's dots are adjusted; a unit scale leaves them as they are.
            if (!ReferenceEquals(node, _sTarget) || scale == Vector3.One) return;
            for (int i = 0; i < _dots.Count; i++)
            {
                var d = _dots[i];
                if (bake) { _dots[i] = ToScaled(d, scale); continue; }
                // Taking the scale out divides positions by it and multiplies normals by it, then
                // renormalises; a normal that collapses keeps its old direction.
                var sv = SafeScale(scale);
                var wn = d.N * sv;
                _dots[i] = new StrokePt(d.P / sv, wn.LengthSquared() > 1e-18f ? Vector3.Normalize(wn) : d.N);
            }
        }

        /// <summary>Runs the edit off the UI thread; the viewport stays responsive while it works.
        /// Staged runs report their progress in the busy panel.</summary>
        private async Task ApplySculptAsync(string label, SceneNode node, bool staged, Func<EditMesh, IProgress<double>?, EditMesh> work)
        {
            // Returns before setting _sBusy, so a refused call leaves the busy state alone.
            if (_sBusy || node.Mesh is not EditMesh oldMesh) return;
            _sBusy = true;
            // The old mesh, scale and shape data are kept for undo and for the first-sculpt
            // record.
            var oldScale = node.Scale; var oldId = node.ShapeId; var oldParams = node.ShapeParams;
            // The work runs on a copy with the scale applied; the result replaces the mesh with
            // unit scale.
            var src = WithScaleApplied(oldMesh, oldScale);
            Info("Sculpting: " + label + " in progress. This may take a moment.");
            ShowBusy("Sculpting: " + label + "...", staged);
            // The catch blocks hide the busy panel before their modal dialog, and finally calls
            // HideBusy again with the same flag.
            bool busyShown = true;
            try
            {
                var progress = staged ? BusyProgress() : null;
                // The await resumes on the UI thread, so the node changes below run there.
                var result = await MeshBoolean.RunBig(() => work(src, progress));
                bool cut;
                // BakedWorld leaves out the scale because the result already carries it.
                result = KeepAboveGrid(BakedWorld(node), src, result, out cut);
                // TryAdd keeps only the first entry per body, so Restore returns to the shape from
                // before any sculpting.
                _sOriginals.TryAdd(node, (oldMesh, oldScale, oldId, oldParams)); // first sculpt per body holds the pristine shape
                node.Mesh = result; node.Scale = Vector3.One; node.ResetForEdit();
                RelocateStencil(node, src, result);
                // The dots get the scale that has just moved into the mesh, so they stay on the
                // displayed surface.
                RescaleDots(node, oldScale, bake: true);
                // Undo puts back the old mesh, scale and shape data; redo puts back the result
                // with unit scale and, as the apply did, without the shape data.
                _undo.Push(label + " " + node.Name,
                           () => { node.Mesh = oldMesh; node.Scale = oldScale; node.RestoreShapeData(oldId, oldParams); },
                           () => { node.Mesh = result; node.Scale = Vector3.One; node.ResetForEdit(); });
                Info(cut ? label + " done. Anything that went below the grid was cut off at it." : label + " done.");
            }
            catch (InvalidOperationException inv) when (inv.Message.StartsWith("No open hole"))
            {
                Info(inv.Message + " The body was not changed.");
                HideBusy(ref busyShown);
                MessageDialog.Show(this, "No hole found there. Click on an open hole in the body (the gap itself or its edge) and try again. The body was not changed.", "Fill hole");
            }
            catch (InvalidOperationException inv)
            {
                Info(inv.Message + " The body was not changed.");
                HideBusy(ref busyShown);
                MessageDialog.Show(this, label + " was not applied: " + inv.Message + "\n\nThe body was not changed.", label);
            }
            catch (Exception ex)
            {
                Info("Sculpt failed. The body was not changed.");
                HideBusy(ref busyShown);
                MessageDialog.Show(this, "Could not " + label.ToLowerInvariant() + ": " + ex.Message + "\n\nThe body must be a closed (watertight) mesh for Carve and Add.", "Sculpt");
            }
            finally { HideBusy(ref busyShown); _sBusy = false; }
        }

        /// <summary>
        /// An edit rebuilds the triangles, so a texture side picked on the body moves to the
        /// result's triangle nearest the centre of the picked one; source and result share the
        /// scaled body space. Nothing is picked when the result has no triangles.
        /// </summary>
        private void RelocateStencil(SceneNode node, EditMesh source, EditMesh result)
        {
            if (!ReferenceEquals(node, _pickedNode) || _pickedTri < 0 || _pickedTri * 3 + 2 >= source.Indices.Length) return;
            static Vector3 Centre(EditMesh m, int t) =>
                (m.Positions[m.Indices[t * 3]] + m.Positions[m.Indices[t * 3 + 1]] + m.Positions[m.Indices[t * 3 + 2]]) / 3f;
            var at = Centre(source, _pickedTri);
            int best = -1; float bestD = float.MaxValue;
            for (int t = 0; t < result.Indices.Length / 3; t++)
            {
                float d = Vector3.DistanceSquared(Centre(result, t), at);
                if (d < bestD) { bestD = d; best = t; }
            }
            _pickedMesh = result; _pickedVersion = result.Version; _pickedTri = best;
        }

        /// <summary>
        /// With System.Numerics row vectors, the rotation applies first, then the position, then
        /// the parent transform; the scale is left out.
        /// </summary>
        private static Matrix4x4 BakedWorld(SceneNode node) =>
            Matrix4x4.CreateFromQuaternion(node.Rotation) *
            Matrix4x4.CreateTranslation(node.Position) *
            (node.Parent?.WorldMatrix ?? Matrix4x4.Identity);

        /// <summary>Keeps sculpt edits from reaching further below the grid than the body
        /// already did; anything that does is cut off.</summary>
        private static EditMesh KeepAboveGrid(Matrix4x4 world, EditMesh before, EditMesh after, out bool cutOff)
        {
            cutOff = false;
            // That column is how local X, Y and Z feed world height; if it is zero every vertex
            // has the same height.
            if (new Vector3(world.M13, world.M23, world.M33).LengthSquared() < 1e-12f) return after; // grid-parallel plane
            float floor = 0f; // the grid, or the mesh's own lowest vertex if it already reaches below
            // The floor is 0 or the lowest vertex before the edit, if lower; a body reaching down
            // to -2 gets floor -2, and one resting at 5 gets 0.
            foreach (var p in before.Positions) floor = MathF.Min(floor, Vector3.Transform(p, world).Z);
            // A 0.001 margin lets vertices sit at the floor without causing a cut.
            if (!after.Positions.Any(p => Vector3.Transform(p, world).Z < floor - 0.001f)) return after;
            cutOff = true;
            // subtract a box under the floor first so a closed body stays closed;
            // the plain clip below is the fallback
            if (after.IsClosed()  && Matrix4x4.Invert(world, out var inv))
                try
                {
                    var lp = after.Positions.Select(p => Vector3.Transform(p, world)).ToList();
                    var lo = new Vector3(lp.Min(p => p.X), lp.Min(p => p.Y), lp.Min(p => p.Z));
                    var hi = new Vector3(lp.Max(p => p.X), lp.Max(p => p.Y), lp.Max(p => p.Z));
                    // The box margin is 10 percent of the world-space bounds diagonal, but at
                    // least 1: a diagonal of 30 gives 3, and one of 5 gives 1.
                    float pad = MathF.Max(1f, (hi - lo).Length() * 0.1f);
                    // The unit box is centred on the origin: it is scaled and moved to span the
                    // padded x/y bounds, from a pad below the lowest point up to the floor.
                    var slab = EditMesh.CreateBox(1, 1f);
                    var boxVerts = slab.Positions.Select(p => (p + new Vector3(0.5f)) * new Vector3(hi.X - lo.X + 2 * pad, hi.Y - lo.Y + 2 * pad, floor - lo.Z + pad) + (lo - new Vector3(pad))).ToArray();
                    // The subtraction runs in world space, so its positions are mapped back
                    // through the inverse below; vertex colors are carried along.
                    var cut = MeshBoolean.Boolean(new[] { (after, world), (new EditMesh(boxVerts, slab.Indices), Matrix4x4.Identity) }, BoolOp.Subtract);
                    // An empty subtraction result falls through to the clip.
                    if (cut is { Indices.Length: > 0 })
                        return new EditMesh(cut.Positions.Select(p => Vector3.Transform(p, inv)).ToArray(), cut.Indices, cut.VertexColors);
                }
                catch (InvalidOperationException) { } // CSG refused; plain chop below
            // Heights are measured from the floor, so the clip cuts at the floor and not at the
            // grid when the body already reached lower.
            return ClipAboveFloor(after, p => Vector3.Transform(p, world).Z - floor);
        }

        /// <summary>Cuts a mesh at height 0 along its edges; faces entirely below disappear and
        /// faces crossing the cut are trimmed to the part above it.</summary>
        private static EditMesh ClipAboveFloor(EditMesh m, Func<Vector3, float> height)
        {
            // Cut vertices are appended to copies of the position and color lists, so the original
            // indices stay valid.
            var pos = new List<Vector3>(m.Positions);
            var col = m.VertexColors is null ? null : new List<Vector3>(m.VertexColors);
            var h = pos.Select(height).ToList();
            // Keyed by the sorted vertex pair, so two triangles sharing a crossing edge reuse one
            // cut vertex and stay joined.
            var cuts = new Dictionary<(int, int), int>();
            int Cross(int a, int p)
            {
                var key = a < p ? (a, p) : (p, a);
                if (cuts.TryGetValue(key, out int found)) return found;
                // The fraction is measured from the lower-indexed end: heights 2 and -1 give 2/3,
                // a point at height 0. The clamp holds it on the edge despite rounding, and the
                // new height 0 keeps h parallel to pos.
                float s = Math.Clamp(h[key.Item1] / (h[key.Item1] - h[key.Item2]), 0f, 1f);
                pos.Add(Vector3.Lerp(pos[key.Item1], pos[key.Item2], s)); h.Add(0f);
                col?.Add(Vector3.Lerp(col[key.Item1], col[key.Item2], s));
                return cuts[key] = pos.Count - 1;
            }
            var kept = new List<int>(); var ring = new List<int>(4);
            for (int i = 0; i < m.Indices.Length; i += 3)
            {
                ring.Clear();
                for (int j = 0; j < 3; j++)
                {
                    int a = m.Indices[i + j], p = m.Indices[i + (j + 1) % 3];
                    // Vertices within 0.0001 below zero still count as above.
                    bool aAbove = h[a] >= -0.0001f, pAbove = h[p] >= -0.0001f;
                    // Walking the three edges keeps the corners above plus the crossing points:
                    // all above gives a triangle, one corner below a quad, two below a smaller
                    // triangle, all below nothing.
                    if (aAbove) ring.Add(a);
                    if (aAbove != pAbove) ring.Add(Cross(a, p));
                }
                // The ring is fanned from its first vertex, so a quad becomes two triangles.
                for (int k = 1; k + 1 < ring.Count; k++) { kept.Add(ring[0]); kept.Add(ring[k]); kept.Add(ring[k + 1]); }
            }
            // An empty result throws InvalidOperationException, which ApplySculptAsync reports
            // with the body unchanged.
            if (kept.Count == 0) throw new InvalidOperationException("Nothing would be left above the grid.");
            var map = new Dictionary<int, int>();
            var outPos = new List<Vector3>(); var outCol = col is null ? null : new List<Vector3>();
            // Only vertices still used are copied, renumbered in order of first use.
            for (int i = 0; i < kept.Count; i++)
            {
                if (!map.TryGetValue(kept[i], out int ni)) { map[kept[i]] = ni = outPos.Count; outPos.Add(pos[kept[i]]); outCol?.Add(col![kept[i]]); }
                kept[i] = ni;
            }
            return new EditMesh(outPos.ToArray(), kept.ToArray(), outCol?.ToArray());
        }

        private void SculptRestore_Click(object sender, RoutedEventArgs e)
        {
            var node = _sTarget ?? SculptTargetFromSelection();
            if (node?.Mesh == null) { Info("Select a body to restore first."); return; }
            // Restore needs a record from a previous sculpt; the entry is not removed, so a later
            // restore returns to the same shape.
            if (!_sOriginals.TryGetValue(node, out var orig)) { Info("This body has not been sculpted yet."); return; }
            // The current state is kept so the restore itself can be undone.
            var cur = (node.Mesh, node.Scale, node.ShapeId, node.ShapeParams);
            void Apply((EditMesh Mesh, Vector3 Scale, string ShapeId, float[] ShapeParams) s)
            {
                node.Mesh = s.Mesh; node.Scale = s.Scale; node.RestoreShapeData(s.ShapeId, s.ShapeParams);
            }
            Apply(orig); // back to its origin
            _undo.Push("Restore " + node.Name, () => Apply(cur), () => Apply(orig));
            Info("Body restored to its original shape.");
        }

        // === drawing ===
        /// <summary>Stroke preview: the finished stroke echoed as overlapping tools. The tip is drawn by the main path.</summary>
        private List<(Vector3, Vector3[])> BuildSculptOverlay()
        {
            var list = new List<(Vector3, Vector3[])>();
            // While not sculpting or while an edit runs, nothing is drawn.
            if (!Sculpting || _sBusy) return list;
            var tool = CurTool;
            float size = (float)SizeSlider.Value, depth = (float)DepthSlider.Value;
            if (tool == SculptTool.Fix)
            {
                var node = _sTarget;
                float ds = (float)DotSlider.Value;
                if (node is not null)
                {
                    var m = node.WorldMatrix;
                    // Dots are moved to world space with world normals for drawing.
                    var wd = _dots.Select(d => new StrokePt(Vector3.Transform(d.P, m), WorldNormal(node, d.N))).ToList();
                    foreach (var d in wd)
                        list.Add((SculptRed, SculptEngine.PreviewLines(SculptTool.Smooth, BrushShape.Sphere, ds, ds / 2f, false, d.P, d.N))); // echo of each dab
                    if (wd.Count >= 3)
                    {
                        // OrderDots returns an order over the dot indices and a normal; the loop
                        // joins the dots in that order.
                        var o = SculptEngine.OrderDots(wd);
                        var pts = o.Pts.Select(q => wd[q.Item1].P + o.N * 0.05f).ToList(); // lifted off the dimple so nothing hides
                        var segs = new List<Vector3>();
                        // The modulo links the last point back to the first.
                        for (int i = 0; i < pts.Count; i++) { segs.Add(pts[i]); segs.Add(pts[(i + 1) % pts.Count]); } // closed loop
                        list.Add((SculptRed, segs.ToArray()));
                    }
                }
                // The hover dot is hidden while a dot is being dragged.
                if (_sHover is { } fhv && _dragDot < 0)
                    list.Add((SculptRed, SculptEngine.PreviewLines(SculptTool.Smooth, BrushShape.Sphere, ds, ds / 2f, false, fhv.P, fhv.N)));
                return list;
            }
            if (_sStroking)
            {
                foreach (var p in _sTrail)
                    list.Add((_sAdd ? SculptGreen : SculptRed, SculptEngine.PreviewLines(tool, CurShape, size, depth, _sAdd, p.P, p.N)));
            }
            else if (_sHover is { } h)
            {
                var sign = EffectiveAdd(GlHost.ShiftDown);
                list.Add((sign ? SculptGreen : SculptRed, SculptEngine.PreviewLines(tool, CurShape, size, depth, sign, h.P, h.N)));
            }
            return list;
        }

        private Vector3 NewShapeColor()
        {
            // With random colors, the palette is used in turn and wraps back to the first entry.
            if (!_settings.RandomShapeColors) return _settings.ShapeColor;
            var c = AppSettings.ShapePalette[_shapePaletteIndex];
            _shapePaletteIndex = (_shapePaletteIndex + 1) % AppSettings.ShapePalette.Length;
            return c;
        }

        private void Settings_Click(object s, RoutedEventArgs e)
        {
            // The dialog edits a clone, so cancelling leaves the current settings untouched.
            var dlg = new SettingsDialog(this, _settings.Clone());
            if (dlg.ShowDialog() != true || dlg.Result == null) return;
            _settings = dlg.Result;
            // A failed save is reported, but the new settings are still applied for this session.
            try { _settings.Save(); } catch (Exception ex) { Fail("Could not save settings", ex); }
            _darkTheme = _settings.DarkTheme;
            ApplyTheme();
            // A value not in the list gives index -1, which clears the selection.
            SnapBox.SelectedIndex = Array.IndexOf(AppSettings.SnapSteps, _settings.SnapStep);
            _gl.SetGridSize(_settings.GridSize);
            if (_gridSizeBox != null) _gridSizeBox.SelectedIndex = Array.IndexOf(AppSettings.GridSizes, _settings.GridSize);
        }

        private async void Text_Click(object sender, RoutedEventArgs e)
        {
            // Plane picking ends before the dialog opens.
            if (_planePicking) SetPlanePicking(false);
            var options = TextDialog.Ask(this);
            if (options == null) return;
            var mesh = await BuildTextMesh(options);
            // With no mesh, no node is added.
            if (mesh == null) return;
            var node = new SceneNode { Name = TextNodeName(options), Mesh = mesh, TextSpec = options };
            var (tlo, thi) = PositionBounds(mesh.Positions);
            var spot = TextSpot(tlo, thi);
            // TextSpot places it from the mesh bounds; Z 0 is from the code.
            node.Position = new System.Numerics.Vector3(spot.X, spot.Y, 0); // letters rest on the grid
            _counter++;
            _scene.Add(node);
            _scene.Selected = node;
            // Undo removes the node; redo adds it back and selects it.
            _undo.Push($"Add {node.Name} at {Vec(node.Position)} mm", () => _scene.Remove(node), () => { _scene.Add(node); _scene.Selected = node; });
            StatusText.Text = $"{node.Name}: {mesh.TriangleCount:N0} triangles";
        }

        private async void EditText_Click(object? sender, RoutedEventArgs e)
        {
            var node = _scene.Selected;
            if (node?.TextSpec is not TextOptions current)
            {
                MessageDialog.Show(this, "Select a text shape first, then choose Edit Text.", "Edit Text");
                return;
            }
            var options = TextDialog.Ask(this, current);
            // Cancelling or returning equal options changes nothing.
            if (options == null || options == current) return;
            var mesh = await BuildTextMesh(options);
            if (mesh == null) return;
            var oldMesh = node.Mesh; var oldSpec = node.TextSpec;
            // The name only follows the new text if it is still the one generated from the old
            // text; a name the user changed is kept.
            var oldName = node.Name; var newName = node.Name == TextNodeName(current) ? TextNodeName(options) : node.Name;
            // Mesh, spec and name are set together so undo and redo swap the same three values.
            void ApplyText(EditMesh? m, TextOptions? spec, string name) { node.Mesh = m; node.TextSpec = spec; node.Name = name; }
            ApplyText(mesh, options, newName); // keeps placement, color, and sculpt settings
            _undo.Push("Edit text " + node.Name, () => ApplyText(oldMesh, oldSpec, oldName), () => ApplyText(mesh, options, newName));
            StatusText.Text = $"{node.Name}: {mesh.TriangleCount:N0} triangles";
        }
    }
}
