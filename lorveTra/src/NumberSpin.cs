/*
 * Turns an existing TextBox into a numeric spin box by wrapping it in a SpinHost grid that lays
 * two small repeat buttons over its right edge. Wrap builds the host, moves the box's layout
 * settings onto it, and wires the buttons and the Up/Down keys to one local stepping routine.
 * Attach then puts the host into the box's old panel or decorator slot and reparents the box into
 * it. Each step reads the caller's step function, scales it for Shift or Ctrl, parses the current
 * text, then rounds, clamps and writes the text back before calling the change callback.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

namespace lorveTra;

/// <summary>
/// Compact parameter box with tiny vertical-arrow steppers at its right edge.
/// Up/Down and Shift/Ctrl work on a focused box too; Attach splices the
/// stepper into the box's parent layout slot.
/// </summary>
public static class NumberSpin
{
    /// <summary>
    /// Width of the arrow column. The box's right padding grows by this plus one so typed text
    /// stays clear of the arrows.
    /// </summary>
    private const double ButtonWidth = 14d;
    private const double MinBoxWidth = 52d;

    /// <summary>
    /// A border around a content presenter. Its background switches to the HoverBrush and
    /// AccentBrush resources on hover and press, and it fades to 0.35 opacity when disabled.
    /// MakeButton parses this for each button it creates.
    /// </summary>
    const string ButtonTemplate =
        "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'" +
        " xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='RepeatButton'>" +
        "<Border x:Name='b' Background='{TemplateBinding Background}'>" +
        "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
        "<ControlTemplate.Triggers>" +
        "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='{DynamicResource HoverBrush}'/></Trigger>" +
        "<Trigger Property='IsPressed' Value='True'><Setter TargetName='b' Property='Background' Value='{DynamicResource AccentBrush}'/></Trigger>" +
        "<Trigger Property='IsEnabled' Value='False'><Setter TargetName='b' Property='Opacity' Value='0.35'/></Trigger>" +
        "</ControlTemplate.Triggers></ControlTemplate>";

    /// Overlay version: the stepper is laid over the box's right edge inside
    /// the same slot, so it adds no width and layout stays unchanged.
    public static void Attach(TextBox box, Func<double> step,
                              double min = double.NegativeInfinity, double max = double.PositiveInfinity,
                              Action? changed = null, bool keepSign = false)
    {
        // The parent is read before Wrap runs, while the box still sits in its original slot.
        DependencyObject? host = box.Parent;
        SpinHost spin = Wrap(box, step, min, max, changed, keepSign);
        if (host is Panel panel)
        {
            // The host takes the box's exact index, so the order of the panel's children is
            // unchanged.
            int index = panel.Children.IndexOf(box);
            panel.Children.RemoveAt(index);
            panel.Children.Insert(index, spin);
        }
        else if (host is Decorator decorator)
        {
            // Replacing the decorator's child detaches the box, so Child can then add it to the
            // host.
            decorator.Child = spin;
        }
        // This runs after the swap, once the box has left its old slot. The box is added before
        // the buttons so the arrows draw on top of it.
        spin.Child(box);
    }

    /// The shared spin-box widget: the editable field overlaid with a tiny
    /// RepeatButton up/down stepper, bounded by min/max. Up/Down and
    /// Shift/Ctrl work on a focused box; keepSign keeps the value's sign.
    public sealed class SpinHost : Grid
    {
        /// <summary>
        /// Set by Wrap. It stays null for a host created any other way, and then Child adds only
        /// the box.
        /// </summary>
        public Grid? Buttons { get; set; }
        /// Reparents the box inside this host: the host owns the layout slot
        /// and the arrows overlay the box's right edge.
        public void Child(TextBox box)
        {
            if (box.Parent is Panel oldPanel)
                oldPanel.Children.Remove(box);
            Children.Add(box);
            if (Buttons != null)
                Children.Add(Buttons);
        }
    }

        /// <summary>
        /// Builds the host but does not place it: the caller must insert it and then call Child, as
        /// Attach does. min must not exceed max, because every step passes both to Math.Clamp.
        /// </summary>
        public static SpinHost Wrap(TextBox box, Func<double> step,
                                    double min = double.NegativeInfinity, double max = double.PositiveInfinity,
                                    Action? changed = null, bool keepSign = false)
    {
        // The host takes over the box's size and alignment. An explicit width below 52 is raised,
        // so 40 becomes 52, while an unset width stays automatic.
        SpinHost spin = new SpinHost
        {
            Margin = box.Margin,
            Width = double.IsNaN(box.Width) ? double.NaN : Math.Max(box.Width, MinBoxWidth),
            Height = box.Height,
            MinWidth = box.MinWidth,
            HorizontalAlignment = box.HorizontalAlignment,
            VerticalAlignment = box.VerticalAlignment
        };
        Grid.SetRow(spin, Grid.GetRow(box));
        Grid.SetColumn(spin, Grid.GetColumn(box));
        Grid.SetRowSpan(spin, Grid.GetRowSpan(box));
        Grid.SetColumnSpan(spin, Grid.GetColumnSpan(box));
        DockPanel.SetDock(spin, DockPanel.GetDock(box));
        // These settings now live on the host. Clearing them lets the box fill the host's single
        // cell instead of keeping its old row, column or dock.
        box.ClearValue(Grid.RowProperty);
        box.ClearValue(Grid.ColumnProperty);
        box.ClearValue(Grid.RowSpanProperty);
        box.ClearValue(Grid.ColumnSpanProperty);
        box.ClearValue(DockPanel.DockProperty);
        // The box stretches to fill the host, which now carries the margin and size.
        box.Margin = new Thickness(0);
        box.ClearValue(FrameworkElement.WidthProperty);
        box.ClearValue(FrameworkElement.HeightProperty);
        box.HorizontalAlignment = HorizontalAlignment.Stretch;
        box.VerticalAlignment = VerticalAlignment.Stretch;
        Thickness padding = box.Padding;
        box.Padding = new Thickness(padding.Left, padding.Top, padding.Right + ButtonWidth + 1, padding.Bottom);
        RepeatButton up = MakeButton(true, () => AdjustSpin(1), box);
        RepeatButton down = MakeButton(false, () => AdjustSpin(-1), box);
        Grid buttons = new Grid
        {
            Width = ButtonWidth,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 1, 1, 1)
        };
        buttons.RowDefinitions.Add(new RowDefinition());
        buttons.RowDefinitions.Add(new RowDefinition());
        // The up arrow sits in the top row and the down arrow in the bottom row of the strip.
        Grid.SetRow(down, 1);
        buttons.Children.Add(up);
        buttons.Children.Add(down);
        spin.Buttons = buttons;
        // Preview handling catches the arrow keys before the TextBox moves its caret. Marking them
        // handled stops that caret move.
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Up && e.Key != Key.Down) return;
            AdjustSpin(e.Key == Key.Up ? 1 : -1);
            e.Handled = true;
        };
        return spin;

        void AdjustSpin(int dir)
        {
            // step is read on every press, so the increment can change while the box is live. With
            // step 0.5, Shift gives 5 and Ctrl gives 0.05; Shift wins when both are held.
            double delta = step();
            ModifierKeys mods = Keyboard.Modifiers;
            if ((mods & ModifierKeys.Shift) != 0) delta *= 10;
            else if ((mods & ModifierKeys.Control) != 0) delta /= 10;
            // Empty or unparsable text starts from 0 pulled into range. With min 1 it starts from
            // 1, so an up step of 0.5 gives 1.5.
            if (!double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                || double.IsNaN(value)) value = Math.Clamp(0, min, max);
            // Rounding to three places removes binary drift, so 0.1 + 0.2 gives 0.3. This matches
            // the "0.###" output format.
            double next = Math.Round(value + (dir * delta), 3);
            // With keepSign, a step that crosses or lands on zero stops at 0.01 of the old sign.
            // For example, 0.3 stepped down by 1 gives 0.01, not -0.7. A value of exactly 0 may
            // move either way.
            if (keepSign && value != 0 && Math.Sign(next) != Math.Sign(value))
                next = Math.Sign(value) * 0.01;
            // Clamping comes after the sign rule, so min and max have the final word.
            next = Math.Clamp(next, min, max);
            box.Text = next.ToString("0.###", CultureInfo.InvariantCulture);
            // Replacing the Text resets the caret, so it is moved back to the end.
            box.CaretIndex = box.Text.Length;
            // Fires on every step, including each repeat while a button is held.
            changed?.Invoke();
        }
    }

    static RepeatButton MakeButton(bool up, Action spin, TextBox box)
    {
        // A triangle 8 wide and 4 tall, pointing up or down.
        Path arrow = new Path
        {
            Data = Geometry.Parse(up ? "M0,4 L4,0 L8,4 Z" : "M0,0 L8,0 L4,4 Z"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        arrow.SetResourceReference(Shape.FillProperty, "MutedBrush");
        // The button is not focusable, so clicking it leaves keyboard focus in the box. It waits
        // 400 ms before repeating, then steps every 90 ms while held.
        RepeatButton button = new RepeatButton
        {
            Content = arrow,
            Focusable = false,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Delay = 400,
            Interval = 90,
            Template = (ControlTemplate)XamlReader.Parse(ButtonTemplate),
            ToolTip = up ? "Increase (Up arrow; Shift = x10, Ctrl = x0.1)" : "Decrease (Down arrow; Shift = x10, Ctrl = x0.1)"
        };
        button.Click += (_, _) => spin();
        // The arrows are disabled whenever the box is, and the template then dims them.
        button.SetBinding(UIElement.IsEnabledProperty, new Binding("IsEnabled") { Source = box });
        return button;
    }
}
