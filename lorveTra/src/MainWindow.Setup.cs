/*
 * Builds the main editing window. The constructor connects the GL host to the scene, gizmo and
 * selection tool, and registers overlay callbacks that the host calls to collect line, surface and
 * filled geometry. It also subscribes to scene, undo and pointer events so the side panels refresh
 * after every change. Palette tiles are made for saved user shapes and for STL files in the models
 * folder, and each tile places its shapes when double-clicked or dragged. A floating view widget
 * shows the projected world axes, preset-view buttons and a zoom slider that follows the host's
 * zoom every frame, while the mode toggles set the gizmo's transform mode and grid snapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace lorveTra;

public partial class MainWindow : Window
{
    private readonly GlHost _gl = new();
    private readonly Scene _scene = new();
    private readonly UndoStack _undo = new();
    private readonly Gizmo _gizmo = new();
    private readonly SelectionTool _tool = new();
    private List<(SceneNode Node, Xform Start)> _dragExtras = [];
    private TextBox[] _propBoxes = [];
    /// <summary>
    /// Fires one second after being started and flushes pending nudges through FlushNudge, which
    /// the constructor attaches.
    /// </summary>
    private readonly DispatcherTimer _nudgeIdle = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _historyPos = -1;
    private readonly List<DrawNode> _drawPts = [];
    private int _refocusParam = -1;
    private readonly List<RulerMeasure> _rulerDone = [];
    /// <summary>
    /// Each window instance takes its own name from NewUnsavedName when it is created.
    /// </summary>
    private string UnsavedName = NewUnsavedName();
    private Vector3 _paintColor = new(0.25f, 0.55f, 0.9f);
    private readonly List<StrokePt> _pPts = [], _pTrail = [];
    private Matrix4x4 _planeFrame = Matrix4x4.Identity;
    private int _tableTextureIndex = 3;
    private readonly List<StrokePt> _sPts = [], _sTrail = [], _dots = [];
    private int _dragDot = -1;                 // sculpt control point being dragged
    private readonly Dictionary<SceneNode, (EditMesh Base, Vector3 OffPos, string OffRot, float[] Vals)>
        _sOriginals = [];
    private AppSettings _settings = AppSettings.Load();
    /// <summary>
    /// The starting index is random and always lies in [0, ShapePalette.Length).
    /// </summary>
    private int _shapePaletteIndex = Random.Shared.Next(AppSettings.ShapePalette.Length);
    private int _pickedTri = -1;
    private readonly Dictionary<string, Border> _texTiles = [];
    private (SceneNode Node, EditMesh Mesh, int Tri, Matrix4x4 World, int Version, bool Flag, Vector3[] Points)[]
        _texOverlayCache = [];
    private bool _darkTheme = true;
    private readonly List<UserShape> _userShapes = [];
    private readonly List<Border> _userTiles = [];

    public MainWindow()
    {
        // Start the license manager first.
        LicenseManager.Initialize();
        // Must come before _propBoxes is filled, because the named text boxes only exist after
        // InitializeComponent.
        InitializeComponent();
        LoadSavedGenSettings();
        Icon = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "images", "pieecad-logo-only.ico")));
        WindowState = WindowState.Maximized;
        // The order is position, rotation and dimensions, each as X, Y, Z, so index k/3 picks the
        // group and k%3 picks the axis.
        _propBoxes = [PosX, PosY, PosZ, RotX, RotY, RotZ, DimX, DimY, DimZ];
        _gl.Scene = _scene;
        _gl.Gizmo = _gizmo;
        _gl.ExtraOverlay = () => _tool.BuildLines(_scene.SelectedRoots());
        // The other builders' segments are appended to the list returned by BuildSculptOverlay, so
        // that list is extended in place and the sculpt lines come first.
        _gl.BrushOverlay = () =>
        {
            var segs = BuildSculptOverlay();
            segs.AddRange(BuildDrawOverlay());
            segs.AddRange(BuildEdgeOverlay());
            segs.AddRange(BuildRulerOverlay());
            segs.AddRange(BuildMagnetOverlay());
            segs.AddRange(BuildPaintOverlay());
            return segs;
        };
        _gl.SurfaceOverlay = BuildTextureOverlay;
        // Returns nothing outside the plain select tool. Handles are laid out again from the
        // camera on every call, except during a drag, when the last layout is kept so the handle
        // under the pointer does not move.
        _gl.FilledOverlay = () =>
        {
            if (!SelectToolActive) return [];
            if (!_tool.Dragging) _tool.Layout(_scene.SelectedRoots(), _gl.CameraPosition);
            return _tool.BuildTriangles();
        };
        ViewportHost.Child = _gl;
        BuildSwatches();
        BuildPalette();
        LoadUserShapes();
        ArrangeControls();
        // The theme flag has to be read from settings before the view strip, the widget and
        // ApplyTheme use it.
        _darkTheme = _settings.DarkTheme;
        BuildViewStrip();
        BuildViewWidget();
        BuildMenuLinks();
        ApplyTheme();
        _nudgeIdle.Tick += (_, _) => FlushNudge();

        _scene.Changed += () =>
        {
            // The primary selection drives the gizmo, and every other selected root moves along
            // with it as an extra.
            _gizmo.Node = _scene.Selected;
            _gizmo.Extras = _scene.SelectedRoots().Where(s => s != _scene.Selected).ToList();
            // Skipped while _fromTree is set, so a change made from the tree does not rebuild the
            // tree.
            if (!_fromTree) RebuildTree();
            RebuildHidden();
            RefreshProps();
            RefreshParams();
            RefreshGenPanel();
            UpdatePaintLock();
            UpdateStatus();
        };
        _undo.Changed += () =>
        {
            RefreshProps();
            RefreshParams();
            RefreshGenPanel();
            RebuildHistory();
            RebuildHidden();
            SetTitle();
        };
        // Confirm before an edit discards undone history steps.
        _undo.ConfirmDiscard = n => MessageDialog.Confirm(this,
            $"This action will permanently discard {n} undone history step(s). Continue?", "lorveTra");

        _gl.FpsUpdated += UpdateStatus;
        _gl.PointerDown += OnPointerDown;
        _gl.PointerMove += OnPointerMove;
        _gl.PointerUp += OnPointerUp;
        Closing += OnWindowClosing;
        Closed += OnWindowClosed;
        // Refresh the title whenever the license state changes.
        LicenseManager.Changed += SetTitle;
        Loaded += OnLicenseLoaded;
        // SourceInitialized fires once the window handle exists, and the title bar theme needs
        // that handle.
        SourceInitialized += (_, _) => ApplyTitleBarTheme();

        // Brings the gizmo mode, history list, property boxes, status and title in line with the
        // initial state.
        ApplyMode();
        RebuildHistory();
        RefreshProps();
        UpdateStatus();
        SetTitle();
    }

    /// <summary>
    /// Builds a tile with a thumbnail, the shape's name and a delete button. It is inserted at
    /// index _userTiles.Count, so user tiles stay at the front in the order they were added, ahead
    /// of the model tiles that are appended later.
    /// </summary>
    private void AddUserTile(UserShape shape)
    {
        var image = new Image { Source = UserThumbnail(shape), Width = 36, Height = 36 };
        var label = new TextBlock
        {
            Text = shape.Name, FontSize = 10,
            TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var delete = new Button
        {
            Content = "×",
            Padding = new Thickness(6, 0, 6, 0),
            FontSize = 9,
            HorizontalAlignment = HorizontalAlignment.Center,
            ToolTip = "Delete this user shape from the palette",
        };
        delete.Click += (_, _) => DeleteUserShape(shape);
        var stack = new StackPanel();
        stack.Children.Add(image);
        stack.Children.Add(label);
        stack.Children.Add(delete);
        var tile = new Border
        {
            Width = 74, Height = 74,
            Margin = new Thickness(3),
            Padding = new Thickness(2),
            BorderBrush = new SolidColorBrush(Color.FromRgb(245, 158, 11)),
            BorderThickness = new Thickness(1),
            ToolTip = "Double-click or drag onto the grid to add " + shape.Name,
            Child = stack,
        };
        // A resource reference, not a fixed brush, so a theme switch recolors the tile.
        tile.SetResourceReference(Border.BackgroundProperty, "WarnBrush");
        WirePaletteTile(tile, at => AddUserShape(shape, at));
        Palette.Children.Insert(_userTiles.Count, tile);
        _userTiles.Add(tile);
    }

    /// <summary>
    /// Scans the models folder for STL files, sorted case-insensitively so the tile order is
    /// stable. If the folder is missing, the palette is left as it is. Each file is handled on its
    /// own, so one bad file is reported through Fail and the rest still load.
    /// </summary>
    private void LoadModelShapes()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "models");
        if (!Directory.Exists(dir)) return;
        foreach (var file in Directory.GetFiles(dir, "*.stl").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            try { AddModelTile(file); }
            catch (Exception ex) { Fail("Model " + Path.GetFileName(file), ex); }
        }
    }

    private void AddModelTile(string file)
    {
        // The display name is the file name with dashes and underscores turned into spaces, so
        // "hex-nut_m4.stl" becomes "hex nut m4".
        var name = Path.GetFileNameWithoutExtension(file).Replace('-', ' ').Replace('_', ' ');
        // Imported once, when the tile is built. Every placement passes this same node to
        // TemplateOf.
        var model = FileIO.ImportStl(file, null);
        var stack = new StackPanel();
        stack.Children.Add(new Image { Source = ShapeThumbnail([model], ModelTint), Width = 36, Height = 36 });
        stack.Children.Add(new TextBlock
        {
            Text = name, FontSize = 10,
            TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        var tile = new Border
        {
            Width = 74, Height = 74,
            Margin = new Thickness(3),
            Padding = new Thickness(2),
            BorderBrush = new SolidColorBrush(Color.FromRgb(34, 197, 94)),
            BorderThickness = new Thickness(1),
            ToolTip = "Double-click or drag onto the grid to add " + name,
            Child = stack,
        };
        WirePaletteTile(tile, at => PlaceModel(name, model, at));
        // Appended after any user tiles, which are always inserted at the front.
        Palette.Children.Add(tile);
    }

    private void PlaceModel(string name, SceneNode model, Vector2? at) =>
        PlaceNodes(name, TemplateOf([model]), at);

    /// <summary>
    /// Any load or render failure gives null, so a broken shape still gets a tile, just without an
    /// image.
    /// </summary>
    private static BitmapSource? UserThumbnail(UserShape shape)
    {
        try { return ShapeThumbnail(FileIO.LoadNodes(shape.Nodes), UserTint); }
        catch (Exception) { return null; }
    }

    /// <summary>Thumbnail of the solid meshes among the nodes (all meshes when every one is a hole).</summary>
    private static BitmapSource? ShapeThumbnail(IEnumerable<SceneNode> nodes, Vector3 tint)
    {
        // Flattens every node into its mesh nodes before holes are separated from solids.
        var meshes = nodes.SelectMany(n => MeshNodes(n)).ToList();
        var solids = meshes.Where(n => !n.IsHole).ToList();
        // Falls back to all meshes only when no solid exists, so a shape made only of holes still
        // shows something.
        var merged = Merged(solids.Count > 0 ? solids : meshes, Matrix4x4.Identity);
        // No thumbnail when merging produces nothing.
        return merged != null ? Thumbnail.Render(merged, 36, tint) : null;
    }

    private void PersistUserShapes()
    {
        try { UserShapeLibrary.Save(_userShapes); }
        catch (Exception ex) { Fail("User Shapes", ex); }
    }

    /// <summary>
    /// Does nothing until the window is loaded and the widget content is built. The overlay is
    /// created once, on first use, and is hidden while presenting or minimized so it does not float
    /// over other windows.
    /// </summary>
    private void RefreshViewWidget()
    {
        if (!IsLoaded || _viewWidgetContent == null) return;
        _viewWidget ??= new ChildOverlay(this, _viewWidgetContent, false, WidgetOpacity);
        if (_presenting || WindowState == WindowState.Minimized)
        {
            _viewWidget.Hide();
            return;
        }
        PlaceOverlay(_viewWidget, _gl, 1, 1, 12, 6);
    }

    private void BuildViewWidget()
    {
        // The axis canvas is filled later by UpdateViewWidget on every drawn frame.
        _axisCanvas = new Canvas { Width = WidgetSize, Height = WidgetSize };
        var buttons = new StackPanel { Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        (GlHost.ViewPreset View, string Label, string Tip)[] views =
        [
            (GlHost.ViewPreset.Default, "Default", "Startup view, tilted and fitted to the grid"),
            (GlHost.ViewPreset.Top, "Top", "Look down from above, centered on the grid"),
            (GlHost.ViewPreset.Left, "Left", "Look from the -X side, slightly tilted, centered on the grid"),
            (GlHost.ViewPreset.Right, "Right", "Look from the +X side, slightly tilted, centered on the grid"),
            (GlHost.ViewPreset.Back, "Back", "Look from the +Y side, slightly tilted, centered on the grid"),
        ];
        foreach (var view in views)
        {
            var btn = new Button
            {
                Content = view.Label,
                Width = 58,
                Margin = new Thickness(0, 2, 0, 2),
                ToolTip = view.Tip,
            };
            // Each button captures its own loop variable, so it sets its own preset.
            btn.Click += (_, _) => _gl.SetView(view.View);
            buttons.Children.Add(btn);
        }
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(_axisCanvas);
        row.Children.Add(buttons);

        // The 0 to 1 range matches the host's Zoom value.
        _zoomSlider = new Slider
        {
            Minimum = 0, Maximum = 1,
            Value = _gl.Zoom,
            SmallChange = 0.02, LargeChange = 0.1,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Zoom out / in",
        };
        _zoomSlider.ValueChanged += (_, e) =>
        {
            // The threshold stops a feedback loop: UpdateViewWidget copies _gl.Zoom into the
            // slider, that raises ValueChanged, and the check skips writing the same value back.
            if (Math.Abs(e.NewValue - _gl.Zoom) > 0.001) _gl.Zoom = (float)e.NewValue;
        };
        var minus = new TextBlock { Text = "−", FontSize = 14, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        var plus = new TextBlock { Text = "+", FontSize = 14, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        minus.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        plus.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        var zoomRow = new DockPanel { Margin = new Thickness(4, 2, 4, 0) };
        DockPanel.SetDock(minus, Dock.Left);
        DockPanel.SetDock(plus, Dock.Right);
        zoomRow.Children.Add(minus);
        zoomRow.Children.Add(plus);
        // Added last, so it fills the space left between the minus and plus labels.
        zoomRow.Children.Add(_zoomSlider);

        var content = new StackPanel();
        content.Children.Add(row);
        content.Children.Add(zoomRow);
        var frame = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6),
            Child = content,
        };
        frame.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
        frame.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        _viewWidgetContent = frame;

        // Redrawn after every frame, and placed again when the window state, DPI, load state or
        // host size changes.
        _gl.FrameDrawn += UpdateViewWidget;
        StateChanged += (_, _) => RefreshViewWidget();
        DpiChanged += (_, _) => RefreshViewWidget();
        Loaded += (_, _) => RefreshViewWidget();
        _gl.SizeChanged += (_, _) => RefreshViewWidget();
    }

    /// <summary>
    /// Runs after every frame. It first syncs the slider to the host's zoom, then rebuilds the axis
    /// drawing only when at least one projected axis direction has changed since the last rebuild.
    /// </summary>
    private void UpdateViewWidget()
    {
        if (_axisCanvas == null) return;
        if (_zoomSlider != null && Math.Abs(_zoomSlider.Value - _gl.Zoom) > 0.001)
            _zoomSlider.Value = _gl.Zoom;
        var dirs = WidgetAxes.Select(a => _gl.ScreenDirection(a.Item1)).ToArray();
        if (_axisDirs != null && dirs.AsSpan().SequenceEqual(_axisDirs)) return;
        _axisDirs = dirs;
        _axisCanvas.Children.Clear();
        // Drawn in order of rising Z, so axes pointing toward the viewer are added last and sit on
        // top of the ones pointing away.
        foreach (var idx in Enumerable.Range(0, dirs.Length).OrderBy(k => dirs[k].Z))
        {
            var dir = dirs[idx];
            var (_, label, color) = WidgetAxes[idx];
            var brush = new SolidColorBrush(color);
            // Axes pointing away from the viewer (negative Z) are drawn faded.
            double opacity = dir.Z >= 0f ? 1 : WidgetDim;
            double x = WidgetCenter + dir.X * WidgetLength;
            // Canvas Y grows downward, so the screen Y component is subtracted. A direction of
            // (0.5, 0.5) ends up right of and above the center.
            double y = WidgetCenter - dir.Y * WidgetLength;
            _axisCanvas.Children.Add(new Line
            {
                X1 = WidgetCenter, Y1 = WidgetCenter, X2 = x, Y2 = y,
                Stroke = brush,
                StrokeThickness = 2.5,
                Opacity = opacity,
            });
            var badge = new Border
            {
                Width = 16, Height = 16,
                CornerRadius = new CornerRadius(8),
                Background = brush,
                Opacity = opacity,
                Child = new TextBlock
                {
                    Text = label,
                    Foreground = Brushes.White,
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            // Moving by half of the 16-pixel badge centers it on the axis tip.
            Canvas.SetLeft(badge, x - 8);
            Canvas.SetTop(badge, y - 8);
            _axisCanvas.Children.Add(badge);
        }
    }

    private bool Sculpting => SculptBtn.IsChecked == true;

    /// <summary>Plain interaction (no gesture, so clicking selects): no transform handle
    /// mode, not sculpting and not painting.</summary>
    private bool SelectToolActive => _gizmo.Mode == TransformMode.None && !Sculpting && !Painting;

    private void Mode_Checked(object sender, RoutedEventArgs e) => ApplyMode();

    private void ApplyMode()
    {
        if (_gizmo == null || MoveBtn == null) return;      // early during InitializeComponent
        // The ruler and magnet only work in select mode, so leaving select mode turns them off.
        if (_rulerOn && SelectBtn.IsChecked != true) SetRuler(false);
        if (_magnetOn && SelectBtn.IsChecked != true) SetMagnet(false);
        // Checked in this order, and the first checked toggle wins. With none checked, the mode is
        // None, which is the plain select tool.
        _gizmo.Mode = MoveBtn.IsChecked == true ? TransformMode.Move
            : RotateBtn.IsChecked == true ? TransformMode.Rotate
            : ScaleBtn.IsChecked == true ? TransformMode.Scale
            : TransformMode.None;
        SculptModeChanged();
        PaintModeChanged();
        // Drawing and edge operations also belong to select mode alone.
        if (IsDrawing && SelectBtn.IsChecked != true) SetDrawKind(null);
        if (_edgeOp != null && SelectBtn.IsChecked != true) SetEdgeOp(null);
    }

    private void Snap_Changed(object sender, SelectionChangedEventArgs e) => UpdateSnap();

    /// <summary>
    /// Ignores items whose Tag is not an int. The grid is changed before saving, so a failed save
    /// is reported but the new grid size still applies.
    /// </summary>
    private void GridSize_Changed(ComboBox box)
    {
        if (box.SelectedItem is not ComboBoxItem { Tag: int l }) return;
        _gl.SetGridSize(l);
        _settings.GridSize = l;
        try { _settings.Save(); } catch (Exception ex) { Fail("Could not save settings", ex); }
    }

    /// <summary>The snap increment picked in the snap combo (1 when none is picked).</summary>
    private float SelectedStep() =>
        (SnapBox.SelectedItem as ComboBoxItem)?.Tag is string s
            ? float.Parse(s, CultureInfo.InvariantCulture) : 1f;

    /// <summary>Handle drags snap only while the snap toggle is on; off = free.</summary>
    private void UpdateSnap()
    {
        if (_gizmo == null || _snapOnBtn == null) return;
        // A step of zero makes handle drags free, while the combo's pick only applies when the
        // toggle is on.
        _gizmo.SnapStep = _snapOnBtn.IsChecked == true ? SelectedStep() : 0f;
    }
}
