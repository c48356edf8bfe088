/*
 * Shows the license state reported by LicenseManager and lets the user activate or deactivate a
 * key. The constructor builds a fixed layout once. Refresh rewrites the status texts and switches
 * between the key-entry panel and the licensed panel. RunAsync wraps each activation or
 * deactivation call, locking the controls while it runs and showing its result. When the window
 * loads and LicenseManager needs verification, it refreshes the license state and redraws.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace lorveTra;

/// <summary>
/// Where the trial stands and where to enter a license key.
/// </summary>
public sealed class LicenseDialog : Window
{
    readonly TextBlock _status;
    readonly TextBlock _detail;
    readonly TextBox _key;
    readonly TextBlock _message;
    readonly StackPanel _entryPanel;
    readonly StackPanel _licensedPanel;
    readonly Button _activate;
    readonly Button _deactivate;

    public LicenseDialog(Window owner)
    {
        _status = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
        };
        _detail = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        };
        _key = new TextBox { Margin = new Thickness(0, 6, 0, 0) };
        _message = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
        };

        _entryPanel = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        _entryPanel.Children.Add(new TextBlock { Text = "License key" });
        _entryPanel.Children.Add(_key);
        // IsDefault makes Enter in the key box press Activate.
        _activate = new Button
        {
            Content = "Activate",
            IsDefault = true,
            MinWidth = 100,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 0),
        };
        _entryPanel.Children.Add(_activate);

        _licensedPanel = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        _deactivate = new Button
        {
            Content = "Deactivate this computer",
            MinWidth = 100,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        _licensedPanel.Children.Add(_deactivate);

        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Title = "License";
        // Runs on SourceInitialized, which is raised once the native window handle exists.
        SourceInitialized += (_, _) => TitleBar.Apply(this, true);
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = (Brush)Application.Current.Resources["PanelBrush"];
        Foreground = (Brush)Application.Current.Resources["TextBrush"];

        // IsCancel lets Escape close the dialog.
        var close = new Button
        {
            Content = "Close",
            IsCancel = true,
            MinWidth = 84,
        };
        // With LastChildFill off, Close keeps its own width at the right edge instead of
        // stretching across the free space.
        var bottom = new DockPanel
        {
            Margin = new Thickness(0, 16, 0, 0),
            LastChildFill = false,
        };
        // The Buy button is added only when BuyUrl is non-empty. It opens the URL through the
        // shell, so it goes to the default handler for that address.
        if (LicenseManager.BuyUrl.Length > 0)
        {
            var buy = new Button { Content = "Buy lorveTra", MinWidth = 120 };
            buy.Click += (_, _) => Process.Start(
                new ProcessStartInfo(LicenseManager.BuyUrl) { UseShellExecute = true });
            DockPanel.SetDock(buy, Dock.Left);
            bottom.Children.Add(buy);
        }
        DockPanel.SetDock(close, Dock.Right);
        bottom.Children.Add(close);

        var panel = new StackPanel
        {
            Margin = new Thickness(18, 16, 18, 16),
            Width = 400,
        };
        panel.Children.Add(_status);
        panel.Children.Add(_detail);
        panel.Children.Add(_entryPanel);
        panel.Children.Add(_licensedPanel);
        panel.Children.Add(_message);
        panel.Children.Add(bottom);
        Content = panel;

        _activate.Click += async (_, _) => await RunAsync(
            "Activating...", () => LicenseManager.ActivateAsync(_key.Text));

        _deactivate.Click += async (_, _) =>
        {
            // Deactivation asks first; declining leaves the license untouched and all controls
            // enabled.
            if (!MessageDialog.Confirm(
                    this,
                    "Deactivate this computer? Saving and exporting will turn off " +
                    "here until you activate again.",
                    "lorveTra"))
                return;
            await RunAsync("Deactivating...", LicenseManager.DeactivateAsync);
        };

        // Runs before the window is shown, so the first layout already shows the right panel.
        Refresh();

        // The key box gets focus only when the entry panel is showing. When verification is
        // needed, the status from the current state is shown first and redrawn once RefreshAsync
        // completes.
        Loaded += async (_, _) =>
        {
            if (_entryPanel.Visibility == Visibility.Visible)
                _key.Focus();
            if (LicenseManager.NeedsVerification)
            {
                await LicenseManager.RefreshAsync();
                Refresh();
            }
        };
    }

    /// <summary>
    /// Disables Activate, Deactivate and the key box while the action runs, so a second request
    /// cannot start, and re-enables them in finally even if the action throws. Refresh runs before
    /// the result message, so the panels already match the new state when the message appears. The
    /// key text is cleared only on success, so a rejected key stays in the box for editing.
    /// </summary>
    async Task RunAsync(string progress, Func<Task<LicenseResult>> action)
    {
        _activate.IsEnabled = _deactivate.IsEnabled = _key.IsEnabled = false;
        ShowMessage(progress, error: false);
        try
        {
            var result = await action();
            Refresh();
            ShowMessage(result.Message, result.Ok is false);
            if (result.Ok) _key.Clear();
        }
        finally
        {
            _activate.IsEnabled = _deactivate.IsEnabled = _key.IsEnabled = true;
        }
    }

    void ShowMessage(string text, bool error)
    {
        _message.Text = text;
        _message.Foreground = error
            ? Brushes.IndianRed
            : (Brush)Application.Current.Resources["TextBrush"];
    }

    /// <summary>
    /// Which panel shows depends on whether MaskedKey is set, not on Status. Any status other than
    /// Trial or Licensed reads as demo mode, and its detail text depends on NeedsVerification.
    /// </summary>
    void Refresh()
    {
        var status = LicenseManager.Status;
        bool licensed = LicenseManager.MaskedKey != null;

        _status.Text = status switch
        {
            LicenseStatus.Trial => LicenseManager.TrialDaysLeft == 1
                ? "Trial: 1 day left"
                : $"Trial: {LicenseManager.TrialDaysLeft} days left",
            LicenseStatus.Licensed => "Licensed",
            _ => "Demo mode",
        };
        _detail.Text = status switch
        {
            LicenseStatus.Trial =>
                "Everything is unlocked during the trial, including saving and " +
                "exporting. Enter a license key any time to keep it unlocked.",
            LicenseStatus.Licensed =>
                $"Thank you for buying lorveTra. Key {LicenseManager.MaskedKey} is " +
                $"active on this computer. A key works on up to " +
                $"{3} computers.",
            _ => LicenseManager.NeedsVerification
                ? $"lorveTra could not verify your license for more than " +
                  $"{14} days. Connect to the internet " +
                  $"and it will unlock again."
                : "The trial has ended. You can still open and edit designs, but " +
                  "saving and exporting are turned off until you enter a license key.",
        };
        _entryPanel.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        _licensedPanel.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
    }
}
