namespace lorveTra;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

// The program's message box: a text and a row of buttons, in the theme's colours and with the
// dark title bar of the other dialogs.
public sealed class MessageDialog : Window
{
    private int _choice = -1;

    private MessageDialog(Window owner, string text, string title, string[] buttons)
    {
        Dress(this, owner, title);

        var panel = new StackPanel { Margin = new Thickness(20, 18, 20, 16), MaxWidth = 460 };
        panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        var row = ButtonRow();
        for (int i = 0; i < buttons.Length; i++)
        {
            int index = i;
            // The first button takes Enter; the last one of several takes Esc.
            var button = new Button
            {
                Content = buttons[i], MinWidth = 84, Margin = new Thickness(8, 0, 0, 0),
                IsDefault = i == 0, IsCancel = buttons.Length > 1 && i == buttons.Length - 1
            };
            button.Click += (_, _) => { _choice = index; Close(); };
            row.Children.Add(button);
        }
        panel.Children.Add(row);
        Content = panel;
    }

    // The look every dialog built in code shares: centred on its owner, with the dark title bar,
    // sized to its content and in the theme's colours.
    internal static void Dress(Window dialog, Window owner, string title)
    {
        // Only a window that has been shown (it has a handle) can own a dialog; WPF throws
        // otherwise, e.g. for a failure reported while the main window is still being built.
        if (new WindowInteropHelper(owner).Handle != IntPtr.Zero) dialog.Owner = owner;
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        dialog.Title = title;
        dialog.SourceInitialized += (_, _) => TitleBar.Apply(dialog, true);
        dialog.SizeToContent = SizeToContent.WidthAndHeight;
        dialog.ResizeMode = ResizeMode.NoResize;
        dialog.ShowInTaskbar = false;
        dialog.Background = (System.Windows.Media.Brush)Application.Current.Resources["PanelBrush"];
        dialog.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["TextBrush"];
    }

    // A dialog's error line, hidden until there is an error to show.
    internal static TextBlock ErrorLine() => new()
    {
        Foreground = System.Windows.Media.Brushes.IndianRed, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed
    };

    // A row of buttons at the bottom right of a dialog.
    internal static StackPanel ButtonRow(params Button[] buttons)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        foreach (var button in buttons) row.Children.Add(button);
        return row;
    }

    // The given OK button and a Cancel button that closes the dialog.
    internal static StackPanel OkCancel(Button ok) =>
        ButtonRow(ok, new Button { Content = "Cancel", IsCancel = true, MinWidth = 84, Margin = new Thickness(8, 0, 0, 0) });

    public static void Show(Window owner, string text, string title = "lorveTra") => Choose(owner, text, title, "OK");

    public static bool Confirm(Window owner, string text, string title) => Choose(owner, text, title, "Yes", "No") == 0;

    // The index of the button clicked, or -1 when the window is closed without one.
    public static int Choose(Window owner, string text, string title, params string[] buttons)
    {
        var dialog = new MessageDialog(owner, text, title, buttons);
        dialog.ShowDialog();
        return dialog._choice;
    }
}
