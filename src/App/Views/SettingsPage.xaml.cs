/*
 * Code-behind for the settings page, where the AI evidence review API key is chosen, saved and
 * removed through a credential store. Each time the page is shown or hidden the key box is
 * cleared, and showing it reloads the saved provider, workspace and status. Save and remove both
 * refresh the display and tell the shell view model to recheck evidence review availability. Store
 * errors become status text instead of exceptions, and the licence button defers to the main
 * window.
 */
using System.Windows;
using System.Windows.Controls;
using TechKit.App.EvidenceReview;
using TechKit.App.Shell;

namespace TechKit.App.Views;

public partial class SettingsPage : UserControl
{
    private readonly EvidenceReviewCredentialStore credentialStore = new();
    public SettingsPage()
    {
        InitializeComponent();
        ProviderBox.ItemsSource = Enum.GetValues<EvidenceReviewProvider>();
        ProviderBox.SelectionChanged += (_, _) => UpdateProviderFields();
        // The typed key is cleared on both showing and hiding, so it never stays in the box
        // between visits.
        IsVisibleChanged += (_, _) =>
        {
            ApiKeyBox.Clear();
            if (IsVisible) RefreshSavedKey();
        };
    }

    /// <summary>
    /// Does nothing when the page is not hosted in a MainWindow.
    /// </summary>
    private async void License_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow window) await window.OpenLicenseSettings();
    }

    /// <summary>
    /// Switching provider clears any typed key; the Claude choice shows the workspace fields and
    /// points the key link at that provider's page.
    /// </summary>
    private void UpdateProviderFields()
    {
        ApiKeyBox.Clear();
        var claude = ProviderBox.SelectedItem is EvidenceReviewProvider.Claude;
        ClaudeWorkspaceFields.Visibility = claude ? Visibility.Visible : Visibility.Collapsed;
        ProviderKeyLink.NavigateUri = claude
            ? new Uri("https://platform.claude.com/settings/keys")
            : new Uri("https://platform.openai.com/api-keys");
        ProviderKeyLinkText.Text = claude ? "Claude Console" : "OpenAI developer platform";
    }

    /// <summary>
    /// Resets to OpenAI before loading, so a missing credential leaves the default provider
    /// selected.
    /// </summary>
    private void RefreshSavedKey()
    {
        WorkspaceBox.Clear();
        // Changing the selection fires SelectionChanged, which runs UpdateProviderFields and
        // clears the key box again.
        ProviderBox.SelectedItem = EvidenceReviewProvider.OpenAI;
        try
        {
            var saved = credentialStore.Load();
            RemoveKeyButton.IsEnabled = saved is not null;
            if (saved is null) { KeyStatus.Text = "No API key saved."; return; }
            ProviderBox.SelectedItem = saved.Provider;
            WorkspaceBox.Text = saved.WorkspaceId;
            KeyStatus.Text = $"{saved.Provider} API key saved.";
        }
        catch (InvalidOperationException exception)
        {
            // An unreadable saved credential still enables Remove so it can be deleted.
            RemoveKeyButton.IsEnabled = true;
            KeyStatus.Text = exception.Message;
        }
    }

    private void SaveKey_Click(object sender, RoutedEventArgs e)
    {
        // Returns without saving when no provider is selected.
        if (ProviderBox.SelectedItem is not EvidenceReviewProvider provider) return;
        try
        {
            credentialStore.Save(provider, ApiKeyBox.Password, WorkspaceBox.Text);
            RefreshAfterCredentialChange();
        }
        catch (InvalidOperationException exception) { KeyStatus.Text = exception.Message; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException)
        {
            // Storage and encryption failures get one generic message; validation messages from
            // the store are shown as they are.
            KeyStatus.Text = "Windows could not save the API key for this account.";
        }
    }

    private void RemoveKey_Click(object sender, RoutedEventArgs e)
    {
        // Only an explicit Yes proceeds to removal.
        if (TechKitMessageDialog.Show(Window.GetWindow(this), "AI Evidence Review", "Remove the saved API key?",
            "You will need to enter a key again before sending evidence.", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;
        try
        {
            credentialStore.Remove();
            RefreshAfterCredentialChange();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            KeyStatus.Text = "Windows could not remove the saved API key.";
        }
    }

    private void RefreshAfterCredentialChange()
    {
        ApiKeyBox.Clear();
        RefreshSavedKey();
        // The shell model is refreshed only when it is the page's DataContext.
        if (DataContext is ShellViewModel model) model.RefreshEvidenceReviewAvailability();
    }

    private void ProviderKeyLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Handled is set first so the Hyperlink does not navigate even if starting the browser
        // fails.
        e.Handled = true;
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            KeyStatus.Text = "Windows could not open the provider's API key page.";
        }
    }
}
