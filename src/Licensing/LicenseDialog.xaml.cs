/*
 * Shows the current license state in a WPF window and runs trial, activation, check-in and
 * deactivation against the supplied license. Render rebuilds every heading, message, button label
 * and visibility from the license's properties and the dialog's own status text. Handlers
 * therefore set status and call Render instead of editing controls directly. Run wraps each async
 * operation: it disables the window, shows a progress message, then either closes or reports the
 * outcome. A non-null previewKey switches to simulation, where checkout shows a sample key and
 * successful actions leave the dialog open. Closing is refused while the license reports an
 * operation in progress.
 */
using System.Diagnostics;
using System.Windows;

namespace TechKit.Licensing;

public partial class LicenseDialog : Window {
    readonly ITechnicianLicense license;
    readonly string? reminder;
    readonly string? previewKey;
    /// <summary>
    /// The dialog's own message; Render shows it in preference to license.LastError.
    /// </summary>
    string? status;
    readonly bool usbSetup;

    internal LicenseDialog(Window? owner, ITechnicianLicense license,
                           string? reminder = null, string? previewKey = null, bool usbSetup = false) {
        InitializeComponent();
        if (owner is null) { WindowStartupLocation = WindowStartupLocation.CenterScreen; }
        else { Owner = owner; }
        this.license = license;
        this.usbSetup = usbSetup;
        this.reminder = reminder;
        this.previewKey = previewKey;
        if (previewKey is not null) {
            Title += " (preview)";
            ShowInTaskbar = true;
        }
        Render();
        // A copy that cannot run and is due a heartbeat checks in as soon as the window loads, and
        // closes if that succeeds.
        if (!license.CanRun && license.HeartbeatDue) {
            Loaded += async (_, _) => await Run(license.CheckIn, true);
        }
    }

    /// <summary>
    /// Only a grant of kind "paid" counts as paid. Any other kind, such as a trial, takes the
    /// unpaid branches of the switch.
    /// </summary>
    void Render() {
        bool paid = license.Grant?.Kind == "paid";
        bool canRun = license.CanRun;
        (Heading.Text, Description.Text) = (paid, canRun, isRejected: license.IsRejected) switch {
            (true, true, _) => (
                "TechKit is activated",
                "This copy can work offline until " + (license.Grant?.ExpiresAt.ToLocalTime()
                                                      .ToString("d MMM yyyy, h:mm tt") ?? "") + "."
            ),
            (true, _, isRejected: true) => (
                "License needs attention",
                license.CanActivate
                    ? "This activation is no longer valid. Enter a valid key or retry if it has been restored."
                    : "This activation is no longer valid. Refresh the license from your installed copy or retry if it has been restored."
            ),
            (true, _, _) => (
                "License check-in required",
                !license.CanActivate
                    ? "Check the licence on your installed copy, then use Update / Clone TechKit to refresh this USB."
                : !license.CanCheckIn
                    ? "Enter the key from your licence email to refresh this installation."
                    : "Connect to the internet and retry the license check to continue."
            ),
            (false, true, _) => (
                "TechKit trial",
                "Your trial ends on " + (license.Grant?.ExpiresAt.ToLocalTime()
                                         .ToString("d MMM yyyy, h:mm tt") ?? "") + ". Buy TechKit to keep using it after the trial."
            ),
            (false, _, _) when license.Grant is not null => (
                "Your TechKit trial has ended",
                license.CanActivate
                    ? "Buy TechKit or enter your license key to continue."
                    : "Activate TechKit on your installed copy, then use Update / Clone TechKit to refresh this USB."
            ),
            _ => license.CanStartTrial
                ? ("Welcome to TechKit", "Start a 30-day trial with no payment details, or enter the key from your licence email.")
                : ("Activate TechKit", "Enter the separately issued key for this edition. Sync to USB preserves an existing USB activation and never copies Desktop credentials.")
        };

        // These overrides apply after the switch: a clock problem replaces both heading and
        // description, while the reminders replace only the heading.
        if (license.ClockNeedsCheck) {
            Heading.Text = "Check this PC’s date and time";
            Description.Text = "The Windows clock is earlier than the date on the TechKit license.";
        } else if (reminder == "trial-week") {
            Heading.Text = "Your TechKit trial ends soon";
        } else if (reminder == "trial-final") {
            Heading.Text = "Your TechKit trial is in its final 24 hours";
        } else if (reminder == "paid-check-in") {
            Heading.Text = "TechKit needs an online check soon";
        }
        EditionDetail.Text = $"{license.Edition} edition. {license.IdentityDetail}";
        DeactivateButton.Visibility = license.CanDeactivate ? Visibility.Visible : Visibility.Collapsed;

        Status.Text = status ?? license.LastError ?? "";
        TrialButton.Visibility = license.CanStartTrial ? Visibility.Visible : Visibility.Collapsed;
        CheckButton.Visibility = license.CanCheckIn ? Visibility.Visible : Visibility.Collapsed;
        // "Retry" appears whenever the copy cannot run or the last operation left an error.
        CheckButton.Content = !canRun || license.LastError is not null ? "Retry" : "Check now";
        // Key entry appears when activation is possible and either the copy is not a running paid
        // one or check-in is unavailable. For example, a running paid copy with CanCheckIn false
        // still shows the key box.
        KeyPanel.Visibility = ActivateButton.Visibility =
            (license.CanActivate && (!(paid && canRun) || !license.CanCheckIn)) ? Visibility.Visible : Visibility.Collapsed;
        // Buy is hidden only for a paid copy that can run and is not rejected.
        BuyButton.Visibility = (paid && canRun) && !license.IsRejected ? Visibility.Collapsed : Visibility.Visible;
        CloseButton.Content = usbSetup ? "Finish sync" : canRun ? "Close" : "Exit TechKit";
    }

    async void StartTrial_Click(object sender, RoutedEventArgs e) => await Run(license.StartTrial, true);

    async void Activate_Click(object sender, RoutedEventArgs e) {
        string key = KeyBox.Password.Trim();
        // An empty or whitespace-only key shows a prompt without contacting the service.
        if (key.Length == 0) {
            status = "Enter the license key from your TechKit licence email.";
            Render();
            return;
        }
        await Run(() => license.Activate(key), true);
    }

    async void Deactivate_Click(object sender, RoutedEventArgs e) {
        if (App.Shell.TechKitMessageDialog.Show(this, "Deactivate this PC",
                                                "Release the Desktop slot and deactivate this PC?",
                                                "You will need to activate again to use Desktop here.",
                                                MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
            // The dialog stays open after deactivation so the new state can be shown.
            await Run(license.Deactivate, false);
        }
    }

    /// <summary>
    /// Whether to close is decided from CanRun at click time, before the check-in runs.
    /// </summary>
    async void Check_Click(object sender, RoutedEventArgs e) => await Run(license.CheckIn, !license.CanRun);

    async Task Run(Func<Task> action, bool closeOnSuccess) {
        // A second operation is ignored while the license reports one still in progress.
        if (license.IsWorking) { return; }
        status = "Contacting the licensing service…";
        IsEnabled = false;
        Render();
        try {
            await action();
            // Success means no LastError and a license that can run. Any other outcome leaves
            // LastError, or null, as the shown status.
            status = license.LastError;
            if (status is null && license.CanRun) {
                // The return still passes through the finally block below.
                if (closeOnSuccess && previewKey is null) { Close(); return; }
                status = previewKey is not null ? "Simulated successfully."
                       : "License check complete.";
            }
        } finally {
            // Runs whether the action completes or throws, so the window is re-enabled and redrawn
            // either way.
            IsEnabled = true;
            Render();
        }
    }

    void Buy_Click(object sender, RoutedEventArgs e) {
        // In preview mode the checkout button shows the sample key instead of opening a browser.
        if (previewKey is not null) {
            status = $"Checkout preview. Enter this sample key to simulate a purchase: {previewKey}";
            Render();
            return;
        }
        try {
            // UseShellExecute lets Windows open the URL in the default browser. A Win32Exception
            // from that launch is reported in the status line.
            Process.Start(new ProcessStartInfo(license.CheckoutUrl.AbsoluteUri) { UseShellExecute = true });
        } catch (System.ComponentModel.Win32Exception) {
            status = "Windows could not open the checkout page in your browser.";
            Render();
        }
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
        // Cancels any close, including the Close button and Close() in Run, while the license
        // reports work in progress.
        e.Cancel = license.IsWorking;
        base.OnClosing(e);
    }
}
