using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace lorveTra
{
    public partial class MainWindow : Window
    {
        // --- Edge mode ---

        List<(Vector3 color, Vector3[] seg)> BuildEdgeOverlay()
        {
            // Three parallel red strokes side by side, so the hovered
            // edge reads as a thicker line over the shaded surfaces.
            var overlay = new List<(Vector3 color, Vector3[] seg)>();
            if (_edgeOp == null || _edgeHover is not { } h) return overlay;
            const float nudge = 0.0015f;

            // The strokes are spread across the edge as seen from the
            // camera, by an amount that grows with the camera distance,
            // so the line keeps a steady thickness on screen. Looking
            // straight along the edge there is no sideways direction,
            // and the strokes fall together.
            Vector3 cameraPos = _gl.CameraPosition;
            Vector3 mid = (h.a + h.b) * 0.5f;
            Vector3 ex = Vector3.Cross(
                Vector3.Normalize(h.b - h.a), Vector3.Normalize(mid - cameraPos));
            float px = ex.Length() < 1e-4f
                ? 0f : Vector3.Distance(cameraPos, mid) * nudge;
            if (px > 0) ex = Vector3.Normalize(ex) * px;

            foreach (float mul in new float[] { -1f, 0f, 1f })
                overlay.Add((EdgeRed, new[]
                {
                    h.a + ex * mul,
                    h.b + ex * mul,
                }));
            return overlay;
        }

        async Task BakeEdge(SceneNode node, SharpEdge edge, EdgeOp op)
        {
            var def = op switch
            {
                EdgeOp.Chamfer => ChamferDef,
                EdgeOp.Fillet => FilletDef,
                _ => FacetDef,
            };
            _edgeBusy = true;
            _edgeHover = null;
            try
            {
                // The dialog first: the size, and a facet count only
                // where it applies.
                var dlg = new GeneratorDialog(def, this, op switch
                {
                    EdgeOp.Chamfer => "Chamfer",
                    EdgeOp.Fillet => "Fillet",
                    _ => "Facet",
                });
                if (dlg.ShowDialog() != true) return;

                float size = (float)dlg.Values.N("size");
                int segs = op == EdgeOp.Facet ? dlg.Values.I("facets") : 1;
                EditMesh oldMesh = node.Mesh;
                Vector3 scale = node.Scale;
                string? oldId = node.ShapeId;
                float[]? oldParams = node.ShapeParams;

                ShowBusy(def.Name + "...", true);
                EditMesh combined;
                try
                {
                    await YieldToPaint();
                    var progress = BusyProgress();
                    combined = await MeshBoolean.RunBig(
                        () => EdgeMods.Apply(oldMesh, scale, edge,
                            op, size, segs, progress));
                }
                catch (Exception ex)
                {
                    Fail($"Could not {def.Name.ToLowerInvariant()} this edge", ex);
                    return;
                }
                finally { HideBusy(); }

                BakeIn(node, combined, null);
                _undo.Push($"{def.Name} edges on {node.Name}",
                    () => { node.Mesh = oldMesh; node.Scale = scale; node.ShapeId = oldId; node.ShapeParams = oldParams; },
                    () => BakeIn(node, combined, null));
                SetEdgeOp(null);
                _scene.Selected = node;
                Info($"{def.Name} applied ({combined.TriangleCount:N0} triangles).");
            }
            finally { _edgeBusy = false; }
        }

        /// <summary>
        /// Installs a mesh that has the node's scale baked in: unit scale, and the template data
        /// dropped as the mesh no longer comes from it. Given the source mesh the result was made
        /// from, the picked texture side moves onto the result.
        /// </summary>
        void BakeIn(SceneNode node, EditMesh mesh, EditMesh? source)
        {
            node.Mesh = mesh;
            node.Scale = Vector3.One;
            node.ResetForEdit();
            if (source != null) RelocateStencil(node, source, mesh);
        }

        bool EyedropperActive =>
            _eyeOn && _rulerOn == false && _magnetOn == false
            && _planePicking == false && IsDrawing == false
            && _edgeOp == null;

        void BuildEyedropperControls(Panel row)
        {
            _eyeBtn = new ToggleButton
            {
                Content = "Eyedropper",
                Margin = new Thickness(1),
                Padding = new Thickness(6, 2, 6, 2),
                ToolTip = "Click a color on the model to use it. Sets the paint brush and recolors the selected shape. Esc cancels.",
            };
            _eyeBtn.Click += (_, _) => SetEyedropper(_eyeBtn.IsChecked == true);
            _eyeChip = new Border
            {
                Width = 22,
                Height = 22,
                Margin = new Thickness(4, 0, 0, 0),
                CornerRadius = new CornerRadius(3),
                BorderThickness = new Thickness(1),
                Visibility = Visibility.Hidden,
                ToolTip = "Color under the cursor",
            };
            _eyeChip.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            row.Children.Add(_eyeBtn);
            row.Children.Add(_eyeChip);

            _eyePaintBtn = new ToggleButton
            {
                Content = "Eyedropper",
                Margin = new Thickness(2),
                ToolTip = "Click a color on the model to use it as the brush color. Esc cancels.",
            };
            _eyePaintBtn.Click += (_, _) => SetEyedropper(_eyePaintBtn.IsChecked == true);
            if (PaintColorChip.Parent is Panel parent)
                parent.Children.Insert(
                    parent.Children.IndexOf(PaintColorChip) + 1, _eyePaintBtn);
        }

        void SetEyedropper(bool on)
        {
            if (on == _eyeOn) return;
            _eyeOn = on;
            if (_eyeBtn != null) _eyeBtn.IsChecked = on;
            if (_eyePaintBtn != null) _eyePaintBtn.IsChecked = on;
            if (_eyeChip != null) _eyeChip.Visibility = Visibility.Hidden;
            if (on)
            {
                SetRuler(false);
                SetMagnet(false);
                SetPlanePicking(false);
                SetDrawKind(null);
                SetEdgeOp(null);
                Info("Eyedropper: click a color on the model. Esc cancels.");
            }
            else Info("Ready");
        }

        void EyedropperMove(Ray ray)
        {
            if (_eyeChip == null) return;
            var hit = _scene.Raycast(ray);
            if (hit == null || hit.Node == null || hit.Node.IsHole)
            {
                _eyeChip.Visibility = Visibility.Hidden;
                return;
            }
            var c = SurfaceColor(hit);
            _eyeChip.Background = new SolidColorBrush(Color.FromRgb(
                ToByte(c.X), ToByte(c.Y), ToByte(c.Z)));
            _eyeChip.Visibility = Visibility.Visible;
        }

        void EyedropperDown(Ray ray)
        {
            _eyeSwallowUp = true;  // the matching release must not select
            var hit = _scene.Raycast(ray);
            if (hit == null || hit.Node == null || hit.Node.IsHole)
            {
                Info("Eyedropper: click on a shape to pick its color.");
                return;
            }
            var c = SurfaceColor(hit);
            SetEyedropper(false);
            _paintColor = c;
            UpdatePaintChip();
            Info($"Picked {AppSettings.FormatColor(c)}. Brush color set.");
            // In Object mode, instantly color the clicked shape too.
            if (Painting == false && _scene.Selected != null) SetColor(c);
        }
        // The color under a click: the face's corner colors blended by
        // where the ray landed, so the chip follows the surface smoothly.
        // A shape without vertex colors gives its own color.
        static Vector3 SurfaceColor(Hit hit)
        {
            var mesh = hit.Node.Mesh;
            if (mesh?.VertexColors is not { } vc)
                return hit.Node.Color;
            int t = hit.Triangle;             // corner i0..i2 as the brush reads it
            int i0 = mesh.Indices[t * 3], i1 = mesh.Indices[t * 3 + 1], i2 = mesh.Indices[t * 3 + 2];
            var p0 = mesh.Positions[i0];
            var v0 = mesh.Positions[i1] - p0;
            var v1 = mesh.Positions[i2] - p0;
            var v2 = hit.LocalPoint - p0;
            float d00 = Vector3.Dot(v0, v0), d01 = Vector3.Dot(v0, v1), d11 = Vector3.Dot(v1, v1);
            float d20 = Vector3.Dot(v2, v0), d21 = Vector3.Dot(v2, v1);
            float den = d00 * d11 - d01 * d01;
            if (MathF.Abs(den) < 1e-12f)
                return (vc[i0] + vc[i1] + vc[i2]) / 3f;
            float b1 = (d11 * d20 - d01 * d21) / den;
            float b2 = (d00 * d21 - d01 * d20) / den;
            float b0 = 1f - b1 - b2;
            b0 = Math.Max(b0, 0f);
            b1 = Math.Max(b1, 0f);
            b2 = Math.Max(b2, 0f);
            float wsum = b0 + b1 + b2;
            return wsum < 1e-9f ? vc[i0]
                : (vc[i0] * b0 + vc[i1] * b1 + vc[i2] * b2) / wsum;
        }

        void BuildPalette()
        {
            foreach (var def in ShapeLibrary.All)
            {
                var stack = new StackPanel();
                stack.Children.Add(new Image
                {
                    Source = Thumbnail.Render(def.Create(null), 56),
                    Width = 44,
                    Height = 44,
                });
                stack.Children.Add(new TextBlock
                {
                    Text = def.Name,
                    FontSize = 10,
                    TextAlignment = TextAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });

                // The visible tile is the button's content; double-click
                // and drag are wired on the tile below.
                var tile = new Button
                {
                    Content = stack,
                    Width = 74,
                    Height = 74,
                    Margin = new Thickness(3),
                    ToolTip = "Double-click or drag onto the grid to add " + def.Name,
                };
                WirePaletteTile(tile, at => AddShape(def, at));
                Palette.Children.Add(tile);
            }
        }

        // Double-click adds at the default spot; press-move-release
        // drops the shape where the pointer lets go (press recorded here,
        // drag and drop wired in that order).
        void WirePaletteTile(UIElement tile, Action<Vector2?> add)
        {
            tile.PreviewMouseLeftButtonDown += (_, e) =>
            {
                // Pressing one of the tile's own nested buttons must not
                // arm a palette drag: a drag captures the mouse to the
                // tile, so the button would lose its release.
                if (InNestedButton(e.OriginalSource as DependencyObject, tile))
                    return;
                if (e.ClickCount == 2)
                {
                    _paletteArmed = false;
                    add(null);
                    e.Handled = true;
                    return;   // the second press of a double-click must not re-arm
                }
                _paletteArmed = true;
                _paletteDragging = false;
                _paletteStart = e.GetPosition(null);
            };
            tile.PreviewMouseMove += (_, e) =>
            {
                if (_paletteArmed == false || _paletteDragging
                    || e.LeftButton != MouseButtonState.Pressed)
                    return;
                var p = e.GetPosition(null);
                if (Math.Abs(p.X - _paletteStart.X) < SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(p.Y - _paletteStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                    return;
                _paletteDragging = true;
                tile.CaptureMouse();
            };
            tile.PreviewMouseLeftButtonUp += (_, _) =>
            {
                if (_paletteDragging)
                {
                    tile.ReleaseMouseCapture();
                    DropOnGrid(add);
                }
                _paletteArmed = false;
                _paletteDragging = false;
            };
        }

        // True when the source is inside a ButtonBase nested in this tile.
        static bool InNestedButton(DependencyObject source, UIElement tile)
        {
            for (var d = source; d != null && d != tile; d = VisualTreeHelper.GetParent(d))
                if (d is ButtonBase)
                    return true;
            return false;
        }

        // Where the pointer meets the bed plane, snapped to the grid;
        // nothing is added when the pointer misses the bed.
        void DropOnGrid(Action<Vector2?> add)
        {
            if (!_gl.TryCursorPixel(out int x, out int y))
                return;
            var r = _gl.ScreenRay(x, y);
            if (MathF.Abs(r.Direction.Z) < 1e-6f) return;       // parallel to the bed
            float t = -r.Origin.Z / r.Direction.Z;
            if (t < 0) return;
            var hit = r.Origin + r.Direction * t;
            add(new Vector2(SnapToGrid(hit.X), SnapToGrid(hit.Y)));
        }

        // The same points a drag-capture snap would land on: grid
        // spacing when Snap is on, plain millimeters otherwise.
        float SnapToGrid(float v)
        {
            float s = _gizmo.SnapStep;
            return s > 0f ? MathF.Round(v / s) * s : v;
        }

        // Axis-aligned position bounds of a set of points.
        static (Vector3 min, Vector3 max) PositionBounds(IEnumerable<Vector3> points)
        {
            Vector3 min = new(float.MaxValue), max = new(float.MinValue);
            foreach (var p in points) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            return (min, max);
        }

        // The world-space bounds of every meshed node in the subtree
        // under a node, the node itself included. A node with no mesh
        // contributes only its children.
        static IEnumerable<(Vector3 min, Vector3 max)> WorldBounds(SceneNode root)
        {
            foreach (var n in root.Descendants().Prepend(root).Where(n => n.Mesh != null))
            {
                var m = n.WorldMatrix;
                yield return PositionBounds(n.Mesh!.Positions.Select(v => Vector3.Transform(v, m)));
            }
        }

        // The nearest grid offset from the model's own xy where a box the
        // model's size overlaps nothing in the scene: rings widen outward
        // from the model's center, and the first free spot wins. Falls
        // back to no offset when no spot fits within the search.
        Vector2 FreeSpot(Vector3 lo, Vector3 hi)
        {
            var size = hi - lo;
            var center = (lo + hi) * 0.5f;
            // Half the model's largest side, a hair under, so a neighbor
            // that merely touches does not count as an overlap.
            float halfSide = MathF.Max(size.X, MathF.Max(size.Y, size.Z)) / 2f - 0.01f;

            // Each ring steps by about half the model's footprint, in
            // whole grid steps, and never less than one step.
            float pitch = MathF.Max(_gizmo.SnapStep, 1f);
            float ring = pitch * MathF.Max(1f,
                MathF.Round(MathF.Max(size.X, size.Y) / pitch / 2f));
            var others = _scene.Root.Children.SelectMany(WorldBounds).ToList();
            var box = new Vector3(halfSide);

            for (int radius = 0; radius < 40; radius++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                    for (int dy = -radius; dy <= radius; dy++)
                    {
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != radius)
                            continue;            // ring scan: border only, so the first hit is nearest
                        float x = SnapToGrid(dx * ring);
                        float y = SnapToGrid(dy * ring);
                        // Grid-aligned and centered on the model's height
                        // above the bed.
                        var c = new Vector3(x + center.X, y + center.Y, size.Z / 2f);
                        var lo2 = c - box;
                        var hi2 = c + box;
                        if (others.Any(b => b.min.X <= hi2.X && b.max.X >= lo2.X
                            && b.min.Y <= hi2.Y && b.max.Y >= lo2.Y
                            && b.min.Z <= hi2.Z && b.max.Z >= lo2.Z))
                            continue;
                        return new Vector2(x, y);
                    }
            }
            return Vector2.Zero;
        }

        // --- Selection, the options panel and its editable parameters ---

        /// <param name="shown">
        /// Values to show in the boxes instead of the node's own parameters.
        /// </param>
        void RefreshParams(float[]? shown = null)
        {
            ParamPanel.Children.Clear();
            var n = _scene.Selected;
            var def = n?.ShapeId == null ? null : ShapeLibrary.Get(n.ShapeId);
            ParamTitleBar.Visibility = def == null ? Visibility.Collapsed : Visibility.Visible;
            if (n == null || def == null) return;

            float[] values = def.Fix(shown ?? n.ShapeParams);
            TextBox? refocus = null;
            for (int i = 0; i < def.Params.Length; i++)
            {
                int index = i;
                var p = def.Params[i];
                var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
                var box = new TextBox
                {
                    Width = 70,
                    Text = values[i].ToString("0.###", CultureInfo.InvariantCulture),
                };
                var spin = NumberSpin.Wrap(box, () => ParamStep(p), p.Min, p.Max,
                    () => CommitParam(n, def, index, box.Text), false);
                spin.Child(box);
                DockPanel.SetDock(spin, Dock.Right);
                row.Children.Add(spin);
                row.Children.Add(new TextBlock
                {
                    Text = p.Name,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                if (_refocusParam == index)
                    refocus = box;
                box.KeyDown += (_, e) =>
                {
                    if (e.Key != Key.Enter) return;
                    _refocusParam = index;
                    CommitParam(n, def, index, box.Text);
                    e.Handled = true;
                };
                box.LostFocus += (_, _) => CommitParam(n, def, index, box.Text);
                ParamPanel.Children.Add(row);
            }
            _refocusParam = -1;
            if (refocus != null)
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    refocus.Focus();
                    refocus.SelectAll();
                }), DispatcherPriority.Input);
        }

        // Whole numbers and wide ranges step by one, the rest by tenths.
        static double ParamStep(ParamDef p) =>
            p.Integer || p.Max - p.Min > 10 ? 1.0 : 0.1;

        void CommitParam(SceneNode node, ShapeDef def, int index, string text)
        {
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                RefreshParams();
                return;
            }
            float[] oldParams = def.Fix(node.ShapeParams);
            float[] newParams = (float[])oldParams.Clone();
            newParams[index] = value;
            newParams = def.Fix(newParams);
            if (newParams.AsSpan().SequenceEqual(oldParams))
            {
                RefreshParams();
                return;
            }
            EditMesh oldMesh = node.Mesh;
            EditMesh newMesh = def.Create(newParams);
            node.ShapeParams = newParams;
            node.Mesh = newMesh;
            _undo.Push($"Edit {node.Name}: {def.Params[index].Name} = {Fmt(newParams[index])}",
                () => { node.ShapeParams = oldParams; node.Mesh = oldMesh; },
                () => { node.ShapeParams = newParams; node.Mesh = newMesh; });
        }

        async void FlattenHistory_Click(object sender, RoutedEventArgs e)
        {
            if (_undo.Names.Count == 0)
            {
                Info("There is no history to flatten.");
                return;
            }
            int choice = MessageDialog.Choose(this,
                "Flatten history makes every change permanent and erases "
                    + "all undo and redo steps.\n\nThis cannot be undone. It "
                    + "frees the memory the history was using, and Restore "
                    + "Original for sculpted bodies is cleared too.\n\nSave "
                    + "& Flatten saves the design first.",
                "Flatten History", "Save & Flatten", "Flatten", "Cancel");
            if (choice < 0 || choice > 1)
                return;
            bool saveFirst = choice == 0;
            // Save first when asked: flattening discards the undo history.
            if (saveFirst && await SaveCurrentAsync() == false)
                return;
            // The originals back Restore Original; they go with the history.
            _sOriginals.Clear();
            _undo.Flatten();
            ReleaseMemory();
        }

        // After a big change: a moment later, run a full blocking
        // collection that compacts every heap, the large object heap
        // included, then refresh the memory warning. The delay lets
        // back-to-back changes settle first, so the sweep runs once.
        void ReleaseMemory()
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(400);
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
                GC.WaitForPendingFinalizers();
                // A second, aggressive sweep hands the freed memory back to the OS.
                GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
                await Dispatcher.InvokeAsync(UpdateMemoryWarning);
            });
        }

        // Timestamped so untitled designs do not collide with each other
        // or with a real saved file; the title bar shows it until the
        // file is saved under a name of the user's choosing.
        static string NewUnsavedName() =>
            $"LorveTra-Design {DateTime.Now:MM-dd-yyyy HH-mm-ss}";

        void SetTitle() => Title =
            (_filePath == null ? UnsavedName : Path.GetFileName(_filePath))
            + (_undo.IsClean ? "" : "*") + " - lorveTra " + AppVersion + LicenseManager.TitleSuffix;

        // The scene, the undo history and the remembered sources: every
        // way the current design ends (New, Close, Open) uses it.
        void ClearScene()
        {
            foreach (var node in _scene.Root.Children.ToList())
                _scene.Remove(node);
            _undo.Clear();
            _sOriginals.Clear();
            _counter = 0;
            ReleaseMemory();
        }

        void New_Click(object sender, RoutedEventArgs e)
        {
            if (Confirm("Discard the current scene?") == false) return;
            ClearScene();
            _filePath = null;
            UnsavedName = NewUnsavedName();
            _undo.MarkClean();
            SetTitle();
        }

        // Close leads to a new, empty design rather than shutting down.
        void Close_Click(object sender, RoutedEventArgs e) => New_Click(sender, e);

        void Quit_Click(object sender, RoutedEventArgs e) => Close();

        async void Open_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = ProjectFilter };
            if (dlg.ShowDialog(this) != true) return;
            if (Confirm("Discard the current scene?") == false) return;
            try
            {
                await WithProgressBusy("Opening project...", async progress =>
                {
                    var nodes = await Task.Run(()
                        => FileIO.LoadProject(dlg.FileName, progress));
                    ClearScene();
                    foreach (var node in nodes)
                        _scene.Add(node);
                    _undo.Push("Open " + Path.GetFileName(dlg.FileName),
                        () => { foreach (var node in nodes) _scene.Remove(node); },
                        () => { foreach (var node in nodes) _scene.Add(node); });
                    _counter = _scene.Nodes.Count();
                });
                _filePath = dlg.FileName;
                _undo.MarkClean();
                SetTitle();
            }
            catch (Exception ex) { Fail("Open failed", ex); }
        }

        async void Save_Click(object sender, RoutedEventArgs e) => await SaveCurrentAsync();
        async void SaveAs_Click(object sender, RoutedEventArgs e) => await SaveAsAsync();

        // True once _undo.IsClean: the design is safe on disk and it is
        // safe to close. False covers every way out: a blocked demo
        // license (no file dialog, nothing saved) and a save cut short
        // by cancel or error.
        async Task<bool> SaveCurrentAsync()
        {
            if (!RequireFullVersion("Saving"))
                return false;
            if (_filePath == null)
                return await SaveAsAsync();
            await SaveTo(_filePath);
            return _undo.IsClean;
        }

        async Task<bool> SaveAsAsync()
        {
            if (!RequireFullVersion("Saving"))
                return false;
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = ProjectFilter,
                DefaultExt = ".pccd",
                FileName = _filePath == null
                    ? UnsavedName
                    : Path.GetFileName(_filePath),
            };
            if (dlg.ShowDialog(this) != true) return false;
            await SaveTo(dlg.FileName);
            return _undo.IsClean;
        }

        void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // _closeConfirmed is already past the prompt (a close the
            // save path itself initiated); IsClean covers every other
            // that already left the design on disk.
            if (_closeConfirmed || _undo.IsClean)
                return;
            // A user who cannot save (demo mode) is told plainly that
            // leaving loses the work, and gets no Save button.
            if (!LicenseManager.CanSave)
            {
                if (MessageDialog.Confirm(this,
                        "This design has unsaved changes, and saving is turned off in demo mode. Close without saving?",
                        "Close lorveTra") == false)
                    e.Cancel = true;
                return;
            }
            int choice = MessageDialog.Choose(this,
                "Do you want to save the current design before closing?",
                "Close lorveTra", "Save", "Don't Save", "Cancel");
            if (choice == 1)
                return;                     // Don't Save: close normally
            e.Cancel = true;                // Save or Cancel either way
            if (choice == 0)                // Save
                SaveAndCloseAsync();        // saves, then closes
        }
    }
}
