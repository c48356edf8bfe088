/*
 * Handles exporting, the shape generators and the license prompt that gates exporting. Export
 * checks the license, asks whether to export all shapes or only the selected ones, takes a
 * snapshot of the scene on the UI thread and runs the exporter on a worker thread. Generators
 * either build from a modal dialog or from the sidebar panel, which is tied to the selection
 * through _genDef, _genInputs, _genNode and _genDismissed. The body and the optional roof are
 * built off the UI thread, then added at a free spot by AddGenerated or swapped in place by
 * ReplaceGenerated, and each of these pushes a single undo step.
 */
using System.Numerics;
using System.Windows;
using System.Windows.Controls;

namespace lorveTra;

/// <summary>Export, the shape generators, and the license prompts.</summary>
public partial class MainWindow {
  /// <summary>The magnet's first- or second-picked side of an object.</summary>
  private sealed class MagnetSide {
    /// <summary>
    /// Filled by MagnetSideAt, which stores the point and normal in the node's own space rather
    /// than in world space.
    /// </summary>
    public readonly SceneNode Node;
    public readonly Vector3 LocalPoint;
    public readonly Vector3 LocalNormal;
    public MagnetSide(SceneNode node, Vector3 point, Vector3 normal) {
      Node = node;
      LocalPoint = point;
      LocalNormal = normal;
    }
  }

  /// <summary>
  /// The lambda runs inside Task.Run, and its return value becomes the triangle count shown in the
  /// status bar.
  /// </summary>
  private void ExportGlb_Click(object? sender, RoutedEventArgs e) =>
    Export("GLB file (*.glb)|*.glb", ".glb", (nodes, path, progress) => FileIO.ExportGlb(nodes, path, progress));

  private void ExportObjMtl_Click(object? sender, RoutedEventArgs e) =>
    Export("OBJ + MTL (*.obj)|*.obj", ".obj", (nodes, path, progress) => FileIO.ExportObjMtl(nodes, path, progress));

  /// <summary>Exports the visible shapes (or only the selected ones, when the user asks) through a save dialog, reporting the triangle count.</summary>
  private async void Export(string filter, string ext, Func<IReadOnlyList<SceneNode>, string, IProgress<double>, int> export) {
    // The license check comes before any other dialog, so a demo user is never asked about shapes
    // or a file name.
    if (!RequireFullVersion("Exporting")) return;
    // This counts any visible mesh, including holes, so a scene with only holes still gets past
    // this check.
    if (!_scene.Nodes.Any(n => n.Mesh != null && n.Visible)) {
      MessageDialog.Show(this, "Nothing to export.", "lorveTra");
      return;
    }
    // Null means export everything; it is set only when the user picks "Selected only".
    IReadOnlyCollection<SceneNode>? roots = null;
    // Counts top-level shapes that have a visible, non-hole mesh anywhere beneath them; with 0 or
    // 1 such shapes no question is asked.
    int shapes = _scene.Root.Children.Count(HasExportableMesh);
    if (shapes > 1) {
      var selected = _scene.SelectedRoots().Where(HasExportableMesh).ToList();
      bool anySelected = selected.Count > 0;
      string[] choices = anySelected ? ["All shapes", "Selected only", "Cancel"] : ["All shapes", "Cancel"];
      string question = anySelected
        ? $"Export all {shapes} shapes or only the selected shape?"
        : $"There are {shapes} shapes on the grid and none is selected. Export all of them?";
      int choice = MessageDialog.Choose(this, question, "Export " + ext.TrimStart('.').ToUpperInvariant(), choices);
      // Cancel is always the last choice, so this test works for both lists: index 2 with a
      // selection, index 1 without. A negative result is treated like Cancel.
      if (choice < 0 || choice == choices.Length - 1) return;
      // Index 1 means "Selected only" only when that choice was offered; without a selection,
      // index 1 is Cancel and has already returned.
      if (anySelected && choice == 1) roots = selected;
    }
    var dialog = new Microsoft.Win32.SaveFileDialog {
      Filter = filter,
      DefaultExt = ext,
    };
    if (dialog.ShowDialog(this) != true) return;
    try {
      // Captured by the lambda and written from the worker thread, then read after the await.
      int tris = 0;
      string path = dialog.FileName;
      await WithProgressBusy("Exporting " + ext.TrimStart('.').ToUpperInvariant() + "...", async progress => {
        // The snapshot is taken before Task.Run, so the exporter works on the returned list, not
        // on _scene.
        var nodes = FileIO.SnapshotNodes(_scene, roots);
        tris = await Task.Run(() => export(nodes, path, progress));
      });
      StatusText.Text = $"Exported {tris:N0} triangles to {path}";
    } catch (Exception ex) {
      Fail("Export failed", ex);
    }
  }

  /// <summary>Whether the node or anything under it is a visible, solid mesh.</summary>
  private static bool HasExportableMesh(SceneNode node) =>
    node.Descendants().Prepend(node).Any(n => n.Mesh != null && n.Visible && !n.IsHole);

  /// <summary>
  /// With an empty scene this returns true without asking.
  /// </summary>
  private bool Confirm(string text) =>
    !_scene.Nodes.Any() || MessageDialog.Confirm(this, text, "lorveTra");

  private void Fail(string title, Exception ex) => MessageDialog.Show(this, ex.Message, title);

  private async void Generator_Click(object? sender, RoutedEventArgs e) {
    // The button's Tag holds the generator id; an unknown id or an untagged sender is ignored.
    if (sender is not FrameworkElement { Tag: string id } || Generators.Get(id) is not { } def) return;
    if (_planePicking) SetPlanePicking(false);
    // Sidebar generators open the panel instead of a dialog and bind it to the current selection,
    // so Generate can replace a selected object that came from this generator.
    if (SidebarGenerators.Contains(def.Id)) {
      OpenGenPanel(def);
      BindGenPanel(_scene.Selected);
      return;
    }
    var dialog = new GeneratorDialog(def, this, "Generate");
    if (dialog.ShowDialog() != true) return;
    var values = dialog.Values;
    ShowBusy("Generating " + def.Name.ToLowerInvariant() + "...", true);
    try {
      // Lets the busy indicator draw before the heavy build starts.
      await YieldToPaint();
      // The body and the optional roof are built in one background call; when BuildRoof is null,
      // roof is null.
      var (mesh, roof) = await MeshBoolean.RunBig<(EditMesh?, EditMesh?)>(() => (def.Build(values), def.BuildRoof?.Invoke(values)));
      if (mesh == null) {
        MessageDialog.Show(this, "The " + def.Name.ToLowerInvariant() + " came out empty. Try different settings.", def.Title);
        return;
      }
      // No genParams are passed here, so the node gets no GenId and the sidebar panel will not
      // bind to it later.
      AddGenerated(def, mesh, roof);
    } catch (Exception ex) {
      Fail("Could not generate " + def.Name.ToLowerInvariant(), ex);
    } finally {
      HideBusy();
    }
  }

  /// <summary>Adds a generated shape (and its roof, if any) standing on the grid at a free spot, as one undo step.</summary>
  private void AddGenerated(GenDef def, EditMesh mesh, EditMesh? roof, Dictionary<string, double>? genParams = null) {
    // _counter goes up once per added shape; the roof reuses the same number.
    var node = new SceneNode {
      Name = $"{def.Name} {++_counter}",
      Mesh = mesh,
      Color = def.Color,
      GenId = genParams == null ? null : def.Id,
      GenParams = genParams,
    };
    // Vertices are shifted in place so the lowest one sits at Z = 0. For example, min.Z = -5 and
    // max.Z = 20 become 0 and 25.
    var (min, max) = PositionBounds(mesh.Positions);
    var lift = new Vector3(0f, 0f, -min.Z);
    for (int i = 0; i < mesh.Positions.Length; i++) mesh.Positions[i] += lift;
    max.Z -= min.Z;
    min.Z = 0f;
    // FreeSpot receives the footprint with its Z range starting at 0.
    var spot = FreeSpot(min, max);
    node.Position = new Vector3(spot.X, spot.Y, 0f);
    var added = new List<SceneNode> { node };
    if (roof != null) {
      // The roof gets the body's lift, not its own, so it keeps its placement relative to the
      // body.
      for (int i = 0; i < roof.Positions.Length; i++) roof.Positions[i] += lift;
      var roofNode = new SceneNode {
        Name = $"{def.Name} roof {_counter}",
        Mesh = roof,
        Color = def.Color,
        Position = node.Position,
      };
      // ReplaceGenerated and SetGeneratedParts find the roof through this link.
      node.GenRoof = roofNode;
      added.Add(roofNode);
    }
    foreach (var n in added) _scene.Add(n, null);
    _scene.Selected = node;
    // Undo removes the node and its roof; redo re-adds the same node objects, so outside
    // references to them stay valid.
    _undo.Push($"Add {node.Name} at {Vec(node.Position)} mm", () => {
      foreach (var n in added) _scene.Remove(n);
    }, () => {
      foreach (var n in added) _scene.Add(n, null);
      _scene.Selected = node;
    }, null);
    StatusText.Text = roof == null
      ? $"{def.Name}: {mesh.TriangleCount:N0} triangles"
      : $"{def.Name}: {mesh.TriangleCount:N0} body + {roof.TriangleCount:N0} roof triangles";
  }

  /// <summary>Keeps the generator panel in step with the selection.</summary>
  private void RefreshGenPanel() {
    var selected = _scene.Selected;
    // Closes the panel when the selection moves away from the object it was editing.
    if (GenPanel.Visibility == Visibility.Visible && _genNode != null && selected != _genNode) CloseGenPanel();
    bool generated = selected is { GenId: { } id, GenParams: not null } && SidebarGenerators.Contains(id);
    if (GenPanel.Visibility != Visibility.Visible) {
      // The panel does not reopen for the object it was just closed on.
      if (!generated || selected == _genDismissed) return;
      OpenGenPanel(Generators.Get(selected!.GenId!)!);
    }
    BindGenPanel(selected);
  }

  private void OpenGenPanel(GenDef def) {
    // Inputs are rebuilt only when the generator changes, so reopening the same one keeps the
    // typed values.
    if (_genDef != def) {
      _genDef = def;
      _genInputs = new GenInputs(def);
      GenInputHost.Content = _genInputs.Grid;
      GenTitle.Text = def.Title.ToUpperInvariant();
    }
    GenPanel.Visibility = Visibility.Visible;
  }

  /// <summary>Points the panel at the selected generated object, if it came from the open generator.</summary>
  private void BindGenPanel(SceneNode? sel) {
    if (_genDef == null || _genInputs == null) return;
    // A target exists only when the selection came from this generator and has stored parameters.
    var target = sel != null && sel.GenParams != null && sel.GenId == _genDef.Id ? sel : null;
    // Inputs are reloaded only when the target changes, so re-binding the same node keeps unsaved
    // edits.
    if (target != _genNode) {
      _genNode = target;
      if (target != null) _genInputs.Load(target.GenParams!);
      ShowGenError(null);
    }
    GenTarget.Text = target == null
      ? "Generate adds a new object. Select a generated object to change it instead."
      : "Generate replaces \"" + target.Name + "\" with these settings. Its position and rotation stay the same.";
  }

  private void LoadSavedGenSettings() {
    foreach (var def in Generators.All)
      if (SidebarGenerators.Contains(def.Id)) GenSettings.Load(def);
  }

  private void GenReset_Click(object? sender, RoutedEventArgs e) {
    var def = _genDef;
    if (def == null || _genInputs == null) return;
    // Only the boxes are reset; the field values and saved settings stay until the next Generate.
    _genInputs.Load(def.Fields.ToDictionary(f => f.Key, f => f.DefaultValue));
    ShowGenError(null);
  }

  private void ShowGenError(string? message) {
    GenError.Text = message ?? "";
    GenError.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
  }

  private async void GenGenerate_Click(object? sender, RoutedEventArgs e) {
    var def = _genDef;
    // _genBusy blocks a second Generate while one is awaiting.
    if (def == null || _genInputs == null || _genBusy) return;
    if (!_genInputs.TryRead(out var values, out var error, out var badBox)) {
      ShowGenError(error);
      badBox?.Focus();
      badBox?.SelectAll();
      return;
    }
    // A seed of 0 asks for a random one in 1 to 999,999,999, written back to the box so the seed
    // that was used stays visible.
    if (values.TryGetValue("seed", out var seed) && seed == 0d) {
      values["seed"] = Random.Shared.Next(1, 1000000000);
      _genInputs.Load(values);
    }
    var genValues = new GenValues(def.Fields, values);
    var invalid = def.Validate(genValues);
    if (invalid != null) {
      ShowGenError(invalid);
      return;
    }
    ShowGenError(null);
    // Seed is skipped, so a random seed chosen here is not written into the fields that
    // GenSettings.Save stores.
    foreach (var field in def.Fields)
      if (field.Key != "seed") field.Value = values[field.Key];
    GenSettings.Save(def);
    // Captured before the await, because the selection can change while building.
    var target = _genNode;
    _genBusy = true;
    ShowBusy("Generating " + def.Name.ToLowerInvariant() + "...", true);
    try {
      await YieldToPaint();
      var (mesh, roof) = await MeshBoolean.RunBig<(EditMesh?, EditMesh?)>(() => (def.Build(genValues), def.BuildRoof?.Invoke(genValues)));
      if (mesh == null) {
        MessageDialog.Show(this, "The " + def.Name.ToLowerInvariant() + " came out empty. Try different settings.", def.Title);
        return;
      }
      // A copy, so the node's stored parameters are not tied to the values dictionary.
      var stored = new Dictionary<string, double>(values);
      // If the target was deleted during the build, a new object is added instead.
      if (target != null && _scene.Contains(target)) {
        ReplaceGenerated(def, target, mesh, roof, stored);
        return;
      }
      AddGenerated(def, mesh, roof, stored);
    } catch (Exception ex) {
      Fail("Could not generate " + def.Name.ToLowerInvariant(), ex);
    } finally {
      HideBusy();
      _genBusy = false;
    }
  }

  /// <summary>Swaps a generated object's mesh (and roof) for new ones in place, as one undo step.</summary>
  private void ReplaceGenerated(GenDef def, SceneNode node, EditMesh mesh, EditMesh? roofMesh, Dictionary<string, double> stored) {
    // Only the base is lifted to Z = 0; the node keeps its position, so no free spot is searched.
    var min = PositionBounds(mesh.Positions).Item1;
    var lift = new Vector3(0f, 0f, -min.Z);
    for (int i = 0; i < mesh.Positions.Length; i++) mesh.Positions[i] += lift;
    if (roofMesh != null)
      for (int i = 0; i < roofMesh.Positions.Length; i++) roofMesh.Positions[i] += lift;
    var oldMesh = node.Mesh;
    var oldParams = node.GenParams;
    // An old roof is reused only if it is still in the scene.
    var oldRoof = node.GenRoof is { } existing && _scene.Contains(existing) ? existing : null;
    var oldRoofMesh = oldRoof?.Mesh;
    SceneNode? roof = null;
    if (roofMesh != null) {
      // A new roof copies the node's position, rotation and scale so it lines up with the body.
      roof = oldRoof ?? new SceneNode {
        Name = $"{def.Name} roof {++_counter}",
        Color = node.Color,
        Position = node.Position,
        Rotation = node.Rotation,
        Scale = node.Scale,
      };
    }
    // Applies the new state first, then records the old and new states so undo and redo call the
    // same setter.
    SetGeneratedParts(node, mesh, stored, roof, roofMesh);
    _undo.Push("Regenerate " + node.Name,
      () => SetGeneratedParts(node, oldMesh, oldParams, oldRoof, oldRoofMesh),
      () => SetGeneratedParts(node, mesh, stored, roof, roofMesh), null);
    StatusText.Text = roofMesh == null
      ? $"{node.Name}: {mesh.TriangleCount:N0} triangles"
      : $"{node.Name}: {mesh.TriangleCount:N0} body + {roofMesh.TriangleCount:N0} roof triangles";
  }

  private void SetGeneratedParts(SceneNode node, EditMesh? mesh, Dictionary<string, double>? stored, SceneNode? roof, EditMesh? roofMesh) {
    var oldRoof = node.GenRoof;
    // Removes the previous roof when it differs from the requested one, which includes the case
    // where the requested roof is null.
    if (oldRoof != null && oldRoof != roof && _scene.Contains(oldRoof)) _scene.Remove(oldRoof);
    if (roof != null) {
      roof.Mesh = roofMesh;
      // The roof is added under the node's parent, so it shares the node's place in the hierarchy.
      if (!_scene.Contains(roof)) _scene.Add(roof, node.Parent);
    }
    node.GenRoof = roof;
    SetGenerated(node, mesh, stored);
  }

  private void SetGenerated(SceneNode node, EditMesh? mesh, Dictionary<string, double>? stored) {
    node.Mesh = mesh;
    node.GenParams = stored;
    // Keeps the panel's boxes in step when undo or redo changes the bound node.
    if (node == _genNode && stored != null) _genInputs?.Load(stored);
    _scene.NotifyChanged();
  }

  private void GenClose_Click(object? sender, RoutedEventArgs e) {
    // Remembered so that RefreshGenPanel does not reopen the panel for this object.
    _genDismissed = _genNode;
    CloseGenPanel();
  }

  private void CloseGenPanel() {
    GenPanel.Visibility = Visibility.Collapsed;
    GenInputHost.Content = null;
    // Clearing _genDef makes the next OpenGenPanel rebuild the inputs.
    _genDef = null;
    _genInputs = null;
    _genNode = null;
    ShowGenError(null);
  }

  private void License_Click(object? sender, RoutedEventArgs e) => ShowLicenseDialog();

  private void ShowLicenseDialog() => new LicenseDialog(this).ShowDialog();

  /// <summary>True when saving/exporting is allowed; otherwise explains why and offers to enter a license.</summary>
  private bool RequireFullVersion(string action) {
    if (LicenseManager.CanSave) return true;
    // The message depends on whether verification lapsed or the trial ended.
    string message = LicenseManager.NeedsVerification
      ? $"{action} is turned off because lorveTra could not verify your license for more than 14 days. Connect to the internet to unlock it again."
      : action + " is turned off in demo mode because the trial has ended. Enter a license key to unlock saving and exporting.";
    if (MessageDialog.Choose(this, message, "Demo mode", ["Enter License...", "Not Now"]) == 0) ShowLicenseDialog();
    // CanSave is checked again, so entering a valid key in the dialog lets the action continue at
    // once.
    return LicenseManager.CanSave;
  }
}
