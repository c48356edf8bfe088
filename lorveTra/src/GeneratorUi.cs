/*
 * Builds the input column of a generator dialog from a GenDef and reads the entries back as a
 * key-to-number dictionary. Each field gets one grid row with a combo box, a check box or a text
 * box wrapped in spin arrows. Picking a choice pushes that choice's preset values into the other
 * fields, except while Load is restoring values. GenSettings keeps field values in the current
 * user's registry. Its Load writes into the GenDef fields, and GenInputs reads those values only
 * when it is built, so settings must be loaded before the inputs are created.
 */
using System.Globalization;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace lorveTra;

/// <summary>
/// The field column of a generator dialog, built from its <see cref="GenDef"/>.
/// The caller places <see cref="Grid"/> wherever it wants.
/// </summary>
public sealed class GenInputs
{
    /// <summary>
    /// Pairs each field with its raw input control, not the spin wrapper, in the order of
    /// def.Fields, which is also the row order.
    /// </summary>
    readonly GenDef _def;
    readonly List<(GenField Field, FrameworkElement Input)> _inputs = [];
    /// <summary>
    /// True only inside Load, so restoring a saved choice does not fire its presets and overwrite
    /// the other restored values.
    /// </summary>
    bool _loading;

    public GenInputs(GenDef def)
    {
        _def = def;

        Grid = new Grid { Margin = new Thickness(0, 0, 8, 0) };
        // Column 0 holds the labels and takes the spare width; column 1 is sized to fit the
        // inputs.
        Grid.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.ColumnDefinitions.Add(
            new ColumnDefinition { Width = GridLength.Auto });

        foreach (var f in def.Fields)
        {
            var input = MakeInput(f);
            // MakeInput has already set the initial SelectedIndex before this handler is attached,
            // so building the grid applies no presets.
            if (input is ComboBox choice)
                choice.SelectionChanged += (_, _) =>
                {
                    if (!_loading) ApplyPresets(f, choice.SelectedIndex);
                };

            // Number boxes get spin arrows; the spin step is 1 for whole-number
            // fields and for ranges wider than 10, and 0.1 otherwise.
            FrameworkElement shown = input;
            if (input is TextBox text)
            {
                var spin = NumberSpin.Wrap(
                    text,
                    () => f.Kind == GenKind.Integer || (f.Max - f.Min) > 10 ? 1 : 0.1,
                    f.Min,
                    f.Max);
                spin.Child(text);
                shown = spin;
            }

            Grid.RowDefinitions.Add(
                new RowDefinition { Height = GridLength.Auto });
            int row = Grid.RowDefinitions.Count - 1;

            // Check boxes carry their own label text, so they span both columns and get no
            // separate TextBlock.
            if (f.Kind == GenKind.Check)
            {
                Grid.SetColumnSpan(shown, 2);
                Grid.SetRow(shown, row);
            }
            else
            {
                var label = new TextBlock
                {
                    Text = f.Label,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 3, 16, 3),
                };
                Grid.SetRow(label, row);
                Grid.Children.Add(label);

                Grid.SetRow(shown, row);
                Grid.SetColumn(shown, 1);
                shown.HorizontalAlignment = HorizontalAlignment.Left;
            }

            Grid.Children.Add(shown);
            // The raw TextBox is stored rather than the spin wrapper, so Show, ApplyPresets and
            // TryRead can match on the control type.
            _inputs.Add((f, input));
        }
    }

    public Grid Grid { get; }

    /// <summary>The first text box, for giving it the initial focus.</summary>
    public TextBox? FirstTextBox =>
        _inputs.Select(i => i.Input).OfType<TextBox>().FirstOrDefault();

    /// <summary>
    /// Picks the control from the field kind. Every kind other than Choice and Check, such as
    /// Integer, gets a text box showing the value with up to three decimals in invariant culture,
    /// so 2.5 shows as 2.5 and 1/3 as 0.333.
    /// </summary>
    static FrameworkElement MakeInput(GenField f)
    {
        switch (f.Kind)
        {
            case GenKind.Choice:
                var combo = new ComboBox
                {
                    MinWidth = 100,
                    Margin = new Thickness(0, 2, 0, 2),
                };
                foreach (var option in f.Options)
                    combo.Items.Add(new ComboBoxItem { Content = option.Label });
                // For choice fields, Value holds the option index, and the cast truncates any
                // fraction.
                combo.SelectedIndex = (int)f.Value;
                return combo;

            case GenKind.Check:
                return new CheckBox
                {
                    Content = f.Label,
                    IsChecked = f.Value != 0,
                    Margin = new Thickness(0, 5, 0, 5),
                };

            default:
                return new TextBox
                {
                    Width = 90,
                    Margin = new Thickness(0, 2, 0, 2),
                    Text = f.Value.ToString("0.###", CultureInfo.InvariantCulture),
                };
        }
    }

    /// <summary>
    /// Keys missing from values leave their inputs unchanged, and keys with no matching field are
    /// ignored.
    /// </summary>
    public void Load(IReadOnlyDictionary<string, double> values)
    {
        _loading = true;
        try
        {
            foreach (var (f, input) in _inputs)
            {
                if (!values.TryGetValue(f.Key, out var v)) continue;
                Show(f, input, v);
            }
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Combo values are rounded and then clamped to the option range, so 7 with three options
    /// selects index 2 and -1 selects 0. Check boxes treat any nonzero value as checked.
    /// </summary>
    static void Show(GenField f, FrameworkElement input, double v)
    {
        switch (input)
        {
            case ComboBox combo:
                combo.SelectedIndex = Math.Clamp(
                    (int)Math.Round(v), 0, f.Options.Length - 1);
                break;
            case CheckBox check:
                check.IsChecked = v != 0;
                break;
            case TextBox text:
                text.Text = v.ToString("0.###", CultureInfo.InvariantCulture);
                break;
        }
    }

    /// <summary>
    /// Applies one choice's preset values to the other fields.
    /// </summary>
    void ApplyPresets(GenField changed, int optionIndex)
    {
        // SelectedIndex is -1 when nothing is selected, and there is no option to look up.
        if (optionIndex < 0) return;
        var table = _def.Presets?.Invoke(changed.Key, changed.Options[optionIndex].Value);
        if (table == null) return;

        foreach (var (f, input) in _inputs)
        {
            if (ReferenceEquals(f, changed)) continue;
            if (!table.TryGetValue(f.Key, out var value)) continue;

            switch (input)
            {
                case ComboBox combo when value is string s:
                    var i = Array.FindIndex(f.Options, o => o.Value == s);
                    if (i >= 0) combo.SelectedIndex = i;
                    break;
                case CheckBox check when value is bool b:
                    check.IsChecked = b;
                    break;
                case TextBox text when value is double d:
                    text.Text = d.ToString("0.###", CultureInfo.InvariantCulture);
                    break;
            }
        }
    }

    /// <summary>Reads the fields, or says what is wrong and where.</summary>
    public bool TryRead(
        out Dictionary<string, double> values, out string? error, out TextBox? focus)
    {
        // Checks fields in row order and stops at the first bad text box, returning its message
        // and the box to focus. In that case values holds only the fields read before it.
        values = [];
        error = null;
        focus = null;

        foreach (var (f, input) in _inputs)
        {
            double value;
            switch (input)
            {
                case ComboBox combo:
                    // A combo with no selection (-1) is read as option 0.
                    value = Math.Max(0, combo.SelectedIndex);
                    break;
                case CheckBox check:
                    value = check.IsChecked == true ? 1 : 0;
                    break;
                case TextBox text:
                    // With invariant culture and NumberStyles.Float, only a dot counts as the
                    // decimal point and thousands separators are rejected, so "1,5" fails to
                    // parse. NaN and infinity can parse but are refused here.
                    if (!double.TryParse(
                            text.Text.Trim(),
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out value) ||
                        double.IsNaN(value) || double.IsInfinity(value))
                    {
                        error = f.Label + ": enter a number.";
                        focus = text;
                        return false;
                    }
                    // Whole-number fields are rounded before the range check. With a maximum of
                    // 10, an entry of 10.4 becomes 10 and passes, while 10.6 becomes 11 and fails.
                    // Midpoints round to even, so 2.5 becomes 2.
                    if (f.Kind == GenKind.Integer) value = Math.Round(value);
                    if (value < f.Min || value > f.Max)
                    {
                        error = $"{f.Label} must be between " +
                            f.Min.ToString("0.###", CultureInfo.InvariantCulture) +
                            " and " +
                            f.Max.ToString("0.###", CultureInfo.InvariantCulture) + ".";
                        focus = text;
                        return false;
                    }
                    break;
                // Inputs of any other control type add nothing to values.
                default:
                    continue;
            }
            values[f.Key] = value;
        }
        return true;
    }
}

/// <summary>
/// Remembers each generator's last-used settings between sessions and between
/// designs, in a registry key next to the other lorveTra settings.
/// </summary>
public static class GenSettings
{
    /// <summary>
    /// Each generator gets a subkey named by its Id under this path in HKEY_CURRENT_USER, holding
    /// one string value per field key.
    /// </summary>
    const string KeyPath = @"Software\lorveTra\Generators";

    /// <summary>
    /// Overwrites field Values with the stored ones. A stored value is skipped, and the field keeps
    /// its current value, if it is not a string, does not parse, is not finite or lies outside the
    /// field's Min..Max.
    /// </summary>
    public static void Load(GenDef def)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath + @"\" + def.Id);
            if (key == null) return;
            foreach (var f in def.Fields)
            {
                // The seed field is never restored, and Save never stores it, so it keeps its
                // default every time.
                if (f.Key == "seed") continue;
                if (key.GetValue(f.Key) is not string s) continue;
                if (!double.TryParse(
                        s,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out double v)) continue;
                if (!double.IsFinite(v) || v < f.Min || v > f.Max) continue;
                f.Value = v;
            }
        }
        catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException
            or SecurityException)
        {
            // Settings are a convenience; a read failure means the dialog
            // opens with the shape's own defaults, same as a first run.
        }
    }

    public static void Save(GenDef def)
    {
        try
        {
            // CreateSubKey opens the key if it exists and creates it otherwise. The loop writes
            // the fields' Value properties, not the dialog's inputs, so entries are stored only
            // once they have been copied into the fields.
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath + @"\" + def.Id);
            foreach (var f in def.Fields)
            {
                if (f.Key == "seed") continue;
                key.SetValue(
                    f.Key,
                    f.Value.ToString("R", CultureInfo.InvariantCulture),
                    RegistryValueKind.String);
            }
        }
        catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException
            or SecurityException)
        {
            // Generating still works when settings cannot be saved.
        }
    }
}
