/*
 * Turns editing gestures into undoable scene changes. Transform commands record each node's
 * starting Xform, apply the change, then push one undo entry whose undo and redo lambdas reapply
 * the recorded states. Scale changes on library shapes are folded into new shape parameters when
 * the step is pushed. During a drag, the fit is previewed on a worker task; only one runs at a
 * time, and an epoch counter drops results that arrive too late. Arrow nudges build up in
 * _nudgeStart until a non-arrow key, key release, mouse press or undo/redo flushes them into a
 * single step.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace lorveTra;

public partial class MainWindow
{
  // All moves and scales of one command, one undo step.
  void PushTransforms(string verb, IReadOnlyList<(SceneNode Node, Xform Start)> items)
  {
    // If every node still equals its recorded start, the method returns without pushing a step or
    // folding any scale.
    if (items.All(i => i.Start == Xform.From(i.Node)))
      return;

    // The name is built before folding, so it reports the scale as the user left it, not the
    // remainder that folding leaves behind.
    var name = TransformName(verb, items.Select(i => (i.Node, i.Start, Xform.From(i.Node))).ToList());
    var changes = new List<(SceneNode Node, Xform Start, Xform End,
      ShapeState? OldShape, ShapeState? NewShape)>();

    foreach (var (node, start) in items)
    {
      // FoldScale changes the node's parameters, mesh and scale in place and returns the old shape
      // state or null. Xform.From on the next line therefore records the end state after folding.
      var fold = FoldScale(node, start);
      changes.Add((node, start, Xform.From(node),
        fold,
        fold == null ? null : new ShapeState(node.ShapeParams, node.Mesh)));
    }

    // Undo reapplies the old shape and then the start Xform, which restores the pre-fold scale
    // that matched the old mesh. Redo applies the fitted shape and then the end Xform with the
    // remainder scale.
    _undo.Push(name,
      () =>
      {
        foreach (var (node, start, _, os, _) in changes)
        {
          os?.Apply(node);
          start.Apply(node);
        }
      },
      () =>
      {
        foreach (var (node, _, end, _, ns) in changes)
        {
          ns?.Apply(node);
          end.Apply(node);
        }
      });
  }

  // A scale change on a library shape becomes new parameters; the scale left over is what the parameters can't take.
  static ShapeState? FoldScale(SceneNode node, Xform start)
  {
    // Nothing is folded for a node that is not a library shape, has no mesh, or whose scale is
    // unchanged.
    if (node.ShapeId is null || node.Mesh is null || start.Scale == node.Scale)
      return null;
    var s = node.Scale;
    // A zero or negative scale on any axis is left as a plain scale.
    if (s.X <= 0 || s.Y <= 0 || s.Z <= 0)
      return null;
    var def = ShapeLibrary.Get(node.ShapeId);
    if (def is null)
      return null;
    // The target size is the mesh extents times the scale. For example, extents (10, 10, 20) with
    // scale (2, 1, 1) give (20, 10, 20).
    var size = ShapeFit.Extents(node.Mesh) * s;
    var old = new ShapeState(node.ShapeParams, node.Mesh);

    // Nearest searches from the current parameters and reports through fitted the size the chosen
    // parameters produce. Remainder is the scale that still has to take fitted to the target size.
    var parameters = ShapeFit.Nearest(def, node.ShapeParams, size, out var fitted);
    var remainder = ShapeFit.Remainder(fitted, size);
    node.ShapeParams = parameters;
    node.Mesh = def.Create(parameters);
    node.Scale = remainder;
    // The node has already been changed; the caller keeps the returned old state for undo.
    return old;
  }

  // While a scale is being dragged: fit the shape to the node's current size, off-thread.
  void PreviewSize(SceneNode? node, Vector3 startScale)
  {
    // A preview runs only for the selected node, and only once its scale differs from the scale at
    // the start of the drag.
    if (node == null || node != _scene.Selected || node.Scale == startScale)
      return;
    if (node.Scale.X <= 0 || node.Scale.Y <= 0 || node.Scale.Z <= 0)
      return;
    if (node.ShapeId == null || node.ShapeParams == null || node.Mesh == null)
      return;
    var def = ShapeLibrary.Get(node.ShapeId);
    if (def == null)
      return;
    var size = ShapeFit.Extents(node.Mesh) * node.Scale;
    // This overwrites any request still waiting and stamps it with the current epoch.
    _fitWanted = new FitRequest(_fitEpoch, node, def, size, node.ShapeParams);
    // If a fit is already running, the request waits; the running fit's continuation starts it.
    if (!_fitRunning)
      StartFit();
  }

  // One fit runs at a time; a request that arrives meanwhile waits, and only the latest waiter runs.
  void StartFit()
  {
    // With nothing waiting, the running flag is cleared and the chain stops.
    if (_fitWanted is not { } req)
    {
      _fitRunning = false;
      return;
    }
    _fitWanted = null;
    _fitRunning = true;
    // Nearest runs on the thread pool. The continuation is scheduled on the UI synchronization
    // context, so the fields and RefreshParams are only touched on the UI thread.
    Task.Run(() => ShapeFit.Nearest(req.Def, req.Start, req.Size, out _))
      .ContinueWith(t =>
      {
        _fitRunning = false;
        // The result is applied only if EndPreview has not run since the request, the task
        // succeeded and the node is still selected. A faulted fit is dropped.
        if (req.Epoch == _fitEpoch && t.Status == TaskStatus.RanToCompletion
          && _scene.Selected == req.Node)
          RefreshParams(t.Result);
        // Chains straight into the next waiting request, if there is one.
        StartFit();
      }, TaskScheduler.FromCurrentSynchronizationContext());
  }

  void EndPreview()
  {
    // Raising the epoch makes a fit still in flight discard its result when it returns. The task
    // itself still runs to completion.
    _fitEpoch++; _fitWanted = null;
  }

  // Every scene block inside the band joins the selection, added or replacing it.
  void SelectInMarquee(int x0, int y0, int x1, int y1, bool add)
  {
    // Sorting the corners lets the band be dragged in any direction.
    int left = Math.Min(x0, x1), right = Math.Max(x0, x1), top = Math.Min(y0, y1), bottom = Math.Max(y0, y1);
    var sel = add ? _scene.Selection.ToList() : [];
    // Only top-level children are tested, so a group counts as one block. A node is picked when
    // any projected corner of any of its world bounds falls inside the band. Hidden nodes are
    // skipped and already-selected nodes are not added twice.
    foreach (var n in _scene.Root.Children)
      if (n.Visible && WorldBounds(n).Any(b => ProjectToView(Corners(b)).Any(
        p => p.X >= left && p.X <= right && p.Y >= top && p.Y <= bottom)) && !sel.Contains(n))
        sel.Add(n);
    _scene.SetSelection(sel);
  }

  /// <summary>World points in viewport pixels; points behind the camera are left out.</summary>
  IEnumerable<Vector2> ProjectToView(IEnumerable<Vector3> points)
  {
    var project = _gl.Projector();
    return points.Select(project).OfType<Vector2>();
  }

  /// <summary>
  /// The bits of i choose min or max for each axis. For example, i = 5 (binary 101) gives (max.X,
  /// min.Y, max.Z).
  /// </summary>
  static Vector3[] Corners((Vector3 min, Vector3 max) b) =>
    Enumerable.Range(0, 8).Select(i => new Vector3(
      (i & 1) == 0 ? b.min.X : b.max.X,
      (i & 2) == 0 ? b.min.Y : b.max.Y,
      (i & 4) == 0 ? b.min.Z : b.max.Z)).ToArray();

  void AddShape(ShapeDef def, Vector2? at)
  {
    // The counter is shared by all shapes, so names keep counting up across different shape types.
    var parameters = def.Defaults;
    var node = new SceneNode
    {
      Name = $"{def.Name} {++_counter}",
      ShapeId = def.Id,
      ShapeParams = parameters,
      Mesh = def.Create(parameters),
      Color = NewShapeColor()
    };
    // Without a drop point, the mesh bounds are used to find a free spot. The new block always
    // sits at Z 0.
    var (min, max) = PositionBounds(node.Mesh.Positions);
    var spot = at ?? FreeSpot(min, max);
    node.Position = new Vector3(spot.X, spot.Y, 0);
    _scene.Add(node);
    _scene.Selected = node;
    // Undo and redo reuse the same node instance; redo also makes it the selection again.
    _undo.Push($"Add {node.Name} at {Vec(node.Position)} mm",
      () => _scene.Remove(node),
      () => { _scene.Add(node); _scene.Selected = node; });
  }

  void Undo_Click(object? sender, RoutedEventArgs e)
  {
    // A pending nudge run is pushed first, so undo reverts that run rather than the step before
    // it.
    FlushNudge();
    _undo.Undo();
  }

  void Redo_Click(object? sender, RoutedEventArgs e)
  {
    FlushNudge();
    _undo.Redo();
  }

  // PreviewKeyDown runs before any key reaches a control. Shortcuts handled in a control itself are not duplicated here.
  // The time each key-down takes is measured; when one of them runs slow, everything the keyboard has queued is thrown away,
  // since the auto-repeats behind it could only repeat the stall after it clears.
  void Window_PreviewKeyDown(object sender, KeyEventArgs e)
  {
    // The measured time covers the whole handler, including any command it runs.
    var sw = Stopwatch.StartNew();
    HandleKeyDown(sender, e);
    if (sw.ElapsedMilliseconds > SlowKeyMs)
      DiscardQueuedKeyDowns();
  }

  void HandleKeyDown(object sender, KeyEventArgs e)
  {
    // Any non-arrow key ends a nudge run before anything else is checked, even while typing in a
    // text box.
    if (e.Key is not (Key.Up or Key.Down or Key.Left or Key.Right))
      FlushNudge();
    // Handled is left false, so the text box still receives the key.
    if (Keyboard.FocusedElement is TextBox)
      return; // typing in the panel
    // Drawing, sculpting and painting get the key first, in that order; a key the active mode does
    // not consume falls through to the general shortcuts.
    if (IsDrawing && DrawKey(e))
    {
      e.Handled = true;
      return;
    }
    if (Sculpting && SculptKey(e))
    {
      e.Handled = true;
      return;
    }
    if (Painting && PaintKey(e))
    {
      e.Handled = true;
      return;
    }
    bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
    bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
    bool alt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
    var key = e.Key == Key.System ? e.SystemKey : e.Key; // with Alt held, the key arrives as System
    // Escape cancels only the first active tool, in the order eyedropper, ruler, magnet.
    if (_eyeOn && e.Key == Key.Escape)
    {
      SetEyedropper(false);
      e.Handled = true;
      return;
    }
    if (_rulerOn && e.Key == Key.Escape)
    {
      RulerEscape();
      e.Handled = true;
      return;
    }
    if (_magnetOn && e.Key == Key.Escape)
    {
      MagnetEscape();
      e.Handled = true;
      return;
    }
    // Checks e.Key, so Alt+M, which arrives as System, does not toggle the ruler.
    if (!ctrl && !alt && e.Key == Key.M)
    {
      SetRuler(!_rulerOn);
      e.Handled = true;
      return;
    }
    // Uses the resolved key, because Alt+H arrives as Key.System.
    if (alt && !ctrl && key == Key.H)
    {
      if (shift)
        ShowAll_Click(sender, e);
      else
        Hide_Click(sender, e);
      e.Handled = true;
      return;
    }
    // Ctrl+Shift+Z redoes, the same as Ctrl+Y.
    if (ctrl && e.Key == Key.Z)
    {
      if (shift) _undo.Redo(); else _undo.Undo();
      e.Handled = true;
    }
    else if (ctrl && e.Key == Key.Y) { _undo.Redo(); e.Handled = true; }
    else if (ctrl && e.Key == Key.D) { Duplicate_Click(sender, e); e.Handled = true; }
    else if (ctrl && e.Key == Key.C) { Copy_Click(sender, e); e.Handled = true; }
    else if (ctrl && e.Key == Key.V) { Paste_Click(sender, e); e.Handled = true; }
    else if (ctrl && e.Key == Key.A) { SelectAll(); e.Handled = true; }
    else if (ctrl && e.Key == Key.S) { if (shift) SaveAs_Click(sender, e); else Save_Click(sender, e); e.Handled = true; }
    else if (ctrl && e.Key == Key.G) { if (shift) Ungroup_Click(sender, e); else Group_Click(sender, e); e.Handled = true; }
    else if (!ctrl && !alt && e.Key == Key.H && _scene.SelectedRoots().Count > 0)
    {
      // Plain H toggles hole mode only when something is selected; otherwise H is left unhandled.
      SetHoleMode(!IsHoleMode); ApplyHoleMode(); e.Handled = true;
    }
    else if (e.Key == Key.Delete) { Delete_Click(sender, e); e.Handled = true; }
    else if (e.Key == Key.Q) { SelectBtn.IsChecked = true; e.Handled = true; }
    else if (e.Key == Key.W) { MoveBtn.IsChecked = true; e.Handled = true; }
    else if (e.Key == Key.E) { RotateBtn.IsChecked = true; e.Handled = true; }
    else if (e.Key == Key.R) { ScaleBtn.IsChecked = true; e.Handled = true; }
    else if (e.Key == Key.B) { SculptBtn.IsChecked = true; e.Handled = true; }
    else if (e.Key == Key.P && !ctrl) { SetPlanePicking(!_planePicking); e.Handled = true; }
    else if (_planePicking && e.Key == Key.Escape)
    {
      // This is reached only when no eyedropper, ruler or magnet took the Escape first.
      SetPlanePicking(false); e.Handled = true;
    }
    else if (_edgeOp != null && e.Key == Key.Escape)
    {
      SetEdgeOp(null); e.Handled = true;
    }
    else if (!Sculpting
      && e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
    {
      // Sculpting keeps the arrows from moving blocks.
      NudgeKey(e.Key); e.Handled = true;
    }
    else if (!Sculpting && e.Key == Key.D && !ctrl)
    {
      // Ctrl+D was already taken as duplicate above. Shift+D lays the selection flat and plain D
      // drops it.
      if (shift) { LayFlatSelected(); e.Handled = true; }
      else { DropSelected(); e.Handled = true; }
    }
  }

  void Window_PreviewKeyUp(object sender, KeyEventArgs e)
  {
    // Releasing an arrow ends the nudge run.
    if (e.Key is Key.Up or Key.Down or Key.Left or Key.Right)
      FlushNudge();
  }

  void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
  {
    // A mouse press ends the nudge run, so a following click or drag becomes its own undo step.
    FlushNudge();
    CloseDropdownsOnPress(e);
  }

  // An arrow steps the selected roots along X or Y; Ctrl multiplies the step, Shift puts the vertical arrows on Z.
  // The whole key-repeat run is one undo step.
  void NudgeKey(Key key)
  {
    var mods = Keyboard.Modifiers;
    // Ctrl multiplies the step by DrawHeight. For example, a step of 1 with DrawHeight 10 moves
    // 10.
    float step = SelectedStep() * ((mods & ModifierKeys.Control) != 0 ? DrawHeight : 1);
    bool z = (mods & ModifierKeys.Shift) != 0;
    var delta = key switch
    {
      Key.Up => z ? new Vector3(0, 0, step) : new Vector3(0, step, 0),
      Key.Down => z ? new Vector3(0, 0, -step) : new Vector3(0, -step, 0),
      Key.Left => new Vector3(-step, 0, 0),
      _ => new Vector3(step, 0, 0)
    };
    var roots = _scene.SelectedRoots().ToList();
    if (roots.Count == 0)
      return;
    // The check is order-sensitive; a different root list pushes the old run as its own step.
    if (_nudgeStart != null
      && !_nudgeStart.Select(i => i.Node).SequenceEqual(roots))
      FlushNudge(); // the selection changed mid-run
    // The start is recorded only at the first step of a run, so undo returns to where the run
    // began.
    _nudgeStart ??= roots.Select(n => (n, Xform.From(n))).ToList();
    foreach (var n in roots)
      n.Position += delta;
    // Each step restarts the idle timer.
    _nudgeIdle.Stop();
    _nudgeIdle.Start();
  }

  // Ends a nudge run: one undo step for the whole run, if anything moved.
  void FlushNudge()
  {
    // Stopping the timer first keeps it from firing for a run that has already ended.
    _nudgeIdle.Stop();
    if (_nudgeStart == null)
      return;
    var items = _nudgeStart;
    // Cleared before the check, so the next arrow always starts a fresh run, even if this one
    // moved nothing.
    _nudgeStart = null;
    var ends = items.Select(i => (i.Node, i.Start, End: Xform.From(i.Node))).ToList();
    // A run that ends where it began, such as left then right, pushes nothing.
    if (ends.All(i => i.End == i.Start))
      return;
    _undo.Push(TransformName("Nudge", ends),
      () => { foreach (var (n, s, _) in ends) s.Apply(n); },
      () => { foreach (var (n, _, e) in ends) e.Apply(n); });
    // Nudge steps never notify the scene; it is notified only here, once per run.
    _scene.NotifyChanged();
  }

  // One move of the given roots, one undo step.
  void MoveRoots(IEnumerable<SceneNode> roots,
    Func<SceneNode, Vector3> delta, string name)
  {
    // Every delta is computed before any node moves, so each one sees the starting positions.
    // Near-zero moves are dropped.
    var moves = roots.Select(n => (n, Start: Xform.From(n), Delta: delta(n)))
      .Where(m => m.Delta.LengthSquared() > 1e-12f).ToList();
    if (moves.Count == 0)
      return;
    foreach (var (n, _, d) in moves)
      n.Position += d;
    var ends = moves.Select(m => (m.n, m.Start, End: Xform.From(m.n))).ToList();
    _undo.Push(name,
      () => { foreach (var (n, s, _) in ends) s.Apply(n); },
      () => { foreach (var (n, _, e) in ends) e.Apply(n); });
    _scene.NotifyChanged();
  }

  void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
  {
    // Ignores selection events raised while RebuildTree clears and refills the items, and items
    // not tagged with a SceneNode.
    if (_rebuildingTree || e.NewValue is not TreeViewItem { Tag: SceneNode node })
      return;
    // The flag is set only for the duration of the assignment; finally clears it even if the
    // assignment throws.
    _fromTree = true;
    try { _scene.Selected = node; }
    finally { _fromTree = false; }
  }

  void RebuildTree()
  {
    _rebuildingTree = true;
    try
    {
      Tree.Items.Clear();
      AddItems(Tree.Items, _scene.Root);
    }
    finally
    {
      _rebuildingTree = false;
    }
    // Counts every node. The list scrolls only when the count grows, so deleting does not move it.
    int count = Enumerable.Count(_scene.Nodes);
    if (count > _treeCount)
      ScrollTreeToEnd(); // a block or folder was added, and the list follows it down
    _treeCount = count;
  }

  void AddItems(ItemCollection items, SceneNode parent)
  {
    foreach (var child in parent.Children)
    {
      // Setting IsSelected while building keeps the selection highlighted after a rebuild; every
      // level starts expanded.
      var item = new TreeViewItem { Header = child.Name, Tag = child, IsExpanded = true, IsSelected = child == _scene.Selected };
      items.Add(item);
      AddItems(item.Items, child);
    }
  }

  /// <summary>
  /// Up to three decimals with invariant culture. For example, 2f gives "2" and 0.12345f gives
  /// "0.123".
  /// </summary>
  static string Fmt(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

  static string Vec(Vector3 v) => $"X {Fmt(v.X)}, Y {Fmt(v.Y)}, Z {Fmt(v.Z)}";

  static string Hex(Vector3 c)
  {
    // Channels are scaled to 0–255, rounded to even and clamped. For example, 0.5 gives 127.5,
    // rounded to 128, "80"; 1.2 clamps to "FF".
    int Channel(float v) => (int)Math.Clamp(MathF.Round(v * 255), 0, 255);
    return $"#{Channel(c.X):X2}{Channel(c.Y):X2}{Channel(c.Z):X2}";
  }

  // What one transform command did, for the undo name: one block's new position, rotation and scale, or the shared move of several.
  static string TransformName(string verb, IReadOnlyList<(SceneNode Node, Xform Start, Xform End)> items)
  {
    string what = NamesOf(items.Select(i => i.Node));
    // For one block, the name lists only the parts that changed.
    if (items.Count == 1)
    {
      var (_, start, end) = items[0];
      var parts = new List<string>();
      if (start.Position != end.Position)
        parts.Add($"position {Vec(end.Position)} mm");
      if (start.Rotation != end.Rotation)
        parts.Add($"rotation {Vec(ToEulerDegrees(end.Rotation))} deg");
      if (start.Scale != end.Scale)
        parts.Add($"scale {Vec(end.Scale)}");
      return parts.Count == 0 ? $"{verb} {what}" : $"{verb} {what}: {string.Join(", ", parts)}";
    }
    // For several blocks, the shared move is named only when every node moved by the first node's
    // delta, within 1e-6 squared, and that delta is not zero; otherwise only the verb and names
    // are given.
    var delta = items[0].End.Position - items[0].Start.Position;
    if (items.All(i => (i.End.Position - i.Start.Position - delta).LengthSquared() < 1e-6f)
      && delta.LengthSquared() > 1e-6f)
      return $"{verb} {what} by {Vec(delta)} mm";
    return $"{verb} {what}";
  }

  static Vector3 ToEulerDegrees(Quaternion q)
  {
    // The clamp keeps float drift from pushing Asin outside its domain. The angles come out as
    // pitch about X, yaw about Y and roll about Z.
    float pitch = MathF.Asin(Math.Clamp(2 * (q.W * q.X - q.Y * q.Z), -1, 1));
    float yaw = MathF.Atan2(2 * (q.X * q.Z + q.W * q.Y), 1 - 2 * (q.X * q.X + q.Y * q.Y));
    float roll = MathF.Atan2(2 * (q.X * q.Y + q.W * q.Z), 1 - 2 * (q.X * q.X + q.Z * q.Z));
    const float R2D = 180f / MathF.PI;
    return new Vector3(pitch * R2D, yaw * R2D, roll * R2D);
  }

  /// <summary>
  /// Reads X as pitch, Y as yaw and Z as roll, the same layout ToEulerDegrees returns, so values
  /// shown in degrees can be turned back into a rotation.
  /// </summary>
  static Quaternion FromEulerDegrees(Vector3 d) =>
    Quaternion.CreateFromYawPitchRoll(
      d.Y * (MathF.PI / 180), d.X * (MathF.PI / 180), d.Z * (MathF.PI / 180));
}
