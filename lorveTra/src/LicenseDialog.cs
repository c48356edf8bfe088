/*
 * Builds a fixed-size window in code that shows the licence state reported by LicenseManager. It
 * lets the user activate a key, deactivate this computer or open the purchase page. Refresh
 * rewrites the status texts and swaps between the key entry panel and the deactivate panel.
 * Refresh runs at construction, after each action, and after the verification that Loaded starts
 * when NeedsVerification is set. Both actions go through RunAsync, which locks the inputs during
 * the request and shows the returned message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace lorveTra;

/// <summary>
/// Shows the trial or license state, accepts a key, and lets this computer give its activation
/// back.
/// </summary>
public sealed class LicenseDialog : Window
{
    private const string BuyUrl = LicenseConfig.PurchaseUrl;

    private readonly TextBlock _status;
    private readonly TextBlock _detail;
    private readonly TextBox _key;
    private readonly TextBlock _message;
    private readonly StackPanel _entryPanel;
    private readonly StackPanel _licensedPanel;
    private readonly Button _activate;
    private readonly Button _deactivate;

    public LicenseDialog(Window owner)
    {
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Title = "License";
        // TitleBar.Apply runs at SourceInitialized, once the window has a native handle.
        SourceInitialized += (_, _) => TitleBar.Apply(this, dark: true);
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = (System.Windows.Media.Brush)Application.Current.Resources["PanelBrush"];
        Foreground = (System.Windows.Media.Brush)Application.Current.Resources["TextBrush"];

        _status = new TextBlock { FontSize = 16, FontWeight = System.Windows.FontWeights.SemiBold };
        _detail = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        var entry = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        entry.Children.Add(new TextBlock { Text = "License key" });
        _key = new TextBox { Margin = new Thickness(0, 6, 0, 0) };
        entry.Children.Add(_key);
        _activate = new Button
        {
            Content = "Activate", IsDefault = true, MinWidth = 100,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0),
        };
        entry.Children.Add(_activate);
        _entryPanel = entry;

        _licensedPanel = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        _deactivate = new Button
        {
            Content = "Deactivate this computer", MinWidth = 100,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        _licensedPanel.Children.Add(_deactivate);

        _message = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };

        var close = new Button { Content = "Close", IsCancel = true, MinWidth = 84 };
        var bottom = new DockPanel { Margin = new Thickness(0, 16, 0, 0), LastChildFill = false };
        // The buy button is added only when BuyUrl is non-empty; with UseShellExecute the shell
        // opens the address in the default handler.
        if (BuyUrl.Length > 0)
        {
            var buy = new Button { Content = "Buy lorveTra", MinWidth = 120 };
            buy.Click += (_, _) => System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(BuyUrl) { UseShellExecute = true });
            DockPanel.SetDock(buy, System.Windows.Controls.Dock.Left);
            bottom.Children.Add(buy);
        }
        DockPanel.SetDock(close, System.Windows.Controls.Dock.Right);
        bottom.Children.Add(close);

        var stack = new StackPanel { Margin = new Thickness(18, 16, 18, 16), Width = 400 };
        stack.Children.Add(_status);
        stack.Children.Add(_detail);
        stack.Children.Add(_entryPanel);
        stack.Children.Add(_licensedPanel);
        stack.Children.Add(_message);
        stack.Children.Add(bottom);
        Content = stack;

        // The key text is read at click time, not when the window opens.
        _activate.Click += async (_, _) => await RunAsync("Activating...",
            () => LicenseManager.ActivateAsync(_key.Text));
        _deactivate.Click += async (_, _) =>
        {
            // Nothing is sent unless the user confirms.
            if (!MessageDialog.Confirm(this,
                "Deactivate this computer? Saving and exporting will turn off here until you activate again.",
                "lorveTra")) return;
            await RunAsync("Deactivating...", LicenseManager.DeactivateAsync);
        };

        Refresh();
        Loaded += async (_, _) =>
        {
            // The entry panel's visibility has already been set by the Refresh call in the
            // constructor.
            if (_entryPanel.Visibility == Visibility.Visible) _key.Focus();
            if (LicenseManager.NeedsVerification)
            {
                // The window stays usable while verification runs, and the Refresh after it picks
                // up any new status.
                await LicenseManager.RefreshAsync();
                Refresh();
            }
        };
    }

    private async System.Threading.Tasks.Task RunAsync(string progress,
        Func<System.Threading.Tasks.Task<LicenseResult>> action)
    {
        // Disabling all three inputs stops a second click from starting another request; finally
        // re-enables them even if the action throws.
        _activate.IsEnabled = _deactivate.IsEnabled = _key.IsEnabled = false;
        ShowMessage(progress, error: false);
        try
        {
            var result = await action();
            Refresh();
            ShowMessage(result.Message, error: !result.Ok);
            // The key is cleared only on success, so a rejected key stays in the box to correct.
            if (result.Ok) _key.Clear();
        }
        finally
        {
            _activate.IsEnabled = _deactivate.IsEnabled = _key.IsEnabled = true;
        }
    }

    private void ShowMessage(string text, bool error)
    {
        _message.Text = text;
        // Failures show in red; progress and success messages use the theme text brush.
        _message.Foreground = error ? Brushes.IndianRed : (System.Windows.Media.Brush)Application.Current.Resources["TextBrush"];
    }

    private void Refresh()
    {
        var status = LicenseManager.Status;
        // The panels follow whether a key is stored, not Status. A stored key whose status has
        // dropped to demo still shows the deactivate panel instead of the entry box.
        bool licensed = LicenseManager.MaskedKey != null;
        // Exactly one day left uses the singular.
        _status.Text = status switch
        {
            LicenseStatus.Trial => LicenseManager.TrialDaysLeft == 1
                ? "Trial: 1 day left"
                : $"Trial: {LicenseManager.TrialDaysLeft} days left",
            LicenseStatus.Licensed => "Licensed",
            _ => "Demo mode",
        };
        // For any status other than trial or licensed, NeedsVerification picks between the
        // unverified-licence text and the ended-trial text.
        _detail.Text = status switch
        {
            LicenseStatus.Trial => "Everything is unlocked during the trial, including saving and "
                                 + "exporting. Enter a license key any time to keep it unlocked.",
            LicenseStatus.Licensed => $"Thank you for buying lorveTra. Key {LicenseManager.MaskedKey} "
                                    + "is active on this computer. A key works on up to "
                                    + "3 computers.",
            _ => LicenseManager.NeedsVerification
                ? "lorveTra could not verify your license for more than 14 "
                  + "days. Connect to the internet and it will unlock again."
                : "The trial has ended. You can still open and edit designs, but saving and exporting "
                  + "are turned off until you enter a license key.",
        };
        _entryPanel.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        _licensedPanel.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
    }
}
