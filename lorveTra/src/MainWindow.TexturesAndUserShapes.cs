/*
 * Implements several main-window tools: finding a free grid-snapped board spot, naming and
 * building text meshes, the texture panel, theme switching, and the palette of saved user shapes.
 * The texture tools share state with the viewport. _pickedNode, _pickedMesh, _pickedVersion and
 * _pickedTri record a picked side, and PickedSideValid checks them before the hint, the dot
 * overlay or Apply texture may use them. _texTiles and _texFile hold the tile grid and its
 * selection, and _texOverlayCache lets the overlay reuse dots between redraws. Each user-shape
 * change updates _userShapes, then the palette tiles, then persists the list.
 */
using System.IO;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace lorveTra;

public partial class MainWindow
{
    /// <summary>The nearest free, grid-snapped spot on the board for a box with the
    /// given bounds, returned as the shift from the box's current center.</summary>
    private Vector2 TextSpot(Vector3 lo, Vector3 hi)
    {
        // Half extents and current center of the box. The result is a shift relative to this
        // center, not an absolute position.
        float halfW = (hi.X - lo.X) / 2f, halfD = (hi.Y - lo.Y) / 2f;
        float cx = (lo.X + hi.X) / 2f, cy = (lo.Y + hi.Y) / 2f;
        // How far the box center may sit from the board center while the whole box stays within
        // GridHalf. If the box is wider or deeper than the board, a zero shift leaves it where it
        // is.
        float limitX = _gl.GridHalf - halfW, limitY = _gl.GridHalf - halfD;
        if (limitX <= 0f || limitY <= 0f)
            return Vector2.Zero;
        // The search step is the gizmo snap step, but never below 5, so a small snap step does not
        // make the scan very dense.
        float step = MathF.Max(_gizmo.SnapStep, 5f);
        var taken = _scene.Root.Children.SelectMany(c => WorldBounds(c)).ToList();
        float height = hi.Z - lo.Z;
        Vector2? best = null;
        float bestDist = float.MaxValue;
        // Candidates are visited row by row, with |y| growing and then |x| growing, not in order
        // of distance, so bestDist keeps the nearest free one overall. With step 5, row y=0 tries
        // x = 0, 5, -5, 10, -10 and so on; a single-element zero array stands for the unsigned
        // zero offset.
        for (float dy = 0f; dy <= limitY + 0.001f; dy += step)
            foreach (float sy in dy == 0f ? new float[1] : new[] { dy, -dy })
                for (float dx = 0f; dx <= limitX + 0.001f; dx += step)
                    foreach (float sx in dx == 0f ? new float[1] : new[] { dx, -dx })
                    {
                        // Snapping can push a candidate past the limits, so it is checked again
                        // after snapping.
                        float x = SnapToGrid(sx), y = SnapToGrid(sy);
                        if (MathF.Abs(x) > limitX || MathF.Abs(y) > limitY)
                            continue;
                        float dist = x * x + y * y;
                        // Only a strictly closer spot replaces the best one, so on a tie the first
                        // found wins, which favours smaller |y|.
                        if (dist >= bestDist)
                            continue;
                        float minX = x - halfW, maxX = x + halfW, minY = y - halfD, maxY = y + halfD;
                        // The overlap test is inclusive, so a box merely touching another counts
                        // as taken. Only bodies whose Z range meets 0..height block the spot.
                        if (!taken.Any(b => b.Item1.X <= maxX && b.Item2.X >= minX && b.Item1.Y <= maxY
                                && b.Item2.Y >= minY && b.Item1.Z <= height && b.Item2.Z >= 0f))
                        {
                            best = new Vector2(x, y);
                            bestDist = dist;
                        }
                    }
        // With no free spot, best is null and the shift moves the box center to the board center
        // even if it overlaps. Example: center (10,4) and best (20,0) give a shift of (10,-4).
        return (best ?? Vector2.Zero) - new Vector2(cx, cy);
    }

    /// <summary>Node name from the first non-empty line of the text, shortened.</summary>
    private static string TextNodeName(TextOptions o)
    {
        // Carriage returns are dropped so CRLF text splits the same as LF, and blank lines are
        // skipped. For example "\r\nHello\r\n" gives "Hello", and empty text gives an empty name.
        string first = o.Text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault()?.Trim() ?? "";
        // Names longer than 24 characters keep the first 24 plus "...".
        if (first.Length > 24)
            first = first.Substring(0, 24) + "...";
        return "Text \"" + first + "\"";
    }

    /// <summary>
    /// Shows the busy message, outlines the text into rings and extrudes them to options.Thickness.
    /// Any failure is reported and null returned, and the finally block hides the busy message on
    /// every path.
    /// </summary>
    private async Task<EditMesh?> BuildTextMesh(TextOptions options)
    {
        ShowBusy("Building text...", true);
        try
        {
            await YieldToPaint();
            List<List<Vector2>> rings = TextShapes.Outline(options);
            // Only the first item of the extrusion result is used as the mesh.
            return await MeshBoolean.RunBig(() => DrawnShapes.ExtrudeRings(rings, options.Thickness).Item1);
        }
        catch (Exception ex)
        {
            Fail("Could not build text", ex);
            return null;
        }
        finally
        {
            HideBusy();
        }
    }

    private bool PickedSideValid
    {
        get
        {
            EditMesh? m = _pickedNode?.Mesh;
            // A pick stays valid only while the node still holds the very mesh object picked, at
            // the same Version, with a triangle recorded. A replaced or changed mesh therefore
            // never has the stored triangle index applied to it.
            return m is not null && ReferenceEquals(m, _pickedMesh) && m.Version == _pickedVersion && _pickedTri >= 0;
        }
    }

    /// <summary>True while a click in the viewport picks a side for the texture.</summary>
    private bool TexPicking =>
        TextureBtn.IsChecked == true && TexFacesBtn.IsChecked == true && TexPickBtn.IsChecked == true;

    private void TextureBtn_Checked(object sender, RoutedEventArgs e)
    {
        // ApplyMode runs before the panel is shown and the tiles are built.
        ApplyMode();
        TexturePanel.Visibility = Visibility.Visible;
        BuildTextureGrid();
        UpdateTexHint();
        Info("Texture tools open: choose a texture, pick a side or the whole body, then Apply texture.");
    }

    private void TextureBtn_Unchecked(object sender, RoutedEventArgs e)
    {
        TexturePanel.Visibility = Visibility.Collapsed;
        // Clearing the picked node and mesh makes PickedSideValid false, so a stale pick is not
        // offered when the panel reopens.
        _pickedNode = null;
        _pickedMesh = null;
        TexPickBtn.IsChecked = false;
        UpdateTexHint();
    }

    /// <summary>Closes the texture tools (used by the Done button in the panel).</summary>
    private void TexDone_Click(object sender, RoutedEventArgs e) => SelectBtn.IsChecked = true;

    /// <summary>Show Pick side only while it is needed: whole body needs none.</summary>
    private void TexMode_Checked(object sender, RoutedEventArgs e)
    {
        if (TexPickBtn is null)
            return; // fires while the panel is still being built
        // Leaving side mode also unchecks Pick side, so TexPicking turns false and viewport clicks
        // stop picking.
        bool picking = TexFacesBtn.IsChecked == true;
        TexPickBtn.Visibility = picking ? Visibility.Visible : Visibility.Collapsed;
        if (!picking)
            TexPickBtn.IsChecked = false;
        UpdateTexHint();
    }

    private void TexPick_Click(object sender, RoutedEventArgs e) => UpdateTexHint();

    private void UpdateTexHint()
    {
        if (TexHint is null)
            return;
        // Precedence: whole body first, then a valid pick, then whether Pick side is active.
        TexHint.Text = TexBodyBtn.IsChecked == true
            ? "The texture covers every face; sharp edges stay crisp."
            : PickedSideValid ? "Side picked. The texture follows its curves up to the next sharp edge. Click Apply texture, or pick another side."
            : (TexPickBtn.IsChecked == true ? "Click a side of the object." : "Click Pick side, then click a side of the object.");
    }

    /// <summary>Readable caption for a texture file name.</summary>
    private static string TexCaption(string file) =>
        Path.GetFileNameWithoutExtension(file).Replace("_1K-JPG_Displacement", "").Replace("1K-", "")
            .Replace('_', ' ');

    /// <summary>Builds the texture tiles once.</summary>
    private void BuildTextureGrid()
    {
        // Tiles are built only on the first open; later opens reuse them and keep the selection.
        if (_texTiles.Count > 0)
            return;
        var accent = (Brush)FindResource("AccentBrush"); // theme colour per tile
        foreach (string file in Texturing.List())
        {
            var image = new System.Windows.Controls.Image { Width = 56, Height = 56, Stretch = System.Windows.Media.Stretch.Uniform };
            // OnLoad caching reads the file during EndInit, and decoding at 64 pixels wide keeps
            // thumbnails small. If a file fails to load, its tile is still added with an empty
            // image.
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(Path.Combine(Texturing.Folder, file));
                bmp.DecodePixelWidth = 64;
                bmp.EndInit();
                bmp.Freeze();
                image.Source = bmp;
            }
            catch { }
            var cell = new StackPanel();
            cell.Children.Add(image);
            cell.Children.Add(new TextBlock
            {
                Text = TexCaption(file),
                FontSize = 9,
                Width = 56,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0)
            });
            var border = new Border
            {
                Child = cell,
                Margin = new Thickness(2),
                Padding = new Thickness(3),
                BorderThickness = new Thickness(1),
                BorderBrush = (Brush)FindResource("LineBrush"),
                CornerRadius = new CornerRadius(3),
                ToolTip = file,
                Cursor = Cursors.Hand,
                Tag = accent
            };
            // theme-specific background, updated when the theme changes
            border.SetResourceReference(Border.BackgroundProperty, "BgBrush");
            // A click records the tile's file as the current texture and redraws all tile borders.
            border.MouseLeftButtonUp += (_, _) => { _texFile = file; MarkTexTiles(); };
            _texTiles[file] = border;
            TexGrid.Children.Add(border);
        }
        // With nothing chosen yet the first tile is selected. With no textures at all _texFile
        // stays null, which Apply texture reports.
        _texFile ??= _texTiles.Keys.FirstOrDefault();
        MarkTexTiles();
    }

    private void MarkTexTiles()
    {
        // The selected tile gets the accent from its Tag and a 2-pixel border; all others get
        // LineBrush and 1 pixel.
        var base_ = (Brush)FindResource("LineBrush");
        foreach ((string file, Border tile) in _texTiles)
        {
            bool selected = file == _texFile;
            tile.BorderBrush = selected ? (Brush)tile.Tag! : base_; // Tag = theme accent
            tile.BorderThickness = new Thickness(selected ? 2 : 1);
        }
    }

    /// <summary>Dot points marking what the next Apply texture would cover.</summary>
    private List<(Vector3 Color, Vector3[] Points)> BuildTextureOverlay()
    {
        var result = new List<(Vector3, Vector3[])>();
        // No dots while the panel is hidden, or in side mode without a valid pick.
        if (TexturePanel.Visibility != Visibility.Visible)
            return result;
        bool whole = TexBodyBtn.IsChecked == true;
        if (!whole && !PickedSideValid)
            return result;
        // Distinct keeps a mesh node reached through several selected roots from being drawn
        // twice.
        var nodes = _scene.SelectedRoots().SelectMany(MeshNodes).Distinct()
            .Where(n => n.Visible && n.Mesh is not null).ToList();
        if (!whole)
            nodes = nodes.Where(n => ReferenceEquals(n, _pickedNode)).ToList();
        var kept = new List<(SceneNode, EditMesh, int, Matrix4x4, int, bool, Vector3[])>();
        // -1 marks whole-body mode, matching the convention of BuildSurfacePoints.
        int seed = whole ? -1 : _pickedTri;
        foreach (SceneNode n in nodes)
        {
            EditMesh mesh = n.Mesh!;
            Matrix4x4 world = n.WorldMatrix;
            // A cache entry is reused only if node, mesh object, version, world matrix, seed and
            // mode all match. When none matches, FirstOrDefault yields a default tuple whose Item7
            // is null, so the points are rebuilt.
            Vector3[] points = _texOverlayCache?.FirstOrDefault(c =>
                    ReferenceEquals(c.Item1, n) && ReferenceEquals(c.Item2, mesh) && c.Item3 == mesh.Version
                    && c.Item4 == world && c.Item5 == seed && c.Item6 == whole).Item7
                ?? BuildSurfacePoints(n, seed);
            kept.Add((n, mesh, mesh.Version, world, seed, whole, points));
            result.Add((new Vector3(1f, 0.78f, 0.1f), points));
        }
        // The cache is replaced with only the nodes drawn this time, so entries for deselected
        // nodes are dropped.
        _texOverlayCache = kept.ToArray();
        return result;
    }

    /// <summary>Dots covering a body (seedTri &lt; 0) or the connected side a triangle belongs to.</summary>
    private static Vector3[] BuildSurfacePoints(SceneNode node, int seedTri)
    {
        EditMesh mesh = node.Mesh!;
        bool whole = seedTri < 0;
        // Whole-body dots are skipped for meshes over 250000 triangles; side mode still builds its
        // dots.
        if (mesh.Indices.Length / 3 > 250000 && whole)
            return [];
        // The side is found on the copy with the node's scale applied. A null region means no side
        // was found, which yields no dots.
        bool[]? region = whole ? null : Texturing.SelectRegion(WithScaleApplied(mesh, node.Scale), seedTri);
        if (!whole && region is null)
            return [];
        Matrix4x4 world = node.WorldMatrix;
        var pts = new List<Vector3>();
        // Each kept triangle adds its three corners in world space, so a vertex shared by
        // triangles is repeated.
        for (int t = 0; t < mesh.Indices.Length; t += 3)
        {
            if (region is not null && !region[t / 3])
                continue;
            for (int k = 0; k < 3; k++)
                pts.Add(Vector3.Transform(mesh.Positions[mesh.Indices[t + k]], world));
        }
        return [.. pts];
    }

    /// <summary>The editing mesh with the node's scale applied; a mirroring scale
    /// gets its triangle winding flipped back.</summary>
    private static EditMesh WithScaleApplied(EditMesh mesh, Vector3 scale)
    {
        // Unit scale returns the same mesh instance, not a copy, so callers must not change the
        // result.
        if (scale == Vector3.One)
            return mesh;
        Vector3[] verts = mesh.Positions.Select(p => p * scale).ToArray();
        int[] tris = (int[])mesh.Indices.Clone();
        // A negative product means an odd number of mirrored axes, which reverses triangle
        // orientation; swapping the last two indices restores it. Scale (-1,1,1) gives -1 and
        // swaps, while (-1,-1,1) gives 1 and keeps the order.
        if (scale.X * scale.Y * scale.Z < 0) // mirrored: restore the winding
            for (int k = 0; k < tris.Length; k += 3)
                (tris[k + 1], tris[k + 2]) = (tris[k + 2], tris[k + 1]);
        return new EditMesh(verts, tris, mesh.VertexColors?.ToArray());
    }

    private async void ApplyTexture_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in order: selection, chosen texture, loaded texture, then the picked side.
        var nodes = _scene.SelectedRoots().SelectMany(MeshNodes).Distinct().ToList();
        if (nodes.Count == 0) { Info("Select a shape to texture."); return; }
        string? file = _texFile;
        if (file is null) { Info("No textures found."); return; }
        var field = Texturing.Load(file);
        if (field is null) { Info("Could not load texture."); return; }
        bool engrave = TexEngravedBtn.IsChecked == true;
        float size = (float)TexSizeSlider.Value, depth = (float)TexDepthSlider.Value,
              angle = (float)TexAngleSlider.Value;
        bool whole = TexBodyBtn.IsChecked == true;
        if (!whole && !PickedSideValid) { Info("Click Pick side, then click a side of the shape first."); return; }
        if (!whole)
        {
            // In side mode only the picked node is textured, and it must be among the selected
            // nodes.
            nodes = nodes.Where(n => ReferenceEquals(n, _pickedNode)).ToList();
            if (nodes.Count == 0) { Info("The picked side is not part of the selection. Pick a side again."); return; }
            // The picked triangle must still exist and have an area.
            EditMesh pm = nodes[0].Mesh!;
            // The triangle is rejected if its index lies past the mesh end, or if the cross
            // product of two edges is near zero, which marks a degenerate face.
            int b = _pickedTri * 3;
            if (b + 2 >= pm.Indices.Length
                || Vector3.Cross(pm.Positions[pm.Indices[b + 1]] - pm.Positions[pm.Indices[b]],
                                 pm.Positions[pm.Indices[b + 2]] - pm.Positions[pm.Indices[b]]).LengthSquared() < 1e-18f)
            { Info("That face is too small to pick. Pick the side again."); return; }
        }
        int seedTri = whole ? -1 : _pickedTri;
        // Meshes, shape parameters and scale are captured before the await, so the job works from
        // the values at click time.
        var inputs = nodes.Select(n => (Node: n, Mesh: n.Mesh!, n.ShapeId, n.ShapeParams, n.Scale)).ToList();
        await WithProgressBusy("Applying " + TexCaption(file) + "...",
            progress => ApplyTextureJob(inputs, field, engrave, size, depth, angle, whole, seedTri, progress));
        // Runs after the job finishes, so the hint matches the updated mesh.
        UpdateTexHint();
    }

    /// <summary>
    /// Bakes the texture into each body off the UI thread, on its mesh with the scale applied,
    /// and installs the results as one undo step. A failure is reported and changes nothing.
    /// </summary>
    private async Task ApplyTextureJob(
        List<(SceneNode Node, EditMesh Mesh, string? ShapeId, float[]? ShapeParams, Vector3 Scale)> inputs,
        Texturing.Field field, bool engrave, float size, float depth, float angle, bool whole, int seedTri,
        IProgress<double> progress)
    {
        var results = new List<EditMesh>();
        try
        {
            for (int i = 0; i < inputs.Count; i++)
            {
                EditMesh src = WithScaleApplied(inputs[i].Mesh, inputs[i].Scale);
                IProgress<double>? part = WorkProgress.Map(progress, (double)i / inputs.Count, 1.0 / inputs.Count);
                results.Add(await MeshBoolean.RunBig(() => Texturing.Bake(src, field, size, depth, engrave,
                    whole ? null : Texturing.SelectRegion(src, seedTri)
                        ?? throw new InvalidOperationException("The picked side was not found."), angle, part)));
            }
        }
        catch (Exception ex)
        {
            Fail("Could not apply texture", ex);
            return;
        }
        void Bake() { for (int i = 0; i < inputs.Count; i++) BakeIn(inputs[i].Node, results[i], null); }
        Bake();
        _undo.Push("Texture " + NamesOf(inputs.Select(i => i.Node)), () =>
        {
            foreach (var (node, mesh, shapeId, shapeParams, scale) in inputs)
                SetMesh(node, mesh, scale, shapeId, shapeParams, false);
        }, Bake);
        Info("Texture applied.");
    }

    private void ApplyTheme()
    {
        ResourceDictionary res = Application.Current.Resources;
        // Each themed brush is replaced with a new frozen brush. Elements bound through resource
        // references, such as the tile backgrounds, pick up the change.
        foreach ((object key, string dark, string light) in ThemeBrushes)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_darkTheme ? dark : light));
            b.Freeze();
            res[key] = b;
        }
        // Read after the loop, so this is the new theme's text color. In light mode the section
        // text colors use it; in dark mode they use their own values.
        System.Windows.Media.Color lightText = ((SolidColorBrush)res["TextBrush"]!).Color;
        foreach (var (key, dark) in SectionTextColors)
            res[key] = _darkTheme ? ColorConverter.ConvertFromString(dark) : lightText;
        // Tile borders were set directly rather than as resource references, so they are repainted
        // here to pick up the new LineBrush.
        MarkTexTiles();
        // A user-chosen viewport background overrides the theme's default.
        _gl.Background = _settings.ViewportBackground ?? AppSettings.ThemeBackground(_darkTheme);
        _gl.GridColor = _darkTheme ? new(0.25f, 0.27f, 0.30f) : new(0.6f, 0.63f, 0.68f);
        _gl.GridFillColor = _darkTheme ? new(0.18f, 0.18f, 0.18f) : new(1f, 1f, 1f);
        if (_themeBtn is not null) _themeBtn.Content = _darkTheme ? "Switch to Light Mode" : "Switch to Dark Mode";
        ApplyTitleBarTheme();
    }

    /// <summary>Applies the current theme to the title bar.</summary>
    private void ApplyTitleBarTheme() => TitleBar.Apply(this, _darkTheme);

    private void LoadUserShapes()
    {
        try
        {
            // Shapes are appended, not replaced. After a load error the tiles are still rebuilt
            // from whatever was added.
            _userShapes.AddRange(UserShapeLibrary.Load());
        }
        catch (Exception ex)
        {
            Fail("User Shapes", ex);
        }
        RebuildUserTiles();
        LoadModelShapes();
    }

    /// <summary>Saves the selection (geometry, colors, text specs, loft and
    /// generator state) as a reusable User Shape.</summary>
    private void SaveUserShape_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireFullVersion("Saving a user shape"))
            return;
        // Only roots that contain at least one mesh node are saved.
        List<SceneNode> roots = _scene.SelectedRoots().Where(r => MeshNodes(r).Any()).ToList();
        if (roots.Count == 0)
        {
            Info("Select one or more objects, then click Save as User Shape.");
            return;
        }
        // The suggested name numbers the shape after the current count; a null answer means the
        // dialog was cancelled.
        string? name = NamePromptDialog.Ask(this, "Save as User Shape", "Name for the new shape:",
            $"User Shape {_userShapes.Count + 1}");
        if (name is null)
            return;
        UserShape shape;
        try
        {
            // A serialization failure returns before the list, the tiles or the saved file change.
            shape = new UserShape(name, FileIO.SaveNodes(TemplateOf(roots)));
        }
        catch (Exception ex)
        {
            Fail("Save as User Shape", ex);
            return;
        }
        _userShapes.Add(shape);
        AddUserTile(shape);
        PersistUserShapes();
        Info($"Saved \"{name}\" to the shape palette.");
    }

    /// <summary>Normalized copies of the selection: the combined footprint is
    /// centered and the bottom set on the board.</summary>
    private static List<SceneNode> TemplateOf(IReadOnlyList<SceneNode> roots)
    {
        var allPos = roots.SelectMany(MeshNodes)
            .SelectMany(n => n.Mesh!.Positions.Select(p => Vector3.Transform(p, n.WorldMatrix))).ToList();
        (Vector3 lo, Vector3 hi) = PositionBounds(allPos);
        // X and Y are centered on the footprint while Z takes the lowest point, so the bottom
        // lands on the board. Example: lo (10,20,5) and hi (30,40,15) give a center of (20,30,5),
        // so every copy shifts by (-20,-30,-5).
        var center = new Vector3((lo.X + hi.X) / 2, (lo.Y + hi.Y) / 2, lo.Z);
        Matrix4x4 shift = Matrix4x4.CreateTranslation(-center);
        var copies = roots.Select(r =>
        {
            SceneNode copy = CopyTree(r);
            // The copies become top-level nodes, so each root's shifted world transform is
            // decomposed into its local scale, rotation and position.
            Matrix4x4.Decompose(r.WorldMatrix * shift, out Vector3 s, out Quaternion q, out Vector3 p);
            copy.Scale = s;
            copy.Rotation = q;
            copy.Position = p;
            return copy;
        }).ToList();
        SceneNode.RelinkCopies(roots, copies);
        return copies;
    }

    private static SceneNode CopyTree(SceneNode src)
    {
        // A deep copy: the mesh is cloned, the parameter array cloned and the generator dictionary
        // copied, so the template shares none of these with the scene. Children are copied
        // recursively.
        SceneNode dst = new()
        {
            Name = src.Name,
            Mesh = src.Mesh?.Clone(),
            Position = src.Position,
            Rotation = src.Rotation,
            Scale = src.Scale,
            Color = src.Color,
            PreGroupColor = src.PreGroupColor,
            Alpha = src.Alpha,
            Visible = src.Visible,
            IsHole = src.IsHole,
            IsJoined = src.IsJoined,
            ShapeId = src.ShapeId,
            ShapeParams = (float[]?)src.ShapeParams?.Clone(),
            GenId = src.GenId,
            GenParams = src.GenParams is null ? null : new Dictionary<string, double>(src.GenParams),
            TextSpec = src.TextSpec,
        };
        foreach (SceneNode c in src.Children)
            dst.AddChild(CopyTree(c));
        return dst;
    }

    private void AddUserShape(UserShape shape, Vector2? at)
    {
        List<SceneNode> nodes;
        try
        {
            // If the stored nodes cannot be loaded, the failure is reported and nothing is placed.
            nodes = FileIO.LoadNodes(shape.Nodes);
        }
        catch (Exception ex)
        {
            Fail("Add User Shape", ex);
            return;
        }
        PlaceNodes(shape.Name, nodes, at);
    }

    /// <summary>Adds the nodes to the scene under one new group placed on the
    /// board, so the whole shape moves and undoes as one.</summary>
    private void PlaceNodes(string name, List<SceneNode> nodes, Vector2? at)
    {
        List<SceneNode> meshNodes = nodes.SelectMany(MeshNodes).ToList();
        // Nodes without any mesh, anywhere in their subtrees, are refused with a message.
        if (meshNodes.Count == 0)
        {
            Info($"\"{name}\" has no geometry to add.");
            return;
        }
        (Vector3 lo, Vector3 hi) = PositionBounds(meshNodes
            .SelectMany(n => n.Mesh!.Positions.Select(p => Vector3.Transform(p, n.WorldMatrix))));
        // An explicit spot wins; otherwise FreeSpot is given the world bounds of the nodes.
        Vector2 spot = at ?? FreeSpot(lo, hi);
        var group = new SceneNode
        {
            Name = $"{name} {++_counter}",
            Position = new Vector3(spot.X, spot.Y, 0f),
        };
        foreach (SceneNode n in nodes)
            group.AddChild(n);
        _scene.Add(group);
        _scene.Selected = group;
        // Undo removes the group. Redo adds it back and selects it again, matching the state right
        // after placement.
        _undo.Push($"Add {group.Name} at {Vec(group.Position)} mm", () => _scene.Remove(group),
            () => { _scene.Add(group); _scene.Selected = group; });
    }

    private void DeleteUserShape(UserShape shape)
    {
        if (!MessageDialog.Confirm(this, $"Delete the user shape \"{shape.Name}\" from the palette? " +
            "Objects already placed are not affected.", "Delete User Shape"))
            return;
        // Only the palette entry is removed: the tiles are rebuilt and the reduced list persisted.
        _userShapes.Remove(shape);
        RebuildUserTiles();
        PersistUserShapes();
    }

    private void RebuildUserTiles()
    {
        // Only the user-shape tiles are removed from the palette; the other palette children stay.
        // The tiles are then re-added in list order.
        foreach (var t in _userTiles) Palette.Children.Remove(t);
        _userTiles.Clear();
        foreach (UserShape s in _userShapes)
            AddUserTile(s);
    }
}
