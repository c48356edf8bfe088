/*
 * Keeps the Properties boxes, color and transparency controls, hidden-shape list and history
 * dropdown in step with the scene, and turns each user edit into one undo step. RefreshProps
 * writes the selection into the nine boxes while `_updatingProps` is set, so any commit raised
 * during that write is ignored. CommitProps parses all nine boxes, turns the typed size into scale
 * and applies a single transform edit. The color, transparency, multicolor and show handlers
 * record old values for each affected node, apply the new ones, and push undo and redo closures
 * over the same node lists; input that changes nothing pushes no step. RebuildHidden and
 * RebuildHistory rebuild their rows from scratch on every call, and history scrolling waits behind
 * pending flags until its popup opens.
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
using System.Windows.Media;
using System.Windows.Threading;
using MediaColor = System.Windows.Media.Color;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Panel = System.Windows.Controls.Panel;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace lorveTra;

public partial class MainWindow
{
    /// <summary>Copies the selected shape's position, rotation and size
    /// into the Properties boxes. Rotation is Euler XYZ degrees and size
    /// is the shape's local extent times its scale.</summary>
    void RefreshProps()
    {
        // With no Properties boxes there is nothing to fill, and the index loop below would fail.
        if (_propBoxes.Length == 0)
        {
            return;
        }
        // While this is set, CommitProps returns at once. That covers focus lost when a box is
        // disabled and any other commit raised while the boxes are half rewritten.
        _updatingProps = true;
        // The finally block always clears the flag, even if reading the node throws, so later
        // edits can still commit.
        try
        {
            SceneNode? n = _scene.Selected;
            SetHoleMode(n?.IsHole ?? false);
            // The shown transparency comes from the first mesh node's alpha, or from the node's
            // own alpha when MeshNodes yields none; alpha 0.75 shows as 25.
            float? alpha = n is null
                ? null
                : MeshNodes(n).Select(m => (float?)m.Alpha).FirstOrDefault();
            TransparencyBox.Text = n is null
                ? ""
                : Math.Round((1f - (alpha ?? n.Alpha)) * 100).ToString("0");
            // A selection of three shapes shows as "Name (+2 more)", where Name is the primary
            // selected shape.
            SelName.Text = n is null
                ? "Nothing selected"
                : _scene.Selection.Count > 1
                    ? $"{n.Name} (+{_scene.Selection.Count - 1} more)"
                    : n.Name;
            if (n is null)
            {
                foreach (TextBox b in _propBoxes)
                {
                    b.Text = "";
                    b.IsEnabled = false;
                }
                return;
            }
            // Size multiplies the extent by the absolute scale, so a mirrored shape still shows a
            // positive size; an extent of 2 with scale -3 shows 6.
            Vector3 euler = ToEulerDegrees(n.Rotation);
            Vector3 size = LocalSize(n) * Vector3.Abs(n.Scale);
            // Indexes 0-2 are position, 3-5 rotation and 6-8 size. CommitProps and AddSpinners
            // rely on this same order.
            float[] values =
            [
                n.Position.X, n.Position.Y, n.Position.Z,
                euler.X, euler.Y, euler.Z,
                size.X, size.Y, size.Z
            ];
            for (int i = 0; i < values.Length; i++)
            {
                _propBoxes[i].IsEnabled = true;
                _propBoxes[i].Text = Fmt(values[i]);
            }
        }
        finally
        {
            _updatingProps = false;
        }
    }

    /// <summary>The shape's local bounding-box extent, or zero when it
    /// has no bounds.</summary>
    static Vector3 LocalSize(SceneNode n)
    {
        // LocalBounds reporting false yields zero size, which ScaleForSize treats as "keep the
        // current scale".
        return SelectionTool.LocalBounds(n, out Vector3 localMin, out Vector3 localMax)
            ? localMax - localMin
            : Vector3.Zero;
    }

    /// <summary>Enter commits; Escape restores the shown values. Both
    /// return keyboard focus to the window.</summary>
    void Prop_KeyDown(object sender, KeyEventArgs e)
    {
        // Moving focus to the window raises the box's LostFocus, which calls CommitProps again.
        // For Escape the boxes are rewritten first, so that second commit reads the shown values,
        // not the typed ones.
        if (e.Key == Key.Enter)
        {
            CommitProps();
            Keyboard.Focus(this);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            RefreshProps();
            Keyboard.Focus(this);
            e.Handled = true;
        }
    }

    /// <summary>Commits the Properties values when a box loses focus.</summary>
    void Prop_LostFocus(object sender, RoutedEventArgs e) => CommitProps();

    /// <summary>Applies Properties values as one undoable transform edit.
    /// Scale is resolved from the requested size and the shape's local
    /// extent; an invalid value restores the shown values.</summary>
    void CommitProps()
    {
        // Skips commits raised while RefreshProps is writing the boxes, and does nothing with no
        // selection.
        if (_updatingProps || _scene.Selected is not { } n)
        {
            return;
        }
        float[] values = new float[9];
        for (int i = 0; i < 9; i++)
        {
            // Invariant culture makes '.' the decimal separator. One unparsable box, such as an
            // empty one, rejects all nine values and restores the shown text.
            if (!float.TryParse(_propBoxes[i].Text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out values[i]))
            {
                RefreshProps();
                return;
            }
        }
        Xform before = Xform.From(n);
        Vector3 localSize = LocalSize(n);
        // Example: size 6 typed on an axis with extent 2 and current scale -1 gives scale -3.
        Vector3 scale = new(
            ScaleForSize(values[6], localSize.X, before.Scale.X),
            ScaleForSize(values[7], localSize.Y, before.Scale.Y),
            ScaleForSize(values[8], localSize.Z, before.Scale.Z));
        Vector3 current = ToEulerDegrees(before.Rotation);
        Vector3 requested = new(values[3], values[4], values[5]);
        // Angles read back from a quaternion may not match the typed ones exactly. Rotation is
        // rebuilt only when the typed angles differ from the current conversion, so a
        // position-only edit keeps the exact rotation.
        Quaternion rotation = (current - requested).LengthSquared() < 1e-6f
            ? before.Rotation
            : FromEulerDegrees(requested);
        var edited = new Xform(new Vector3(values[0], values[1], values[2]),
            rotation, scale);
        // An edit that changes nothing adds no history step; the refresh just puts the box text
        // back in its shown form.
        if (edited == before)
        {
            RefreshProps();
            return;
        }
        // The new transform is applied first; PushTransforms then gets the node with its pre-edit
        // transform.
        edited.Apply(n);
        PushTransforms("Edit", [(n, before)]);
        RefreshProps();
    }

    /// <summary>
    /// Returns the scale along one axis that gives the typed size, keeping the sign of the current
    /// scale so mirroring survives. A typed zero or a flat axis keeps the current scale, which
    /// avoids a zero scale and a division by zero. Example: typed -4, extent 2, current 0.5 gives
    /// 2.
    /// </summary>
    static float ScaleForSize(float typed, float extent, float current)
    {
        if (typed == 0 || extent < 1e-6f)
        {
            return current;
        }
        return (current < 0 ? -1f : 1f) * MathF.Abs(typed) / extent;
    }

    // ---------- controls wiring -----------------------------------------
    void ArrangeControls()
    {
        // Widens the panel that holds the palette.
        ((Border)((DockPanel)((ScrollViewer)Palette.Parent).Parent).Parent)
            .Width = 284;
        // Action row goes below the color swatches; the multicolor toggle
        // moves here from its original place.
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(2, 6, 2, 0)
        };
        // Opens the color dialog through PickColor_Click, so the chosen color goes through the
        // same rules as a swatch.
        var pick = new Button
        {
            Content = "Color picker...",
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(1),
            ToolTip = "Choose any color for the selected shape"
        };
        pick.Click += PickColor_Click;
        actions.Children.Add(pick);
        BuildEyedropperControls(actions);
        // A WPF element can have only one logical parent, so the toggle must leave its old panel
        // before the action row takes it.
        if (MulticolorBtn.Parent is Panel oldParent)
        {
            oldParent.Children.Remove(MulticolorBtn);
        }
        MulticolorBtn.Margin = new Thickness(1);
        actions.Children.Add(MulticolorBtn);
        var swatchPanel = (Panel)Swatches.Parent;
        // Places the action row directly after the swatches in their shared panel.
        swatchPanel.Children.Insert(
            swatchPanel.Children.IndexOf(Swatches) + 1, actions);
        AddSpinners();
    }

    /// <summary>Up/down arrow spinners on the numeric entries. Properties
    /// and transparency changes commit immediately; transparency clamps
    /// to 0-90%, the duplicate gap to 0-1000 and the custom fix value to
    /// 1-100.</summary>
    void AddSpinners()
    {
        // Position boxes step by 1, with no bounds, and commit on every spin.
        for (int i = 0; i < 3; i++) // X/Y/Z position
        {
            NumberSpin.Attach(_propBoxes[i], () => 1, double.NegativeInfinity,
                double.PositiveInfinity, CommitProps, false);
        }
        for (int i = 3; i < 6; i++) // rotation
        {
            // Rotation boxes step by 15 degrees.
            NumberSpin.Attach(_propBoxes[i], () => 15, double.NegativeInfinity,
                double.PositiveInfinity, CommitProps, false);
        }
        for (int i = 6; i < 9; i++) // size
        {
            NumberSpin.Attach(_propBoxes[i], () => 1, double.NegativeInfinity,
                double.PositiveInfinity, CommitProps, true);
        }
        // A transparency spin runs the same handler as the button. That reparses the box, enforces
        // 0-90 and pushes its own undo step.
        NumberSpin.Attach(TransparencyBox, () => 1, 0, 90,
            () => Transparency_Click(this, new RoutedEventArgs()), false);
        // No callback is passed, so spinning these two boxes only changes their text.
        NumberSpin.Attach(DupGapBox, () => 1, 0, 1000, null, false);
        NumberSpin.Attach(FixCustomBox, () => 1, 1, 100, null, false);
    }

    void BuildSwatches()
    {
        foreach (string hex in SwatchHex)
        {
            // Each hex string is parsed once; the brush and the click closure share that color.
            // Channels become 0-1 floats, so 255 gives 1.0.
            MediaColor wc = (MediaColor)ColorConverter.ConvertFromString(hex);
            var b = new Button
            {
                Width = 20, Height = 20,
                Margin = new Thickness(2), Padding = new Thickness(0),
                Background = new SolidColorBrush(wc)
            };
            b.Click += (_, _) => SetColor(new Vector3(
                wc.R / 255f, wc.G / 255f, wc.B / 255f));
            Swatches.Children.Add(b);
        }
    }

    void SetColor(Vector3 color)
    {
        // In paint mode a color choice sets the paint color and leaves the selection's colors
        // alone.
        if (Painting)
        {
            SetPaintColor(color);
            return;
        }
        SceneNode? n = _scene.Selected;
        if (n is null)
        {
            return;
        }
        List<SceneNode> nodes = MeshNodes(n).ToList();
        if (MulticolorBtn.IsChecked == true && nodes.Count > 1)
        {
            // Multicolor on a group: only shapes directly under the
            // scene root take the new color.
            nodes = nodes.Where(m => m.Parent == _scene.Root).ToList();
            if (nodes.Count == 0)
            {
                Info("Multicolor is on, so grouped shapes keep their " +
                     "own colors.");
                return;
            }
        }
        // Painted shapes are left out. The step is refused only when every target is painted.
        if (nodes.Any(IsPainted))
        {
            nodes = nodes.Where(m => !IsPainted(m)).ToList();
            if (nodes.Count == 0)
            {
                Info("This shape is painted and locked. Clear Paint " +
                     "to change its color.");
                return;
            }
        }
        // Old colors are captured in list order, so undo restores each node by index.
        List<Vector3> olds = nodes.Select(m => m.Color).ToList();
        // An empty list, or one where every node already has this color, pushes no step.
        if (nodes.Count == 0 || olds.All(o => o == color))
        {
            return; // unchanged: no history step
        }
        foreach (SceneNode m in nodes)
        {
            m.Color = color;
        }
        // The undo and redo closures act on this filtered list only, so redo changes exactly the
        // nodes this edit changed.
        _undo.Push($"Color {n.Name} to {Hex(color)}",
            () => { for (int i = 0; i < nodes.Count; i++) nodes[i].Color = olds[i]; },
            () => { foreach (SceneNode m in nodes) m.Color = color; });
    }

    void Transparency_Click(object sender, RoutedEventArgs e)
    {
        // Only whole numbers from 0 to 90 are accepted; "12.5" fails the int parse.
        if (!int.TryParse(TransparencyBox.Text.Trim(), out int pct)
            || pct is < 0 or > 90)
        {
            Info("Enter a transparency from 0 (solid) to 90 percent.");
            return;
        }
        if (_scene.Selected is null)
        {
            return;
        }
        // Unlike SetColor, this covers every selected root. Distinct keeps a mesh reached through
        // two roots from being recorded twice.
        List<SceneNode> nodes = [.. _scene.SelectedRoots()
            .SelectMany(MeshNodes).Distinct()];
        // Example: 25 percent gives alpha 0.75.
        float alpha = 1f - pct / 100f;
        // Only nodes whose alpha really differs, by more than 1e-4, are changed and recorded.
        List<SceneNode> changed = nodes
            .Where(m => Math.Abs(m.Alpha - alpha) > 1e-4f).ToList();
        if (changed.Count == 0)
        {
            return; // unchanged: no history step
        }
        List<float> olds = changed.Select(m => m.Alpha).ToList();
        foreach (SceneNode m in changed)
        {
            m.Alpha = alpha;
        }
        _undo.Push($"Transparency {NamesOf(changed)} to {pct}%",
            () => { for (int i = 0; i < changed.Count; i++) changed[i].Alpha = olds[i]; },
            () => { foreach (SceneNode m in changed) m.Alpha = alpha; });
    }

    void Transparency_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter applies; other keys pass through to the box.
        if (e.Key != Key.Enter)
        {
            return;
        }
        Transparency_Click(sender, e);
        Keyboard.Focus(this);
        e.Handled = true;
    }

    void Multicolor_Click(object sender, RoutedEventArgs e)
    {
        SceneNode? n = _scene.Selected;
        if (n is null)
        {
            return;
        }
        // Turning multicolor on restores each mesh's PreGroupColor, or keeps its current color
        // when none is saved. Turning it off paints every mesh with the first mesh's color.
        List<SceneNode> meshes = MeshNodes(n).ToList();
        // With fewer than two meshes the toggle's checked state changes but no color does.
        if (meshes.Count < 2)
        {
            return; // single shapes have nothing to toggle
        }
        bool multi = MulticolorBtn.IsChecked == true;
        List<Vector3> olds = meshes.Select(m => m.Color).ToList();
        Vector3 first = meshes[0].Color;
        List<Vector3> news = multi
            ? meshes.Select(m => m.PreGroupColor ?? m.Color).ToList()
            : meshes.Select(_ => first).ToList();
        // When nothing would change, no step is pushed; only turning the toggle on explains why.
        if (olds.SequenceEqual(news))
        {
            if (multi)
            {
                Info("No saved colors for this group.");
            }
            return;
        }
        for (int i = 0; i < meshes.Count; i++)
        {
            meshes[i].Color = news[i];
        }
        string how = multi ? "saved colors restored" : "all set to " + Hex(first);
        _undo.Push($"Multicolor {n.Name} ({how})",
            () => { for (int i = 0; i < meshes.Count; i++) meshes[i].Color = olds[i]; },
            () => { for (int i = 0; i < meshes.Count; i++) meshes[i].Color = news[i]; });
    }

    void PickColor_Click(object sender, RoutedEventArgs e)
    {
        SceneNode? n = _scene.Selected;
        if (n is null && !Painting)
        {
            return;
        }
        // In paint mode the dialog starts from the paint color. Otherwise it starts from the first
        // mesh's color, or the node's own color when there are no mesh nodes.
        Vector3 current = !Painting && n is not null
            ? MeshNodes(n).Select(m => (Vector3?)m.Color).FirstOrDefault() ?? n.Color
            : _paintColor;
        // Windows Forms ColorDialog; `using` disposes it when the handler ends. FullOpen shows the
        // custom-color area at once.
        using var dialog = new System.Windows.Forms.ColorDialog
        {
            FullOpen = true, AnyColor = true,
            Color = System.Drawing.Color.FromArgb(ToByte(current.X),
                ToByte(current.Y), ToByte(current.Z))
        };
        // The window's handle is wrapped in WindowOwner and passed as the dialog's owner, so the
        // dialog is modal to this window.
        var owner = new System.Windows.Interop.WindowInteropHelper(this);
        if (dialog.ShowDialog(new WindowOwner(owner.Handle))
            != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }
        System.Drawing.Color picked = dialog.Color;
        // Routing through SetColor applies the paint-mode, multicolor and paint-lock rules to the
        // picked color.
        SetColor(new Vector3(picked.R / 255f, picked.G / 255f, picked.B / 255f));
    }

    /// <summary>
    /// Clamping keeps out-of-range components within 0-255 before the byte cast. 0.5 becomes 127.5,
    /// which Math.Round takes to the even value 128.
    /// </summary>
    static byte ToByte(float v) =>
        (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);

    void RebuildHidden()
    {
        HiddenList.Children.Clear();
        // The section collapses when no descendant of the root is hidden.
        var hidden = _scene.Root.Descendants().Where(n => !n.Visible).ToList();
        HiddenSection.Visibility = hidden.Count == 0
            ? Visibility.Collapsed : Visibility.Visible;
        HiddenLabel.Text = $"HIDDEN ({hidden.Count})";
        foreach (SceneNode node in hidden)
        {
            var show = new Button
            {
                Content = "Show",
                Padding = new Thickness(6, 0, 6, 0),
                Margin = new Thickness(4, 1, 0, 1)
            };
            // Each Show button captures its own node. The change is made, recorded as an undo
            // step, and then the scene is notified.
            show.Click += (_, _) =>
            {
                node.Visible = true;
                _undo.Push($"Show {node.Name}",
                    () => node.Visible = false, () => node.Visible = true);
                _scene.NotifyChanged();
            };
            var row = new DockPanel();
            // The button is docked right and added first, so the name, added last, fills the
            // remaining width and is trimmed with an ellipsis.
            DockPanel.SetDock(show, Dock.Right);
            row.Children.Add(show);
            row.Children.Add(new TextBlock
            {
                Text = node.Name, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            HiddenList.Children.Add(row);
        }
    }

    // The header's History and GridObjects dropdown flyouts: a toggle-button
    // opens its popup; Popup.Opened scrolls the list to its end and the
    // close path un-toggles the button.
    bool CloseOpenDropdowns()
    {
        // Tells the caller whether either popup was open before both were closed.
        bool wasOpen = HistoryPopup.IsOpen || GridObjectsPopup.IsOpen;
        HistoryPopup.IsOpen = false;
        GridObjectsPopup.IsOpen = false;
        return wasOpen;
    }

    void DropdownBtn_Click(object sender, RoutedEventArgs e)
    {
        // One handler serves both toggle buttons; the matching popup follows the toggle's checked
        // state.
        var btn = (ToggleButton)sender;
        (btn == HistoryBtn ? HistoryPopup : GridObjectsPopup)
            .IsOpen = btn.IsChecked == true;
    }

    void DropdownPopup_Closed(object? sender, EventArgs e)
    {
        // Whichever path closes a popup, its placement toggle is unchecked, so the next click
        // opens it again.
        if (sender is Popup { PlacementTarget: ToggleButton toggle })
        {
            toggle.IsChecked = false;
        }
    }

    void CloseDropdownsOnPress(MouseButtonEventArgs e)
    {
        // Nothing happens when both popups are closed, or when the press did not come from a
        // Visual, since IsDescendantOf needs one.
        if (!(HistoryPopup.IsOpen || GridObjectsPopup.IsOpen)
            || e.OriginalSource is not Visual source)
        {
            return;
        }
        // IsDescendantOf also counts the element itself, so a press on the button or anywhere in
        // its popup counts.
        bool onHistory = source.IsDescendantOf(HistoryBtn)
            || source.IsDescendantOf(HistoryPopup.Child);
        bool onTree = source.IsDescendantOf(GridObjectsBtn)
            || source.IsDescendantOf(GridObjectsPopup.Child);
        if (!onHistory)
        {
            HistoryPopup.IsOpen = false;
        }
        if (!onTree)
        {
            GridObjectsPopup.IsOpen = false;
        }
        // A press on a dropdown's own toggle stays untouched: the click
        // that follows must do its normal open/close toggle.
        if (!onHistory && !onTree)
        {
            // A press outside both dropdowns only closes them; marking it handled keeps it from
            // also acting on whatever lies under the pointer.
            e.Handled = true;
        }
    }

    // Popup content is not laid out until it opens; scrolling is queued
    // so it runs after the popup's first layout. The pending flags cover
    // changes made while the popup was closed.
    void DropdownPopup_Opened(object sender, EventArgs e)
    {
        // Scrolling runs only if a scroll request arrived while this popup was closed.
        if (sender == HistoryPopup && _historyScrollPending)
        {
            _historyScrollPending = false;
            // Loaded priority runs after the popup's first layout pass, when the scroll extent is
            // known.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
                ScrollHistoryToEnd);
        }
        else if (sender == GridObjectsPopup && _treeScrollPending)
        {
            _treeScrollPending = false;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
                ScrollTreeToEnd);
        }
    }

    void ScrollTreeToEnd()
    {
        // When the popup is closed, the scroll is deferred: the flag makes the Opened handler run
        // it later.
        if (!GridObjectsPopup.IsOpen)
        {
            _treeScrollPending = true;
            return;
        }
        // Forcing layout first lets ScrollToEnd see the extent of rows just added.
        TreeBody.UpdateLayout();
        TreeBody.ScrollToEnd();
    }

    void ScrollHistoryToEnd()
    {
        if (!HistoryPopup.IsOpen)
        {
            _historyScrollPending = true;
            return;
        }
        // Forcing layout first lets ScrollToEnd reach rows just added by RebuildHistory.
        HistoryBody.UpdateLayout();
        HistoryBody.ScrollToEnd();
    }

    void RebuildHistory()
    {
        HistoryList.Children.Clear();
        // Position 0 means no step is applied, so the Empty grid button is highlighted as the
        // current entry.
        bool atStart = _undo.Position == 0;
        EmptyGridBtn.SetResourceReference(Button.BackgroundProperty,
            atStart ? "AccentBrush" : "ButtonBrush");
        if (atStart)
        {
            EmptyGridBtn.SetResourceReference(Button.ForegroundProperty,
                "OnAccentBrush");
        }
        else
        {
            // Clearing the local foreground lets the style's value apply again.
            EmptyGridBtn.ClearValue(Button.ForegroundProperty);
        }
        var names = _undo.Names;
        for (int i = 0; i < names.Count; i++)
        {
            // Entry i is shown with 1-based position i + 1 and is struck through when IsFailed
            // reports it.
            AddHistoryButton(names[i], i + 1, _undo.IsFailed(i));
        }
        // The list scrolls only when the position is at the end and changed since the last
        // rebuild. Jumping back through history therefore leaves the list where it is.
        if (_undo.Position == names.Count && _historyPos != _undo.Position)
        {
            ScrollHistoryToEnd();
        }
        _historyPos = _undo.Position;
    }

    void EmptyGrid_Click(object sender, RoutedEventArgs e)
    {
        // With no nodes and no history, no confirmation is asked.
        if (!_scene.Nodes.Any() && !_undo.Names.Any())
        {
            return; // nothing to empty, nothing to lose
        }
        if (!MessageDialog.Confirm(this,
            "Empty the grid and clear the history? This cannot be undone.",
            "lorveTra"))
        {
            return;
        }
        ClearScene();
    }

    // Each history entry is a real Button: hover highlights it and the
    // whole name area is clickable, so single-step undo is "click the
    // entry above the current position". The X removes the action.
    void AddHistoryButton(string text, int pos, bool failed = false)
    {
        var label = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        if (failed)
        {
            label.TextDecorations = TextDecorations.Strikethrough;
            label.Foreground = new SolidColorBrush(
                MediaColor.FromRgb(0xF8, 0x71, 0x71));
        }
        var jump = new Button
        {
            Content = label,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            ToolTip = failed
                ? "This step could not be replayed after an earlier step " +
                  "was removed, so it has no effect."
                : null
        };
        // Only the entry at the current position gets the accent background and foreground.
        jump.SetResourceReference(Button.BackgroundProperty,
            pos == _undo.Position ? "AccentBrush" : "ButtonBrush");
        if (pos == _undo.Position)
        {
            jump.SetResourceReference(Button.ForegroundProperty, "OnAccentBrush");
        }
        // Clicking passes the 1-based position to GoTo; the X passes the 0-based index pos - 1 to
        // RemoveAt.
        jump.Click += (_, _) => _undo.GoTo(pos);
        var remove = new Button
        {
            Content = new TextBlock
            {
                Text = "X", Foreground = System.Windows.Media.Brushes.Red,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            },
            Width = 26, Padding = new Thickness(0),
            ToolTip = "Remove this action and rebuild"
        };
        remove.Click += (_, _) => _undo.RemoveAt(pos - 1);
        Grid.SetColumn(remove, 1);
        // Steps past the current position, the undone ones, are drawn at half opacity.
        var row = new Grid { Opacity = pos > _undo.Position ? 0.5 : 1.0 };
        row.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        // Auto sizes the column to the remove button's width.
        row.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });
        // The jump button fills the star column 0; the X sits in the auto column 1.
        row.Children.Add(jump);
        row.Children.Add(remove);
        HistoryList.Children.Add(row);
    }
}
