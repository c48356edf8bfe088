namespace lorveTra;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

// A generator's fields in a dialog of their own: OK (named by the caller) closes it only when every
// field reads and the generator's own check passes. The values are then the generator's new
// starting values and are handed back as Values.
public sealed class GeneratorDialog : Window
{
    // Until OK, the values the fields started from.
    public GenValues Values { get; private set; }

    public GeneratorDialog(GenDef def, Window owner, string okText)
    {
        MessageDialog.Dress(this, owner, def.Title);
        Values = new GenValues(def.Fields);

        var inputs = new GenInputs(def);
        var error = MessageDialog.ErrorLine();
        void ShowError(string message)
        {
            error.Text = message;
            error.Visibility = Visibility.Visible;
        }

        var ok = new Button { Content = okText, IsDefault = true, MinWidth = 84 };
        ok.Click += (_, _) =>
        {
            if (!inputs.TryRead(out var values, out var message, out var box))
            {
                ShowError(message!);
                box?.Focus();
                box?.SelectAll();
                return;
            }
            var genValues = new GenValues(def.Fields, values);
            if (def.Validate(genValues) is { } invalid)
            {
                ShowError(invalid);
                return;
            }
            // The next dialog for this generator opens with these values; the seed keeps its own.
            foreach (var f in def.Fields) if (f.Key != "seed") f.Value = values[f.Key];
            Values = genValues;
            DialogResult = true;
        };
        var row = MessageDialog.OkCancel(ok);

        var panel = new StackPanel { Margin = new Thickness(20, 18, 20, 16), MinWidth = 320 };
        // Long generators scroll rather than outgrow the screen.
        panel.Children.Add(new ScrollViewer
        {
            Content = inputs.Grid, MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        panel.Children.Add(error);
        panel.Children.Add(row);
        Content = panel;
        Loaded += (_, _) => { inputs.FirstTextBox?.Focus(); inputs.FirstTextBox?.SelectAll(); };
    }
}
