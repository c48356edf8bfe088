/*
 * Builds a two-column WPF grid for one generator definition and converts values between its inputs
 * and plain doubles. The constructor sorts fields by group and adds a heading row at each change
 * of group. It places each input beside its label or across both columns, and records every field
 * with its input in _inputs. Load, TryRead and the preset handler all walk that list. A choice
 * reads as its option index, a check as 0 or 1, and a number box as its parsed value. Presets fire
 * only on choice changes made outside Load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace lorveTra;

/// <summary>
/// The editor for one <see cref="GenDef"/>: a grid of labelled inputs matching the dialog's style.
/// </summary>
public sealed class GenInputs
{
    // Choice labels at or under this width sit in a column beside the list;
    // longer ones stack above a full-width list.
    private const int LongChoiceLabel = 28;

    /// <summary>The editor grid, ready to host in the dialog or an overlay.</summary>
    public Grid Grid { get; }
    private readonly GenDef _def;
    /// <summary>
    /// Holds the bare input, not the spin wrapper around number boxes, so the type switches in
    /// Show, ApplyPresets and TryRead match a TextBox.
    /// </summary>
    private readonly List<(GenField field, FrameworkElement input)> _inputs = new();
    /// <summary>
    /// True only while Load runs; the choice handlers test it so that loaded values are not
    /// overwritten by presets.
    /// </summary>
    private bool _loading;

    public GenInputs(GenDef def)
    {
        _def = def;
        Grid = new Grid { Margin = new Thickness(0, 0, 8, 0) };
        // Column 0 takes the spare width for labels, and column 1 sizes to its input.
        Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var groupOrder = GenGroups.Groups(def.Id).ToList();
        // Ungrouped fields sort to -1 and come first, and schema order is kept within a group. For
        // groups [Size, Teeth] and fields a (Teeth), b (none), c (Size), the order is b, c, a.
        var ordered = def.Fields.Select((f, i) => (f, i, group: GenGroups.For(def.Id, f.Key)))
            .OrderBy(x => x.group == null ? -1 : groupOrder.IndexOf(x.group))
            .ThenBy(x => x.i)
            .ToList();
        string? current = null;
        foreach (var (f, _, group) in ordered)
        {
            // A heading is added only when the group changes; the first heading gets a smaller top
            // margin because no row comes before it.
            if (group != null && group != current) AddHeading(group, Grid.RowDefinitions.Count == 0);
            // A null group keeps the previous one, so no heading repeats.
            current = group ?? current;
            var input = MakeInput(f);
            if (input is ComboBox choice)
                choice.SelectionChanged += (_, _) =>
                {
                    // SelectedIndex is passed as is; ApplyPresets ignores -1, the value when
                    // nothing is selected.
                    if (!_loading) ApplyPresets(f, choice.SelectedIndex);
                };
            FrameworkElement control = input;
            if (input is TextBox t)
            {
                // The step is 1 for integer fields or for ranges wider than 10, and 0.1 otherwise:
                // a decimal field with Min 0 and Max 5 steps by 0.1.
                var spin = NumberSpin.Wrap(t,
                    () => f.Kind == GenKind.Integer || f.Max - f.Min > 10 ? 1 : 0.1, f.Min, f.Max);
                spin.Child(t);
                control = spin;
            }
            Grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            int row = Grid.RowDefinitions.Count - 1;
            if (f.Kind == GenKind.Check)
            {
                // A checkbox carries its own label, so it spans both columns.
                Grid.SetColumnSpan(control, 2);
                Grid.SetRow(control, row);
            }
            else if (f.Kind == GenKind.Choice && f.Options.Any(o => o.label.Length > LongChoiceLabel))
            {
                // A long caption beside the list squeezes both; let it wrap above instead.
                var caption = new TextBlock { Text = f.Label, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 0) };
                Grid.SetRow(caption, row);
                Grid.SetColumnSpan(caption, 2);
                Grid.Children.Add(caption);
                Grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                row++;
                Grid.SetRow(control, row);
                Grid.SetColumnSpan(control, 2);
                control.HorizontalAlignment = HorizontalAlignment.Stretch;
                if (input is ComboBox wide)
                {
                    // The tooltip shows the full selected label; it is set once now and again on
                    // every change.
                    wide.SelectionChanged += ShowSelected;
                    ShowSelected();
                    void ShowSelected(object? _ = null, SelectionChangedEventArgs? __ = null) =>
                        wide.ToolTip = (wide.SelectedItem as ComboBoxItem)?.Content;
                }
            }
            else
            {
                var label = new TextBlock { Text = f.Label, TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 16, 3) };
                Grid.SetRow(label, row);
                Grid.Children.Add(label);
                Grid.SetRow(control, row);
                Grid.SetColumn(control, 1);
                control.HorizontalAlignment = HorizontalAlignment.Left;
            }
            Grid.Children.Add(control);
            _inputs.Add((f, input));
        }
    }

    /// <summary>Grey group label with a hairline above it, closing off the group before it.</summary>
    private void AddHeading(string text, bool first)
    {
        // Each heading takes its own row across both columns, and its brushes are resource
        // references, so they follow the application's resources.
        Grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var border = new Border
        {
            Margin = new Thickness(0, first ? 2 : 12, 0, 4),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(6, 3, 6, 3),
            Child = new TextBlock { Text = text, FontWeight = FontWeights.SemiBold },
        };
        border.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        border.SetResourceReference(Border.BackgroundProperty, "ButtonBrush");
        Grid.SetRow(border, Grid.RowDefinitions.Count - 1);
        Grid.SetColumnSpan(border, 2);
        Grid.Children.Add(border);
    }

    /// <summary>The first number box in the dialog, to receive focus on open.</summary>
    public TextBox? FirstTextBox => _inputs.Select(i => i.input).OfType<TextBox>().FirstOrDefault();

    /// <summary>An input control for one schema field.</summary>
    private static FrameworkElement MakeInput(GenField f)
    {
        switch (f.Kind)
        {
            case GenKind.Choice:
                var box = new ComboBox { MinWidth = 100, Margin = new Thickness(0, 2, 0, 2) };
                foreach (var opt in f.Options) box.Items.Add(new ComboBoxItem { Content = opt.label });
                // The stored value is truncated to an option index, so 1.0 selects the second
                // option.
                box.SelectedIndex = (int)f.Value;
                return box;
            case GenKind.Check:
                return new CheckBox { Content = f.Label, IsChecked = f.Value != 0, Margin = new Thickness(0, 5, 0, 5) };
            default:
                // The format keeps up to three decimals and drops trailing zeros: 2.50 shows as
                // 2.5, and 1.23456 shows as 1.235.
                return new TextBox { Width = 90, Margin = new Thickness(0, 2, 0, 2),
                    Text = f.Value.ToString("0.###", CultureInfo.InvariantCulture) };
        }
    }

    /// <summary>Fills the inputs from an evaluated schema; absent keys keep their initials.</summary>
    public void Load(IReadOnlyDictionary<string, double> values)
    {
        // Cleared in finally so that a throwing setter cannot leave presets switched off.
        _loading = true;
        try
        {
            foreach (var (f, input) in _inputs)
                if (values.TryGetValue(f.Key, out double v)) Show(f, input, v);
        }
        finally
        {
            _loading = false;
        }
    }

    private static void Show(GenField f, FrameworkElement input, double v)
    {
        switch (input)
        {
            case ComboBox box:
                // Rounds, then clamps into the option list: 2.6 becomes index 3, and with four
                // options 9 also becomes index 3.
                box.SelectedIndex = Math.Clamp((int)Math.Round(v), 0, f.Options.Length - 1);
                break;
            case CheckBox check:
                check.IsChecked = v != 0;
                break;
            case TextBox box:
                box.Text = v.ToString("0.###", CultureInfo.InvariantCulture);
                break;
        }
    }

    /// <summary>Moves the related options when a choice changes, so a mode's parameters are
    /// filled in right away. Presets never touch the choice itself.</summary>
    private void ApplyPresets(GenField changed, int optionIndex)
    {
        if (optionIndex < 0) return;
        // A preset maps field keys to values typed by input kind: option id strings for choices,
        // bools for checks and doubles for number boxes. A value of any other type is skipped, and
        // numbers are not range-checked here.
        var variant = _def.Presets?.Invoke(changed.Key, changed.Options[optionIndex].id);
        if (variant == null) return;
        foreach (var (f, input) in _inputs)
        {
            // The changed choice itself is skipped, so its own preset cannot reset it.
            if (ReferenceEquals(f, changed) || !variant.TryGetValue(f.Key, out object? v)) continue;
            switch (input)
            {
                case ComboBox box when v is string id:
                    int i = Array.FindIndex(f.Options, o => o.id == id);
                    // Setting a choice raises its SelectionChanged, so that choice's presets then
                    // run in turn; an unknown id leaves the choice as it was.
                    if (i >= 0) box.SelectedIndex = i;
                    break;
                case CheckBox check when v is bool b:
                    check.IsChecked = b;
                    break;
                case TextBox box when v is double d:
                    box.Text = d.ToString("0.###", CultureInfo.InvariantCulture);
                    break;
            }
        }
    }

    /// <summary>
    /// Reads the inputs back into <paramref name="values"/>. On a bad number, returns false with
    /// <paramref name="error"/> set and <paramref name="focus"/> set to the offending box.
    /// </summary>
    public bool TryRead(out Dictionary<string, double> values, out string? error, out TextBox? focus)
    {
        // On a bad box the method returns at once, so values then holds only the fields read so
        // far.
        values = new Dictionary<string, double>();
        error = null;
        focus = null;
        foreach (var (f, input) in _inputs)
        {
            double v;
            switch (input)
            {
                case ComboBox box:
                    // No selection reads as option 0.
                    v = Math.Max(0, box.SelectedIndex);
                    break;
                case CheckBox check:
                    v = check.IsChecked == true ? 1 : 0;
                    break;
                case TextBox raw:
                    // Parsing uses the invariant culture, matching the format written into the
                    // boxes; NaN and infinity are also refused.
                    if (!double.TryParse(raw.Text.Trim(), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out v) || double.IsNaN(v) || double.IsInfinity(v))
                    {
                        error = f.Label + ": enter a number.";
                        focus = raw;
                        return false;
                    }
                    // Rounding happens before the range check and uses Math.Round's round-to-even
                    // default. So 2.5 becomes 2, and 0.6 passes a minimum of 1.
                    if (f.Kind == GenKind.Integer) v = Math.Round(v);
                    if (v < f.Min || v > f.Max)
                    {
                        error = $"{f.Label} must be between {f.Min.ToString("0.###", CultureInfo.InvariantCulture)} "
                              + $"and {f.Max.ToString("0.###", CultureInfo.InvariantCulture)}.";
                        focus = raw;
                        return false;
                    }
                    break;
                default:
                    continue;
            }
            values[f.Key] = v;
        }
        return true;
    }
}
