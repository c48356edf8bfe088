using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Silk.NET.OpenGL;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using RadioButton = System.Windows.Controls.RadioButton;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBox = System.Windows.Controls.TextBox;

namespace lorveTra;

public partial class MainWindow
{
    // Keep each ruler's label over its segment as the camera moves.
    private void UpdateRulerLabels(object sender, EventArgs e)
    {
        foreach (var measure in AllRulerMeasures()) UpdateRulerLabel(measure);
    }

    // Project one ruler's midpoint into the viewport and place its label popup there, or hide it
    // while the midpoint is behind the camera.
    private void UpdateRulerLabel(RulerMeasure m)
    {
        var span = m.B - m.A;
        if (span.LengthSquared() < 1e-12f ||
            !_gl.TryProject((m.A + m.B) / 2, out var screen))
        {
            if (m.Label != null) m.Label.IsOpen = false;
            return;
        }

        var text = Dim(span.Length());

        if (m.Label == null)
        {
            var block = new TextBlock
            {
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
            };
            m.Text = block;
            m.Label = new Popup
            {
                PlacementTarget = ViewportHost,
                Placement = PlacementMode.Relative,
                AllowsTransparency = true,
                PopupAnimation = PopupAnimation.None,
                IsHitTestVisible = false,
                Child = new Border
                {
                    Background = new SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(230, 0x7F, 0x1D, 0x1D)),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8, 4, 8, 4),
                    Child = block,
                },
            };
        }

        // TryProject works in device pixels; the popup is placed in device-independent units.
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        m.Text.Text = text;
        m.Label.HorizontalOffset = screen.X / dpi + 10;
        m.Label.VerticalOffset = screen.Y / dpi + 10;
        m.Label.IsOpen = true;
    }

    // Link each Edit-menu item to the toolbar control it mirrors, in both directions.
    private void BuildMenuLinks()
    {
        LinkToggleMenu(SelectMenuItem, SelectBtn);
        LinkToggleMenu(MoveMenuItem, MoveBtn);
        LinkToggleMenu(RotateMenuItem, RotateBtn);
        LinkToggleMenu(ScaleMenuItem, ScaleBtn);
        LinkToggleMenu(SculptModeMenuItem, SculptBtn);
        LinkToggleMenu(TextureMenuItem, TextureBtn);
        LinkToggleMenu(DrawShapeMenuItem, DrawBtn);
        LinkToggleMenu(RevolveMenuItem, RevolveBtn);
        LinkToggleMenu(ChamferMenuItem, ChamferBtn);
        LinkToggleMenu(FilletMenuItem, FilletBtn);
        LinkToggleMenu(FacetMenuItem, FacetBtn);
        LinkToggleMenu(MagnetMenuItem, MagnetBtn);
        LinkToggleMenu(WorkplaneMenuItem, WorkplaneBtn);
        LinkToggleMenu(RulerMenuItem, RulerBtn);
        LinkChoiceMenu(AlignAxisMenu, AlignAxis);
        LinkChoiceMenu(SculptToolMenu, ToolBox);
        LinkChoiceMenu(BrushShapeMenu, BrushShapeBox);
    }

    // A checkable menu item mirroring a toggle or mode button.
    private void LinkToggleMenu(MenuItem item, System.Windows.Controls.Primitives.ToggleButton source)
    {
        item.IsCheckable = true;
        item.IsChecked = source.IsChecked == true;
        source.Checked += (_, _) => item.IsChecked = true;
        source.Unchecked += (_, _) => item.IsChecked = false;
        item.Click += (_, _) =>
        {
            if (source is RadioButton) source.IsChecked = true;
            else
            {
                source.IsChecked = !(source.IsChecked ?? false);
                // Setting IsChecked doesn't raise Click, so raise it for the button's own handlers.
                source.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, source));
            }
            item.IsChecked = source.IsChecked == true;
        };
    }

    // A parent menu's children, mirroring a combo box's items in order. Choosing one changes the
    // box through the box itself, so its own handlers run and the selection and the mark can
    // never drift apart.
    private void LinkChoiceMenu(MenuItem parent, ComboBox source)
    {
        var entries = parent.Items.OfType<MenuItem>().ToList();
        for (var i = 0; i < entries.Count; i++)
        {
            var index = i;
            entries[i].Click += (_, _) => source.SelectedIndex = index;
        }
        source.SelectionChanged += (_, _) => Refresh();
        Refresh();

        void Refresh()
        {
            for (var i = 0; i < entries.Count; i++) entries[i].IsChecked = i == source.SelectedIndex;
        }
    }

    // Rescale the selected shapes from one model scale to another, chosen in a dialog.
    // Enlarging pushes outward from the box's middle; shrinking pulls inward.
    private void ModelReScaler_Click(object sender, RoutedEventArgs e)
    {
        var roots = _scene.SelectedRoots().ToList();
        if (roots.Count == 0)
        {
            Info("Select one or more shapes to resize.");
            return;
        }

        var bounds = roots.SelectMany(WorldBounds).ToList();
        if (bounds.Count == 0)
        {
            Info("The selection has no geometry to resize.");
            return;
        }

        var lo = bounds.Select(b => b.Item1).Aggregate(Vector3.Min);
        var hi = bounds.Select(b => b.Item2).Aggregate(Vector3.Max);
        var dialog = new ScaleDialog(this, hi - lo);
        if (dialog.ShowDialog() != true) return;

        var factor = ModelScales.Factor(dialog.From, dialog.To);
        if (Math.Abs(factor - 1) < 1e-9)
        {
            Info($"The selection is already at {dialog.To.Name} scale.");
            return;
        }

        // Scale about the box's middle in x and y, resting on its bottom. The axes keep their
        // signs, so a mirrored shape stays mirrored.
        var pivot = new Vector3((lo.X + hi.X) / 2, (lo.Y + hi.Y) / 2, lo.Z);
        var scale = Matrix4x4.CreateTranslation(-pivot)
            * Matrix4x4.CreateScale((float)factor)
            * Matrix4x4.CreateTranslation(pivot);

        var edits = new List<(SceneNode Node, Xform Before, Xform After)>();
        foreach (var node in roots)
        {
            var after = Xform.InWorld(node, scale);
            if (after == null)
            {
                Info($"Can't resize {node.Name} because its transform can't be scaled. Nothing was changed.");
                return;
            }
            edits.Add((node, Xform.From(node), after.Value));
        }

        foreach (var (node, _, after) in edits) after.Apply(node);
        PushTransforms("Scale", edits.Select(i => (i.Node, i.Before)).ToList());
        _scene.NotifyChanged();

        Info($"Resized {NamesOf(roots)} from {dialog.From.Name} to {dialog.To.Name} scale " +
             $"(factor {factor:0.####}).");
    }
}
