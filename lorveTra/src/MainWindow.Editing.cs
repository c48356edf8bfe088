using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ManifoldSharp;
using Microsoft.Win32;

namespace lorveTra;

public partial class MainWindow : Window
{
    // A finished size drag keeps the selection's shape type (D21): the drag size is folded into the
    // shape's parameters, and the fold is recorded in the same undo entry as the transform.
    private void PushTransforms(string verb, IReadOnlyList<(SceneNode node, Xform start)> items)
    {
        if (items.All(i => i.start == Xform.From(i.node)))
        {
            return; // nothing moved (e.g. a fold already landed this size)
        }

        string name = TransformName(verb, items.Select(i => (i.node, i.start, Xform.From(i.node))).ToList());
        var changes = new List<(SceneNode node, Xform start, Xform end, ShapeState? startShape, ShapeState? endShape)>();
        foreach ((SceneNode node, Xform start) in items)
        {
            ShapeState? endShape = FoldScale(node, start);
            changes.Add((node, start, Xform.From(node), endShape,
                endShape is null ? null : new ShapeState(node.ShapeParams, node.Mesh)));
        }

        _undo.Push(name, () =>
        {
            foreach ((SceneNode node, Xform start, Xform _, ShapeState? startShape, ShapeState? _) in changes)
            {
                startShape?.Apply(node);
                start.Apply(node);
            }
        }, () =>
        {
            foreach ((SceneNode node, Xform _, Xform end, ShapeState? _, ShapeState? endShape) in changes)
            {
                endShape?.Apply(node);
                end.Apply(node);
            }
        });
    }

    // Folds a selected basic shape's drag size into its parameters, re-generating the exact mesh; the
    // transform keeps the leftover scale, so the box never moves (D21). Returns the overwritten state
    // for undo.
    private static ShapeState? FoldScale(SceneNode node, Xform start)
    {
        if (node.ShapeId is null || node.Mesh is null || start.Scale == node.Scale)
        {
            return null;
        }

        Vector3 scale = node.Scale;
        if (scale.X <= 0 || scale.Y <= 0 || scale.Z <= 0)
        {
            return null;
        }

        ShapeDef? def = ShapeLibrary.Get(node.ShapeId);
        if (def is null)
        {
            return null;
        }

        Vector3 size = ShapeFit.Extents(node.Mesh) * scale;
        float[] fitted = ShapeFit.Nearest(def, node.ShapeParams, size, out Vector3 realized);
        Vector3 leftover = ShapeFit.Remainder(realized, size);
        var s0 = new ShapeState(node.ShapeParams, node.Mesh);
        node.ShapeParams = fitted;
        node.Mesh = def.Create(fitted);
        node.Scale = leftover;
        return s0;
    }

    // Drives the live fit while a selected shape is being sized (D21): the drag size maps back to the
    // nearest parameters on a worker, coalesced with the newest size requested meanwhile; a stale
    // result is discarded.
    private void PreviewSize(SceneNode node, Vector3 startScale)
    {
        if (node is null || node != _scene.Selected || node.Scale == startScale)
        {
            return;
        }

        if (node.Scale.X <= 0 || node.Scale.Y <= 0 || node.Scale.Z <= 0)
        {
            return;
        }

        if (node.ShapeId is null || node.ShapeParams is null || node.Mesh is null)
        {
            return;
        }

        ShapeDef? def = ShapeLibrary.Get(node.ShapeId);
        if (def is null)
        {
            return;
        }

        _fitWanted = new FitRequest(_fitEpoch, node, def,
            ShapeFit.Extents(node.Mesh) * node.Scale, node.ShapeParams);
        if (!_fitRunning)
        {
            StartFit();
        }
    }

    // The live fit: searches on a worker, applies the result on the UI thread via RefreshParams while
    // it is still current, then starts the next pending request.
    private void StartFit()
    {
        if (_fitWanted is not FitRequest req)
        {
            _fitRunning = false;
            return;
        }

        _fitWanted = null;
        _fitRunning = true;
        Task.Run(() => ShapeFit.Nearest(req.Def, req.Start, req.Size, out _))
            .ContinueWith(t =>
            {
                _fitRunning = false;
                if (req.Epoch == _fitEpoch && t.Status == TaskStatus.RanToCompletion
                    && _scene.Selected == req.Node)
                {
                    RefreshParams(t.Result);
                }

                StartFit();
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    // Ends the live preview: a fit already in flight is discarded as stale and any pending request
    // is dropped.
    private void EndPreview()
    {
        _fitEpoch++;
        _fitWanted = null;
    }

    private void SelectInMarquee(int x0, int y0, int x1, int y1, bool add)
    {
        int left = Math.Min(x0, x1), right = Math.Max(x0, x1), top = Math.Min(y0, y1), bottom = Math.Max(y0, y1);
        bool Inside((Vector3 lo, Vector3 hi) b) => Corners(b).Any(p =>
        {
            Vector4 ndc = Vector4.Transform(new Vector4(p, 1f), _vp);
            if (ndc.W <= 0f)
            {
                return false;
            }

            float sx = ((ndc.X / ndc.W) + 1f) * 0.5f * (float)_canvas.ActualWidth;
            float sy = (1f - ((ndc.Y / ndc.W) + 1f) * 0.5f) * (float)_canvas.ActualHeight;
            return sx >= left && sx <= right && sy >= top && sy <= bottom;
        });
        var sel = add ? _scene.Selection.ToList() : new List<SceneNode>();
        foreach (SceneNode n in _scene.Root.Children)
        {
            if (n.Visible && WorldBounds(n).Any(Inside) && !sel.Contains(n))
            {
                sel.Add(n);
            }
        }

        _scene.SetSelection(sel);
    }

    private static Vector3[] Corners((Vector3 lo, Vector3 hi) b) =>
        Enumerable.Range(0, 8).Select(i => new Vector3(
            (i & 1) == 0 ? b.lo.X : b.hi.X,
            (i & 2) == 0 ? b.lo.Y : b.hi.Y,
            (i & 4) == 0 ? b.lo.Z : b.hi.Z)).ToArray();

    private void AddShape(ShapeDef def, Vector2? at)
    {
        float[] p = def.Defaults;
        var node = new SceneNode { Name = $"{def.Name} {++_counter}", ShapeId = def.Id, ShapeParams = p, Mesh = def.Create(p), Color = NewShapeColor() };
        (Vector3 lo, Vector3 hi) = PositionBounds(node.Mesh.Positions);
        Vector2 spot = at ?? FreeSpot(lo, hi);
        node.Position = new Vector3(spot.X, spot.Y, 0);
        _scene.Add(node);
        _scene.Selected = node;
        _undo.Push($"Add {node.Name} at {Vec(node.Position)} mm", () => _scene.Remove(node), () => { _scene.Add(node); _scene.Selected = node; });
    }

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        FlushNudge();
        _undo.Undo();
    }

    private void Redo_Click(object sender, RoutedEventArgs e)
    {
        FlushNudge();
        _undo.Redo();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // A key whose handler runs slow (a modal dialog, a slow shortcut) leaves the user's later key
        // events queued behind it; those are stale keystrokes, so they are discarded.
        var timer = System.Diagnostics.Stopwatch.StartNew();
        HandleKeyDown(sender, e);
        if (timer.ElapsedMilliseconds > SlowKeyMs)
        {
            DiscardQueuedKeyDowns();
        }
    }

    private void HandleKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Left or Key.Right or Key.Up or Key.Down))
        {
            FlushNudge(); // commit any pending nudge before acting on another key
        }

        // Command keys must not fire over a text field.
        if (Keyboard.FocusedElement is TextBox)
        {
            return;
        }

        // An open drawing gets the keys first.
        if (IsDrawing && DrawKey(e))
        {
            e.Handled = true;
            return;
        }

        // So does an open sculpt session.
        if (Sculpting && SculptKey(e))
        {
            e.Handled = true;
            return;
        }

        // And an open paint session.
        if (Painting && PaintKey(e))
        {
            e.Handled = true;
            return;
        }

        bool alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Armed tool modes take Esc: it cancels the tool, not the selection.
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

        // M (without Ctrl or Alt) toggles the ruler.
        if (!ctrl && !alt && e.Key == Key.M)
        {
            SetRuler(!_rulerOn);
            e.Handled = true;
            return;
        }

        if (alt && !ctrl && key == Key.H)
        {
            if (shift)
            {
                ShowAll_Click(sender, e);
            }
            else
            {
                Hide_Click(sender, e);
            }

            e.Handled = true;
            return;
        }

        if (ctrl && e.Key == Key.Z)
        {
            if (shift)
            {
                _undo.Redo();
            }
            else
            {
                _undo.Undo();
            }

            e.Handled = true;
            return;
        }

        if (ctrl && e.Key == Key.Y)
        {
            _undo.Redo();
            e.Handled = true;
            return;
        }

        if (ctrl && e.Key == Key.D)
        {
            Duplicate_Click(sender, e);
            e.Handled = true;
            return;
        }

        if (ctrl && e.Key == Key.C)
        {
            Copy_Click(sender, e);
            e.Handled = true;
            return;
        }

        if (ctrl && e.Key == Key.V)
        {
            Paste_Click(sender, e);
            e.Handled = true;
            return;
        }

        if (ctrl && e.Key == Key.A)
        {
            SelectAll();
            e.Handled = true;
            return;
        }

        if (ctrl && e.Key == Key.S)
        {
            if (shift)
            {
                SaveAs_Click(sender, e);
            }
            else
            {
                Save_Click(sender, e);
            }

            e.Handled = true;
            return;
        }

        if (ctrl && e.Key == Key.G)
        {
            if (shift)
            {
                Ungroup_Click(sender, e);
            }
            else
            {
                Group_Click(sender, e);
            }

            e.Handled = true;
            return;
        }

        // H (without Ctrl or Alt) flips the selection's hole setting, like the Hole button.
        if (!ctrl && !alt && e.Key == Key.H && _scene.SelectedRoots().Count > 0)
        {
            HoleBox.IsChecked = !HoleBox.IsChecked.GetValueOrDefault();
            Hole_Click(sender, e);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Delete)
        {
            Delete_Click(sender, e);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Q)
        {
            SelectBtn.IsChecked = true;
            e.Handled = true;
            return;
        }

        if (e.Key == Key.W)
        {
            MoveBtn.IsChecked = true;
            e.Handled = true;
            return;
        }

        if (e.Key == Key.E)
        {
            RotateBtn.IsChecked = true;
            e.Handled = true;
            return;
        }

        if (e.Key == Key.R)
        {
            ScaleBtn.IsChecked = true;
            e.Handled = true;
            return;
        }

        if (e.Key == Key.B)
        {
            SculptBtn.IsChecked = true;
            e.Handled = true;
            return;
        }

        // P (without Ctrl) toggles the pick-a-surface-plane mode; Escape disarms it.
        if (e.Key == Key.P && !ctrl)
        {
            SetPlanePicking(!_planePicking);
            e.Handled = true;
            return;
        }

        if (_planePicking && e.Key == Key.Escape)
        {
            SetPlanePicking(false);
            e.Handled = true;
            return;
        }

        if (_edgeOp is not null && e.Key == Key.Escape)
        {
            SetEdgeOp(null);
            e.Handled = true;
            return;
        }

        if (!Sculpting && e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            NudgeKey(e.Key);
            e.Handled = true;
            return;
        }

        if (!Sculpting && e.Key == Key.D && !ctrl && shift)
        {
            LayFlatSelected();
            e.Handled = true;
            return;
        }

        if (!Sculpting && e.Key == Key.D && !ctrl)
        {
            DropSelected();
            e.Handled = true;
        }
    }

    // Releasing an arrow key ends the nudge run.
    private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            FlushNudge();
        }
    }

    // A mouse button anywhere ends the nudge too.
    private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        FlushNudge();
        CloseDropdownsOnPress(e);
    }

    private void NudgeKey(Key key)
    {
        ModifierKeys mods = Keyboard.Modifiers;
        float step = SelectedStep() * (mods.HasFlag(ModifierKeys.Shift) ? DrawHeight : 1);
        bool depth = mods.HasFlag(ModifierKeys.Control);
        Vector3 delta = key switch
        {
            Key.Left => new Vector3(-step, 0, 0),
            Key.Right => new Vector3(step, 0, 0),
            Key.Up => depth ? new Vector3(0, 0, step) : new Vector3(0, step, 0),
            _ => depth ? new Vector3(0, 0, -step) : new Vector3(0, -step, 0)
        };
        List<SceneNode> roots = _scene.SelectedRoots().ToList();
        if (roots.Count == 0)
        {
            return;
        }

        // A fresh nudge run starts only when the target set changes; holding the arrow key
        // on the same objects merges all its steps into one undo entry (FlushNudge).
        if (_nudgeStart is not null
            && !_nudgeStart.Select(i => i.node).SequenceEqual(roots))
        {
            FlushNudge();
        }

        _nudgeStart ??= roots.Select(n => (n, Xform.From(n))).ToList();
        foreach (SceneNode n in roots)
        {
            n.Position += delta;
        }

        _nudgeIdle.Stop();
        _nudgeIdle.Start();
    }

    // Commits the pending nudge run as one undo entry (the nudge started from NudgeKey).
    private void FlushNudge()
    {
        _nudgeIdle.Stop();
        if (_nudgeStart is null)
        {
            return;
        }

        List<(SceneNode node, Xform start)> start = _nudgeStart;
        _nudgeStart = null;
        List<(SceneNode node, Xform start, Xform end)> ends =
            start.Select(i => (i.node, i.start, Xform.From(i.node))).ToList();
        if (ends.All(i => i.end == i.start))
        {
            return; // the steps netted out
        }

        _undo.Push(TransformName("Nudge", ends),
            () => { foreach ((SceneNode node, Xform s, Xform _) in ends) { s.Apply(node); } },
            () => { foreach ((SceneNode node, Xform _, Xform e) in ends) { e.Apply(node); } });
        _scene.NotifyChanged();
    }

    // Moves each of the given roots by its own delta and records the move as one undo entry;
    // negligible deltas are skipped.
    private void MoveRoots(IEnumerable<SceneNode> roots, Func<SceneNode, Vector3> delta, string name)
    {
        List<(SceneNode node, Xform start, Vector3 delta)> items = roots
            .Select(n => (node: n, start: Xform.From(n), delta: delta(n)))
            .Where(m => m.delta.LengthSquared() > 1e-12f)
            .ToList();
        if (items.Count == 0)
        {
            return;
        }

        foreach ((SceneNode node, _, Vector3 d) in items)
        {
            node.Position += d;
        }

        List<(SceneNode node, Xform start, Xform end)> ends =
            items.Select(m => (m.node, m.start, Xform.From(m.node))).ToList();
        _undo.Push(name,
            () => { foreach ((SceneNode node, Xform s, Xform _) in ends) { s.Apply(node); } },
            () => { foreach ((SceneNode node, Xform _, Xform e) in ends) { e.Apply(node); } });
        _scene.NotifyChanged();
    }

    private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (_rebuildingTree || e.NewValue is not TreeViewItem { Tag: SceneNode node })
        {
            return;
        }

        _fromTree = true;
        try
        {
            _scene.Selected = node;
        }
        finally
        {
            _fromTree = false;
        }
    }

    private void RebuildTree()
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

        int count = _scene.Nodes.Count();
        if (count > _treeCount)
        {
            ScrollTreeToEnd();
        }

        _treeCount = count;
    }

    private void AddItems(ItemCollection items, SceneNode parent)
    {
        foreach (SceneNode node in parent.Children)
        {
            var item = new TreeViewItem { Header = node.Name, Tag = node, IsExpanded = true, IsSelected = node == _scene.Selected };
            items.Add(item);
            AddItems(item.Items, node);
        }
    }

    // Up to three decimals, invariant culture, for the history entries.
    private static string Fmt(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    private static string Vec(Vector3 v) => $"X {Fmt(v.X)}, Y {Fmt(v.Y)}, Z {Fmt(v.Z)}";
    private static string Hex(Vector3 c)
    {
        static int Channel(float v) => (int)Math.Clamp(MathF.Round(v * 255f), 0, 255);
        return $"#{Channel(c.X):X2}{Channel(c.Y):X2}{Channel(c.Z):X2}";
    }

    // "<verb> <objects>: position X…, rotation X…, scale X…" lists the changed parts of a single
    // object; a move of several objects by one shared delta reads "<verb> <objects> by X…, Y…, Z… mm".
    private static string TransformName(string verb, IReadOnlyList<(SceneNode node, Xform start, Xform end)> items)
    {
        string names = NamesOf(items.Select(i => i.node));
        if (items.Count == 1)
        {
            (_, Xform start, Xform end) = items[0];
            var parts = new List<string>();
            if (start.Position != end.Position)
            {
                parts.Add("position " + Vec(end.Position) + " mm");
            }

            if (start.Rotation != end.Rotation)
            {
                parts.Add("rotation " + Vec(ToEulerDegrees(end.Rotation)) + " deg");
            }

            if (start.Scale != end.Scale)
            {
                parts.Add("scale " + Vec(end.Scale));
            }

            return parts.Count > 0 ? $"{verb} {names}: {string.Join(", ", parts)}" : $"{verb} {names}";
        }

        Vector3 delta = items[0].end.Position - items[0].start.Position;
        bool shared = items.All(i => (i.end.Position - i.start.Position - delta).LengthSquared() < 1e-6f);
        return shared && delta.LengthSquared() > 1e-6f ? $"{verb} {names} by {Vec(delta)} mm" : $"{verb} {names}";
    }

    // Quaternion → Euler angles in degrees, as the history entries show them.
    private static Vector3 ToEulerDegrees(Quaternion q)
    {
        float x = MathF.Asin(Math.Clamp(2f * ((q.W * q.X) - (q.Y * q.Z)), -1f, 1f));
        float y = MathF.Atan2(2f * ((q.X * q.Z) + (q.W * q.Y)), 1f - (2f * ((q.X * q.X) + (q.Y * q.Y))));
        float z = MathF.Atan2(2f * ((q.X * q.Y) + (q.W * q.Z)), 1f - (2f * ((q.X * q.X) + (q.Z * q.Z))));
        const float Rad2Deg = 180f / MathF.PI;
        return new Vector3(x * Rad2Deg, y * Rad2Deg, z * Rad2Deg);
    }
}
