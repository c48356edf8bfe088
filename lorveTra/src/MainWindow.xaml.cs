/*
 * Runs the window's project, file, generator, licence and tool-mode commands. Saving, importing
 * and exporting go through FileIO behind busy overlays, and exporting first passes a licence
 * check. Parametric parts are built either from a popup or from a sidebar form tied to the
 * selected generated object. Every scene change is applied first and then paired with an undo
 * entry whose closures remove or re-add the same node instances. The sidebar state in _genDef,
 * _genInputs, _genNode and _genDismissed is kept in step by the open, bind, refresh and close
 * methods. The magnet and ruler modes each turn the other off.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace lorveTra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Closes only when the save reports success. _closeConfirmed is set just before Close, so the
    /// close that follows is already marked as confirmed.
    /// </summary>
    private async Task SaveAndCloseAsync()
    {
        if (!await SaveCurrentAsync()) return;
        _closeConfirmed = true;
        Close();
    }

    private async Task SaveTo(string path)
    {
        try
        {
            // The path, clean mark and title change only after the write completes. A failed save
            // leaves _filePath and the undo clean point as they were, so the project still counts
            // as modified.
            await WithBusy("Saving project...", () => FileIO.SaveProject(_scene, path));
            _filePath = path;
            _undo.MarkClean();
            SetTitle();
        }
        catch (Exception ex) { Fail("Save failed", ex); }
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Mesh and drawing files (*.stl;*.obj;*.3mf;*.svg)|*.stl;*.obj;*.3mf;*.svg" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var file = dlg.FileName;
            // The extension is lower-cased so .STL and .stl take the same branch. Any extension
            // other than .obj, .3mf or .svg is read by the STL reader.
            var ext = Path.GetExtension(file).ToLowerInvariant();
            SceneNode? parsed = null;
            // The parse runs on a worker thread and writes into the captured local. The scene is
            // only touched after the await returns. The SVG branch is not given the progress
            // reporter.
            await WithProgressBusy("Importing mesh...", progress => Task.Run(() => parsed = ext switch
            {
                ".obj" => FileIO.ImportObj(file, progress),
                ".3mf" => FileIO.ImportThreeMf(file, progress),
                // A vector drawing gets extruded to a flat part DrawHeight tall
                ".svg" => FileIO.ImportSvg(file, DrawHeight),
                _ => FileIO.ImportStl(file, progress),
            }));
            // An exception from the parse skips everything below, so nothing is added and no undo
            // step is pushed.
            var node = parsed!;
            _scene.Add(node);
            _scene.Selected = node;
            // Undo and redo remove and re-add this one node instance rather than a copy, and redo
            // makes it the selection again.
            _undo.Push($"Import {node.Name}",
                () => _scene.Remove(node),
                () => { _scene.Add(node); _scene.Selected = node; });
        }
        catch (Exception ex) { Fail("Import failed", ex); }
    }

    // Export the top-level objects: all of them, or just the selected ones when both exist.
    private void ExportStl_Click(object sender, RoutedEventArgs e) =>
        Export("STL file (*.stl)|*.stl", ".stl", (nodes, path, progress) => FileIO.ExportStl(nodes, path, progress));

    private void ExportObj_Click(object sender, RoutedEventArgs e) =>
        Export("OBJ file (*.obj)|*.obj", ".obj", (nodes, path, progress) => FileIO.ExportObj(nodes, path, progress));

    private void ExportPly_Click(object sender, RoutedEventArgs e) =>
        Export("PLY file (*.ply)|*.ply", ".ply", (nodes, path, progress) => FileIO.ExportPly(nodes, path, progress));

    private void Export3mf_Click(object sender, RoutedEventArgs e) =>
        Export("3MF file (*.3mf)|*.3mf", ".3mf", (nodes, path, progress) => FileIO.Export3mf(nodes, path, progress));

    private void ExportGlb_Click(object sender, RoutedEventArgs e) =>
        Export("GLB file (*.glb)|*.glb", ".glb", (nodes, path, progress) => FileIO.ExportGlb(nodes, path, progress));

    /// <summary>
    /// Uses the same .obj extension as plain OBJ; only the writer differs.
    /// </summary>
    private void ExportObjMtl_Click(object sender, RoutedEventArgs e) =>
        Export("OBJ + MTL (*.obj)|*.obj", ".obj", (nodes, path, progress) => FileIO.ExportObjMtl(nodes, path, progress));

    /// <summary>
    /// Shared export flow: licence gate, empty-scene check, an optional all-or-selected question,
    /// save dialog, then the writer on a worker thread. The writer returns the triangle count shown
    /// in the status bar.
    /// </summary>
    private async void Export(string filter, string ext, Func<IReadOnlyList<SceneNode>, string, IProgress<double>?, int> export)
    {
        if (!RequireFullVersion("Exporting")) return;
        // Looks at every node in _scene.Nodes for a visible mesh. Unlike HasExportableMesh, this
        // check does not leave out holes.
        if (!_scene.Nodes.Any(n => n.Mesh != null && n.Visible)) { MessageDialog.Show(this, "Nothing to export.", "lorveTra"); return; }

        // All the shapes on the grid, or just the selected ones. Only offered when there is a
        // choice to make.
        IReadOnlyCollection<SceneNode>? roots = null;
        // Counts top-level children that hold at least one printable shape. With zero or one such
        // child no question is asked, and roots stays null, just as it does for "All shapes".
        var allCount = _scene.Root.Children.Count(HasExportableMesh);
        if (allCount > 1)
        {
            // Selected roots without a printable shape are dropped, so a selection made only of
            // holes counts as no selection.
            var selected = _scene.SelectedRoots().Where(HasExportableMesh).ToList();
            var withSelection = selected.Count > 0;
            var options = withSelection ? new[] { "All shapes", "Selected only", "Cancel" } : new[] { "All shapes", "Cancel" };
            var text = withSelection
                ? $"Export all {allCount} shapes or only the selected shape?"
                : $"There are {allCount} shapes on the grid and none is selected. Export all of them?";
            var choice = MessageDialog.Choose(this, text, $"Export {ext.TrimStart('.').ToUpperInvariant()}", options);
            // Cancel is always the last option, so its index is options.Length - 1 in both
            // layouts: 2 with a selection, 1 without. A negative result is treated as cancel too.
            if (choice < 0 || choice == options.Length - 1) return;
            // Index 1 means "Selected only" only in the three-button layout. In the two-button
            // layout index 1 is Cancel, which has already returned.
            if (withSelection && choice == 1) roots = selected;
        }

        var dlg = new SaveFileDialog { Filter = filter, DefaultExt = ext };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // tris is assigned inside the lambda and read only after the await, once the writer
            // has finished.
            var tris = 0;
            var path = dlg.FileName;
            await WithProgressBusy($"Exporting {ext.TrimStart('.').ToUpperInvariant()}...", async progress =>
            {
                // The snapshot is taken on the UI thread before Task.Run starts the worker.
                var nodes = FileIO.SnapshotNodes(_scene, roots); // Workspace changes during the write aren't included
                tris = await Task.Run(() => export(nodes, path, progress));
            });
            StatusText.Text = $"Exported {tris:N0} triangles to {path}";
        }
        catch (Exception ex) { Fail("Export failed", ex); }
    }

    // Can it be printed: its own mesh, or anything in it (a group reports the shapes inside).
    // Holes are not shapes of their own.
    private static bool HasExportableMesh(SceneNode node) =>
        node.Descendants().Prepend(node).Any(n => n.Mesh != null && n.Visible && !n.IsHole);

    /// <summary>
    /// With an empty scene nothing can be lost, so it returns true without asking.
    /// </summary>
    private bool Confirm(string text) => !_scene.Nodes.Any() || MessageDialog.Confirm(this, text, "lorveTra");

    /// <summary>
    /// Shows only the exception message, under the given title.
    /// </summary>
    private void Fail(string title, Exception ex) => MessageDialog.Show(this, ex.Message, title);

    // generate: a sidebar generator opens its panel, the rest use the popup.
    private async void Generator_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the generator id. An untagged sender or an unknown id does
        // nothing.
        if (sender is not FrameworkElement { Tag: string id } || Generators.Get(id) is not { } def) return;
        if (_planePicking) SetPlanePicking(false);
        if (SidebarGenerators.Contains(def.Id))
        {
            OpenGenPanel(def);
            // Binding right after opening lets a selected object of the same type fill the form.
            // Otherwise the form keeps its current values and targets a new object.
            BindGenPanel(_scene.Selected);
            return;
        }
        var dialog = new GeneratorDialog(def, this, "Generate");
        if (dialog.ShowDialog() != true) return;
        var values = dialog.Values;
        ShowBusy($"Generating {def.Name.ToLowerInvariant()}...", true);
        try
        {
            await YieldToPaint();
            // Body and roof are built in one call through MeshBoolean.RunBig. A definition without
            // BuildRoof gives a null roof.
            var (mesh, roof) = await MeshBoolean.RunBig(() => (def.Build(values), def.BuildRoof?.Invoke(values)));
            // Only an empty body is reported; a null roof is not an error.
            if (mesh == null)
            {
                MessageDialog.Show(this, $"The {def.Name.ToLowerInvariant()} came out empty. Try different settings.", def.Title);
                return;
            }
            // The popup path passes no genParams, so the object gets no GenId and the sidebar will
            // never offer to edit it.
            AddGenerated(def, mesh, roof);
        }
        catch (Exception ex) { Fail($"Could not generate {def.Name.ToLowerInvariant()}", ex); }
        finally { HideBusy(); }
    }

    // A generated object, placed on the grid at a free spot. The parameters stay with the mesh
    // so the panel and a project file can edit it. With a roof, the roof is its own part,
    // added and undone together with the body.
    private void AddGenerated(GenDef def, EditMesh mesh, EditMesh? roof, Dictionary<string, double>? genParams = null)
    {
        // The counter is incremented for every generated object so names stay distinct. GenId is
        // set only when parameters are stored.
        var node = new SceneNode { Name = $"{def.Name} {++_counter}", Mesh = mesh, Color = def.Color, GenId = genParams != null ? def.Id : null, GenParams = genParams };
        var (min, size) = PositionBounds(mesh.Positions); // Lift the mesh so its bottom sits at z = 0; the roof moves by the same amount
        var lift = new Vector3(0, 0, -min.Z);
        for (var i = 0; i < mesh.Positions.Length; i++) mesh.Positions[i] += lift;
        size.Z -= min.Z;
        min.Z = 0;
        var spot = FreeSpot(min, size);
        node.Position = new Vector3(spot.X, spot.Y, 0); // Z is already 0 in the mesh
        var added = new List<SceneNode> { node };
        if (roof != null)
        {
            // The roof gets the same lift as the body, so the two keep their vertical relation. It
            // takes the body's position but not its rotation or scale.
            for (var i = 0; i < roof.Positions.Length; i++) roof.Positions[i] += lift;
            // Reuses the counter value the body just took, without incrementing, so body and roof
            // carry the same number.
            var roofNode = new SceneNode { Name = $"{def.Name} roof {_counter}", Mesh = roof, Color = def.Color, Position = node.Position };
            node.GenRoof = roofNode;
            added.Add(roofNode);
        }
        // Body and roof go in and out together. Undo removes both, and redo adds both back and
        // reselects the body.
        foreach (var n in added) _scene.Add(n);
        _scene.Selected = node;
        _undo.Push($"Add {node.Name} at {Vec(node.Position)} mm",
            () => { foreach (var n in added) _scene.Remove(n); },
            () => { foreach (var n in added) _scene.Add(n); _scene.Selected = node; });
        StatusText.Text = roof == null
            ? $"{def.Name}: {mesh.TriangleCount:N0} triangles"
            : $"{def.Name}: {mesh.TriangleCount:N0} body + {roof.TriangleCount:N0} roof triangles";
    }

    // Bring the sidebar panel in step with the selection: leaving the edited generated object
    // closes it, selecting a sidebar-generated object opens it, and the target line follows the
    // selection.
    private void RefreshGenPanel()
    {
        var sel = _scene.Selected;
        // Leaving the object being edited closes the panel first. The check below then sees the
        // panel closed and can reopen it for a newly selected sidebar object.
        if (GenPanel.Visibility == Visibility.Visible && _genNode != null && sel != _genNode) CloseGenPanel();
        // Only objects from a sidebar generator that carry stored parameters are offered.
        var offer = sel is { GenId: { } g, GenParams: not null } && SidebarGenerators.Contains(g);
        if (GenPanel.Visibility != Visibility.Visible)
        {
            // An object whose panel was closed with the close button is not reopened automatically
            // while _genDismissed still points at it.
            if (!offer || sel == _genDismissed) return;
            OpenGenPanel(Generators.Get(sel.GenId!)!); // The form fields must match the object's type
        }
        // With the panel open, rebinding retargets the form to the selection, or to a new object.
        BindGenPanel(sel);
    }

    private void OpenGenPanel(GenDef def)
    {
        // While the panel stays on the same generator, the fields keep their typed values. After
        // CloseGenPanel clears _genDef, a fresh form is built even for the same generator.
        if (_genDef != def)
        {
            _genDef = def;
            _genInputs = new GenInputs(def);
            GenInputHost.Content = _genInputs.Grid;
            GenTitle.Text = def.Title.ToUpperInvariant();
        }
        GenPanel.Visibility = Visibility.Visible;
    }

    private void BindGenPanel(SceneNode? sel)
    {
        if (_genDef == null || _genInputs == null) return;
        // Only a selected object made by this same generator becomes the target. Anything else, or
        // no selection, means Generate adds a new object.
        var node = sel is { GenParams: not null } && sel.GenId == _genDef.Id ? sel : null;
        // The form reloads only when the target changes, so reselecting the same object keeps
        // unsaved edits in the fields. A switch to no target leaves the previous values in place.
        if (node != _genNode)
        {
            _genNode = node;
            if (node != null) _genInputs.Load(node.GenParams!);
            ShowGenError(null);
        }
        GenTarget.Text = node == null
            ? "Generate adds a new object. Select a generated object to change it instead."
            : $"Generate replaces \"{node.Name}\" with these settings. Its position and rotation stay the same.";
    }

    private void LoadSavedGenSettings()
    {
        // Loads remembered field values for each sidebar generator; popup generators are skipped.
        foreach (var def in Generators.All) if (SidebarGenerators.Contains(def.Id)) GenSettings.Load(def);
    }

    // Reset: back to the defaults
    private void GenReset_Click(object sender, RoutedEventArgs e)
    {
        if (_genDef == null || _genInputs == null) return;
        // Fills every field with its DefaultValue. The remembered settings stay unchanged until
        // the next Generate saves them.
        _genInputs.Load(_genDef.Fields.ToDictionary(f => f.Key, f => f.DefaultValue));
        ShowGenError(null);
    }

    private void ShowGenError(string? message)
    {
        // A null message clears the text and collapses the error line.
        GenError.Text = message ?? "";
        GenError.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
    }

    // replace the selected generated object, or add a new object of that type
    private async void GenGenerate_Click(object sender, RoutedEventArgs e)
    {
        // _genBusy stays set for the whole build, so a second click during the await returns here.
        if (_genDef is not { } def || _genInputs == null || _genBusy) return;
        // On a read error, the failing box is focused with its text selected. Nothing is generated
        // or saved.
        if (!_genInputs.TryRead(out var values, out var error, out var box))
        {
            ShowGenError(error);
            box?.Focus();
            box?.SelectAll();
            return;
        }
        // A random pattern: 0 in the seed box always means a new random one - the number
        // actually used is generated here, shown back in the box, and stored with the parts.
        if (values.TryGetValue("seed", out var seed) && seed == 0)
        {
            // The range starts at 1, so the new seed can never be 0 and trigger this branch again.
            // Loading the values back shows the chosen seed in its box.
            values["seed"] = Random.Shared.Next(1, 1000000000);
            _genInputs.Load(values);
        }
        var genValues = new GenValues(def.Fields, values);
        // Validation sees the full set, including the resolved seed. A message blocks the build
        // and stays on screen.
        var invalid = def.Validate(genValues);
        if (invalid != null) { ShowGenError(invalid); return; }
        ShowGenError(null);
        // Field values are written back and saved as the remembered settings, leaving out the
        // seed.
        foreach (var f in def.Fields) if (f.Key != "seed") f.Value = values[f.Key];
        GenSettings.Save(def);

        // The target is captured before the await. If that object is deleted during the build, the
        // _scene.Contains check below fails and a new object is added instead.
        var target = _genNode;
        _genBusy = true;
        ShowBusy($"Generating {def.Name.ToLowerInvariant()}...", true);
        try
        {
            await YieldToPaint();
            var (mesh, roof) = await MeshBoolean.RunBig(() => (def.Build(genValues), def.BuildRoof?.Invoke(genValues)));
            if (mesh == null)
            {
                MessageDialog.Show(this, $"The {def.Name.ToLowerInvariant()} came out empty. Try different settings.", def.Title);
                return;
            }
            // The parameters are copied into a new dictionary, so the part keeps its own copy,
            // separate from the values read from the form.
            var store = new Dictionary<string, double>(values);
            if (target != null && _scene.Contains(target)) ReplaceGenerated(def, target, mesh, roof, store);
            else AddGenerated(def, mesh, roof, store);
        }
        catch (Exception ex) { Fail($"Could not generate {def.Name.ToLowerInvariant()}", ex); }
        finally { HideBusy(); _genBusy = false; }
    }

    // Regenerating replaces the mesh in place - position and rotation stay - and the whole
    // change, parameters included, is one undo step. An object that just gained a roof
    // (or lost one) gets its roof part added (removed) as part of the same step.
    private void ReplaceGenerated(GenDef def, SceneNode node, EditMesh mesh, EditMesh? roofMesh, Dictionary<string, double> stored)
    {
        // Only the bottom is brought to z = 0. The node's position and rotation are untouched, so
        // a taller result grows upward from the same floor.
        var (min, _) = PositionBounds(mesh.Positions);
        var lift = new Vector3(0f, 0f, -min.Z);
        for (var i = 0; i < mesh.Positions.Length; i++) mesh.Positions[i] += lift;
        // The roof moves by the body's lift so it stays seated on the body.
        if (roofMesh != null) for (var i = 0; i < roofMesh.Positions.Length; i++) roofMesh.Positions[i] += lift;

        var oldMesh = node.Mesh;
        var oldParams = node.GenParams;
        // The previous roof counts only while it is still in the scene. One that was deleted is
        // treated as no roof.
        var oldRoof = node.GenRoof is { } gr && _scene.Contains(gr) ? gr : null;
        var oldRoofMesh = oldRoof?.Mesh;
        SceneNode? roof = null;
        if (roofMesh != null)
        {
            // An existing roof node is reused and only its mesh changes. A new one copies the
            // body's position, rotation and scale so it sits on the body.
            roof = oldRoof ?? new SceneNode
            {
                Name = $"{def.Name} roof {++_counter}",
                Color = node.Color,
                Position = node.Position,
                Rotation = node.Rotation,
                Scale = node.Scale,
            };
        }
        // Applied once now. The undo closures call the same method with the old or new values, so
        // one undo step swaps body mesh, parameters and roof together. For example, when a
        // roofless object gains a roof, undo detaches the new roof node and redo adds that same
        // node back.
        SetGeneratedParts(node, mesh, stored, roof, roofMesh);
        _undo.Push($"Regenerate {node.Name}",
            () => SetGeneratedParts(node, oldMesh, oldParams, oldRoof, oldRoofMesh),
            () => SetGeneratedParts(node, mesh, stored, roof, roofMesh));
        StatusText.Text = roofMesh == null
            ? $"{node.Name}: {mesh.TriangleCount:N0} triangles"
            : $"{node.Name}: {mesh.TriangleCount:N0} body + {roofMesh.TriangleCount:N0} roof triangles";
    }

    // One step of a regeneration, both directions: swap the body's mesh and settings and set
    // the roof part to what this side needs - detach it (still alive, for undo) when there is
    // no roof, attach it (alive or fresh, to be added back too) when there is one.
    private void SetGeneratedParts(SceneNode node, EditMesh mesh, Dictionary<string, double> stored, SceneNode? roof, EditMesh? roofMesh)
    {
        var old = node.GenRoof;
        // The current roof is removed only when this side has a different roof or none. The node
        // itself stays alive in the undo closures.
        if (old != null && old != roof && _scene.Contains(old)) _scene.Remove(old);
        if (roof != null)
        {
            roof.Mesh = roofMesh;
            // A roof not yet in the scene is added under the body's parent, next to the body.
            if (!_scene.Contains(roof)) _scene.Add(roof, node.Parent);
        }
        node.GenRoof = roof;
        SetGenerated(node, mesh, stored);
    }

    // Swap the mesh on a generated object and show it. Position and rotation stay where
    // they are.
    private void SetGenerated(SceneNode node, EditMesh mesh, Dictionary<string, double> stored)
    {
        node.Mesh = mesh;
        node.GenParams = stored;
        // The form reloads only for the object bound to the sidebar, so undo and redo keep its
        // fields in step.
        if (node == _genNode && stored != null) _genInputs?.Load(stored);
        _scene.NotifyChanged();
    }

    // close the sidebar without generating: dismisses it for the selected object until a
    // different object is picked, so a stray selection does not reopen it
    private void GenClose_Click(object sender, RoutedEventArgs e) { _genDismissed = _genNode; CloseGenPanel(); }

    /// <summary>
    /// Clears all form state, so the next open builds a fresh form and BindGenPanel treats any
    /// selection as a new target. _genDismissed is left as it is.
    /// </summary>
    private void CloseGenPanel()
    {
        GenPanel.Visibility = Visibility.Collapsed;
        GenInputHost.Content = null;
        _genDef = null;
        _genInputs = null;
        _genNode = null;
        ShowGenError(null);
    }

    private void Manual_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute hands the address to the shell. If that throws, the message shows the
        // address to open by hand.
        try { Process.Start(new ProcessStartInfo(ManualUrl) { UseShellExecute = true }); }
        catch (Exception ex) { MessageDialog.Show(this, $"Could not open the manual. Visit {ManualUrl} in your browser.\n\n{ex.Message}", "Manual"); }
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        new AboutDialog(this, AppVersion).ShowDialog();
    }

    private void License_Click(object sender, RoutedEventArgs e) => ShowLicenseDialog();

    private void ShowLicenseDialog() => new LicenseDialog(this).ShowDialog();

    // Saving and exporting need a usable license; otherwise explain why and offer the license
    // dialog.
    private bool RequireFullVersion(string action)
    {
        if (LicenseManager.CanSave) return true;
        // The wording depends on whether the licence is waiting for online verification or the
        // trial has ended.
        var text = LicenseManager.NeedsVerification
            ? $"{action} is turned off because lorveTra could not verify your license for more than {14} days. Connect to the internet to unlock it again."
            : $"{action} is turned off in demo mode because the trial has ended. Enter a license key to unlock saving and exporting.";
        if (MessageDialog.Choose(this, text, "Demo mode", "Enter License...", "Not Now") == 0) ShowLicenseDialog();
        // CanSave is read again after the dialog, so a key entered there unlocks the action in the
        // same call.
        return LicenseManager.CanSave;
    }

    private async void OnLicenseLoaded(object sender, RoutedEventArgs e)
    {
        // turn from a demo into a licensed workspace. This can be a slow check-in (up to 15s).
        await LicenseManager.RefreshAsync();
        // Refreshed after revalidation, so the title shows the checked state.
        SetTitle();
        // An offline-verified licence that can still save opens the licence dialog straight away.
        if (LicenseManager.NeedsVerification && LicenseManager.CanSave)
            ShowLicenseDialog();
    }

    // Magnet (move together): the first click picks a side of one object, the second a side of
    // a different object; Pull together then slides the second object so the two sides meet.
    private void Magnet_Click(object sender, RoutedEventArgs e) => SetMagnet(MagnetBtn.IsChecked == true);

    /// <summary>
    /// Returning early when nothing changes keeps the mutual calls finite: SetRuler(true) calls
    /// SetMagnet(false), and turning the magnet on calls SetRuler(false).
    /// </summary>
    private void SetMagnet(bool on)
    {
        if (on == _magnetOn) return;
        _magnetOn = on;
        MagnetBtn.IsChecked = on;
        // Both picks are dropped whenever the mode flips, on or off.
        _magnetA = _magnetB = null;
        if (on)
        {
            // Turning on ends the ruler, plane picking, drawing and edge tools, and clears the
            // selection, so clicks act only as magnet picks.
            SetRuler(false);
            SetPlanePicking(false);
            SetDrawKind(null);
            SetEdgeOp(null);
            SelectBtn.IsChecked = true;
            _scene.Selected = null;
            Info("Magnet: click a side of one object, then a side of another. Pull together moves the second so the sides meet. Esc clears.");
        }
        else Info("Ready");
    }

    // The side under a hit: object-local picked point and outward normal of the hit triangle
    private static MagnetSide? MagnetSideAt(Hit hit)
    {
        var node = hit.Node;
        // A hit on a node with no mesh, or with a world matrix that cannot be inverted, gives no
        // side.
        if (node.Mesh is not { } mesh || !Matrix4x4.Invert(node.WorldMatrix, out var worldToLocal)) return null;
        // The triangle index times three is the first of its three entries in Indices.
        var t = hit.Triangle * 3;
        var e0 = mesh.Positions[mesh.Indices[t]];
        var e1 = mesh.Positions[mesh.Indices[t + 1]];
        var e2 = mesh.Positions[mesh.Indices[t + 2]];
        var n = Vector3.Cross(e1 - e0, e2 - e0);
        // A degenerate triangle, with squared normal length at or below 1e-18, falls back to +Z
        // instead of normalising a zero vector.
        n = n.LengthSquared() > 1e-18f ? Vector3.Normalize(n) * Texturing.Outward(mesh) : Vector3.UnitZ;
        // The point is stored in object-local space, so the pick stays on the surface if the
        // object moves before the pull.
        return new MagnetSide(node, Vector3.Transform(hit.WorldPoint, worldToLocal), n);
    }

    // A picked side back to world space: point on the surface and unit normal
    private static (Vector3 Point, Vector3 Normal) MagnetWorld(MagnetSide side)
    {
        var worldMatrix = side.Node.WorldMatrix;
        Matrix4x4.Invert(worldMatrix, out var worldToLocal);
        // The point uses the world matrix, while the normal uses the transposed inverse, so a
        // non-uniform scale keeps it perpendicular to the surface.
        return (Vector3.Transform(side.LocalPoint, worldMatrix),
            Vector3.Normalize(Vector3.TransformNormal(side.LocalNormal, Matrix4x4.Transpose(worldToLocal))));
    }

    // A click while the magnet is on: the first click picks side A, the second side B. A third
    // click starts over with a new A.
    private void MagnetDown(Ray ray)
    {
        // A miss, or a hit without a usable side, leaves both picks unchanged.
        if (_scene.Raycast(ray) is not { } hit || MagnetSideAt(hit) is not { } side)
        {
            Info("Magnet: click a side of an object.");
            return;
        }
        // With no A, or with both already set, this click starts a new pair.
        if (_magnetA == null || _magnetB != null)
        {
            _magnetA = side;
            _magnetB = null;
            Info("Side A picked. Now click a side of a different object.");
            return;
        }
        // Sides are compared by top-level object, so two parts of one group count as the same
        // object.
        if (_scene.TopLevel(side.Node) == _scene.TopLevel(_magnetA.Node))
        {
            Info("Pick the second side on a different object.");
            return;
        }
        _magnetB = side;
        Info("Both sides picked. Click Pull together, or click a new side to start over.");
    }

    // Esc: clear A and B and keep the magnet on; with nothing picked, turn the magnet off
    private void MagnetEscape()
    {
        if (_magnetA != null) { _magnetA = _magnetB = null; Info("Magnet: click a side of an object."); }
        else SetMagnet(false);
    }

    // Pull the second picked side's object until the two sides meet: the gap between the
    // picked points is measured along A's normal, and the object moves by that much along it.
    private void MagnetPull()
    {
        if (_magnetA == null || _magnetB == null)
        {
            Info("Pick a side on two objects first.");
            return;
        }
        // The picks hold node references, so an object deleted after picking is caught here and
        // both picks are cleared.
        if (!_scene.Contains(_magnetA.Node) || !_scene.Contains(_magnetB.Node))
        {
            _magnetA = _magnetB = null;
            Info("A picked object was removed. Pick the sides again.");
            return;
        }
        // The whole top-level object holding side B moves, not just the picked part.
        var movedRoot = _scene.TopLevel(_magnetB.Node);
        if (movedRoot == _scene.TopLevel(_magnetA.Node))
        {
            Info("Pick the sides on two different objects.");
            return;
        }
        var (aPoint, aNormal) = MagnetWorld(_magnetA);
        var (bPoint, bNormal) = MagnetWorld(_magnetB);
        // Face to face means normals that oppose.
        if (Vector3.Dot(aNormal, bNormal) > -0.9f)
        {
            Info("The two sides must face each other.");
            return;
        }
        // The gap is A's point minus B's point, projected onto A's normal. For example, A's point
        // at x = 10 with normal +X and B's point at x = 25 give along = -15 and delta (-15, 0, 0),
        // which moves B until its picked point lies in A's plane.
        var along = Vector3.Dot(aPoint - bPoint, aNormal);
        var delta = aNormal * along;
        // A gap under 1e-6 along the normal counts as touching, and nothing moves.
        if (MathF.Abs(along) < 1e-6f)
        {
            Info("Already touching.");
            return;
        }
        MoveRoots(new[] { movedRoot }, _ => delta, $"Magnet {NamesOf(new[] { movedRoot })}");
        // The magnet turns off after a successful pull, which also clears both picks.
        SetMagnet(false);
        Info("Pulled together. Magnet is off.");
    }

    // Markers for the picked sides: orange for A, cyan for B, sized with the camera distance
    private List<(Vector3 Color, Vector3[] Lines)> BuildMagnetOverlay()
    {
        var overlay = new List<(Vector3 Color, Vector3[] Lines)>();
        if (!_magnetOn) return overlay;
        // Marker size is 1.2% of the camera distance, so the crosses look about the same size at
        // any zoom.
        var size = _gl.CameraDistance * 0.012f;
        // Positions come from MagnetWorld each time the overlay is built, so the markers follow
        // objects that moved since picking.
        if (_magnetA is { } a) overlay.Add((MagnetOrange, CrossAt(MagnetWorld(a).Point, size)));
        if (_magnetB is { } b) overlay.Add((MagnetCyan, CrossAt(MagnetWorld(b).Point, size)));
        return overlay;
    }

    private void MagnetPull_Click(object sender, RoutedEventArgs e) => MagnetPull();

    // Ruler: click two points to measure; Esc clears the measurements, M leaves the ruler.
    private void Ruler_Click(object sender, RoutedEventArgs e) => SetRuler(RulerBtn.IsChecked == true);

    private void SetRuler(bool on)
    {
        // Same guard as SetMagnet, so the mutual mode resets stop after one round.
        if (on == _rulerOn) return;
        _rulerOn = on;
        RulerBtn.IsChecked = on;
        if (on)
        {
            SetPlanePicking(false);
            SetDrawKind(null);
            SetEdgeOp(null);
            // The ruler's Info text comes after SetMagnet(false), so it replaces the "Ready" that
            // turning the magnet off would show.
            SetMagnet(false);
            SelectBtn.IsChecked = true;
            _scene.Selected = null;
            Info("Ruler: click two points to measure. Each pair makes a measurement. Esc clears them all, M leaves the ruler.");
        }
        else
        {
            // Turning the ruler off clears every measurement.
            ClearRulerMeasure();
            Info("Ready");
        }
        // Runs after _rulerOn changes, in both directions.
        RefreshRulerHook();
    }
}
