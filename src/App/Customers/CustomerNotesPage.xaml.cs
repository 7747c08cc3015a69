/*
 * Provides the WPF page where a technician picks a customer folder, writes notes, browses past
 * notes and device reports, and captures a device snapshot. When the page becomes visible it
 * builds a CustomerFiles store on the shell's toolkit root and reloads the customer list,
 * reselecting the previous customer by a case-insensitive name match. Selecting a customer fills
 * the history, report list and device suggestions, and clears the draft fields only when the name
 * actually changes. Handlers route work through Run, which shows listed file-related exceptions in
 * the status line instead of throwing.
 */
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TechKit.App.Shell;

namespace TechKit.App.Customers;

public partial class CustomerNotesPage : UserControl
{
    /// <summary>
    /// Null until OpenToolkit runs; CustomerChanged and Capture check it before using the store.
    /// </summary>
    private CustomerFiles files;
    /// <summary>
    /// Name of the selected customer, or null; it survives OpenToolkit so the same customer is
    /// reselected if still listed.
    /// </summary>
    private string current;
    /// <summary>
    /// Set while code changes CustomerBox itself, so CustomerChanged ignores those selection
    /// events.
    /// </summary>
    private bool refreshing;

    /// <summary>
    /// The Device box is not counted, so a device name alone is never treated as an unsaved note.
    /// </summary>
    internal bool HasDraft => new[] { Issue.Text, Work.Text, FollowUp.Text }.Any(value => !string.IsNullOrWhiteSpace(value));
    public CustomerNotesPage() => InitializeComponent();

    private void PageVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible && DataContext is ShellViewModel shell)
            OpenToolkit(shell.ToolkitRootPath);
    }

    /// <summary>
    /// Each call replaces the store with one on the given root, then reloads the list through Run
    /// so listing errors reach the status line.
    /// </summary>
    internal void OpenToolkit(string root)
    {
        files = new CustomerFiles(root);
        Run(() => ReloadCustomers(current));
    }

    private void ReloadCustomers(string name)
    {
        refreshing = true;
        try
        {
            var list = files.Customers();
            CustomerBox.ItemsSource = list;
            // If the name is null or no longer listed, SelectedItem becomes null and SetCustomer
            // below hides the customer panel.
            CustomerBox.SelectedItem = list.FirstOrDefault(n => string.Equals(name, n, StringComparison.OrdinalIgnoreCase));
            SetCustomer(CustomerBox.SelectedItem as string);
        }
        finally { refreshing = false; }
    }

    private void SetCustomer(string name)
    {
        // Draft text is kept when the same customer is set again, as after a reload.
        if (current != name)
        {
            Work.Clear();
            Issue.Clear();
            FollowUp.Clear();
            Device.Text = "";
            ReportList.ItemsSource = null;
            History.ItemsSource = null;
            Device.ItemsSource = null;
        }
        current = name;
        FolderButton.IsEnabled = name != null;
        CustomerPanel.Visibility = name == null ? Visibility.Collapsed : Visibility.Visible;
        StatusLine.Text = name == null ? "Select a customer or add a new one." : "";
        if (name != null) RefreshEntries();
    }

    private void RefreshEntries()
    {
        var entries = files.Entries(current, false);
        var reports = files.Entries(current, true);
        // The typed device text is kept here and written back after the suggestion list replaces
        // ItemsSource.
        var typed = Device.Text;
        var devices = reports.Select(r => r.Label).ToList();
        foreach (var entry in entries)
        {
            CustomerFiles.CheckPath(entry.File);
            using var input = File.OpenText(entry.File);
            // The first line is skipped; the second adds a suggestion when it starts with the
            // 8-character "Device: " prefix and has more text, so "Device: Laptop" adds "Laptop".
            input.ReadLine();
            var line = input.ReadLine();
            if (line != null && line.StartsWith("Device: ", StringComparison.Ordinal) && line.Length > 8) devices.Add(line[8..]);
        }
        // Suggestions that differ only in case collapse to one entry, sorted case-insensitively.
        Device.ItemsSource = devices.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
        Device.Text = typed;
        ReportList.ItemsSource = reports;
        History.ItemsSource = entries;
        // Selecting the first note shows it through HistoryChanged; an empty history leaves
        // nothing selected.
        History.SelectedIndex = entries.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// True with no draft, otherwise only when the user answers Yes.
    /// </summary>
    internal bool CanDiscard() => !HasDraft || TechKitMessageDialog.Show(Window.GetWindow(this), "Unsaved customer note", $"Discard the unsaved note for {current}?", "", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
    private void CustomerChanged(object sender, SelectionChangedEventArgs e)
    {
        if (refreshing || files == null) return;
        // On refusal the previous customer is put back under refreshing, so this handler does not
        // run again for that change.
        if (!CanDiscard())
        {
            refreshing = true;
            try { CustomerBox.SelectedItem = current; }
            finally { refreshing = false; }
            return;
        }
        Run(() => SetCustomer(CustomerBox.SelectedItem as string));
    }
    private void StartAdd(object sender, RoutedEventArgs e) { AddPanel.Visibility = Visibility.Visible; NewName.Focus(); }
    private void CancelAdd(object sender, RoutedEventArgs e) { NewName.Clear(); AddPanel.Visibility = Visibility.Collapsed; }
    /// <summary>
    /// Enter adds the customer; marking it handled stops the key from being processed further.
    /// </summary>
    private void NameKeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Return) { e.Handled = true; AddCustomer(sender, e); } }

    private void AddCustomer(object sender, RoutedEventArgs e)
    {
        Run(() =>
        {
            var name = NewName.Text.Trim();
            // Folder runs before the discard prompt, so an exception it throws stops the add in
            // Run before the user is asked anything.
            files.Folder(name);
            // Adding the name already selected skips the prompt, since the draft is not cleared
            // for the same customer.
            if (!string.Equals(name, current, StringComparison.OrdinalIgnoreCase) && !CanDiscard()) return;
            files.Add(name);
            ReloadCustomers(name);
            CancelAdd(sender, e);
            Work.Focus();
        });
    }

    private void SaveNote(object sender, RoutedEventArgs e)
    {
        Run(() =>
        {
            var path = files.SaveNote(current, Device.Text, Issue.Text, Work.Text, FollowUp.Text);
            Issue.Clear(); Work.Clear(); FollowUp.Clear();
            RefreshEntries();
            // The saved note is found by its file path and selected, which loads it into PastNote.
            History.SelectedItem = ((IEnumerable<CustomerEntry>)History.ItemsSource).FirstOrDefault(n => n.File == path);
            StatusLine.Text = "Note saved.";
        });
    }

    private void HistoryChanged(object sender, SelectionChangedEventArgs e)
    {
        Run(() =>
        {
            // Cleared first so that no selection or a failed read leaves the viewer empty.
            PastNote.Clear();
            if (History.SelectedItem is CustomerEntry entry)
            {
                CustomerFiles.CheckPath(entry.File);
                PastNote.Text = File.ReadAllText(entry.File);
            }
        });
    }

    private async void Capture(object sender, RoutedEventArgs e)
    {
        if (files == null || current == null) return;
        // Store and customer are taken before the await, so the report goes to the values current
        // when capture began.
        var store = files;
        var customer = current;
        // The whole page is disabled during collection and re-enabled in finally, even when saving
        // fails.
        IsEnabled = false;
        StatusLine.Text = "Collecting device information…";
        try
        {
            // Collection runs on a thread-pool thread so the UI stays responsive.
            var snapshot = await Task.Run(DeviceSnapshot.Collect);
            // Model "X1" on computer "PC-7" gives "X1 (PC-7)"; a model of "Unavailable" gives just
            // "PC-7".
            var device = snapshot.Model == "Unavailable" ? snapshot.Computer : $"{snapshot.Model} ({snapshot.Computer})";
            store.SaveReport(customer, snapshot, device);
            RefreshEntries();
            // Only an empty Device box is filled, so text the user typed is kept.
            if (Device.Text.Length == 0) Device.Text = device;
            StatusLine.Text = $"Saved device report for {customer}.";
        }
        catch (Exception ex) when (IsFileError(ex)) { StatusLine.Text = ex.Message; }
        finally { IsEnabled = true; }
    }

    private void DeleteReport(object sender, RoutedEventArgs e)
    {
        // The row's Delete button carries its report as DataContext; anything else is ignored.
        if ((sender as Button)?.DataContext is not CustomerEntry report) return;
        var result = TechKitMessageDialog.Show(Window.GetWindow(this), "Delete device report",
            $"Delete {report.Label}, captured {report.DateLabel}, for {current}?", "Sync will also remove this report from the other toolkit.",
            MessageBoxButton.YesNo);
        if (result != MessageBoxResult.Yes) return;
        Run(() =>
        {
            files.DeleteReport(current, report);
            RefreshEntries();
            StatusLine.Text = "Device report deleted.";
        });
    }

    private void OpenReport(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.DataContext is CustomerEntry report) Run(() => Open(report.File));
    }
    private void OpenFolder(object sender, RoutedEventArgs e) => Run(() => Open(files.Folder(current)));

    private static void Open(string path)
    {
        CustomerFiles.CheckPath(path);
        // Shell execution opens the file with its associated program, or a folder in the file
        // browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// Only these exception types become status messages; any other exception propagates.
    /// </summary>
    private static bool IsFileError(Exception ex) => ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or SecurityException or Win32Exception or NotSupportedException;

    private void Run(Action action)
    {
        try { action(); }
        catch (Exception ex) when (IsFileError(ex)) { StatusLine.Text = ex.Message; }
    }
}
