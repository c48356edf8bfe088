using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

namespace lorveTra;

/// <summary>
/// The editor's single window.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the eyedropper picker for the toolbar and wires it in. The
    /// paint swatch gets its own eyedropper button too, placed right after
    /// the paint color chip.
    /// </summary>
    private UIElement BuildEyedropperControls()
    {
        _eyeBtn = new ToggleButton
        {
            Content = "Eyedropper",
            Padding = new Thickness(8, 2, 8, 2),
            ToolTip = "Click a color on the model to use it. Sets the paint brush and recolors the selected shape. Esc cancels.",
        };
        _eyeBtn.Click += (_, _) => SetEyedropper(_eyeBtn.IsChecked == true);

        _eyeChip = new Border
        {
            Width = 22,
            Height = 22,
            Margin = new Thickness(6, 0, 0, 0),
            CornerRadius = new CornerRadius(3),
            BorderThickness = new Thickness(1),
            Visibility = Visibility.Collapsed,
            ToolTip = "Color under the cursor",
        };
        _eyeChip.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

        var picker = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(2, 6, 2, 0),
        };
        picker.Children.Add(_eyeBtn);
        picker.Children.Add(_eyeChip);

        _eyePaintBtn = new ToggleButton
        {
            Content = "Eyedropper",
            Margin = new Thickness(2),
            ToolTip = "Click a color on the model to use it as the brush color. Esc cancels.",
        };
        _eyePaintBtn.Click += (_, _) => SetEyedropper(_eyePaintBtn.IsChecked == true);
        if (PaintColorChip.Parent is Panel parent)
            parent.Children.Insert(parent.Children.IndexOf(PaintColorChip) + 1, _eyePaintBtn);
        return picker;
    }

    private void SetEyedropper(bool on)
    {
        if (on == _eyeOn) return;
        _eyeOn = on;
        if (_eyeBtn != null) _eyeBtn.IsChecked = on;
        if (_eyePaintBtn != null) _eyePaintBtn.IsChecked = on;
        if (_eyeChip != null) _eyeChip.Visibility = Visibility.Collapsed;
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

    /// <summary>Previews what would be picked under the cursor.</summary>
    private void EyedropperMove(Ray ray)
    {
        if (_eyeChip is null) return;
        var hit = _scene.Raycast(ray);
        if (hit?.Node is { IsHole: false } h)
        {
            var c = SurfaceColor(hit);
            _eyeChip.Background = new SolidColorBrush(Color.FromRgb(
                ToByte(c.X), ToByte(c.Y), ToByte(c.Z)));
            _eyeChip.Visibility = Visibility.Visible;
        }
        else _eyeChip.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Picks the hit body's surface color (its own color when the mesh carries
    /// no per-vertex colors). Hole handles are excluded.
    /// </summary>
    private void EyedropperDown(Ray ray)
    {
        _eyeSwallowUp = true;
        var hit = _scene.Raycast(ray);
        if (hit?.Node is not { IsHole: false })
        {
            Info("Eyedropper: click on a shape to pick its color.");
            return;
        }
        var color = SurfaceColor(hit);
        SetEyedropper(false);
        _paintColor = color;
        UpdatePaintChip();
        Info($"Picked {AppSettings.FormatColor(color)}. Brush color set.");
        if (!Painting && _scene.Selected != null) SetColor(color);
    }

    /// <summary>
    /// The surface color at the hit point: barycentric interpolation of the
    /// hit triangle's per-vertex colors (or the node's own color when the
    /// mesh has none).
    /// </summary>
    private static Vector3 SurfaceColor(Hit hit)
    {
        var mesh = hit.Node.Mesh;
        var colors = mesh?.VertexColors;
        if (mesh == null || colors == null) return hit.Node.Color;
        int t = hit.Triangle * 3;
        int ia = mesh.Indices[t], ib = mesh.Indices[t + 1], ic = mesh.Indices[t + 2];
        var v0 = mesh.Positions[ia];
        var e1 = mesh.Positions[ib] - v0;
        var e2 = mesh.Positions[ic] - v0;
        var p = hit.LocalPoint - v0;
        float d00 = Vector3.Dot(e1, e1), d01 = Vector3.Dot(e1, e2), d11 = Vector3.Dot(e2, e2);
        float d20 = Vector3.Dot(p, e1), d21 = Vector3.Dot(p, e2);
        float den = d00 * d11 - d01 * d01;
        if (MathF.Abs(den) < 1e-12f) return (colors[ia] + colors[ib] + colors[ic]) / 3f;
        float v = (d11 * d20 - d01 * d21) / den;
        float w = (d00 * d21 - d01 * d20) / den;
        float u = 1f - v - w;
        u = Math.Max(u, 0f);
        v = Math.Max(v, 0f);
        w = Math.Max(w, 0f);
        float sum = u + v + w;
        if (sum < 1e-9f) return colors[ia];
        return (colors[ia] * u + colors[ib] * v + colors[ic] * w) / sum;
    }

    private void BuildPalette()
    {
        foreach (var def in ShapeLibrary.All)
        {
            var button = new Button
            {
                Content = new StackPanel
                {
                    Children =
                    {
                        new Image
                        {
                            Source = Thumbnail.Render(def.Create(), 56),
                            Width = 44,
                            Height = 44,
                        },
                        new TextBlock
                        {
                            Text = def.Name,
                            FontSize = 10,
                            TextAlignment = TextAlignment.Center,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        },
                    },
                },
                Width = 74,
                Height = 74,
                Margin = new Thickness(3),
                ToolTip = "Double-click or drag onto the grid to add " + def.Name,
            };
            WirePaletteTile(button, at => AddShape(def, at));
            Palette.Children.Add(button);
        }
    }

    /// <summary>
    /// Drag-and-drop with a forgiving protocol: mouse-down only arms, the drag
    /// starts once the cursor has traveled the system drag distance, and the
    /// shape is placed on mouse-up over the grid. A double-click adds it
    /// without a position.
    /// </summary>
    private void WirePaletteTile(UIElement tile, Action<Vector2?> add)
    {
        tile.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (InNestedButton(e.OriginalSource as DependencyObject, tile)) return;

            if (e.ClickCount == 2)
            {
                _paletteArmed = false;
                add(null);
                e.Handled = true;
                return;
            }
            _paletteArmed = true;
            _paletteDragging = false;
            _paletteStart = e.GetPosition(null);
        };
        tile.PreviewMouseMove += (_, e) =>
        {
            if (!_paletteArmed || _paletteDragging || e.LeftButton != MouseButtonState.Pressed) return;
            var p = e.GetPosition(null);
            if (Math.Abs(p.X - _paletteStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(p.Y - _paletteStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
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

    /// <summary>
    /// Whether an event comes from a button nested inside the tile: it is not
    /// the tile's palette click and must be left alone.
    /// </summary>
    private static bool InNestedButton(DependencyObject source, UIElement tile)
    {
        for (var d = source; d != null && d != tile; d = VisualTreeHelper.GetParent(d))
            if (d is ButtonBase) return true;
        return false;
    }

    /// <summary>Maps the mouse-up position onto the ground plane under it.</summary>
    private void DropOnGrid(Action<Vector2?> add)
    {
        if (!_gl.TryCursorPixel(out int x, out int y)) return;
        var ray = _gl.ScreenRay(x, y);
        if (MathF.Abs(ray.Direction.Z) < 1e-6f) return;
        float t = -ray.Origin.Z / ray.Direction.Z;
        if (t < 0f) return;
        var p = ray.Origin + ray.Direction * t;
        add(new Vector2(SnapToGrid(p.X), SnapToGrid(p.Y)));
    }

    /// <summary>Snaps to the current move snap step; off passes through.</summary>
    private float SnapToGrid(float v)
    {
        float g = _gizmo.SnapStep;
        return g > 0f ? MathF.Round(v / g) * g : v;
    }

    /// <summary>Axis-aligned bounds of the given points.</summary>
    private static (Vector3 Min, Vector3 Max) PositionBounds(
        IEnumerable<Vector3> points)
    {
        var lo = new Vector3(float.MaxValue);
        var hi = new Vector3(float.MinValue);
        foreach (var p in points)
        {
            lo = Vector3.Min(lo, p);
            hi = Vector3.Max(hi, p);
        }
        return (lo, hi);
    }

    /// <summary>World-space bounds of every mesh in the subtree, through
    /// each node's own transform.</summary>
    private static IEnumerable<(Vector3 Min, Vector3 Max)> WorldBounds(
        SceneNode root)
    {
        foreach (var n in root.Descendants().Prepend(root))
        {
            var m = n.Mesh;
            if (m == null) continue;
            var world = n.WorldMatrix;
            yield return PositionBounds(m.Positions.Select(
                v => Vector3.Transform(v, world)));
        }
    }

    /// <summary>
    /// A snap-step spot on the ground no existing body's bounds touch,
    /// searched ring by ring outward from the origin.
    /// </summary>
    private Vector2 FreeSpot(Vector3 lo, Vector3 hi)
    {
        var size = hi - lo;
        var center = (lo + hi) * 0.5f;
        float tol = MathF.Max(size.X, MathF.Max(size.Y, size.Z)) / 2f - 0.01f;
        float step = MathF.Max(_gizmo.SnapStep, 1f);
        float spacing = step * MathF.Max(1f, MathF.Round(MathF.Max(size.X, size.Y) / step / 2f));
        var occupied = _scene.Root.Children.SelectMany(WorldBounds).ToList();
        var half = new Vector3(tol);

        for (int radius = 0; radius < 40; radius++)
        {
            for (int dx = -radius; dx <= radius; dx++)
            for (int dy = -radius; dy <= radius; dy++)
            {
                if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != radius) continue; // ring only
                float x = SnapToGrid(dx * spacing);
                float y = SnapToGrid(dy * spacing);
                var c = new Vector3(x + center.X, y + center.Y, size.Z / 2f);
                var blo = c - half;
                var bhi = c + half;
                if (!occupied.Any(b =>
                        b.Min.X <= bhi.X && b.Max.X >= blo.X &&
                        b.Min.Y <= bhi.Y && b.Max.Y >= blo.Y &&
                        b.Min.Z <= bhi.Z && b.Max.Z >= blo.Z))
                    return new Vector2(x, y);
            }
        }
        return Vector2.Zero;
    }

    /// <summary>
    /// Rebuilds the params panel for the selection: one row per parameter, a
    /// committed edit re-runs the shape with the other parameters kept.
    /// <paramref name="shown"/> displays in-flight values (a drag scrub)
    /// without committing them; the next rebuild snaps back to committed.
    /// </summary>
    private void RefreshParams(float[] shown = null)
    {
        ParamPanel.Children.Clear();
        var n = _scene.Selected;
        var def = n?.ShapeId == null ? null : ShapeLibrary.Get(n.ShapeId);
        ParamTitleBar.Visibility = def == null ? Visibility.Collapsed : Visibility.Visible;
        if (n == null || def == null) return;

        var values = def.Fix(shown ?? n.ShapeParams);
        Control refocus = null;
        for (int i = 0; i < def.Params.Length; i++)
        {
            int index = i;
            var p = def.Params[i];
            var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
            var box = new TextBox { Width = 70, Text = values[i].ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) };
            var spin = NumberSpin.Wrap(box, () => ParamStep(p), p.Min, p.Max, () => CommitParam(n, def, index, box.Text), false);
            spin.Child(box);
            DockPanel.SetDock(spin, Dock.Right);
            row.Children.Add(spin);
            row.Children.Add(new TextBlock { Text = p.Name, VerticalAlignment = VerticalAlignment.Center });
            if (_refocusParam == index) refocus = box;
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter) CommitParam(n, def, index, box.Text);
            };
            box.LostFocus += (_, _) => CommitParam(n, def, index, box.Text);
            ParamPanel.Children.Add(row);
        }
        _refocusParam = -1;
        if (refocus != null) Dispatcher.BeginInvoke(() =>
        {
            refocus.Focus();
            if (refocus is TextBox tb) tb.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>One spin click's step for a parameter row: 1 for integer
    /// params and ranges wider than 10, otherwise 0.1.</summary>
    private static double ParamStep(ParamDef p) =>
        p.Integer || p.Max - p.Min > 10 ? 1 : 0.1;

    private void CommitParam(SceneNode node, ShapeDef def, int index, string text)
    {
        if (!float.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out float value))
        {
            RefreshParams();
            return;
        }
        var oldParams = def.Fix(node.ShapeParams);
        var newParams = (float[])oldParams.Clone();
        newParams[index] = value;
        newParams = def.Fix(newParams);
        if (newParams.SequenceEqual(oldParams)) { RefreshParams(); return; }

        var oldMesh = node.Mesh;
        var newMesh = def.Create(newParams);
        node.ShapeParams = newParams;
        node.Mesh = newMesh;
        _undo.Push($"Edit {node.Name}: {def.Params[index].Name} = {Fmt(newParams[index])}",
            () => { node.ShapeParams = oldParams; node.Mesh = oldMesh; },
            () => { node.ShapeParams = newParams; node.Mesh = newMesh; });
    }

    private static string UnsavedName => $"LorveTra-Design {DateTime.Now:MM-dd-yyyy}";

    private void SetTitle()
    {
        Title = (_filePath == null ? UnsavedName : Path.GetFileName(_filePath))
            + (_undo.IsClean ? "" : "*")
            + $" - lorveTra {AppVersion}" + LicenseManager.TitleSuffix;
    }

    /// <summary>Empties the scene, undo history included (a new design is a fresh
    /// history: leave this alone and Undo would reach back into the old one).</summary>
    private void ClearScene()
    {
        foreach (var n in _scene.Root.Children.ToList()) _scene.Remove(n);
        _undo.Clear();
        _sOriginals.Clear();
        _counter = 0;
        ReleaseMemory();
    }

    /// <summary>Makes every change permanent: empties the undo/redo history,
    /// freeing the memory it held, and clears the sculpted bodies' originals.</summary>
    private async void FlattenHistory_Click(object sender, RoutedEventArgs e)
    {
        if (_undo.Names.Count == 0)
        {
            Info("There is no history to flatten.");
            return;
        }
        int choice = MessageDialog.Choose(this,
            "Flatten history makes every change permanent and erases all undo and redo steps.\n\n" +
            "This cannot be undone. It frees the memory the history was using, and Restore Original " +
            "for sculpted bodies is cleared too.\n\nSave & Flatten saves the design first.",
            "Flatten History", "Save & Flatten", "Flatten", "Cancel");
        if (choice != 0 && choice != 1) return;
        if (choice == 0 && !await SaveCurrentAsync()) return;          // the history survives until saving succeeds
        _sOriginals.Clear();
        _undo.Flatten();
        ReleaseMemory();
    }

    /// <summary>Compacts the heap a beat after a large drop, then refreshes
    /// the memory warning.</summary>
    private void ReleaseMemory()
    {
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            await Task.Delay(400);
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
                System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();
            GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
            await Dispatcher.InvokeAsync(UpdateMemoryWarning);
        });
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        if (!Confirm("Discard the current scene?")) return;
        ClearScene();
        _filePath = null;
        _undo.MarkClean();
        SetTitle();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => New_Click(sender, e);

    private void Quit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The window close button. Closing must be refused before the design is
    /// lost, so unsaved changes go through a Save / Don't Save / Cancel query
    /// (unlike the New/Open menu path, which only asks "Discard?").
    /// </summary>
    private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closeConfirmed || _undo.IsClean) return;
        if (!LicenseManager.CanSave)
        {
            // Saving is off in demo mode, so the changes can only be discarded.
            if (!MessageDialog.Confirm(this,
                "This design has unsaved changes, and saving is turned off in " +
                "demo mode. Close without saving?", "Close lorveTra")) e.Cancel = true;
            return;
        }

        int choice = MessageDialog.Choose(this,
            "Do you want to save the current design before closing?",
            "Close lorveTra", "Save", "Don't Save", "Cancel");
        if (choice == 1) return;         // Don't Save - close now

        // Save or Cancel: either way this close attempt is refused. A Save
        // that succeeds closes by itself; a Save cancelled in its own
        // dialog, or one that failed, leaves the window open for another
        // chance - silently closing there would be data loss after an
        // explicit request to save.
        e.Cancel = true;
        if (choice == 0) SaveAndCloseAsync();
    }

    /// <summary>Saves (prompting for a name when the design has none) and then
    /// closes - but only if the save actually went through. A save dialog that
    /// is cancelled, or a write that fails, leaves the design dirty and the
    /// window open: closing anyway would silently discard it after an explicit
    /// request to save.</summary>
    private async System.Threading.Tasks.Task SaveAndCloseAsync()
    {
        if (!await SaveCurrentAsync()) return;
        _closeConfirmed = true;
        Close();
    }

    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = ProjectFilter };
        if (dlg.ShowDialog(this) != true) return;
        if (!Confirm("Discard the current scene?")) return;
        try
        {
            await WithProgressBusy("Opening project...", async progress =>
            {
                var nodes = await Task.Run(() => FileIO.LoadProject(dlg.FileName, progress));
                ClearScene();
                foreach (var n in nodes) _scene.Add(n);
                _undo.Push("Open " + Path.GetFileName(dlg.FileName),
                    () => { foreach (var n in nodes) _scene.Remove(n); },
                    () => { foreach (var n in nodes) _scene.Add(n); });
                _counter = _scene.Nodes.Count();
            });
            _filePath = dlg.FileName;
            _undo.MarkClean();
            SetTitle();
        }
        catch (Exception ex) { Fail("Open failed", ex); }
    }

    private async void Save_Click(object sender, RoutedEventArgs e) => await SaveCurrentAsync();

    private async void SaveAs_Click(object sender, RoutedEventArgs e) => await SaveAsAsync();

    /// <summary>
    /// Saves to the current file. Returns whether the design is now saved - a
    /// declined save dialog (no file name) or a failed write leaves it unsaved,
    /// which the callers on a pending close/open must check before proceeding.
    /// </summary>
    private async Task<bool> SaveCurrentAsync()
    {
        if (!RequireFullVersion("Saving")) return false;
        if (_filePath == null) return await SaveAsAsync();
        await SaveTo(_filePath);
        return _undo.IsClean;
    }

    /// <summary>Prompts for a save name, whether or not the scene has a file yet.
    /// Returns whether the design is now saved.</summary>
    private async Task<bool> SaveAsAsync()
    {
        if (!RequireFullVersion("Saving")) return false;
        var dlg = new SaveFileDialog
        {
            Filter = ProjectFilter,
            DefaultExt = ".pccd",
            FileName = _filePath == null ? UnsavedName : Path.GetFileName(_filePath),
        };
        if (dlg.ShowDialog(this) != true) return false;
        await SaveTo(dlg.FileName);
        return _undo.IsClean;
    }

    private async Task SaveTo(string path)
    {
        try
        {
            await WithBusy("Saving project...", () => FileIO.SaveProject(_scene, path));
            _filePath = path;
            _undo.MarkClean();
            SetTitle();
        }
        catch (Exception ex) { Fail("Save failed", ex); }
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Mesh and drawing files (*.stl;*.obj;*.3mf;*.svg)|*.stl;*.obj;*.3mf;*.svg",
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            string path = dlg.FileName;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            SceneNode parsed = null;
            await WithProgressBusy("Importing mesh...", progress => Task.Run(() =>
            {
                parsed = ext switch
                {
                    ".obj" => FileIO.ImportObj(path, progress),
                    ".3mf" => FileIO.ImportThreeMf(path, progress),
                    ".svg" => FileIO.ImportSvg(path, DrawHeight),
                    _ => FileIO.ImportStl(path, progress),
                };
            }));
            var node = parsed;
            _scene.Add(node);
            _scene.Selected = node;
            _undo.Push("Import " + node.Name,
                () => { _scene.Remove(node); },
                () => { _scene.Add(node); _scene.Selected = node; });
        }
        catch (Exception ex) { Fail("Import failed", ex); }
    }

    private void ExportStl_Click(object sender, RoutedEventArgs e)
        => Export("STL file (*.stl)|*.stl", ".stl", FileIO.ExportStl);

    private void ExportObj_Click(object sender, RoutedEventArgs e)
        => Export("OBJ file (*.obj)|*.obj", ".obj", FileIO.ExportObj);

    private void ExportPly_Click(object sender, RoutedEventArgs e)
        => Export("PLY file (*.ply)|*.ply", ".ply", FileIO.ExportPly);

    private void Export3mf_Click(object sender, RoutedEventArgs e)
        => Export("3MF file (*.3mf)|*.3mf", ".3mf", FileIO.Export3mf);
}
