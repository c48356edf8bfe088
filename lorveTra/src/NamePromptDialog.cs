namespace lorveTra;

using System;
using System.Windows;
using System.Windows.Controls;

// Asks for one name: a prompt, a text box filled with a suggestion, OK and Cancel.
public sealed class NamePromptDialog : Window
{
    private readonly TextBox _name;

    private NamePromptDialog(Window owner, string title, string prompt, string initial)
    {
        MessageDialog.Dress(this, owner, title);

        var panel = new StackPanel { Margin = new Thickness(20, 18, 20, 16), Width = 320 };
        panel.Children.Add(new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap });
        _name = new TextBox { Text = initial, Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(_name);
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 84 };
        // A blank name is not offered back.
        _name.TextChanged += (_, _) => ok.IsEnabled = _name.Text.Trim().Length > 0;
        ok.Click += (_, _) => DialogResult = true;
        panel.Children.Add(MessageDialog.OkCancel(ok));
        Content = panel;
        Loaded += (_, _) => { _name.Focus(); _name.SelectAll(); };
    }

    // The trimmed name, or null when the dialog is cancelled.
    public static string? Ask(Window owner, string title, string prompt, string initial)
    {
        var dialog = new NamePromptDialog(owner, title, prompt, initial);
        return dialog.ShowDialog() == true ? dialog._name.Text.Trim() : null;
    }
}
