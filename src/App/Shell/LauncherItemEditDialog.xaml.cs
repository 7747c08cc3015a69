using System.Windows;
using Microsoft.Win32;
using TechKit.App.Launcher;

namespace TechKit.App.Shell;

/// <summary>
/// Edits one launcher item in a window. The item changes only on Save; paths picked with Browse
/// go through makePortablePath, so files on the kit stay relative to it. Groups show only their
/// name, icon, notes and visibility.
/// </summary>
public partial class LauncherItemEditDialog : Window
{
    private readonly LauncherTool item;
    private readonly Func<string, string> makePortablePath;

    public LauncherItemEditDialog(LauncherTool item, string title, Func<string, string> makePortablePath)
    {
        InitializeComponent();
        this.item = item;
        this.makePortablePath = makePortablePath;
        Title = title;
        TitleBox.Text = item.Title;
        PathBox.Text = item.Path;
        ArgumentsBox.Text = item.Arguments;
        WorkingDirectoryBox.Text = item.WorkingDirectory;
        WebsiteBox.Text = item.Website;
        RunAsAdministratorBox.IsChecked = item.RunAsAdministrator;
        IconPathBox.Text = item.IconPath;
        BuiltInIconBox.Text = item.BuiltInIcon;
        NotesBox.Text = item.Notes;
        IsHiddenBox.IsChecked = item.IsHidden;
        LaunchFields.Visibility = item.IsGroup ? Visibility.Collapsed : Visibility.Visible;
        // A Windows app alias or URI is typed, not picked from disk.
        BrowsePathButton.IsEnabled = item.Kind != LauncherItemKind.WindowsApp;
        Loaded += (_, _) => TitleBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TitleBox.Text))
        {
            TechKitMessageDialog.Show(this, Title, "Name is required.");
            return;
        }

        item.Title = TitleBox.Text.Trim();
        item.IconPath = Optional(IconPathBox.Text);
        item.BuiltInIcon = string.IsNullOrWhiteSpace(BuiltInIconBox.Text) ? item.BuiltInIcon : BuiltInIconBox.Text.Trim();
        item.Notes = Optional(NotesBox.Text);
        item.IsHidden = IsHiddenBox.IsChecked == true;
        if (!item.IsGroup)
        {
            item.Path = PathBox.Text.Trim();
            item.Arguments = Optional(ArgumentsBox.Text);
            item.WorkingDirectory = Optional(WorkingDirectoryBox.Text);
            item.Website = Optional(WebsiteBox.Text);
            item.RunAsAdministrator = RunAsAdministratorBox.IsChecked == true;
        }

        DialogResult = true;
    }

    private void BrowsePath_Click(object sender, RoutedEventArgs e)
    {
        if (item.IsFolder)
        {
            var folder = PickFolder("Select folder shortcut target");
            if (folder is not null)
                PathBox.Text = folder;
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Select application, file, or script",
            Filter = "Launchable files|*.exe;*.cmd;*.bat;*.ps1;*.msc;*.lnk;*.reg|All files|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) == true)
        {
            PathBox.Text = makePortablePath(dialog.FileName);
            if (string.IsNullOrWhiteSpace(TitleBox.Text))
                TitleBox.Text = LauncherDisplayNameService.FromFilePath(dialog.FileName);
        }
    }

    private void BrowseWorkingDirectory_Click(object sender, RoutedEventArgs e)
    {
        var folder = PickFolder("Select working directory");
        if (folder is not null)
            WorkingDirectoryBox.Text = folder;
    }

    /// <summary>Groups use the Windows icon picker, other items an icon or picture file.</summary>
    private void BrowseIcon_Click(object sender, RoutedEventArgs e)
    {
        if (item.IsGroup)
        {
            var picked = new LauncherIconPickerService().PickGroupIcon(this, Optional(IconPathBox.Text));
            if (picked is not null)
                IconPathBox.Text = picked;
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Select icon",
            Filter = "Icon sources|*.ico;*.png;*.jpg;*.jpeg;*.exe;*.dll|All files|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) == true)
            IconPathBox.Text = makePortablePath(dialog.FileName);
    }

    private string? PickFolder(string title)
    {
        var dialog = new OpenFolderDialog { Title = title };
        return dialog.ShowDialog(this) == true ? makePortablePath(dialog.FolderName) : null;
    }

    private static string? Optional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
