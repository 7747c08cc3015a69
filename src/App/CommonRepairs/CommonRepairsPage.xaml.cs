/*
 * Describes scripted repair actions and their navigation categories, and hosts the page that lists
 * them. A CommonRepairAction carries one script's display text, target kind, elevation flag and
 * optional confirmation prompt. A CommonRepairCategory maps its action group to an icon glyph and
 * colour, and raises PropertyChanged only when IsSelected actually flips. The page code handles
 * scrolling only: it finds the nearest scrollable viewer to wheel through or reset to the top.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace TechKit.App.CommonRepairs;

/// <summary>One of the technician's scripted repair and configuration actions.</summary>
public sealed class CommonRepairAction(
    string group,
    string title,
    string detail,
    string scriptName,
    CommonRepairTargetKind targetKind = CommonRepairTargetKind.None,
    bool requiresAdministrator = false,
    string impact = "",
    string expectedTime = "",
    string? confirmation = null)
{
    public string Group { get; } = group;
    public string Title { get; } = title;
    public string Detail { get; } = detail;
    public string ScriptName { get; } = scriptName;
    public CommonRepairTargetKind TargetKind { get; } = targetKind;
    public bool RequiresAdministrator { get; } = requiresAdministrator;
    /// <summary>
    /// Risk exposes the impact argument and Duration exposes expectedTime, so bindings must use the
    /// property names rather than the parameter names.
    /// </summary>
    public string Risk { get; } = impact;
    public string Duration { get; } = expectedTime;
    public string? Confirmation { get; } = confirmation;

    /// <summary>
    /// This is an exact, case-sensitive match on the script file name, so any other casing or path
    /// yields false.
    /// </summary>
    public bool RequiresPublisher => ScriptName == "Invoke-PublisherToPdf.ps1";
}

/// <summary>Navigation item for one category of common repair actions.</summary>
public sealed class CommonRepairCategory(string title, string actionGroup) : System.ComponentModel.INotifyPropertyChanged
{
    private bool isSelected;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public string Title { get; } = title;
    public string ActionGroup { get; } = actionGroup;
    /// <summary>
    /// Groups are matched by exact string, so a renamed or unknown group silently gets the same
    /// glyph as "Online Repairs".
    /// </summary>
    public string IconGlyph { get; } = actionGroup switch
    {
        "Online Repairs" => "\uE90F",
        "Network Repairs" => "\uE774",
        "Device / Drivers" => "\uE772",
        "Antivirus Removal" => "\uE83D",
        "Windows Update Repairs" => "\uE895",
        "Printers" => "\uE749",
        "Publisher" => "\uE8A5",
        "BitLocker" => "\uE72E",
        "Boot / Recovery" => "\uE72C",
        "Power" => "\uE7E8",
        "Storage" => "\uEDA2",
        "USB Storage" => "\uE88E",
        "Offline Repairs" => "\uE8B7",
        "DiskPart Inspect" => "\uE7F1",
        "Advanced" => "\uE713",
        _ => "\uE90F"
    };
    /// <summary>
    /// Unknown groups fall back to the same colour as "Online Repairs", as the glyph does.
    /// </summary>
    public string IconColor { get; } = actionGroup switch
    {
        "Online Repairs" => "#B45309",
        "Network Repairs" => "#2563EB",
        "Device / Drivers" => "#0F766E",
        "Antivirus Removal" => "#15803D",
        "Windows Update Repairs" => "#2563EB",
        "Printers" => "#0F766E",
        "Publisher" => "#7C3AED",
        "BitLocker" => "#B45309",
        "Boot / Recovery" => "#C0266D",
        "Power" => "#B45309",
        "Storage" => "#0369A1",
        "USB Storage" => "#0F766E",
        "Offline Repairs" => "#7C3AED",
        "DiskPart Inspect" => "#0369A1",
        "Advanced" => "#475569",
        _ => "#B45309"
    };

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // Returning early skips the notification when the value is unchanged, so repeated
            // assignments do not make bindings refresh.
            if (isSelected == value) return;
            isSelected = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// CallerMemberName fills in "IsSelected" when the setter calls this with no argument.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
}

/// <summary>Scripted repair and configuration actions, run with progress.</summary>
public partial class CommonRepairsPage : UserControl
{
    public CommonRepairsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Clicking Run only scrolls the page back to the top here.
    /// </summary>
    private void RunButton_Click(object sender, RoutedEventArgs e) => ScrollToTop();
    private void ActionScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // When no ancestor can scroll, the event is left unhandled and normal wheel handling
        // applies.
        if (FindActiveScrollViewer(ActionScrollViewer) is not { } scroll) return;
        // A positive Delta means the wheel moved up, so subtracting it scrolls up. For example,
        // offset 200 and Delta 120 give 80, and offset 50 gives max(0, -70) = 0.
        scroll.ScrollToVerticalOffset(Math.Max(0, scroll.VerticalOffset - e.Delta));
        // Marking the preview event handled stops the wheel event from also being processed
        // further down, which would scroll twice.
        e.Handled = true;
    }
    private void ScrollToTop()
    {
        // If nothing on the path can scroll, the control asks its parent to bring it into view
        // instead.
        if (FindActiveScrollViewer(ActionScrollViewer) is { } scroll) scroll.ScrollToTop();
        else BringIntoView();
    }
    /// <summary>
    /// The walk starts with the given element itself and climbs the visual tree. Viewers whose
    /// content already fits (ScrollableHeight of 0) are skipped, so the first viewer that can
    /// actually scroll wins.
    /// </summary>
    private static ScrollViewer? FindActiveScrollViewer(DependencyObject start)
    {
        for (var current = start; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is ScrollViewer { ScrollableHeight: > 0 } viewer) return viewer;
        }
        return null;
    }
}
