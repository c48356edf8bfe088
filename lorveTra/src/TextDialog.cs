namespace lorveTra;

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

// Asks for everything a text shape is built from: the text, its font, bold and italic, the
// alignment of its lines, the cap height and the thickness in millimetres.
public sealed class TextDialog : Window
{
    private TextOptions? _result;

    private TextDialog(Window owner, TextOptions? current)
    {
        MessageDialog.Dress(this, owner, current == null ? "Add Text" : "Edit Text");

        // A new text starts in the system's own message font, left aligned, 10 mm high and 2 mm thick.
        var start = current ?? new TextOptions("", SystemFonts.MessageFontFamily.Source, false, false, TextAlign.Left, 10, 2);
        var text = new TextBox
        {
            Text = start.Text, MaxLength = TextShapes.MaxLength, AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, Height = 64, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        var font = new ComboBox { ItemsSource = TextShapes.FontNames(), SelectedItem = start.Font, MinWidth = 200 };
        var bold = new CheckBox { Content = "Bold", IsChecked = start.Bold, Margin = new Thickness(0, 5, 16, 5) };
        var italic = new CheckBox { Content = "Italic", IsChecked = start.Italic, Margin = new Thickness(0, 5, 0, 5) };
        var align = new ComboBox { ItemsSource = Enum.GetValues<TextAlign>(), SelectedItem = start.Align, MinWidth = 100 };
        var height = Number(start.Height);
        var thickness = Number(start.Thickness);
        var error = MessageDialog.ErrorLine();

        var styles = new StackPanel { Orientation = Orientation.Horizontal };
        styles.Children.Add(bold);
        styles.Children.Add(italic);
        var table = ScaleDialog.Table(("Font", font), ("Style", styles), ("Alignment", align),
            ("Letter height (mm)", height), ("Thickness (mm)", thickness));

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 84 };
        ok.Click += (_, _) =>
        {
            // Both sizes must be numbers above zero; the box at fault takes the focus.
            foreach (var (box, name) in new[] { (height, "Letter height"), (thickness, "Thickness") })
            {
                if (Read(box) > 0) continue;
                error.Text = name + ": enter a number above 0.";
                error.Visibility = Visibility.Visible;
                box.Focus();
                box.SelectAll();
                return;
            }
            _result = new TextOptions(text.Text, (string?)font.SelectedItem ?? start.Font, bold.IsChecked == true,
                italic.IsChecked == true, (TextAlign)align.SelectedItem, (float)Read(height), (float)Read(thickness));
            DialogResult = true;
        };
        var row = MessageDialog.OkCancel(ok);

        var panel = new StackPanel { Margin = new Thickness(20, 18, 20, 16), Width = 360 };
        panel.Children.Add(new TextBlock { Text = "Text" });
        panel.Children.Add(text);
        table.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(table);
        panel.Children.Add(error);
        panel.Children.Add(row);
        Content = panel;
        Loaded += (_, _) => { text.Focus(); text.SelectAll(); };
    }

    private static TextBox Number(float value) =>
        new() { Width = 90, Text = value.ToString("0.###", CultureInfo.InvariantCulture) };

    // NaN when the box holds no finite number.
    private static double Read(TextBox box) =>
        double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && double.IsFinite(v)
            ? v : double.NaN;

    // The new options, or null when the dialog is cancelled.
    public static TextOptions? Ask(Window owner, TextOptions? current = null)
    {
        var dialog = new TextDialog(owner, current);
        dialog.ShowDialog();
        return dialog._result;
    }
}
