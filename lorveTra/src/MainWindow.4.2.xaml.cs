/*
 * Implements texture application, theming, the user-shape and models-folder palette, palette
 * thumbnails, window construction and tool-mode switching for the main window. Texturing collects
 * mesh nodes from the selection, checks the picked side, then runs the heavy work on a
 * long-running task per node before swapping results into the scene. User shapes are serialized
 * templates: the palette list, its tiles and the file on disk are kept in step by adding or
 * removing in memory, updating tiles, then persisting. The constructor wires scene and undo change
 * events to the panels, and the GL host's overlay callbacks to the tools.
 */
using System.IO;
using System.Numerics;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using MenuItem = System.Windows.Controls.MenuItem;

namespace lorveTra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each selected mesh node is textured in turn, with the heavy work in Texturing.Apply, and the
    /// scene is touched after each result is swapped in.
    /// </summary>
    private async void ApplyTexture_Click(object sender, RoutedEventArgs e)
    {
        // Distinct keeps a node that is reached through more than one selected root from being
        // textured twice.
        var nodes = _scene.SelectedRoots().SelectMany(MeshNodes).Distinct().ToList();
        if (nodes.Count == 0)
        {
            Info("Select a shape to texture.");
            return;
        }

        // Read once into a local so the null check, the load and the progress caption all use the
        // same file.
        var file = _texFile;
        if (file == null)
        {
            Info("No textures found.");
            return;
        }

        var field = Texturing.Load(file);
        if (field == null)
        {
            Info("Could not load texture.");
            return;
        }

        // All control values are read here, before any background work starts, because WPF
        // controls can only be touched from their own thread.
        bool engrave = TexEngravedBtn.IsChecked ?? false;
        float size = (float)TexSizeSlider.Value;
        float depth = (float)TexDepthSlider.Value;
        float angle = (float)TexAngleSlider.Value;
        bool whole = TexBodyBtn.IsChecked ?? false;
        if (!whole && !PickedSideValid)
        {
            Info("Click Pick side, then click a side of the shape first.");
            return;
        }

        if (!whole)
        {
            // Keeps nodes whose index buffer reaches the picked triangle's first index. For
            // example, _pickedTri 10 needs more than 30 indices, but a buffer of 31 still lacks
            // indices 31 and 32, which the check below rejects.
            nodes = nodes.Where(n => n.Mesh.Indices.Length > _pickedTri * 3).ToList();
            if (nodes.Count == 0)
            {
                Info("The picked side is not part of the selection. Pick a side again.");
                return;
            }
            // Only the first remaining node's mesh is tested for a usable picked triangle.
            var pm = nodes[0].Mesh;
            int pb = _pickedTri * 3;
            // The cross product of two edges has a length of twice the triangle's area, so a
            // squared length under 1e-18 means a degenerate face with no reliable normal.
            if (pb + 2 >= pm.Indices.Length ||
                Vector3.Cross(pm.Positions[pm.Indices[pb + 1]] - pm.Positions[pm.Indices[pb]],
                              pm.Positions[pm.Indices[pb + 2]] - pm.Positions[pm.Indices[pb]]).LengthSquared() < 1e-18f)
            {
                Info("That face is too small to pick. Pick the side again.");
                return;
            }
        }
        // -1 tells Apply to texture the whole body instead of growing from a seed triangle.
        int seedTri = whole ? -1 : _pickedTri;
        // Captures each node's current mesh reference and shape values before any node's result is
        // applied.
        var inputs = nodes.Select(n => (n, n.Mesh, n.ShapeId, n.ShapeParams, n.Scale)).ToList();
        await WithProgressBusy("Applying " + TexCaption(file) + "...", async progress =>
        {
            foreach (var (node, orig, id, pars, scale) in inputs)
            {
                // LongRunning asks the scheduler for a dedicated thread rather than a pool thread.
                // 0.95 * done is a double before the division, so 5 of 10 reports 0.02 + 0.475 =
                // 0.495 rather than truncating to zero.
                var result = await Task.Factory.StartNew(
                    () => Texturing.Apply(orig, id, pars, scale, field, engrave, size, depth, angle, seedTri,
                        (done, total) => progress.Report(0.02 + 0.95 * done / total)),
                    TaskCreationOptions.LongRunning);
                // The bar reaches 1 after every node, so with several nodes it restarts near 0.02
                // for the next one.
                progress.Report(1);
                ApplySculpted(node, result);
                _scene.Touch();
            }
        });
        // Runs the same path as the texture Done button once every node is finished.
        TexDone_Click(this, new RoutedEventArgs());
    }

    // -------------------------------------------------------------- theme and window bars

    private void ApplyTheme()
    {
        // The palette lives in a top level resource dictionary so every control can use
        // it. Swapping the brushes there repaints the whole shell.
        var resources = System.Windows.Application.Current.Resources;
        // Each entry pairs a resource key with a dark and a light color string. Freezing makes the
        // brush immutable, so WPF can share it without tracking changes.
        foreach (var (key, dark, light) in ThemeBrushes)
        {
            var brush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(_darkTheme ? dark : light));
            brush.Freeze();
            resources[key] = brush;
        }

        // Headings and similar decorative text keep the design color in dark mode and
        // follow the rest of the text in light mode.
        var textColor = ((System.Windows.Media.SolidColorBrush)resources["TextBrush"]).Color;
        // Relies on the loop above having already replaced TextBrush, so light mode picks up the
        // new text color rather than the previous theme's.
        foreach (var (key, color) in SectionTextColors)
            resources[key] = _darkTheme
                ? (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color)
                : textColor;

        MarkTexTiles();
        // A viewport background saved in the settings wins; the theme's default is used only when
        // that is null.
        _gl.Background = _settings.ViewportBackground
            ?? AppSettings.ThemeBackground(_darkTheme);
        // The grid also follows the theme, pale on the dark background, gray on white.
        _gl.GridColor = _darkTheme ? new Vector3(0.25f, 0.27f, 0.3f) : new Vector3(0.6f, 0.63f, 0.68f);
        _gl.GridFillColor = _darkTheme ? new Vector3(0.18f, 0.18f, 0.18f) : new Vector3(1f, 1f, 1f);
        // The theme button may not exist yet, so its label is set only when it does.
        if (_themeBtn != null)
            _themeBtn.Content = _darkTheme ? "Switch to Light Mode" : "Switch to Dark Mode";
        ApplyTitleBarTheme();
    }

    // Themes the native window frame to match.
    private void ApplyTitleBarTheme()
    {
        TitleBar.Apply(this, _darkTheme);
    }

    /// <summary>
    /// Runs in the constructor after BuildPalette. User tiles are inserted at the front of the
    /// palette and model tiles are appended after the built-in ones.
    /// </summary>
    private void LoadUserShapes()
    {
        // If loading throws, nothing is added, and the palette is still rebuilt, as empty.
        try { _userShapes.AddRange(UserShapeLibrary.Load()); }
        catch (Exception ex) { Fail("User Shapes", ex); }
        RebuildUserTiles();
        LoadModelShapes();
    }

    // ---------------------------------------------------------------- saving shapes

    /// Remembers the selected objects as a named user shape so they can be dropped back
    /// into the scene like built-in shapes. The objects themselves are left untouched.
    private void SaveUserShape_Click(object sender, RoutedEventArgs e)
    {
        // Saving user shapes needs Full.
        if (!RequireFullVersion("Saving a user shape")) return;
        // Roots with no mesh anywhere in their tree are dropped, so empty groups alone cannot be
        // saved.
        var roots = _scene.SelectedRoots().Where(r => MeshNodes(r).Any()).ToList();
        if (roots.Count == 0)
        {
            Info("Select one or more objects, then click Save as User Shape.");
            return;
        }
        // The default name counts the existing shapes, so with 3 saved it suggests "User Shape 4".
        // Names are not checked for duplicates.
        var name = NamePromptDialog.Ask(this, "Save as User Shape", "Name for the new shape:",
            $"User Shape {_userShapes.Count + 1}");
        // A null name means the dialog was cancelled.
        if (name == null) return;
        UserShape shape;
        // The shape stores a serialized copy of the rebased template. If serializing throws,
        // nothing is added to the palette or disk.
        try { shape = new UserShape(name, FileIO.SaveNodes(TemplateOf(roots))); }
        catch (Exception ex) { Fail("Save as User Shape", ex); return; }
        _userShapes.Add(shape);
        AddUserTile(shape);
        PersistUserShapes();
        Info($"Saved \"{name}\" to the shape palette.");
    }

    // --------------------------------------------------------------- adding shapes

    /// A display copy of the roots, for placing into the scene or rendering a thumbnail.
    /// The copies are rebased onto the bottom centre of the roots' combined bounds.
    private static List<SceneNode> TemplateOf(IReadOnlyList<SceneNode> roots)
    {
        // Bounds are taken over every vertex in world space, across all mesh nodes under all
        // roots.
        var all = roots.SelectMany(MeshNodes).ToList();
        var (min, max) = PositionBounds(all.SelectMany(n => n.Mesh.Positions.Select(p => Vector3.Transform(p, n.WorldMatrix))));
        // The pivot is centred in X and Y but sits on the lowest Z. For example, bounds (0,0,2) to
        // (10,4,8) give a pivot of (5,2,2), so the copies rest on the grid plane.
        var pivot = new Vector3((min.X + max.X) / 2, (min.Y + max.Y) / 2, min.Z);
        var shift = Matrix4x4.CreateTranslation(-pivot);
        var nodesCopy = roots.Select(r =>
        {
            // Keep the whole tree, structure and all, but rebase each node onto the shared
            // pivot.
            var copy = CopyTree(r);
            // World times shift applies each root's world transform, then moves by minus the
            // pivot. Decompose splits the result back into the copy's scale, rotation and
            // position, so the copy stands alone as a root.
            Matrix4x4.Decompose(r.WorldMatrix * shift, out var s, out var q, out var t);
            copy.Scale = s; copy.Rotation = q; copy.Position = t;
            return copy;
        }).ToList();
        SceneNode.RelinkCopies(roots, nodesCopy);
        return nodesCopy;
    }

    /// A deep copy of a node and all of its children.
    private static SceneNode CopyTree(SceneNode src)
    {
        // The mesh, the shape parameter array and the generator parameter dictionary are copied
        // rather than shared, so edits to the copy do not reach the source through these.
        var copy = new SceneNode
        {
            Name = src.Name,
            Mesh = src.Mesh?.Clone(),
            Position = src.Position,
            Rotation = src.Rotation,
            Scale = src.Scale,
            Color = src.Color,
            Visible = src.Visible,
            IsHole = src.IsHole,
            IsJoined = src.IsJoined,
            ShapeId = src.ShapeId,
            ShapeParams = (float[]?)src.ShapeParams?.Clone(),
            GenId = src.GenId,
            GenParams = src.GenParams == null ? null : new Dictionary<string, double>(src.GenParams)
        };
        // Recurses, so every descendant is copied as well, keeping the tree's structure.
        foreach (var child in src.Children) copy.AddChild(CopyTree(child));
        return copy;
    }

    // ------------------------------------------------------------ user shapes

    private void AddUserShape(UserShape shape, Vector2? at)
    {
        List<SceneNode> nodes;
        // The stored nodes are deserialized afresh on every placement, so each placement gets its
        // own nodes.
        try { nodes = FileIO.LoadNodes(shape.Nodes); }
        catch (Exception ex) { Fail("Add User Shape", ex); return; }
        PlaceNodes(shape.Name, nodes, at);
    }

    /// Adds a copy of the given nodes to the scene as a selected group, as one undoable
    /// step. Shared by the user shapes and the models folder shapes.
    private void PlaceNodes(string name, List<SceneNode> nodes, Vector2? at)
    {
        var meshNodes = nodes.SelectMany(MeshNodes).ToList();
        if (meshNodes.Count == 0)
        {
            Info($"\"{name}\" has no geometry to add.");
            return;
        }
        // Bounds use the nodes' world matrices before they gain a parent; FreeSpot uses them to
        // find room on the grid.
        var (min, max) = PositionBounds(meshNodes.SelectMany(n =>
            n.Mesh.Positions.Select(p => Vector3.Transform(p, n.WorldMatrix))));
        // Without a drop point the group goes to a free spot on the grid.
        var spot = at ?? FreeSpot(min, max);
        // The pre-increment makes each placed group's name unique, for example "Bolt 7". The group
        // sits at Z 0, and the children keep their positions relative to it.
        var group = new SceneNode { Name = $"{name} {++_counter}", Position = new Vector3(spot.X, spot.Y, 0) };
        foreach (var node in nodes) group.AddChild(node);
        _scene.Add(group);
        _scene.Selected = group;
        // Undo and redo remove and re-add the same group object, and redo reselects it.
        _undo.Push($"Add {group.Name} at {Vec(group.Position)} mm",
            () => _scene.Remove(group),
            () => { _scene.Add(group); _scene.Selected = group; });
    }

    /// Removes a user shape from the palette. The objects that were already placed in
    /// the scene are left alone.
    private void DeleteUserShape(UserShape shape)
    {
        // Nothing changes unless the user confirms.
        if (!MessageDialog.Confirm(this,
            $"Delete the user shape \"{shape.Name}\" from the palette? Objects already placed are not affected.",
            "Delete User Shape")) return;
        _userShapes.Remove(shape);
        RebuildUserTiles();
        PersistUserShapes();
    }

    private void RebuildUserTiles()
    {
        // Only the tiles tracked in _userTiles are removed, so built-in and model tiles stay in
        // place.
        foreach (var tile in _userTiles) Palette.Children.Remove(tile);
        _userTiles.Clear();
        foreach (var shape in _userShapes) AddUserTile(shape);
    }

    private void AddUserTile(UserShape shape)
    {
        var content = new System.Windows.Controls.StackPanel();
        content.Children.Add(new System.Windows.Controls.Image
        {
            Source = UserThumbnail(shape), Width = 36, Height = 36,
        });
        content.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = shape.Name, FontSize = 10,
            TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
        });
        // A small button under the name removes the shape from the palette.
        var delete = new System.Windows.Controls.Button
        {
            Content = "×", Padding = new Thickness(6, 0, 6, 0), FontSize = 9,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            ToolTip = "Delete this user shape from the palette"
        };
        // The lambda captures this shape, so each tile's button deletes its own shape.
        delete.Click += (_, _) => DeleteUserShape(shape);
        content.Children.Add(delete);
        var tile = new System.Windows.Controls.Border
        {
            Width = 74, Height = 74, Margin = new Thickness(3), Padding = new Thickness(2),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B)),
            BorderThickness = new Thickness(1),
            ToolTip = $"Double-click or drag onto the grid to add {shape.Name}",
            Child = content
        };
        // A resource reference rather than a fixed brush, so the tile repaints when ApplyTheme
        // replaces WarnBrush.
        tile.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "WarnBrush");
        // The placement callback receives a drop point, or null, in which case PlaceNodes picks a
        // free spot.
        WirePaletteTile(tile, at => AddUserShape(shape, at));
        // Inserting at the current count keeps user tiles at the front, in list order. For
        // example, the third tile goes to index 2.
        Palette.Children.Insert(_userTiles.Count, tile);
        _userTiles.Add(tile);
    }

    /// Adds one non-parametric tile per .stl file found in a models folder beside the
    /// application. These appear after the built-in shapes. Files that fail to load are
    /// reported and skipped.
    private void LoadModelShapes()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "models");
        if (!Directory.Exists(dir)) return;
        // Files are sorted case-insensitively so the tile order does not depend on how the file
        // system lists them.
        foreach (var file in Directory.GetFiles(dir, "*.stl").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            // Each file has its own try, so one bad file is reported and the rest still load.
            try { AddModelTile(file); }
            catch (Exception ex) { Fail($"Model {Path.GetFileName(file)}", ex); }
        }
    }

    private void AddModelTile(string file)
    {
        // Dashes and underscores become spaces, so "my-part_v2" is shown as "my part v2".
        var name = Path.GetFileNameWithoutExtension(file).Replace('-', ' ').Replace('_', ' ');
        // The model is imported once, when the tile is built. Every placement copies it through
        // TemplateOf.
        var model = FileIO.ImportStl(file);
        var tile = new System.Windows.Controls.Border
        {
            Width = 74, Height = 74, Margin = new Thickness(3), Padding = new Thickness(2),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x22, 0xC5, 0x5E)),
            BorderThickness = new Thickness(1),
            ToolTip = $"Double-click or drag onto the grid to add {name}",
            Child = new System.Windows.Controls.StackPanel
            {
                Children =
                {
                    new System.Windows.Controls.Image
                    {
                        Source = ShapeThumbnail([model], ModelTint), Width = 36, Height = 36
                    },
                    new System.Windows.Controls.TextBlock
                    {
                        Text = name, FontSize = 10,
                        TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
                    }
                }
            }
        };
        WirePaletteTile(tile, at => PlaceModel(name, model, at));
        Palette.Children.Add(tile);
    }

    /// Places one copy of an imported .stl model into the scene as a selected group.
    private void PlaceModel(string name, SceneNode model, Vector2? at)
    {
        // TemplateOf makes a fresh, rebased copy, so the cached model itself never enters the
        // scene and can be placed again.
        PlaceNodes(name, TemplateOf([model]), at);
    }

    // -------------------------------------------------------------- thumbnails

    /// Builds a user shape's palette icon by rendering its stored geometry. Returns null
    /// if the stored nodes cannot be read.
    private static System.Windows.Media.Imaging.BitmapSource? UserThumbnail(UserShape shape)
    {
        // Any failure to read the stored nodes gives a tile without an image rather than an error.
        try { return ShapeThumbnail(FileIO.LoadNodes(shape.Nodes), UserTint); }
        catch (Exception) { return null; }
    }

    /// Renders the meshes in the given nodes as a preview icon, merging them into one
    /// solid. Holes are left out unless the nodes hold nothing else.
    private static System.Windows.Media.Imaging.BitmapSource? ShapeThumbnail(
        IEnumerable<SceneNode> nodes, Vector3 tint)
    {
        var mesh = nodes.SelectMany(MeshNodes).ToList();
        // Holes are left out so the icon shows the solid, unless every mesh is a hole, in which
        // case they are all rendered.
        var solidsOnly = mesh.Where(n => !n.IsHole).ToList();
        var merged = Merged(solidsOnly.Count > 0 ? solidsOnly : mesh, Matrix4x4.Identity);
        return merged == null ? null : Thumbnail.Render(merged, 36, tint);
    }

    // --------------------------------------------------------------- User shapes

    /// Writes the palette's user shapes to disk. A failure is reported but never keeps
    /// the app from working with the shapes already in memory.
    private void PersistUserShapes()
    {
        // Changes stay in memory even when saving to disk fails.
        try { UserShapeLibrary.Save(_userShapes); }
        catch (Exception ex) { Fail("User Shapes", ex); }
    }

    // ---------------------------------------------------------------- state

    private readonly List<DrawNode> _drawPts = new();
    /// <summary>
    /// -1 means no parameter is waiting to be refocused.
    /// </summary>
    private int _refocusParam = -1;
    private readonly List<RulerMeasure> _rulerDone = new();
    private Vector3 _paintColor = new Vector3(0.25f, 0.55f, 0.9f);
    private readonly List<StrokePt> _pPts = new();
    private readonly List<StrokePt> _pTrail = new();
    private Matrix4x4 _planeFrame = Matrix4x4.Identity;
    private int _tableTextureIndex = 1;
    private readonly List<StrokePt> _sPts = new();
    private readonly List<StrokePt> _sTrail = new();
    private readonly List<StrokePt> _dots = new();
    /// <summary>
    /// -1 means no dot is being dragged.
    /// </summary>
    private int _dragDot = -1;
    private readonly Dictionary<SceneNode, (EditMesh, Vector3, string, float[])> _sOriginals = new();
    private AppSettings _settings = AppSettings.Load();
    /// <summary>
    /// The starting index into the shape palette is chosen at random for each run.
    /// </summary>
    private int _shapePaletteIndex = Random.Shared.Next(AppSettings.ShapePalette.Length);
    /// <summary>
    /// -1 until a side is picked. ApplyTexture_Click tests it as a triangle index into the first
    /// remaining node's mesh.
    /// </summary>
    private int _pickedTri = -1;
    private readonly Dictionary<string, System.Windows.Controls.Border> _texTiles = new();
    private (SceneNode, EditMesh, int, Matrix4x4, int, bool, Vector3[])[] _texOverlayCache =
        Array.Empty<(SceneNode, EditMesh, int, Matrix4x4, int, bool, Vector3[])>();
    /// <summary>
    /// Replaced from the settings in the constructor before the theme is first applied.
    /// </summary>
    private bool _darkTheme = true;
    private readonly List<UserShape> _userShapes = new();
    private readonly List<System.Windows.Controls.Border> _userTiles = new();
    private readonly GlHost _gl = new GlHost();
    private readonly Scene _scene = new Scene();
    private readonly UndoStack _undo = new UndoStack();
    private readonly Gizmo _gizmo = new Gizmo();
    private readonly SelectionTool _tool = new SelectionTool();
    private List<(SceneNode, Xform)> _dragExtras = new();
    private System.Windows.Controls.TextBox[] _propBoxes = Array.Empty<System.Windows.Controls.TextBox>();
    /// <summary>
    /// Once started, the timer fires one second later and calls FlushNudge.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _nudgeIdle = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _historyPos = -1;

    // ---------------------------------------------------------------- startup

    public MainWindow()
    {
        // Licensing is initialized before the XAML loads.
        LicenseManager.Initialize();
        // Creates the XAML controls; every line below that uses a named control depends on it.
        InitializeComponent();
        LoadSavedGenSettings();
        Icon = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "images", "pieecad-logo-only.ico")));
        WindowState = WindowState.Maximized;
        // The order is position, rotation and dimensions, each X, Y, Z.
        _propBoxes = new[] { PosX, PosY, PosZ, RotX, RotY, RotZ, DimX, DimY, DimZ };
        _gl.Scene = _scene;
        _gl.Gizmo = _gizmo;
        _gl.ExtraOverlay = () => _tool.BuildLines(_scene.SelectedRoots());
        // The overlays are callbacks the GL host calls when it draws, so they always reflect the
        // current tool state.
        _gl.BrushOverlay = () =>
        {
            var lines = BuildSculptOverlay();
            lines.AddRange(BuildDrawOverlay());
            lines.AddRange(BuildEdgeOverlay());
            lines.AddRange(BuildRulerOverlay());
            lines.AddRange(BuildMagnetOverlay());
            lines.AddRange(BuildPaintOverlay());
            return lines;
        };
        _gl.SurfaceOverlay = BuildTextureOverlay;
        // Handles are drawn only for the select tool, and their layout is frozen while a handle is
        // being dragged.
        _gl.FilledOverlay = () =>
        {
            if (!SelectToolActive) return new List<(Vector3, Vector3[])>();
            if (!_tool.Dragging) _tool.Layout(_scene.SelectedRoots(), _gl.CameraPosition);
            return _tool.BuildTriangles();
        };
        ViewportHost.Child = _gl;
        BuildSwatches();
        BuildPalette();
        LoadUserShapes();
        ArrangeControls();
        // The saved theme must be set before ApplyTheme runs below.
        _darkTheme = _settings.DarkTheme;
        BuildViewStrip();
        BuildMenuLinks();
        ApplyTheme();
        _nudgeIdle.Tick += (_, _) => FlushNudge();
        // The primary selection drives the gizmo, and every other selected root moves along with
        // it as an extra.
        _scene.Changed += () =>
        {
            _gizmo.Node = _scene.Selected;
            _gizmo.Extras = _scene.SelectedRoots().Where(s => !ReferenceEquals(s, _scene.Selected)).ToList();
            // When the change came from the tree itself, the tree is not rebuilt.
            if (!_fromTree) RebuildTree();
            RebuildHidden();
            RefreshProps();
            RefreshParams(null);
            RefreshGenPanel();
            UpdatePaintLock();
            UpdateStatus();
        };
        _undo.Changed += () =>
        {
            RefreshProps();
            RefreshParams(null);
            RefreshGenPanel();
            RebuildHistory();
            RebuildHidden();
            SetTitle();
        };
        // n is the number of undone steps that the next action would drop.
        _undo.ConfirmDiscard = n => MessageDialog.Confirm(this,
            $"This action will permanently discard {n} undone history step(s). Continue?", "lorveTra");
        _gl.FpsUpdated += UpdateStatus;
        _gl.PointerDown += OnPointerDown;
        _gl.PointerMove += OnPointerMove;
        _gl.PointerUp += OnPointerUp;
        Closing += OnWindowClosing;
        Closed += OnWindowClosed;
        LicenseManager.Changed += SetTitle;
        Loaded += OnLicenseLoaded;
        // The native window handle exists only from SourceInitialized, so the frame is themed
        // again there.
        SourceInitialized += (_, _) => ApplyTitleBarTheme();
        ApplyMode();
        RebuildHistory();
        RefreshProps();
        UpdateStatus();
        SetTitle();
    }

    // ---------------------------------------------------------------- tool modes

    private bool Sculpting => SculptBtn.IsChecked ?? false;

    /// <summary>
    /// The select tool counts as active only when no transform mode is set and neither sculpting
    /// nor painting is on.
    /// </summary>
    private bool SelectToolActive => _gizmo.Mode == TransformMode.None && !Sculpting && !Painting;

    private void Mode_Checked(object sender, RoutedEventArgs e)
    {
        ApplyMode();
    }

    private void ApplyMode()
    {
        // Returns early when the buttons are not yet created, as happens when a toggle's Checked
        // event fires while the XAML is loading.
        if (_gizmo == null || MoveBtn == null) return;
        bool select = SelectBtn.IsChecked ?? false;
        // The ruler and the magnet work only with the select tool, so leaving it turns them off.
        if (_rulerOn && !select) SetRuler(false);
        if (_magnetOn && !(SelectBtn.IsChecked ?? false)) SetMagnet(false);
        // The first checked button wins, in the order Move, Rotate, Scale; with none checked the
        // gizmo is off.
        _gizmo.Mode = (MoveBtn.IsChecked ?? false) ? TransformMode.Move
            : (RotateBtn.IsChecked ?? false) ? TransformMode.Rotate
            : (ScaleBtn.IsChecked ?? false) ? TransformMode.Scale
            : TransformMode.None;
        SculptModeChanged();
        PaintModeChanged();
        // Drawing and edge operations are also cancelled when leaving the select tool.
        if (IsDrawing && !(SelectBtn.IsChecked ?? false)) SetDrawKind(null);
        if (_edgeOp.HasValue && !(SelectBtn.IsChecked ?? false)) SetEdgeOp(null);
    }
}
