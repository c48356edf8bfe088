/*
 * Builds the viewport's options strip and routes viewport pointer presses, moves and releases.
 * BuildViewStrip takes the XAML snap dropdown out of its old panel and rebuilds the strip as a
 * DockPanel, with the frame-color legend docked left and a right-aligned wrap of controls that
 * write straight to _gl. A press decides the interaction by checking modes and tools in a fixed
 * priority order. The press also records shared state: the down point, a marquee origin, drag
 * start transforms and a pending body click. Move and release read that state, and release clears
 * it and records any moved transforms as one undo step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace lorveTra;

/// <summary>MainWindow's view-strip construction, the cleanup-on-close handler,
/// and the viewport's pointer down / move / up routing.</summary>
public partial class MainWindow : Window
{
    /// <summary>Rebuilds the view strip around the snap-step dropdown: a grid on/off
    /// toggle, a grid-size dropdown, a snap on/off toggle, the snap-step dropdown,
    /// wireframe / transparency / presentation / theme controls, plus a frame-type
    /// legend (single / group / joined / multiple) docked on the left.</summary>
    private void BuildViewStrip()
    {
        var oldChecks = (Panel)SnapBox.Parent;                   // the panel holding the snap dropdown
        var oldWrap = (Panel)oldChecks.Parent;
        int idx = oldWrap.Children.IndexOf(oldChecks);
        // SnapBox is detached from its old panel before being added to the new wrap, because a WPF
        // element can have only one logical parent and adding it to a second panel throws.
        oldChecks.Children.Remove(SnapBox);
        // Removing at idx first leaves idx - 1 still pointing at the earlier sibling, since that
        // sibling sits before the removed one. The snap panel must therefore not be the first
        // child.
        oldWrap.Children.RemoveAt(idx);
        oldWrap.Children.RemoveAt(idx - 1);                      // and the element just before it

        // A grid on/off toggle for the ground reference grid.
        var gridBtn = new ToggleButton { Content = "Grid", IsChecked = true, Width = 56,
            ToolTip = "Show or hide the ground grid" };
        gridBtn.Click += (_, _) => _gl.ShowGrid = gridBtn.IsChecked == true;

        // The width of the ground grid.
        var gridSize = new ComboBox { Width = 80, Margin = new Thickness(6, 0, 0, 0),
            ToolTip = "Width of the ground grid" };
        foreach (var s in AppSettings.GridSizes)
            gridSize.Items.Add(new ComboBoxItem { Content = $"{s} mm", Tag = s });
        // Array.IndexOf returns -1 when the saved size is not in GridSizes, which leaves the
        // dropdown with no selection.
        gridSize.SelectedIndex = Array.IndexOf(AppSettings.GridSizes, _settings.GridSize);
        gridSize.SelectionChanged += (_, _) => GridSize_Changed(gridSize);
        _gridSizeBox = gridSize;
        _gl.SetGridSize(_settings.GridSize);

        _snapOnBtn = new ToggleButton { Content = "Snap", IsChecked = true, Width = 56,
            Margin = new Thickness(6, 2, 2, 2), ToolTip = "Snap moves and drags to the selected step" };
        _snapOnBtn.Click += (_, _) => UpdateSnap();

        // Wireframe: draw meshes as wire edges.
        var wireBox = new CheckBox { Content = "Wireframe", VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0), ToolTip = "Draw meshes as wire edges" };
        wireBox.Click += (_, _) => _gl.Wireframe = wireBox.IsChecked == true;

        // Transparent: see-through meshes, with sharp-edge outlines and an opacity
        // slider, both shown only while it's on.
        var transBox = new CheckBox { Content = "Transparent", VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0), ToolTip = "Draw meshes see-through" };
        var edgesBox = new CheckBox { Content = "Edges", IsChecked = true, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0), Visibility = Visibility.Collapsed,
            ToolTip = "Outline the sharp edges of see-through shapes" };
        edgesBox.Click += (_, _) => _gl.ShowEdges = edgesBox.IsChecked == true;
        // The slider works in percent while _gl stores a fraction. For example, an opacity of 0.5
        // shows as 50, and the 5–100 range maps back to 0.05–1.0.
        var opacity = new Slider { Minimum = 5, Maximum = 100, Value = _gl.TransparentOpacity * 100,
            Width = 80, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed, ToolTip = "Opacity of see-through shapes" };
        // This is attached after Value is set in the initializer, so building the slider does not
        // write the opacity back.
        opacity.ValueChanged += (_, e) => _gl.TransparentOpacity = (float)(e.NewValue / 100);
        transBox.Click += (_, _) =>
        {
            bool on = transBox.IsChecked == true;
            _gl.Transparent = on;
            // A chained assignment, so the Edges box and the opacity slider always show or hide
            // together with transparency.
            edgesBox.Visibility = opacity.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        };

        // Theme: switches the app between dark and light colors.
        _themeBtn = new Button { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Switch the whole app between dark and light colors" };
        // The flag is flipped before ApplyTheme is called, so each click alternates between dark
        // and light.
        _themeBtn.Click += (_, _) => { _darkTheme = !_darkTheme; ApplyTheme(); };

        // Presentation: preview the design on a table for a product photo.
        var presentation = new ToggleButton { Content = "Presentation", Margin = new Thickness(10, 2, 2, 2),
            ToolTip = "Preview the design on a table for a product photo" };
        // Table color and wall color are separate controls.
        var tableColor = new Button { Content = "Table color", Visibility = Visibility.Collapsed,
            ToolTip = "Choose the presentation table color (it tints the Solid, Concrete and Marble tables)" };
        var wallColor = new Button { Content = "Wall color", Visibility = Visibility.Collapsed,
            ToolTip = "Tint the presentation room background" };
        var tableTexture = new ComboBox { Width = 110, Margin = new Thickness(2), Visibility = Visibility.Collapsed,
            ToolTip = "Table surface texture" };
        foreach (var t in new[] { "Solid", "Concrete", "Marble", "Oak table", "Image file..." })
            tableTexture.Items.Add(new ComboBoxItem { Content = t });
        // Default to the oak table texture (falls back to solid if it can't be loaded).
        try { _gl.SetTableMaterial(TableMaterial.Oak, null); _tableTextureIndex = 3; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or NotSupportedException or InvalidOperationException or ArgumentException)
        { _gl.SetTableMaterial(TableMaterial.Plain, null); _tableTextureIndex = 0; }
        // The index is set before SelectionChanged is attached, so the initial choice does not run
        // TableTexture_Changed.
        tableTexture.SelectedIndex = _tableTextureIndex;
        tableTexture.SelectionChanged += (_, _) => TableTexture_Changed(tableTexture);
        var savePhoto = new Button { Content = "Save photo", Visibility = Visibility.Collapsed,
            ToolTip = "Save the viewport as a PNG image" };
        presentation.Click += (_, _) =>
        {
            bool on = presentation.IsChecked == true;
            _gl.SetPresentationMode(on);
            _presenting = on;
            RefreshViewWidget();
            tableTexture.Visibility = savePhoto.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            wallColor.Visibility = tableColor.Visibility = tableTexture.Visibility;
        };
        tableColor.Click += (_, _) => PickTableColor();
        wallColor.Click += (_, _) => PickWallColor();
        savePhoto.Click += (_, _) => SavePresentationPhoto();

        SnapBox.Width = 80;
        SnapBox.Margin = new Thickness(6, 0, 0, 0);
        SnapBox.ToolTip = "Snap step";
        // The XAML items are replaced by one item per entry in AppSettings.SnapSteps, with the
        // numeric step kept in Tag. As with the grid size, a saved step that is not in the list
        // gives index -1 and no selection.
        SnapBox.Items.Clear();
        foreach (var s in AppSettings.SnapSteps)
            SnapBox.Items.Add(new ComboBoxItem { Content = $"{s} mm", Tag = s });
        SnapBox.SelectedIndex = Array.IndexOf(AppSettings.SnapSteps, _settings.SnapStep);

        // The frame-color legend, docked on the left.
        var legend = BuildFrameLegend();
        DockPanel.SetDock(legend, Dock.Left);

        // Right alignment keeps the controls at the far edge of the space the DockPanel leaves
        // after the legend.
        var wrap = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center };
        wrap.Children.Add(gridBtn);
        wrap.Children.Add(gridSize);
        wrap.Children.Add(_snapOnBtn);
        wrap.Children.Add(SnapBox);
        wrap.Children.Add(wireBox);
        wrap.Children.Add(transBox);
        wrap.Children.Add(opacity);
        wrap.Children.Add(edgesBox);
        wrap.Children.Add(presentation);
        wrap.Children.Add(tableColor);
        wrap.Children.Add(tableTexture);
        wrap.Children.Add(wallColor);
        wrap.Children.Add(savePhoto);
        wrap.Children.Add(_themeBtn);

        // The legend must come before wrap, because LastChildFill makes the last child take the
        // remaining width.
        ViewStrip.Child = new DockPanel { LastChildFill = true, Children = { legend, wrap } };
        // Called once after the strip is built, so the snap state matches the initial Snap toggle
        // and step selection.
        UpdateSnap();
    }

    /// <summary>Builds the frame-color key: one swatch per frame kind
    /// (single, group, joined, multiple).</summary>
    private StackPanel BuildFrameLegend()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = "Frame:", FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0) });
        AddLegendItem(panel, SelectionTool.FrameColor, "Single", "A single shape");
        AddLegendItem(panel, SelectionTool.GroupRootColor, "Group", "A group of shapes");
        AddLegendItem(panel, SelectionTool.JoinedFrameColor, "Joined", "A joined or boolean result (Join, Union, Subtract, Intersect)");
        AddLegendItem(panel, SelectionTool.MultiFrameColor, "Multiple", "More than one object selected");
        return panel;
    }

    private static void AddLegendItem(Panel panel, Vector3 color, string label, string tip)
    {
        // The color components are expected in the 0–1 range and are scaled to bytes by
        // truncation; for example, 0.5 becomes 127.
        var swatch = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromRgb((byte)(color.X * 255), (byte)(color.Y * 255),
                (byte)(color.Z * 255))) };
        var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 10, 0),
            ToolTip = tip };
        item.Children.Add(swatch);
        item.Children.Add(new TextBlock { Text = label, FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(item);
    }

    /// <summary>Releases what the window keeps open beyond itself: the license
    /// manager, ruler mode, any overlay still up and the ruler measurement, then
    /// ends the application.</summary>
    private void OnWindowClosed(object? sender, EventArgs e)
    {
        LicenseManager.Shutdown();
        // Ruler mode is switched off only when it is on, so SetRuler is not called on an inactive
        // ruler.
        if (_rulerOn) SetRuler(false);
        _busyPopup?.Hide();
        _drawHelp?.Hide();
        ClearRulerMeasure();
        // This window is the application's main window, so closing it ends the app.
        System.Windows.Application.Current.Shutdown();
    }

    // ---- viewport pointer routing ----

    /// <summary>A press in the viewport goes to the first active mode or tool that
    /// wants it; otherwise it selects what was hit, or starts a marquee on empty space.</summary>
    private void OnPointerDown(int x, int y)
    {
        // A press that closes an open dropdown does nothing else, nor does its release.
        if (CloseOpenDropdowns()) { _dropdownSwallowUp = true; return; }
        // One ray is computed per press and passed to whichever handler claims it.
        var ray = _gl.ScreenRay(x, y);
        // The down point and the flags on the following lines are per-press state. OnPointerMove
        // reads them for its jitter threshold, and OnPointerUp reads them to tell a drag from a
        // click.
        _downX = x;
        _downY = y;
        _toolMoved = false;
        _bodyClick = null;
        // With the eyedropper flag set but the eyedropper not active, the flag is turned off and
        // the press goes on through the normal routing.
        if (_eyeOn)
        {
            if (EyedropperActive) { EyedropperDown(ray); return; }
            SetEyedropper(false);
        }
        if (_rulerOn) { RulerDown(ray); return; }
        if (_magnetOn) { MagnetDown(ray); return; }
        // When sculpting, a press cancels plane picking and continues; otherwise it picks the
        // plane and stops.
        if (_planePicking)
        {
            if (Sculpting) SetPlanePicking(false);
            else { PickPlane(ray); return; }
        }
        if (IsDrawing) { DrawDown(ray, x, y); return; }
        // EdgeDown returns true when it has taken the press, which ends routing here.
        if (EdgeDown(x, y)) return;

        // The select tool's handles come first.
        if (SelectToolActive)
        {
            // Layout runs before HitTest so the handles are placed for the current selection and
            // camera position.
            var roots = _scene.SelectedRoots();
            _tool.Layout(roots, _gl.CameraPosition);
            var handle = _tool.HitTest(ray);
            if (handle is not null && _tool.BeginHandle(handle, roots, ray, _gl.CameraPosition)) return;
        }
        // Then the gizmo's axes.
        if (_gizmo.Active && _gizmo.Node is { } gizmoNode)
        {
            // HitTest gives a negative axis for a miss, so only axis 0 and up can start a gizmo
            // drag.
            int axis = _gizmo.HitTest(ray, _gl.CameraDistance);
            if (axis >= 0 && _gizmo.Begin(axis, ray, _gl.CameraDistance))
            {
                // The node's start transform and the gizmo's extra start transforms are copied
                // now, so the release can push them as one undo step.
                _dragNode = gizmoNode;
                _dragStart = Xform.From(gizmoNode);
                _dragExtras = _gizmo.ExtraStarts.ToList();
                return;
            }
        }
        // Box painting drags a marquee that paints instead of selecting.
        if (Painting && BoxOn)
        {
            // A painting marquee never adds to the selection; the release sends its rectangle to
            // BoxPaintInRect instead.
            _marqueeFrom = (x, y);
            _marqueeAdd = false;
            _marqueeDrawn = false;
            _marqueeIsPaint = true;
            return;
        }
        if (Painting) { PaintDown(ray); return; }
        if (Sculpting) { SculptDown(ray, x, y); return; }

        var hit = _scene.Raycast(ray);
        if (hit is null)
        {
            // Empty space: start a marquee; without Shift it clears the selection.
            _marqueeFrom = (x, y);
            // With Shift held, the later marquee adds to the selection. Without Shift, the
            // selection is cleared now, so a plain click on empty space deselects everything.
            _marqueeAdd = GlHost.ShiftDown;
            _marqueeDrawn = false;
            _marqueeIsPaint = false;
            if (!GlHost.ShiftDown) _scene.Selected = null;
            return;
        }

        // Selection works on the top-level ancestor, so clicking any part selects the whole
        // top-level node.
        var top = _scene.TopLevel(hit.Node);
        // Texture picking stores the node, mesh, mesh version and triangle index, but it does not
        // return, so the same press goes on to select.
        if (TexPicking && hit.Node.Mesh is { } mesh)
        {
            _pickedNode = hit.Node;
            _pickedMesh = mesh;
            _pickedVersion = mesh.Version;
            _pickedTri = hit.Triangle;
            UpdateTexHint();
            Info("Side picked. Click Apply texture.");
        }
        // Without the select tool, a press only selects, using Shift to toggle, and never starts a
        // move.
        if (!SelectToolActive)
        {
            if (GlHost.ShiftDown) _scene.ToggleSelection(top);
            else _scene.Selected = top;
            return;
        }
        bool shift = GlHost.ShiftDown;
        bool wasSelected = _scene.Selection.Contains(top);
        // An unselected body is selected first, so the move that BeginMove starts includes it.
        if (!wasSelected)
        {
            if (shift) _scene.ToggleSelection(top);
            else _scene.Selected = top;
        }
        // A press on a selected body may start moving it; if it turns out to be a
        // plain click, the release settles the selection instead.
        if (_scene.Selection.Contains(top) && _tool.BeginMove(_scene.SelectedRoots(), hit.WorldPoint))
            _bodyClick = (top, wasSelected, shift);
    }

    /// <summary>A pointer move drives whatever the press started, or updates the
    /// hover highlight when nothing is held.</summary>
    private void OnPointerMove(int x, int y, bool leftDown)
    {
        var ray = _gl.ScreenRay(x, y);
        if (EyedropperActive) { EyedropperMove(ray); return; }
        if (_rulerOn) { RulerMove(ray); return; }
        // Magnet mode ignores moves entirely.
        if (_magnetOn) return;
        if (_planePicking) { UpdatePlaneHover(ray); return; }
        if (IsDrawing) { DrawMove(ray, x, y, leftDown); return; }
        if (EdgeMove(x, y)) return;

        if (_tool.Dragging)
        {
            // A few pixels of jitter don't count as a drag yet.
            if (!_toolMoved && Math.Abs(x - _downX) + Math.Abs(y - _downY) <= 3) return;
            _toolMoved = true;
            _tool.Drag(ray, GlHost.ShiftDown, _gizmo.SnapStep);
            RefreshProps();
            // This finds the start entry for the primary selection. When none matches,
            // FirstOrDefault yields a default tuple whose node is null.
            var (startNode, start) = _tool.Starts.FirstOrDefault(s => ReferenceEquals(s.Item1, _scene.Selected));
            PreviewSize(startNode, start.Scale);
            return;
        }
        if (_gizmo.Dragging)
        {
            _gizmo.Update(ray);
            RefreshProps();
            PreviewSize(_dragNode, _dragStart.Scale);
            return;
        }
        if (_marqueeFrom is { } from)
        {
            var (fromX, fromY) = from;
            // A marquee uses the same 3-pixel threshold, and nothing is drawn until the pointer
            // passes it.
            if (!_marqueeDrawn && Math.Abs(x - fromX) + Math.Abs(y - fromY) <= 3) return;
            _marqueeDrawn = true;
            _gl.Marquee = (fromX, fromY, x, y);
            return;
        }
        if (Painting) { PaintMove(ray, leftDown); return; }
        if (Sculpting) { SculptMove(ray, x, y, leftDown); return; }
        // Hover highlights are updated only while no button is held. Handle hover is cleared when
        // the select tool is not active.
        if (!leftDown)
        {
            _gizmo.Hot = _gizmo.HitTest(ray, _gl.CameraDistance);
            _tool.SetHot(SelectToolActive ? _tool.HitTest(ray) : null);
        }
    }

    /// <summary>A release ends the drag or marquee the press started, recording
    /// moved transforms as one undo step.</summary>
    private void OnPointerUp(int x, int y)
    {
        // The release that follows a dropdown-closing press is swallowed, and the flag is reset
        // here for the next press.
        if (_dropdownSwallowUp) { _dropdownSwallowUp = false; return; }
        if (_eyeSwallowUp) { _eyeSwallowUp = false; return; }
        if (_rulerOn || _magnetOn) return;
        // Drawing handles its own release; only the pending draw drag is cleared here.
        if (IsDrawing) { _drawDrag = null; return; }
        if (_edgeOp is not null) return;

        if (_tool.Dragging)
        {
            _tool.End();
            // _toolMoved separates a real drag, which gets an undo step, from a plain click, which
            // only adjusts the selection.
            if (_toolMoved)
            {
                EndPreview();
                PushTransforms(_tool.Label, _tool.Starts);
                RefreshParams(null);
            }
            else if (_bodyClick is { } click)
            {
                // A plain click on an already-selected body: Shift deselects it,
                // otherwise it becomes the only selection.
                var (clickRoot, wasSelected, shiftHeld) = click;
                // A body that was not selected at press time was already selected by the press, so
                // its click needs nothing more here.
                if (wasSelected)
                {
                    if (shiftHeld) _scene.ToggleSelection(clickRoot);
                    else _scene.Selected = clickRoot;
                }
            }
            // The click state is reset on every tool release, so it never carries over to the next
            // press.
            _bodyClick = null;
            _toolMoved = false;
            return;
        }
        if (_gizmo.Dragging)
        {
            _gizmo.End();
            EndPreview();
            if (_dragNode is { } node)
            {
                // The primary node's start comes first, followed by the extras the gizmo moved.
                // All of them are pushed as a single undo step named after the gizmo mode.
                var starts = new List<(SceneNode, Xform)> { (node, _dragStart) };
                starts.AddRange(_dragExtras!);
                PushTransforms(_gizmo.Mode.ToString(), starts);
            }
            RefreshParams(null);
            _dragNode = null;
            return;
        }
        if (_marqueeFrom is { } from)
        {
            var (fromX, fromY) = from;
            bool paint = _marqueeIsPaint;
            // The marquee state and its overlay are cleared before acting, so nothing from this
            // marquee carries into the next press.
            _marqueeFrom = null;
            _marqueeIsPaint = false;
            _gl.Marquee = null;
            // A marquee that never passed the threshold does nothing more, because any clearing of
            // the selection already happened at press time.
            if (_marqueeDrawn)
            {
                if (paint) BoxPaintInRect(fromX, fromY, x, y);
                else SelectInMarquee(fromX, fromY, x, y, _marqueeAdd);
            }
            _marqueeDrawn = false;
            return;
        }
        // These two checks are independent, so each active mode gets its own release.
        if (Painting) PaintUp();
        if (Sculpting) SculptUp(x, y);
    }
}
