namespace lorveTra;

using System;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

// Edits every preference AppSettings holds. The settings passed in are changed only on OK, and
// are then handed back as Result.
public sealed class SettingsDialog : Window
{
    public AppSettings? Result { get; private set; }

    public SettingsDialog(Window owner, AppSettings settings)
    {
        MessageDialog.Dress(this, owner, "Settings");

        var dark = new CheckBox { Content = "Dark theme", IsChecked = settings.DarkTheme, Margin = new Thickness(0, 5, 0, 5) };
        var snap = new ComboBox { ItemsSource = AppSettings.SnapSteps, SelectedItem = settings.SnapStep, MinWidth = 100 };
        var grid = new ComboBox { ItemsSource = AppSettings.GridSizes, SelectedItem = settings.GridSize, MinWidth = 100 };
        Vector3 shapeColor = settings.ShapeColor;
        var shape = Swatch(shapeColor);
        shape.Click += (_, _) => { if (Pick(shapeColor) is { } c) shape.Background = Fill(shapeColor = c); };
        var random = new CheckBox
        {
            Content = "Random shape colors", IsChecked = settings.RandomShapeColors, Margin = new Thickness(0, 5, 0, 5)
        };
        // Without a background of its own the viewport follows the theme.
        Vector3 backColor = settings.ViewportBackground ?? AppSettings.ThemeBackground(settings.DarkTheme);
        var back = Swatch(backColor);
        back.Click += (_, _) => { if (Pick(backColor) is { } c) back.Background = Fill(backColor = c); };
        var follow = new CheckBox
        {
            Content = "Viewport background follows the theme",
            IsChecked = settings.ViewportBackground == null, Margin = new Thickness(0, 5, 0, 5)
        };
        back.IsEnabled = follow.IsChecked != true;
        follow.Click += (_, _) => back.IsEnabled = follow.IsChecked != true;

        var table = ScaleDialog.Table(("Snap step (mm)", snap), ("Grid size (mm)", grid),
            ("Shape color", shape), ("Viewport background", back));

        var panel = new StackPanel { Margin = new Thickness(20, 18, 20, 16), MinWidth = 300 };
        panel.Children.Add(dark);
        panel.Children.Add(table);
        panel.Children.Add(random);
        panel.Children.Add(follow);
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 84 };
        ok.Click += (_, _) =>
        {
            settings.DarkTheme = dark.IsChecked == true;
            settings.SnapStep = (string)snap.SelectedItem;
            settings.GridSize = (int)grid.SelectedItem;
            settings.ShapeColor = shapeColor;
            settings.RandomShapeColors = random.IsChecked == true;
            settings.ViewportBackground = follow.IsChecked == true ? null : backColor;
            Result = settings;
            DialogResult = true;
        };
        panel.Children.Add(MessageDialog.OkCancel(ok));
        Content = panel;
    }

    private static Button Swatch(Vector3 color) =>
        new() { Width = 60, Height = 22, Background = Fill(color), ToolTip = "Click to choose a color" };

    private static SolidColorBrush Fill(Vector3 c) => new(Color.FromRgb(ToByte(c.X), ToByte(c.Y), ToByte(c.Z)));

    // The Windows color picker, owned by the active window (this dialog); null when cancelled.
    private static Vector3? Pick(Vector3 color)
    {
        using var dlg = new System.Windows.Forms.ColorDialog
        {
            FullOpen = true,
            AnyColor = true,
            Color = System.Drawing.Color.FromArgb(ToByte(color.X), ToByte(color.Y), ToByte(color.Z)),
        };
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            return null;
        return new Vector3(dlg.Color.R / 255f, dlg.Color.G / 255f, dlg.Color.B / 255f);
    }

    private static byte ToByte(float v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);
}
