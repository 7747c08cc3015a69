using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Microsoft.Win32;
using TechKit.App.EvidenceReview;
using TechKit.App.Launcher;
using TechKit.App.Shell;
using TechKit.Licensing;

namespace TechKit.App;

/// <summary>
/// The main window. It hosts every page of the ShellViewModel and passes on what only a window
/// can see: the first render, Windows theme changes, drag-and-drop, pasted screenshots and closing.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly string PlacementPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TechKit", "window-placement.xml");

    private readonly ShellViewModel viewModel;
    private readonly NativeTitleBarThemeService titleBarThemeService = new();
    private Point dragStart;
    private int launcherClickCount;

    public MainWindow()
    {
        InitializeComponent();
        viewModel = new ShellViewModel { Licensing = ((App)Application.Current).Licence };
        DataContext = viewModel;
        viewModel.RefreshLicenseDisplay();
        RestorePlacement();

        var readingPosition = new AnalysisReadingPosition(AnalysisText);
        viewModel.ThemeChanged += (_, _) => ApplyTitleBarTheme();
        viewModel.PropertyChanged += (_, e) =>
        {
            // After a follow-up the reply is the tail of the analysis text; scroll to where it starts.
            if (e.PropertyName == nameof(ShellViewModel.EvidenceAnalysisText) && viewModel.LatestFollowUpOffset is int offset)
                Dispatcher.BeginInvoke(() => AnalysisText.ScrollToLine(AnalysisText.GetLineIndexFromCharacterIndex(Math.Min(offset, AnalysisText.Text.Length))),
                    System.Windows.Threading.DispatcherPriority.Loaded);
            else if (e.PropertyName == nameof(ShellViewModel.EvidenceAnalysisText))
                readingPosition.RestoreAfterLayout();
        };
        viewModel.Updates.UpdateAvailable += result =>
        {
            if (TechKitMessageDialog.Show(this, "TechKit update", "A newer TechKit is available.", result.Message + "\n\nOpen the download page?",
                    MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                viewModel.Updates.OpenDownloadPageCommand.Execute(null);
        };

        SourceInitialized += (_, _) => ApplyTitleBarTheme();
        ContentRendered += OnFirstRender;
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        Closed += (_, _) => SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        Closing += OnClosing;
        PreviewMouseLeftButtonDown += LeaveCustomerNotes_PreviewMouseLeftButtonDown;
        // A TextBox cannot paste an image, so its Paste command is taken over while the clipboard
        // holds one (Ctrl+V, Shift+Insert, the context menu).
        CommandManager.AddPreviewCanExecuteHandler(FollowUpBox, FollowUpBox_CanPaste);
        CommandManager.AddPreviewExecutedHandler(FollowUpBox, FollowUpBox_Paste);
    }

    /// <summary>
    /// The licence dialog for the running licence; the window's licence state is refreshed when it
    /// closes, and a licence that can no longer run ends TechKit, as the start-up gate does.
    /// </summary>
    internal Task OpenLicenseSettings()
    {
        if (viewModel.Licensing is { } license)
            new LicenseDialog(this, license).ShowDialog();
        viewModel.RefreshLicenseDisplay();
        if (viewModel.Licensing is { CanRun: false })
            Application.Current.Shutdown(1);
        return Task.CompletedTask;
    }

    private async void OnFirstRender(object? sender, EventArgs e)
    {
        ContentRendered -= OnFirstRender;
        viewModel.CompleteDeferredStartup();
        // A reminder is taken once, and only from a licence that can run (the start-up gate has
        // already handled one that cannot). One that cannot run when the reminder closes ends
        // TechKit, as the gate does.
        if (viewModel.Licensing is { CanRun: true } license && license.TakeReminder() is { } reminder)
        {
            new LicenseDialog(this, license, reminder).ShowDialog();
            viewModel.RefreshLicenseDisplay();
            if (!license.CanRun)
            {
                Application.Current.Shutdown(1);
                return;
            }
        }
        await viewModel.Updates.CheckAsync();
    }

    private void ApplyTitleBarTheme() =>
        titleBarThemeService.Apply(this, viewModel.CurrentTitleBarColor, viewModel.CurrentTitleBarTextColor);

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category is UserPreferenceCategory.General or UserPreferenceCategory.Color or UserPreferenceCategory.VisualStyle)
            Dispatcher.BeginInvoke(viewModel.RefreshSystemTheme);
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        var running = viewModel.IsCollectingEvidence || viewModel.IsRecordingWindowsTrace || viewModel.IsBusy ||
            viewModel.CommonRepairs.IsRunning || viewModel.DesktopCheck.IsRunning || viewModel.ScanSetup.IsBusy;
        if (running && TechKitMessageDialog.Show(this, "TechKit", "Work is still running.",
                "A collection, repair, check or copy has not finished. Close TechKit anyway?", MessageBoxButton.YesNo) != MessageBoxResult.Yes ||
            viewModel.IsCustomerNotesPage && !CustomerNotes.CanDiscard())
        {
            e.Cancel = true;
            return;
        }
        SavePlacement();
    }

    /// <summary>
    /// Leaving Customer Notes through any button outside the page asks first when a note is unsaved.
    /// </summary>
    private void LeaveCustomerNotes_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        // Text (a Run) is not in the visual tree; its TextBlock is.
        while (source is FrameworkContentElement content)
            source = content.Parent;
        if (!viewModel.IsCustomerNotesPage || source is null || CustomerNotes.IsAncestorOf(source))
            return;
        for (var current = source; current is not null; current = VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current))
        {
            if (current is Button { Command: { } command } button)
            {
                // The question's dialog takes the button's mouse-up, so the button never clicks;
                // after a yes its command is run here.
                if (!CustomerNotes.HasDraft)
                    return;
                e.Handled = true;
                if (CustomerNotes.CanDiscard() && command.CanExecute(button.CommandParameter))
                    command.Execute(button.CommandParameter);
                return;
            }
        }
    }

    private void LauncherItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => launcherClickCount = e.ClickCount;

    // Only a single click's mouse-up acts, so a double-click runs the item once.
    private void LauncherItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (launcherClickCount == 1 && sender is FrameworkElement { DataContext: LauncherTool tool })
            viewModel.SelectToolCommand.Execute(tool);
    }

    private void LauncherItem_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            dragStart = e.GetPosition(this);
            return;
        }
        var moved = e.GetPosition(this) - dragStart;
        if (sender is FrameworkElement { DataContext: LauncherTool tool } element &&
            (Math.Abs(moved.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(moved.Y) > SystemParameters.MinimumVerticalDragDistance))
            DragDrop.DoDragDrop(element, tool, DragDropEffects.Move);
    }

    private void LauncherTree_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = GetDrop(e) is var (source, target, mode) && viewModel.CanDropLauncherTool(source, target, mode)
            ? DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void LauncherTree_Drop(object sender, DragEventArgs e)
    {
        if (GetDrop(e) is var (source, target, mode))
            viewModel.DropLauncherTool(source, target, mode);
        e.Handled = true;
    }

    /// <summary>
    /// The upper quarter of an item drops before it, the lower quarter after it, and the middle into
    /// it; empty space below the tree drops at the end of the top level.
    /// </summary>
    private (LauncherTool Source, LauncherTool? Target, LauncherDropMode Mode)? GetDrop(DragEventArgs e)
    {
        if (e.Data.GetData(typeof(LauncherTool)) is not LauncherTool source)
            return null;
        var item = (e.OriginalSource as DependencyObject) is { } origin ? FindParent<TreeViewItem>(origin) : null;
        if (item?.DataContext is not LauncherTool target)
            return (source, null, LauncherDropMode.RootEnd);
        var y = e.GetPosition(item).Y;
        var header = item.ActualHeight;
        if (item.IsExpanded && item.HasItems && item.ItemContainerGenerator.ContainerFromIndex(0) is FrameworkElement first)
            header = first.TranslatePoint(new Point(), item).Y;
        var mode = y < header / 4 ? LauncherDropMode.Before : y > header * 3 / 4 ? LauncherDropMode.After : LauncherDropMode.Into;
        return (source, target, mode);
    }

    private static T? FindParent<T>(DependencyObject start) where T : DependencyObject
    {
        for (var current = start; current is not null; current = VisualTreeHelper.GetParent(current))
            if (current is T match)
                return match;
        return null;
    }

    private void FollowUpBox_CanPaste(object sender, CanExecuteRoutedEventArgs e)
    {
        if (e.Command == ApplicationCommands.Paste && Clipboard.ContainsImage())
            e.CanExecute = e.Handled = true;
    }

    private void FollowUpBox_Paste(object sender, ExecutedRoutedEventArgs e)
    {
        if (e.Command != ApplicationCommands.Paste || Clipboard.GetImage() is not { } image)
            return;
        e.Handled = true;
        try
        {
            viewModel.SetFollowUpScreenshot(EvidenceScreenshot.FromBitmap(image));
        }
        catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException or IOException)
        {
            viewModel.ReportAttachmentError("The pasted screenshot could not be attached: " + exception.Message);
        }
    }

    private void AttachScreenshot_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg" };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            viewModel.SetFollowUpScreenshot(EvidenceScreenshot.FromFile(dialog.FileName));
        }
        catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException or IOException or UnauthorizedAccessException)
        {
            viewModel.ReportAttachmentError("The screenshot could not be attached: " + exception.Message);
        }
    }

    private void RemoveScreenshot_Click(object sender, RoutedEventArgs e) => viewModel.SetFollowUpScreenshot(null);

    private void RestorePlacement()
    {
        try
        {
            var placement = XElement.Load(PlacementPath);
            var bounds = new Rect((double)placement.Attribute("Left")!, (double)placement.Attribute("Top")!,
                (double)placement.Attribute("Width")!, (double)placement.Attribute("Height")!);
            // A placement that no longer fits the screens (a monitor was removed) is ignored.
            var screens = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            if (bounds.Width < MinWidth || bounds.Height < MinHeight || !screens.IntersectsWith(bounds))
                return;
            WindowStartupLocation = WindowStartupLocation.Manual;
            (Left, Top, Width, Height) = (bounds.Left, bounds.Top, bounds.Width, bounds.Height);
            if ((string?)placement.Attribute("State") == nameof(WindowState.Maximized))
                WindowState = WindowState.Maximized;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Xml.XmlException or FormatException or ArgumentNullException)
        {
        }
    }

    private void SavePlacement()
    {
        var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PlacementPath)!);
            new XElement("WindowPlacement",
                new XAttribute("Left", bounds.Left), new XAttribute("Top", bounds.Top),
                new XAttribute("Width", bounds.Width), new XAttribute("Height", bounds.Height),
                new XAttribute("State", WindowState == WindowState.Maximized ? nameof(WindowState.Maximized) : nameof(WindowState.Normal)))
                .Save(PlacementPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
