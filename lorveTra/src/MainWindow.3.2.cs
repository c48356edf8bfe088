/*
 * Drives the right-hand editing panel of the main window and the widgets around it. The nine
 * property boxes show the selection's position, Euler rotation and world size; a commit parses
 * them back, turns sizes into scale and records one undo step. Color, transparency and multicolor
 * edits change the selected meshes and push undo closures that hold their old and new values by
 * index. It also rebuilds the hidden-object list, the history dropdown and the status line, and it
 * keeps the two dropdown popups and their toggle buttons in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using lorveTra.Sculpting;
using Forms = System.Windows.Forms;

namespace lorveTra;

public partial class MainWindow
{
    /// <summary>
    /// Rotation from XYZ Euler degrees.
    /// </summary>
    private static Quaternion FromEulerDegrees(Vector3 d) =>
        Quaternion.CreateFromYawPitchRoll(
            d.Y * MathF.PI / 180f, d.X * MathF.PI / 180f, d.Z * MathF.PI / 180f);

    private void RefreshProps()
    {
        // The boxes may not exist yet, and then there is nothing to fill.
        if (_propBoxes.Length == 0) return;
        // CommitProps returns at once while this flag is set, so rewriting the boxes here can
        // never be read back as a user edit.
        _updatingProps = true;
        try
        {
            SceneNode? n = _scene.Selected;
            HoleBox.IsChecked = n?.IsHole == true;
            // The percentage comes from the first mesh under the node and falls back to the node's
            // own Alpha when it has no meshes; an alpha of 0.75 shows as 25.
            float? transparency = n == null ? null : MeshNodes(n).Select(m => (float?)m.Alpha).FirstOrDefault();
            TransparencyBox.Text = n == null ? "" :
                Math.Round((1f - (transparency ?? n.Alpha)) * 100f).ToString("0");
            SelName.Text = n == null ? "Nothing selected"
                : _scene.Selection.Count > 1
                    ? $"{n.Name} (+{_scene.Selection.Count - 1} more)"
                    : n.Name;
            if (n == null)
            {
                foreach (TextBox box in _propBoxes) { box.Text = ""; box.IsEnabled = false; }
                return;
            }
            Vector3 euler = ToEulerDegrees(n.Rotation);
            // The shown size is the local bounds extent times the absolute scale, so a mirrored
            // axis still reads as positive: an extent of 2 with scale -1.5 shows 3.
            Vector3 size = LocalSize(n) * Vector3.Abs(n.Scale);
            float[] values =
                [n.Position.X, n.Position.Y, n.Position.Z, euler.X, euler.Y, euler.Z,
                 size.X, size.Y, size.Z];
            // The box order is fixed: 0 to 2 position, 3 to 5 rotation in degrees, 6 to 8 size,
            // and CommitProps and AddSpinners rely on it.
            for (int i = 0; i < 9; i++)
            {
                _propBoxes[i].IsEnabled = true;
                _propBoxes[i].Text = Fmt(values[i]);
            }
        }
        finally { _updatingProps = false; }
    }

    private void Prop_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter commits the edit and then moves focus back to the window, so the box stops
            // taking keys.
            CommitProps();
            Keyboard.Focus(this);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            RefreshProps();                 // revert the field to the real transform, keep the selection
            Keyboard.Focus(this);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Leaving a box also commits, so a value typed without pressing Enter still takes effect.
    /// </summary>
    private void Prop_LostFocus(object sender, RoutedEventArgs e) => CommitProps();

    private void CommitProps()
    {
        if (_updatingProps || _scene.Selected is not SceneNode n) return;
        float[] f = new float[9];
        // All nine boxes must parse with the invariant culture, so a comma decimal fails; a single
        // bad box reverts every box, and nothing is applied.
        for (int i = 0; i < 9; i++)
            if (!float.TryParse(_propBoxes[i].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out f[i]))
            {
                RefreshProps();             // non-numeric entry: revert the field
                return;
            }

        Xform oldT = Xform.From(n);
        Vector3 localSize = LocalSize(n);
        // Typed sizes become scale factors against the unscaled local extent; see ScaleForSize for
        // the cases that keep the old scale.
        Vector3 scale = new Vector3(
            ScaleForSize(f[6], localSize.X, oldT.Scale.X),
            ScaleForSize(f[7], localSize.Y, oldT.Scale.Y),
            ScaleForSize(f[8], localSize.Z, oldT.Scale.Z));

        // A rotation equal to the old one keeps the exact quaternion.
        Vector3 oldEuler = ToEulerDegrees(oldT.Rotation);
        Vector3 newEuler = new(f[3], f[4], f[5]);
        // The squared difference must stay under 1e-6, about 0.001 degrees in total; otherwise the
        // typed angles are rebuilt into a new quaternion.
        Quaternion rot = (oldEuler - newEuler).LengthSquared() < 1e-6f ? oldT.Rotation : FromEulerDegrees(newEuler);

        var newT = new Xform(new Vector3(f[0], f[1], f[2]), rot, scale);
        if (newT == oldT) { RefreshProps(); return; }   // typing only changes formatting: no empty undo entry
        newT.Apply(n);
        // Only the old transform is passed; the new one has already been applied to the node.
        PushTransforms("Edit", (n, oldT));
        RefreshProps();
    }

    /// <summary>
    /// A node whose local bounds can't be found reports zero extent, and ScaleForSize then leaves
    /// its scale unchanged.
    /// </summary>
    private static Vector3 LocalSize(SceneNode n) =>
        SelectionTool.LocalBounds(n, out Vector3 lo, out Vector3 hi) ? hi - lo : Vector3.Zero;

    /// <summary>
    /// A size of zero or an extent under 1e-6 keeps the current scale. Otherwise the magnitude is
    /// the absolute typed size over the extent, and the current sign is kept: typed 6 or -6 on
    /// extent 2 with scale -1 gives -3.
    /// </summary>
    private static float ScaleForSize(float typed, float extent, float current) =>
        typed == 0f || extent < 1e-6f ? current : (current < 0f ? -1f : 1f) * MathF.Abs(typed) / extent;

    /// <summary>
    /// The casts assume Palette sits in a ScrollViewer, inside a DockPanel, inside a Border, and
    /// they throw if the layout differs.
    /// </summary>
    private void ArrangeControls()
    {
        ((Border)((DockPanel)((ScrollViewer)Palette.Parent).Parent).Parent).Width = 284;

        var pick = new Button
        {
            Content = "Color picker...",
            Margin = new Thickness(2, 6, 2, 0),
            ToolTip = "Choose any color for the selected shape",
        };
        pick.Click += PickColor_Click;
        var panel = (Panel)Swatches.Parent;
        // The picker button goes right after the swatches, and the eyedropper controls go right
        // after the picker.
        panel.Children.Insert(panel.Children.IndexOf(Swatches) + 1, pick);
        panel.Children.Insert(panel.Children.IndexOf(pick) + 1, BuildEyedropperControls());

        AddSpinners();
    }

    private void AddSpinners()
    {
        // Position and size boxes step by the grid step while snapping is on, and by 1 otherwise;
        // the step is read on each spin through the lambda.
        for (int i = 0; i < 3; i++)
            NumberSpin.Attach(_propBoxes[i], () => Grid.Snap ? Grid.Step : 1, onCommit: CommitProps);
        // Rotation boxes step by 15 degrees.
        for (int i = 3; i < 6; i++) NumberSpin.Attach(_propBoxes[i], () => 15, onCommit: CommitProps);
        for (int i = 6; i < 9; i++)
            NumberSpin.Attach(_propBoxes[i], () => Grid.Snap ? Grid.Step : 1, positiveOnly: true,
                onCommit: CommitProps);
        // The 0 to 90 range matches what Transparency_Click accepts, and spinning applies the
        // value straight away through that handler.
        NumberSpin.Attach(TransparencyBox, () => 10, 0, 90, () => Transparency_Click(this, new RoutedEventArgs()));
        // The gap and custom boxes have no commit callback; their values are read wherever they
        // are used.
        NumberSpin.Attach(DupGapBox, () => Grid.Snap ? Grid.Step : 1, 0, 1000, onCommit: null);
        NumberSpin.Attach(FixCustomBox, () => 10, 1, 100, onCommit: null);
    }

    private void BuildSwatches()
    {
        foreach (string hex in SwatchHex)
        {
            // ConvertFromString throws on a malformed entry in SwatchHex.
            var color = (Color)ColorConverter.ConvertFromString(hex);
            var swatch = new Button
            {
                Width = 20, Height = 20, Margin = new Thickness(2), Padding = new Thickness(0),
                Background = new SolidColorBrush(color),
            };
            // Each lambda captures its own color; channels are scaled from bytes to 0 to 1, so 255
            // becomes 1.
            swatch.Click += (_, _) =>
                SetColor(new Vector3(color.R / 255f, color.G / 255f, color.B / 255f));
            Swatches.Children.Add(swatch);
        }
    }

    /// <summary>One-click swatch and picker both go through here: the main-window paint color in paint
    /// mode, otherwise the selected solid's color plus undo.</summary>
    private void SetColor(Vector3 color)
    {
        if (Painting) { SetPaintColor(color); return; }
        if (_scene.Selected is not SceneNode sel) return;

        var meshes = MeshNodes(sel).ToList();
        if (MulticolorBtn.IsChecked == true && meshes.Count > 1)
        {
            // With Multicolor on, only top-level shapes are recolored; grouped shapes keep their own colors.
            meshes = meshes.Where(m => m.Parent == _scene.Root).ToList();
            if (meshes.Count == 0)
            {
                Info("Allow Multicolor is on, so grouped shapes keep their own colors.");
                return;
            }
        }
        // Painted shapes have locked colors: say why nothing changed rather than silently
        // ignoring the click (which reads as a broken button).
        if (meshes.Any(IsPainted))
        {
            meshes = meshes.Where(m => !IsPainted(m)).ToList();
            if (meshes.Count == 0)
            {
                Info("This shape is painted and locked. Clear Paint to change its color.");
                return;
            }
        }
        // The old colors are taken by the same index as meshes, which the undo closure uses to
        // restore each mesh.
        var olds = meshes.Select(m => m.Color).ToList();
        // An empty mesh list or a color every mesh already has pushes no undo entry.
        if (meshes.Count == 0 || olds.All(o => o == color)) return;
        foreach (SceneNode m in meshes) m.Color = color;
        _undo.Push("Color " + sel.Name + " to " + Hex(color), () =>
        {
            for (int i = 0; i < meshes.Count; i++) meshes[i].Color = olds[i];
        }, () =>
        {
            foreach (SceneNode m in meshes) m.Color = color;
        });
    }

    private void Transparency_Click(object sender, RoutedEventArgs e)
    {
        // The text is checked before the selection, so an invalid value is reported even when
        // nothing is selected.
        if (!int.TryParse(TransparencyBox.Text.Trim(), out int transparency) ||
            transparency < 0 || transparency > 90)
        {
            Info("Enter a transparency from 0 (solid) to 90 percent.");
            return;
        }
        if (_scene.Selected == null) return;
        // Meshes come from every selected root, and Distinct keeps a mesh reached twice from being
        // changed or recorded twice.
        var meshes = _scene.SelectedRoots()
            .SelectMany(MeshNodes).Distinct().ToList();
        // 30 percent transparency gives an alpha of 0.7.
        float alpha = 1f - transparency / 100f;
        // Only meshes off by more than 1e-4 are changed and recorded, so the undo entry names just
        // what really changed.
        var changed = meshes.Where(m => Math.Abs(m.Alpha - alpha) > 1e-4f).ToList();
        if (changed.Count == 0) return;
        var olds = changed.Select(m => m.Alpha).ToList();
        foreach (SceneNode m in changed) m.Alpha = alpha;
        _undo.Push($"Transparency {NamesOf(changed)} to {transparency}%", () =>
        {
            for (int i = 0; i < changed.Count; i++) changed[i].Alpha = olds[i];
        }, () =>
        {
            foreach (SceneNode m in changed) m.Alpha = alpha;
        });
    }

    private void Transparency_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter applies the value the same way as the button and then hands focus back to the
        // window.
        Transparency_Click(sender, e);
        Keyboard.Focus(this);
        e.Handled = true;
    }

    /// <summary>Checked: restore each piece's saved pre-group color. Unchecked: color every piece
    /// like the first one.</summary>
    private void Multicolor_Click(object sender, RoutedEventArgs e)
    {
        if (_scene.Selected is not SceneNode sel) return;
        var meshes = MeshNodes(sel).ToList();
        // With fewer than two meshes there is nothing to recolor apart.
        if (meshes.Count < 2) return;
        bool on = MulticolorBtn.IsChecked == true;
        var olds = meshes.Select(m => m.Color).ToList();
        Vector3 first = meshes[0].Color;
        // On, each mesh takes its saved PreGroupColor or keeps its current color when none was
        // saved; off, every mesh takes the first mesh's color.
        var news = on
            ? meshes.Select(m => m.PreGroupColor ?? m.Color).ToList()
            : meshes.Select(_ => first).ToList();
        // When nothing would change, no undo entry is pushed; only turning the option on explains
        // why.
        if (olds.SequenceEqual(news)) { if (on) Info("No saved colors for this group."); return; }
        for (int i = 0; i < meshes.Count; i++) meshes[i].Color = news[i];
        string what = on ? "saved colors restored" : "all set to " + Hex(first);
        _undo.Push($"Multicolor {sel.Name} ({what})", () =>
        {
            for (int i = 0; i < meshes.Count; i++) meshes[i].Color = olds[i];
        }, () =>
        {
            for (int i = 0; i < meshes.Count; i++) meshes[i].Color = news[i];
        });
    }

    private void PickColor_Click(object sender, RoutedEventArgs e)
    {
        SceneNode? sel = _scene.Selected;
        if (sel == null && !Painting) return;
        // The dialog starts from the paint color in paint mode or with no selection; otherwise it
        // uses the first mesh's color, then the node's own color.
        Vector3 start = Painting || sel == null ? _paintColor
            : MeshNodes(sel).Select(m => (Vector3?)m.Color).FirstOrDefault() ?? sel.Color;
        using var dlg = new Forms.ColorDialog
        {
            FullOpen = true,
            AnyColor = true,
            Color = System.Drawing.Color.FromArgb(ToByte(start.X), ToByte(start.Y), ToByte(start.Z)),
        };
        // The WPF window's handle is wrapped as the owner of the Windows Forms dialog; cancelling
        // leaves every color untouched.
        if (dlg.ShowDialog(new WindowOwner(new WindowInteropHelper(this).Handle)) != Forms.DialogResult.OK) return;
        System.Drawing.Color c = dlg.Color;
        // SetColor decides whether the chosen color goes to the paint brush or to the selection.
        SetColor(new Vector3(c.R / 255f, c.G / 255f, c.B / 255f));
    }

    /// <summary>
    /// Values are clamped before rounding: 1.2 gives 255, -0.1 gives 0, and 0.5 gives 127.5, which
    /// Math.Round rounds to the even 128.
    /// </summary>
    private static byte ToByte(float v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);

    // ---------------------------------------------------------- Hidden list

    private void RebuildHidden()
    {
        // The list is rebuilt from scratch from every descendant of the root with Visible false,
        // and the section collapses when there are none.
        HiddenList.Children.Clear();
        var hidden = _scene.Root.Descendants().Where(n => !n.Visible).ToList();
        HiddenSection.Visibility = hidden.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        HiddenLabel.Text = $"HIDDEN ({hidden.Count})";
        foreach (SceneNode node in hidden)
        {
            var show = new Button { Content = "Show", Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(4, 1, 0, 1) };
            show.Click += (_, _) =>
            {
                // The node is shown before its undo entry is pushed, and undoing that entry hides
                // it again.
                node.Visible = true;
                _undo.Push("Show " + node.Name, () => node.Visible = false, () => node.Visible = true);
                _scene.NotifyChanged();
            };
            DockPanel.SetDock(show, Dock.Right);
            var row = new DockPanel();
            row.Children.Add(show);
            row.Children.Add(new TextBlock { Text = node.Name, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            HiddenList.Children.Add(row);
        }
    }

    // ---------------------------------------------------------- Dropdowns

    /// <summary>True when a dropdown was open (a click that closes one must not start a new gesture).</summary>
    private bool CloseOpenDropdowns()
    {
        // The open state is read before both popups are closed, so the result reports what was
        // open at the press.
        bool wasOpen = HistoryPopup.IsOpen || GridObjectsPopup.IsOpen;
        HistoryPopup.IsOpen = false;
        GridObjectsPopup.IsOpen = false;
        return wasOpen;
    }

    private void DropdownBtn_Click(object sender, RoutedEventArgs e)
    {
        // The popup that matches the clicked button follows that button's checked state.
        var btn = (ToggleButton)sender;
        (btn == HistoryBtn ? HistoryPopup : GridObjectsPopup).IsOpen = btn.IsChecked == true;
    }

    private void DropdownPopup_Closed(object sender, EventArgs e)
    {
        if (sender is Popup { PlacementTarget: ToggleButton btn })
            btn.IsChecked = false;   // light-dismiss (Esc, outside click, anything) closes the pair
    }

    /// <summary>A press outside both dropdowns closes them and is consumed, so it starts no gesture;
    /// a press on one dropdown's button or popup closes only the other one.</summary>
    private void CloseDropdownsOnPress(MouseButtonEventArgs e)
    {
        if (!HistoryPopup.IsOpen && !GridObjectsPopup.IsOpen) return;
        // A press whose source isn't a Visual leaves both popups open.
        if (e.OriginalSource is not Visual src) return;

        // IsDescendantOf also counts the element itself, so a press right on a button or popup
        // child counts as coming from it.
        bool fromHistory = src.IsDescendantOf(HistoryBtn) || src.IsDescendantOf(HistoryPopup.Child);
        bool fromTree = src.IsDescendantOf(GridObjectsBtn) || src.IsDescendantOf(GridObjectsPopup.Child);
        if (!fromHistory) HistoryPopup.IsOpen = false;
        if (!fromTree) GridObjectsPopup.IsOpen = false;
        if (!fromHistory && !fromTree) e.Handled = true;
    }

    private void DropdownPopup_Opened(object sender, EventArgs e)
    {
        // Each pending flag is used once, and the scroll waits until Loaded priority so the popup
        // content has been laid out.
        if (sender == HistoryPopup && _historyScrollPending)
        {
            _historyScrollPending = false;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)ScrollHistoryToEnd);
        }
        else if (sender == GridObjectsPopup && _treeScrollPending)
        {
            _treeScrollPending = false;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)ScrollTreeToEnd);
        }
    }

    private void ScrollTreeToEnd()
    {
        if (!GridObjectsPopup.IsOpen) { _treeScrollPending = true; return; }  // closed again: retry on next open
        // Layout is forced first, so the scroll extent includes rows that were just added.
        TreeBody.UpdateLayout();
        TreeBody.ScrollToEnd();
    }

    private void ScrollHistoryToEnd()
    {
        if (!HistoryPopup.IsOpen) { _historyScrollPending = true; return; }  // closed again: retry on next open
        HistoryBody.UpdateLayout();
        HistoryBody.ScrollToEnd();
    }

    private void RebuildHistory()
    {
        HistoryList.Children.Clear();
        // The Empty grid button stands for position 0, before any step, and is highlighted like a
        // history row when the undo position is there.
        bool isStart = _undo.Position == 0;
        EmptyGridBtn.SetResourceReference(Control.BackgroundProperty,
            isStart ? "AccentBrush" : "ButtonBrush");
        if (isStart) EmptyGridBtn.SetResourceReference(Control.ForegroundProperty, "OnAccentBrush");
        else EmptyGridBtn.ClearValue(Control.ForegroundProperty);
        IReadOnlyList<string> names = _undo.Names;
        for (int i = 0; i < names.Count; i++)
            AddHistoryButton(names[i], i + 1, _undo.IsFailed(i));
        // The list jumps to the end only when the position is the latest step and has moved since
        // the last rebuild, so a rebuild that keeps the position keeps the user's scroll.
        if (_undo.Position == names.Count && _historyPos != _undo.Position) ScrollHistoryToEnd();
        _historyPos = _undo.Position;
    }

    private void EmptyGrid_Click(object sender, RoutedEventArgs e)
    {
        // When the scene and the history are both empty, there is nothing to clear and no prompt
        // is shown.
        if (!_scene.Nodes.Any() && !_undo.Names.Any()) return;
        if (!MessageDialog.Confirm(this, "Empty the grid and clear the history? This cannot be undone.",
            "lorveTra")) return;
        ClearScene();
    }

    private void AddHistoryButton(string text, int pos, bool failed = false)
    {
        var label = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        // A failed step is drawn struck through in red to match its tooltip.
        if (failed)
        {
            label.TextDecorations = TextDecorations.Strikethrough;
            label.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
        }
        var b = new Button
        {
            Content = label,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            ToolTip = failed
                ? "This step could not be replayed after an earlier step was removed, so it has no effect."
                : null,
        };
        b.SetResourceReference(Control.BackgroundProperty,
            pos == _undo.Position ? "AccentBrush" : "ButtonBrush");
        if (pos == _undo.Position) b.SetResourceReference(Control.ForegroundProperty, "OnAccentBrush");
        // Clicking a row moves the history to that 1-based position.
        b.Click += (_, _) => _undo.GoTo(pos);

        var remove = new Button
        {
            Content = new TextBlock { Text = "X", Foreground = Brushes.Red, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center },
            Width = 26, Padding = new Thickness(0),
            ToolTip = "Remove this action and rebuild",
        };
        // Removal takes a zero-based index, hence pos - 1.
        remove.Click += (_, _) => _undo.RemoveAt(pos - 1);
        Grid.SetColumn(remove, 1);

        // Rows past the current position are undone steps and are dimmed to half opacity.
        var row = new Grid { Opacity = pos > _undo.Position ? 0.5 : 1 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(b);
        row.Children.Add(remove);
        HistoryList.Children.Add(row);
    }

    private void UpdateStatus()
    {
        // The status text may not exist yet, and then the status update is skipped.
        if (StatusText == null) return;
        SceneNode? sel = _scene.Selected;
        // Several selected nodes show only a count; a mesh shows its vertex and triangle counts; a
        // node without a mesh is reported as a group with its subtree triangles.
        string selInfo = sel == null ? "No selection"
            : _scene.Selection.Count > 1 ? $"{_scene.Selection.Count} selected"
            : sel.Mesh is { } m ? $"{sel.Name}: {m.VertexCount:N0} verts, {m.TriangleCount:N0} tris"
            : $"{sel.Name}: group, {SubtreeTris(sel):N0} tris";
        long total = _scene.Nodes.Sum(SubtreeTris);
        StatusText.Text = $"{selInfo}  |  {total:N0} tris total  |  {_gl.GlInfo}  |  LMB: select/drag handle, RMB: orbit, MMB: pan, wheel: zoom, Q/W/E/R/B: select/move/rotate/scale/sculpt";
        UpdateMemoryWarning();
    }
}
