/*
 * Drives the sculpt and texture modes of the main window. Mouse moves grow a stroke of surface
 * points or drag fix dots, and mouse up or a key sends the stroke or dots to SculptEngine through
 * ApplySculptAsync. That method runs the work on a copy of the mesh with the node scale applied,
 * then swaps in the result, keeps the first original for Restore and pushes undo and redo steps.
 * The _sBusy flag gates input and the overlay while a job runs. The overlay builders turn the
 * current dots, stroke trail, hover point or picked texture region into coloured line segments for
 * drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using static System.MathF;

namespace lorveTra
{
    public partial class MainWindow : Window
    {
        // === Sculpt mode: move updates the hover brush; drag accumulates stamps; mouse up applies ===

        private void SculptMove(Ray ray, int x, int y, bool leftDown)
        {
            SculptTool tool = CurTool;

            // While a sculpt job runs, moves are ignored, so the stroke and dots cannot change
            // under it.
            if (_sBusy) return;

            // Surface fix: drag a dot to move it.
            if (tool == SculptTool.Fix && leftDown && _dragDot >= 0)
            {
                SceneNode fixNode = _sTarget;
                if (fixNode != null)
                {
                    // A drag only moves the dot once the pointer has travelled more than 4 pixels
                    // (Manhattan distance) from the press, so a plain click does not nudge it.
                    if (Math.Abs(x - _downX) + Math.Abs(y - _downY) > 4)
                    {
                        Hit hit = Scene.RaycastNode(fixNode, ray);
                        if (hit != null) _dots[_dragDot] = HitPoint(hit);
                    }
                    return;
                }
            }

            if (_sStroking && leftDown && _sTarget != null)
            {
                SceneNode node = _sTarget;
                Hit hit = Scene.RaycastNode(node, ray);
                if (hit == null) return;
                StrokePt onNode = HitPoint(hit);
                // _sEnd and the hover point follow every move, even when no point is added, so
                // SculptUp can still add the release point to a one-point stroke.
                _sEnd = onNode;
                _sHover = new StrokePt(hit.WorldPoint, WorldNormal(node, onNode.N));

                // Cap the stroke so every finalize, bake and undo snapshot stays bounded.
                if (_sPts.Count >= MaxStrokePoints) return;
                float size = (float)SizeSlider.Value;
                // Points are dropped until the brush moves a tool-dependent distance. For size 2,
                // push-like tools use 0.5, smooth strokes use 0.8 and other tools use 2.6; the 0.2
                // floor applies only to the first two.
                float spacing = SculptEngine.IsPushLike(tool)
                    ? MathF.Max(size * 0.25f, 0.2f)
                    : (SmoothStrokeBox.IsChecked == true ? MathF.Max(size * 0.4f, 0.2f) : size * 1.3f);
                if (Vector3.Distance(hit.WorldPoint, _sLastWorld) < spacing) return;
                _sPts.Add(onNode);
                _sTrail.Add(_sHover.Value);
                _sLastWorld = hit.WorldPoint;
                return;
            }

            // Outside a stroke, the hover brush follows whatever mesh the ray hits in the whole
            // scene, and is null when the hit has no mesh.
            Hit h = _scene.Raycast(ray);
            _sHover = h?.Node?.Mesh == null ? null
                : new StrokePt(h.WorldPoint, WorldNormal(h.Node, LocalNormal(h.Node, h.Triangle, h.WorldPoint)));
        }

        private void SculptUp(int x, int y)
        {
            // A release during a running job only drops the stroke state; it never starts a second
            // job.
            if (_sBusy) { CancelStroke(); return; }

            if (CurTool == SculptTool.Fix)
            {
                bool moved = _dragDot >= 0;
                _dragDot = -1;
                // A release that ends a dot drag, or that comes after more than 4 pixels of
                // movement, places no new dot; only a still click adds one.
                if (moved || Math.Abs(x - _downX) + Math.Abs(y - _downY) > 4) return;

                Hit hit = ClaimHit(_gl.ScreenRay(x, y));
                if (hit != null) _dots.Add(HitPoint(hit));
                return;
            }

            if (!_sStroking || _sTarget == null) { CancelStroke(); return; }

            // The points and the add flag are copied before CancelStroke runs, so the job uses the
            // stroke as it was at release.
            List<StrokePt> pts = _sPts.ToList();
            // A drag shorter than the spacing leaves one point. If the release point differs from
            // it, the release point is appended so the stroke has a direction.
            if (_sEnd is StrokePt end && pts.Count == 1 && Vector3.Distance(end.P, pts[0].P) > 0f) pts.Add(end);

            bool add = _sAdd;
            SculptTool tool = CurTool;
            CancelStroke();   // clear the overlay while the work runs

            // The work runs on the mesh with the node scale applied, so the stroke is scaled to match.
            SceneNode node = _sTarget;
            Vector3 scale = node.Scale;
            List<StrokePt> scaled = pts.Select(p => ToScaled(p, scale)).ToList();

            SculptOptions opts = new SculptOptions(CurShape, (float)SizeSlider.Value,
                (float)DepthSlider.Value, (float)StrengthSlider.Value, add, SmoothStrokeBox.IsChecked == true);

            // The returned task is not awaited, so this returns at once; _sBusy keeps further
            // input out until the job ends.
            ApplySculptAsync(SculptEngine.Label(tool), node, SculptEngine.ReportsProgress(tool),
                (m, p) => SculptEngine.Run(tool, m, scaled, opts, p));
        }

        // Pick the dot the cursor is on, for moving.
        private int DotAt(Ray ray)
        {
            SceneNode node = _sTarget;
            if (node == null) return -1;
            Matrix4x4 worldToLocal = node.WorldMatrix;
            // The pick radius is 65% of the dot size plus 1% of the camera distance. For dot size
            // 2 and distance 10, that is 1.3 + 0.1 = 1.4.
            float reach = (float)DotSlider.Value * 0.5f * 1.3f + _gl.CameraDistance * 0.01f;
            int best = -1;
            float bestD = reach;
            Vector3 d = Vector3.Normalize(ray.Direction);
            for (int i = 0; i < _dots.Count; i++)
            {
                // Each dot is transformed by the node's WorldMatrix and taken relative to the ray
                // origin.
                Vector3 w = Vector3.Transform(_dots[i].P, worldToLocal) - ray.Origin;
                // Dots behind the ray origin are skipped.
                if (Vector3.Dot(w, d) < 0) continue;
                // With d normalised, the cross product length is the perpendicular distance from
                // the dot to the ray line; the nearest dot within reach wins, or -1 if none is.
                float dist = Vector3.Cross(d, w).Length();
                if (dist < bestD) { bestD = dist; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Returns true when the key was used by sculpt mode. Back and Enter are only taken with
        /// the Fix tool and otherwise fall through to false.
        /// </summary>
        private bool SculptKey(KeyEventArgs e)
        {
            SculptTool tool = CurTool;
            switch (e.Key)
            {
                case Key.Escape:
                    if (_sStroking) CancelStroke();
                    else SelectBtn.IsChecked = true;
                    return true;
                case Key.OemOpenBrackets:
                case Key.OemCloseBrackets:
                    Slider size = tool == SculptTool.Fix ? DotSlider : SizeSlider;
                    // Each press scales the size by 1.15 up or down, rounded to two decimals, with
                    // a floor of 0.1. For example, 1.00 becomes 1.15, and 1.15 becomes 1.0.
                    size.Value = Math.Max(0.1, Math.Round(size.Value * (e.Key == Key.OemCloseBrackets ? 1.15 : 1.0 / 1.15), 2));
                    return true;
                case Key.Back when tool == SculptTool.Fix:
                    if (_dots.Count > 0) _dots.RemoveAt(_dots.Count - 1);
                    return true;
                case Key.Enter when tool == SculptTool.Fix:
                    // Enter applies the fix at full strength.
                    ApplyFix(1);
                    return true;
            }
            return false;
        }

        private void LastDot_Click(object sender, RoutedEventArgs e)
        {
            if (_dots.Count > 0) _dots.RemoveAt(_dots.Count - 1);
        }

        private void ClearDots_Click(object sender, RoutedEventArgs e) => _dots.Clear();

        private void SculptFix_Click(object sender, RoutedEventArgs e)
        {
            // A sender without a string Tag acts as the full-strength button.
            string tag = (sender as FrameworkElement)?.Tag as string ?? "1";
            float strength;
            if (tag == "custom")
            {
                // The custom box accepts an optional trailing percent sign and the user's own
                // number format; text that does not parse counts as 50.
                if (!float.TryParse(FixCustomBox.Text.Trim().TrimEnd('%'),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out float pct))
                    pct = 50;
                // The percentage is clamped to 1..100 and turned into a fraction: "35%" gives 0.35
                // and "250" gives 1.0.
                strength = Math.Clamp(pct, 1, 100) / 100f;
            }
            else
            {
                // Other tags hold the strength fraction itself and are parsed with the invariant
                // culture, so they use a dot as the decimal point in any locale.
                strength = float.Parse(tag, System.Globalization.CultureInfo.InvariantCulture);
            }
            ApplyFix(strength);
        }

        private void ApplyFix(float strength)
        {
            // The last sculpt target is used first, and the current selection only when there is
            // none.
            SceneNode node = _sTarget ?? SculptTargetFromSelection();
            if (node == null) { Info("Click on a body to choose what to fix first."); return; }
            if (_dots.Count < 3) { Info("Place at least 3 dots around the bump."); return; }

            Vector3 scale = node.Scale;
            // The dots are scaled like the stroke in SculptUp, to match the scale-applied mesh the
            // job works on.
            List<StrokePt> dots = _dots.Select(d => ToScaled(d, scale)).ToList();
            float dotSize = (float)DotSlider.Value;
            ApplySculptAsync("Fix surface", node, true,
                (m, p) => SculptEngine.FixSurface(m, dots, dotSize, strength, p));
        }

        // Keep the dots on the body when its scale changes: when the scale is baked into the
        // mesh they are scaled with it, otherwise they are divided back by it.
        private void RescaleDots(SceneNode node, Vector3 scale, bool bake)
        {
            // Only the dots of the current target move, and an identity scale leaves them as they
            // are.
            if (!ReferenceEquals(node, _sTarget) || scale == Vector3.One) return;
            for (int i = 0; i < _dots.Count; i++)
            {
                StrokePt d = _dots[i];
                if (bake)
                {
                    // Baking scales dot positions and normals in the same way as the stroke points
                    // sent to the job.
                    _dots[i] = ToScaled(d, scale);
                }
                else
                {
                    Vector3 s = SafeScale(scale);
                    // Positions are divided by the scale, and normals are multiplied by it, then
                    // renormalised. A normal that collapses to near zero keeps its old direction.
                    Vector3 n = d.N * s;
                    _dots[i] = new StrokePt(d.P / s, n.LengthSquared() > 1e-18f ? Vector3.Normalize(n) : d.N);
                }
            }
        }

        private async Task ApplySculptAsync(string label, SceneNode node, bool staged,
            Func<EditMesh, IProgress<double>, EditMesh> work)
        {
            // Only one job runs at a time, and a node without a mesh is left alone.
            if (_sBusy || node.Mesh == null) return;
            _sBusy = true;

            EditMesh oldMesh = node.Mesh;
            Vector3 oldScale = node.Scale;
            string oldId = node.ShapeId;
            // The parameters are copied so the undo step keeps the old values even if the live
            // array changes later.
            float[] oldParams = node.ShapeParams?.ToArray();
            // The job gets a scale-applied copy, so strokes and dots in that space line up with
            // it.
            EditMesh src = WithScaleApplied(oldMesh, oldScale);

            Info("Sculpting: " + label + " in progress. This may take a moment.");
            ShowBusy("Sculpting: " + label + "...", staged);
            try
            {
                IProgress<double> progress = staged ? BusyProgress() : null;
                // The node is only touched after the work returns, so any exception below leaves
                // the body as it was.
                EditMesh result = await MeshBoolean.RunBig(() => work(src, progress));

                // TryAdd keeps only the first original per node, so Restore goes back to the shape
                // before the first sculpt, however many follow.
                _sOriginals.TryAdd(node, (oldMesh, oldScale, oldId, oldParams));
                node.LoadMesh(result);
                node.ShapeId = AppSettings.SculptedShapeId;
                if (node.ShapeParams != null)
                    Array.Copy(LiveParams(node.ShapeId), node.ShapeParams, node.ShapeParams.Length);
                // The mesh now has the old scale baked in, so the dots are baked with it to stay
                // on the surface.
                RescaleDots(node, oldScale, bake: true);
                _scene.SelectOnly(node);
                ResetThumb(node);
                RebuildShapeList();
                UpdatePanels();
                RefreshProps();
                // Redo reapplies the result with scale One, because the result already contains
                // the old scale; redo reads node.ShapeParams when it runs.
                _undo.Push(label + " " + node.Name, () => ApplyResult(node, oldMesh, oldScale, oldId, oldParams),
                    () => ApplyResult(node, result, Vector3.One, AppSettings.SculptedShapeId, node.ShapeParams));
                Info(label + " done.");
            }
            catch (InvalidOperationException ex) when (ex.Message.StartsWith("No open hole"))
            {
                Info(ex.Message + " The body was not changed.");
                MessageDialog.Show(this,
                    "No hole found under the brush. Move the brush over an open hole and try again. " + "The body was not changed.", "Fill hole");
            }
            catch (InvalidOperationException ex)
            {
                Info(ex.Message + " The body was not changed.");
                MessageDialog.Show(this,
                    label + " was not applied: " + ex.Message + "\n\nThe body was not changed.", label);
            }
            catch (Exception ex)
            {
                Info("Sculpt failed. The body was not changed.");
                MessageDialog.Show(this,
                    $"Could not {label.ToLowerInvariant()}: {ex.Message}\n\nThe body must be a closed (watertight) mesh for Carve and Add.",
                    "Sculpt");
            }
            finally
            {
                // The finally block clears the busy state and the busy display on every path,
                // including failures.
                _sBusy = false;
                HideBusy();
            }
        }

        private void SculptRestore_Click(object sender, RoutedEventArgs e)
        {
            SceneNode node = _sTarget ?? SculptTargetFromSelection();
            if (node == null || node.Mesh == null) { Info("Select a body to restore first."); return; }
            // Restore needs an original recorded by a successful sculpt of this node.
            if (!_sOriginals.TryGetValue(node, out var orig)) { Info("This body has not been sculpted yet."); return; }

            // The current state is captured first, so undo can return to it after the restore.
            var cur = (node.Mesh, node.Scale, node.ShapeId, node.ShapeParams);
            // The original stays recorded, so Restore can be used again after further sculpts.
            ApplyResult(node, orig.Mesh, orig.Scale, orig.ShapeId, orig.ShapeParams);
            _undo.Push("Restore " + node.Name, () => ApplyResult(node, cur.Mesh, cur.Item2, cur.Item3, cur.Item4),
                () => ApplyResult(node, orig.Mesh, orig.Scale, orig.ShapeId, orig.ShapeParams));
            Info("Body restored to its original shape.");
        }

        // === Drawing overlay for sculpt mode ===

        private List<(Vector3 color, Vector3[] segments)> BuildSculptOverlay()
        {
            List<(Vector3, Vector3[])> overlay = new List<(Vector3, Vector3[])>();
            // Nothing is drawn outside sculpt mode or while a job runs.
            if (!Sculpting || _sBusy) return overlay;

            SculptTool tool = CurTool;
            float size = (float)SizeSlider.Value, depth = (float)DepthSlider.Value;

            if (tool == SculptTool.Fix)
            {
                float dotSize = (float)DotSlider.Value;
                SceneNode node = _sTarget;
                if (node != null)
                {
                    Matrix4x4 world = node.WorldMatrix;
                    // Dots are stored in the node's local space and are moved to world space for
                    // drawing.
                    List<StrokePt> ws = _dots.Select(d => new StrokePt(
                        Vector3.Transform(d.P, world), WorldNormal(node, d.N))).ToList();
                    foreach (StrokePt d in ws)
                        overlay.Add((SculptRed, SculptEngine.PreviewLines(SculptTool.Smooth, BrushShape.Sphere,
                            dotSize, dotSize / 2f, false, d.P, d.N)));
                    if (ws.Count >= 3)
                    {
                        SculptEngine.OrderedDots ordered = SculptEngine.OrderDots(ws);
                        // The loop follows the order given by OrderDots and is lifted 0.05 along
                        // its normal, so it sits above the surface.
                        List<Vector3> curve = ordered.Pts.Select(q => ws[q.I].P + ordered.N * 0.05f).ToList();
                        List<Vector3> segs = new List<Vector3>();
                        // The modulo closes the loop: three dots give the segments 0-1, 1-2 and
                        // 2-0.
                        for (int i = 0; i < curve.Count; i++) { segs.Add(curve[i]); segs.Add(curve[(i + 1) % curve.Count]); }
                        overlay.Add((SculptRed, segs.ToArray()));
                    }
                }
                // The hover ring is hidden while a dot is being dragged.
                if (_sHover is StrokePt dh && _dragDot < 0)
                    overlay.Add((SculptRed, SculptEngine.PreviewLines(SculptTool.Smooth, BrushShape.Sphere,
                        dotSize, dotSize / 2f, false, dh.P, dh.N)));
                return overlay;
            }

            if (_sStroking)
            {
                // Outline every brush footprint along the drag so the swept area is obvious.
                foreach (StrokePt t in _sTrail)
                    overlay.Add((_sAdd ? SculptGreen : SculptRed,
                        SculptEngine.PreviewLines(tool, CurShape, size, depth, _sAdd, t.P, t.N)));
                // During a stroke, only the trail is drawn, coloured by the add flag fixed at the
                // start of the stroke.
                return overlay;
            }

            if (_sHover is StrokePt h)
            {
                // Before a stroke, the colour follows the live Shift state, which shows whether
                // the next stroke would add or carve.
                bool add = EffectiveAdd(GlHost.ShiftDown);
                overlay.Add((add ? SculptGreen : SculptRed,
                    SculptEngine.PreviewLines(tool, CurShape, size, depth, add, h.P, h.N)));
            }
            return overlay;
        }

        // === Settings ===

        private Vector3 NewShapeColor()
        {
            // With random colours on, colours are handed out round-robin. For a palette of 8 at
            // index 7, colour 7 is returned and the index wraps to 0.
            if (!_settings.RandomShapeColors) return _settings.ShapeColor;
            Vector3 c = AppSettings.ShapePalette[_shapePaletteIndex];
            _shapePaletteIndex = (_shapePaletteIndex + 1) % AppSettings.ShapePalette.Length;
            return c;
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // The dialog edits a clone, so a cancel leaves the live settings untouched.
            var dlg = new SettingsDialog(this, _settings.Clone());
            if (dlg.ShowDialog() != true || dlg.Result is not { } s) return;
            _settings = s;
            // A failed save is reported, but the new settings still take effect for this session.
            try { _settings.Save(); } catch (Exception ex) { Fail("Could not save settings", ex); }
            _darkTheme = _settings.DarkTheme;
            ApplyTheme();
            // A value missing from the step list gives index -1, which clears the selection.
            SnapBox.SelectedIndex = Array.IndexOf(AppSettings.SnapSteps, _settings.SnapStep);
            _gl.SetGridSize(_settings.GridSize);
            if (_gridSizeBox != null) _gridSizeBox.SelectedIndex = Array.IndexOf(AppSettings.GridSizes, _settings.GridSize);
        }

        // The side clicked with the pick button is still only a side until its node and
        // version are checked against the live scene.
        private bool PickedSideValid
        {
            get
            {
                EditMesh m = _pickedNode?.Mesh;
                // A pick stays valid only while the node still holds the very same mesh object at
                // the same Version, so any mesh swap or versioned edit invalidates it.
                return m is not null && ReferenceEquals(m, _pickedMesh)
                    && m.Version == _pickedVersion && _pickedTri >= 0;
            }
        }

        /// <summary>
        /// Side picking is active only when the texture tools, face mode and the pick toggle are
        /// all on.
        /// </summary>
        private bool TexPicking => TextureBtn.IsChecked == true && TexFacesBtn.IsChecked == true && TexPickBtn.IsChecked == true;

        private void TextureBtn_Checked(object sender, RoutedEventArgs e)
        {
            ApplyMode();
            TexturePanel.Visibility = Visibility.Visible;
            BuildTextureGrid();
            UpdateTexHint();
            Info("Texture tools open: choose a texture, pick a side or the whole body, then Apply texture.");
        }

        private void TextureBtn_Unchecked(object sender, RoutedEventArgs e)
        {
            TexturePanel.Visibility = Visibility.Collapsed;
            // Clearing the picked node and mesh makes PickedSideValid false.
            _pickedNode = null;
            _pickedMesh = null;
            TexPickBtn.IsChecked = false;
            UpdateTexHint();
        }

        private void TexDone_Click(object sender, RoutedEventArgs e) => SelectBtn.IsChecked = true;

        private void TexMode_Checked(object sender, RoutedEventArgs e)
        {
            // Checked events can fire while the window is still being built, before the other
            // controls exist.
            if (TexPickBtn == null) return;
            bool pick = TexFacesBtn.IsChecked == true;
            TexPickBtn.Visibility = pick ? Visibility.Visible : Visibility.Collapsed;
            if (!pick) TexPickBtn.IsChecked = false;
            UpdateTexHint();
        }

        private void TexPick_Click(object sender, RoutedEventArgs e) => UpdateTexHint();

        private void UpdateTexHint()
        {
            if (TexHint == null) return;
            // Whole-body mode wins, then a valid pick, then the pick toggle, when choosing the
            // hint.
            TexHint.Text = TexBodyBtn.IsChecked == true
                ? "The texture covers every face; sharp edges stay crisp."
                : PickedSideValid ? "Side picked. The texture follows its curves up to the next sharp edge. Click Apply texture, or pick another side."
                : TexPickBtn.IsChecked == true ? "Click a side of the object." : "Click Pick side, then click a side of the object.";
        }

        private static string TexCaption(string file) =>
            System.IO.Path.GetFileNameWithoutExtension(file).Replace("_1K-JPG_Displacement", "").Replace("1K-", "").Replace('_', ' ');

        private void BuildTextureGrid()
        {
            // The grid is built once; later openings reuse the tiles.
            if (_texTiles.Count > 0) return;
            Brush accent = (Brush)FindResource("AccentBrush");
            foreach (string file in Texturing.List())
            {
                ImageSource thumb = null;
                try
                {
                    BitmapImage b = new BitmapImage();
                    b.BeginInit();
                    // OnLoad reads the file at once, and Freeze lets the shared image be used
                    // freely after that.
                    b.CacheOption = BitmapCacheOption.OnLoad;
                    b.UriSource = new Uri(System.IO.Path.Combine(Texturing.Folder, file));
                    b.DecodePixelWidth = 64;
                    b.EndInit();
                    b.Freeze();
                    thumb = b;
                }
                catch { }

                StackPanel stack = new StackPanel();
                stack.Children.Add(new Image { Source = thumb, Width = 56, Height = 56, Stretch = Stretch.UniformToFill });
                stack.Children.Add(new TextBlock { Text = TexCaption(file), FontSize = 9, Width = 56, TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 2, 0, 0) });

                Border tile = new Border
                {
                    Child = stack,
                    Margin = new Thickness(2),
                    Padding = new Thickness(3),
                    BorderThickness = new Thickness(1),
                    BorderBrush = (Brush)FindResource("LineBrush"),
                    CornerRadius = new CornerRadius(3),
                    ToolTip = file,
                    Cursor = Cursors.Hand,
                    Tag = accent
                };
                // The background follows theme changes through the resource reference; the border
                // brush is a fixed lookup.
                tile.SetResourceReference(Border.BackgroundProperty, "BgBrush");
                tile.MouseLeftButtonUp += (_, _) => { _texFile = file; MarkTexTiles(); };
                _texTiles[file] = tile;
                TexGrid.Children.Add(tile);
            }
            // With no earlier choice, the first texture is selected.
            _texFile ??= _texTiles.Keys.FirstOrDefault();
            MarkTexTiles();
        }

        private void MarkTexTiles()
        {
            Brush plain = (Brush)FindResource("LineBrush");
            foreach (var (key, tile) in _texTiles)
            {
                // The selected tile gets the accent border 2 pixels wide, and the others get the
                // plain 1-pixel line.
                bool on = key == _texFile;
                tile.BorderBrush = on ? (Brush)tile.Tag : plain;
                tile.BorderThickness = new Thickness(on ? 2 : 1);
            }
        }

        private List<(Vector3 color, Vector3[] segments)> BuildTextureOverlay()
        {
            List<(Vector3 color, Vector3[] segments)> overlay = new List<(Vector3 color, Vector3[] segments)>();
            if (TexturePanel.Visibility != Visibility.Visible) return overlay;
            bool whole = TexBodyBtn.IsChecked == true;
            if (!whole && !PickedSideValid) return overlay;

            List<SceneNode> nodes = _scene.SelectedRoots().SelectMany(MeshNodes).Distinct().Where(n => n.Visible && n.Mesh != null).ToList();
            // In side mode, only the node that holds the picked side is shown.
            if (!whole) nodes = nodes.Where(n => ReferenceEquals(n, _pickedNode)).ToList();
            var updated = new List<(SceneNode, EditMesh, int, Matrix4x4, int, bool, Vector3[])>();
            // A negative seed asks BuildSurfacePoints for every face.
            int seed = whole ? -1 : _pickedTri;   // -1 = every face
            foreach (SceneNode node in nodes)
            {
                EditMesh m = node.Mesh;
                Matrix4x4 world = node.WorldMatrix;
                // Cached points are reused only when node, mesh object, Version, world matrix,
                // seed and mode all match. With no match, FirstOrDefault yields a default tuple
                // whose null points trigger a rebuild.
                Vector3[] pts = _texOverlayCache.FirstOrDefault(c => ReferenceEquals(c.Item1, node) &&
                    ReferenceEquals(c.Item2, m) && c.Item3 == m.Version && c.Item4 == world &&
                    c.Item5 == seed && c.Item6 == whole).Item7
                    ?? BuildSurfacePoints(node, seed);
                updated.Add((node, m, m.Version, world, seed, whole, pts));
                overlay.Add((new Vector3(1f, 0.78f, 0.1f), pts));
            }
            // The cache is rebuilt from this call's nodes only, so entries for nodes no longer
            // shown are dropped.
            _texOverlayCache = updated.ToArray();
            return overlay;
        }

        // World points of the faces to preview; the caller caches them per scene state.
        private static Vector3[] BuildSurfacePoints(SceneNode node, int seedTri)
        {
            EditMesh m = node.Mesh;
            bool whole = seedTri < 0;
            // Whole-body previews of meshes over 250,000 triangles are skipped and draw nothing.
            if (m.Indices.Length / 3 > 250000 && whole) return Array.Empty<Vector3>();
            // The region is chosen on the scale-applied mesh, with the same scaling as the sculpt
            // jobs.
            bool[] allow = whole ? null : Texturing.SelectRegion(WithScaleApplied(m, node.Scale), seedTri);
            if (!whole && allow is null) return Array.Empty<Vector3>();
            Matrix4x4 world = node.WorldMatrix;
            List<Vector3> pts = new List<Vector3>();
            for (int i = 0; i < m.Indices.Length; i += 3)
            {
                if (allow is not null && !allow[i / 3]) continue;
                // Three points per triangle are emitted, one per corner.
                for (int k = 0; k < 3; k++) pts.Add(Vector3.Transform(m.Positions[m.Indices[i + k]], world));
            }
            return pts.ToArray();
        }

        // A negative scale turns every triangle inside out, so the winding is reversed
        // as the scale is applied.
        private static EditMesh WithScaleApplied(EditMesh mesh, Vector3 scale)
        {
            // With identity scale, the same mesh object is returned, not a copy.
            if (scale == Vector3.One) return mesh;
            Vector3[] positions = mesh.Positions.Select(p => p * scale).ToArray();
            int[] indices = (int[])mesh.Indices.Clone();
            // The winding flips only when an odd number of axes are negative. Scale (-1, 1, 1)
            // gives a product of -1 and flips, while (-1, -1, 1) gives 1 and does not.
            if (scale.X * scale.Y * scale.Z < 0)
                for (int i = 0; i < indices.Length; i += 3)
                    (indices[i + 1], indices[i + 2]) = (indices[i + 2], indices[i + 1]);
            return new EditMesh(positions, indices, mesh.VertexColors?.ToArray());
        }

    }
}
