namespace lorveTra;

using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

// The About box: the horizontal logo plus version, company line, and a
// button that opens the website.
public sealed class AboutDialog : Window
{
    public AboutDialog(Window owner, string version)
    {
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Title = "About lorveTra";
        // SourceInitialized fires after the Win32 handle is created, so TitleBar.Apply runs only
        // once there is a native window to act on.
        SourceInitialized += (_, _) => TitleBar.Apply(this, true);
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Colours come from whatever the application-wide PanelBrush and TextBrush resources hold
        // when the dialog is built.
        Background = (System.Windows.Media.Brush)Application.Current.Resources["PanelBrush"];
        Foreground = (System.Windows.Media.Brush)Application.Current.Resources["TextBrush"];

        // The fixed 420 width makes the description wrap, and SizeToContent then sizes the window
        // around this stack.
        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 18), Width = 420 };
        string logo = Path.Combine(AppContext.BaseDirectory, "images", "lorvetra_horizontal.png");
        // The logo is optional: if the file is missing the dialog simply shows without it.
        if (File.Exists(logo))
        {
            var source = new BitmapImage();
            source.BeginInit();
            source.UriSource = new Uri(logo);
            // OnLoad decodes the whole image during EndInit and releases the file, so it is not
            // held open while the dialog is up.
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.EndInit();
            panel.Children.Add(new Image
            {
                Source = source,
                Width = 300,
                HorizontalAlignment = HorizontalAlignment.Center
            });
        }

        panel.Children.Add(new TextBlock
        {
            Text = $"Version {version}",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "lorveTra is a 3D design program for model railroaders and miniature builders. " +
                   "Build structures, scenery and detail parts from parametric generators, shape " +
                   "them with the sculpt and texture tools, resize them to any model scale, and " +
                   "export them for 3D printing.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 14, 0, 0)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Created by AlraDor, LLC",
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0)
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"© {DateTime.Now.Year} AlraDor, LLC. All rights reserved.",
            HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = 0.75,
            Margin = new Thickness(0, 4, 0, 0)
        });

        var website = new Button { Content = "cad-app.example", MinWidth = 110 };
        // UseShellExecute must be true for a URL to open in the default browser; without it
        // Process.Start tries to run the string as an executable.
        website.Click += (_, _) => Process.Start(new ProcessStartInfo("https://cad-app.example")
        {
            UseShellExecute = true
        });
        // There is no Click handler: IsCancel makes a click or Esc close a window opened with
        // ShowDialog, and IsDefault routes Enter to this same button.
        var close = new Button { Content = "Close", IsDefault = true, IsCancel = true, MinWidth = 84 };

        // With LastChildFill off, the close button keeps its own width at the right edge instead
        // of stretching over the space the website button leaves.
        var buttons = new DockPanel { Margin = new Thickness(0, 18, 0, 0), LastChildFill = false };
        DockPanel.SetDock(website, Dock.Left);
        DockPanel.SetDock(close, Dock.Right);
        buttons.Children.Add(website);
        buttons.Children.Add(close);
        panel.Children.Add(buttons);

        Content = panel;
    }
}
