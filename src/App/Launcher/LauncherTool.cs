using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace TechKit.App.Launcher;

/// <summary>Editable launcher catalog item; serialized directly to JSON</summary>
public sealed class LauncherTool : INotifyPropertyChanged
{
    private string title = "";
    private LauncherItemKind kind = LauncherItemKind.Tool;
    private string builtInIcon = "App";
    private string iconPath;
    private string path = "";
    private string arguments;
    private string workingDirectory;
    private string website;
    private bool runAsAdministrator;
    private bool isHidden;
    private bool isSelected;
    private bool isChecked;
    private bool isExpanded;
    private ImageSource resolvedIcon;
    private bool isPathMissing;
    private string pathStatus = "";
    private string notes;
    private int sortOrder;
    /// <summary>
    /// New items start with an empty tag array and child collection, so Matches and HasChildren can
    /// enumerate them.
    /// </summary>
    private string[] tags = [];
    private ObservableCollection<LauncherTool> children = [];

    /// <summary>Raised when a visible or internal property changes</summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>Display title</summary>
    public string Title
    {
        get => title;
        set => SetProperty(ref title, value);
    }

    /// <summary>Folder group or tool</summary>
    public LauncherItemKind Kind
    {
        get => kind;
        set
        {
            // Several computed flags below read Kind, and bindings refresh only when their names
            // are raised. Each dependent is re-raised here, and only after a real change.
            if (SetProperty(ref kind, value))
            {
                OnPropertyChanged(nameof(IsFolder));
                OnPropertyChanged(nameof(IsGroup));
                OnPropertyChanged(nameof(IsLaunchable));
                OnPropertyChanged(nameof(IsStandardTextIconVisible));
                OnPropertyChanged(nameof(IsThemedFolderIconVisible));
                OnPropertyChanged(nameof(IsWindowsIconVisible));
            }
        }
    }

    /// <summary>Built-in icon name</summary>
    public string BuiltInIcon
    {
        get => builtInIcon;
        set
        {
            if (SetProperty(ref builtInIcon, value))
            {
                // Only the standard and Windows glyph flags read BuiltInIcon; the themed folder
                // flag does not.
                OnPropertyChanged(nameof(IsStandardTextIconVisible));
                OnPropertyChanged(nameof(IsWindowsIconVisible));
            }
        }
    }

    /// <summary>Custom icon path or URL</summary>
    public string IconPath
    {
        get => iconPath;
        set => SetProperty(ref iconPath, value);
    }

    /// <summary>Executable, script shortcut, or file target</summary>
    public string Path
    {
        get => path;
        set
        {
            if (SetProperty(ref path, value))
            {
                // DisplayPath and IsLaunchable both read Path, so both are re-raised with it.
                OnPropertyChanged(nameof(DisplayPath));
                OnPropertyChanged(nameof(IsLaunchable));
            }
        }
    }

    /// <summary>Launch arguments</summary>
    public string Arguments
    {
        get => arguments;
        set
        {
            if (SetProperty(ref arguments, value))
                OnPropertyChanged(nameof(DisplayPath));
        }
    }

    /// <summary>Optional process working directory</summary>
    public string WorkingDirectory
    {
        get => workingDirectory;
        set => SetProperty(ref workingDirectory, value);
    }

    /// <summary>URL opened instead of Path</summary>
    public string Website
    {
        get => website;
        set
        {
            // Website is the target when Path is blank, so it feeds both DisplayPath and
            // IsLaunchable.
            if (SetProperty(ref website, value))
            {
                OnPropertyChanged(nameof(DisplayPath));
                OnPropertyChanged(nameof(IsLaunchable));
            }
        }
    }

    /// <summary>Launch with administrator rights</summary>
    public bool RunAsAdministrator
    {
        get => runAsAdministrator;
        set
        {
            if (SetProperty(ref runAsAdministrator, value))
                OnPropertyChanged(nameof(ElevationLabel));
        }
    }

    /// <summary>Hidden from the launch menu</summary>
    public bool IsHidden
    {
        get => isHidden;
        set
        {
            if (SetProperty(ref isHidden, value))
            {
                OnPropertyChanged(nameof(VisibilityLabel));
                OnPropertyChanged(nameof(VisibilityActionLabel));
            }
        }
    }

    /// <summary>Presentation behavior for automatic Response-mode entries</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ResponseShortcutMode? ResponseShortcut { get; init; }

    /// <summary>Free-form operator note</summary>
    public string Notes
    {
        get => notes;
        set => SetProperty(ref notes, value);
    }

    /// <summary>Saved expansion state for a group or folder</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsExpanded
    {
        get => isExpanded;
        set => SetProperty(ref isExpanded, value);
    }

    /// <summary>Operator ordering within the current node</summary>
    public int SortOrder
    {
        get => sortOrder;
        set => SetProperty(ref sortOrder, value);
    }

    /// <summary>Tag assignments</summary>
    public string[] Tags
    {
        get => tags;
        set => SetProperty(ref tags, value);
    }

    /// <summary>Child items; only folders should have children</summary>
    public ObservableCollection<LauncherTool> Children
    {
        get => children;
        set
        {
            // HasChildren is re-raised only when the whole collection is replaced; adding or
            // removing items raises nothing here.
            if (SetProperty(ref children, value))
                OnPropertyChanged(nameof(HasChildren));
        }
    }

    /// <summary>Icon image loaded outside the JSON catalog</summary>
    [JsonIgnore]
    public ImageSource ResolvedIcon
    {
        get => resolvedIcon;
        set
        {
            // Every icon-layer flag reads ResolvedIcon, so replacing the image must re-raise all
            // of them.
            if (SetProperty(ref resolvedIcon, value))
            {
                OnPropertyChanged(nameof(HasResolvedIcon));
                OnPropertyChanged(nameof(IsTextIconVisible));
                OnPropertyChanged(nameof(IsStandardTextIconVisible));
                OnPropertyChanged(nameof(IsThemedFolderIconVisible));
                OnPropertyChanged(nameof(IsWindowsIconVisible));
            }
        }
    }

    /// <summary>True when an image has replaced the text glyph</summary>
    [JsonIgnore]
    public bool HasResolvedIcon => ResolvedIcon is not null;

    /// <summary>True when the text glyph should occupy the icon layer</summary>
    [JsonIgnore]
    public bool IsTextIconVisible => ResolvedIcon is null;

    /// <summary>True for an ordinary tool or group glyph rather than the themed folder</summary>
    [JsonIgnore]
    public bool IsStandardTextIconVisible => ResolvedIcon is null && !IsFolder && !IsWindowsIcon;

    /// <summary>True for the themed folder fallback</summary>
    [JsonIgnore]
    public bool IsThemedFolderIconVisible => ResolvedIcon is null && IsFolder;

    /// <summary>True when the Windows icon treatment should be shown</summary>
    [JsonIgnore]
    public bool IsWindowsIconVisible => ResolvedIcon is null && IsWindowsIcon;

    /// <summary>Explains the referenced Path’s current accessibility</summary>
    [JsonIgnore]
    public string PathStatus
    {
        get => pathStatus;
        set => SetProperty(ref pathStatus, value);
    }

    /// <summary>True when an explicit launcher executable cannot currently be found</summary>
    [JsonIgnore]
    public bool IsPathMissing
    {
        get => isPathMissing;
        set => SetProperty(ref isPathMissing, value);
    }

    /// <summary>UI-only current selection state; not persisted in the JSON contract</summary>
    [JsonIgnore]
    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // Same change-only rule as SetProperty, written out for these UI-only flags.
            if (isSelected == value)
                return;

            isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    /// <summary>UI-only tree checkbox state; not persisted in the JSON contract</summary>
    [JsonIgnore]
    public bool IsChecked
    {
        get => isChecked;
        set
        {
            if (isChecked == value)
                return;

            isChecked = value;
            OnPropertyChanged(nameof(IsChecked));
        }
    }

    /// <summary>
    /// Response shortcuts always show a fixed label. A blank Path falls back to Website, then to
    /// empty. Example: Path "cmd.exe" with Arguments "/k ver" shows "cmd.exe /k ver".
    /// </summary>
    [JsonIgnore]
    /// <summary>Path and arguments shown in the editor and search</summary>
    public string DisplayPath =>
        IsResponseShortcut ? "Response" :
        string.IsNullOrWhiteSpace(Path) ? Website ?? "" :
        string.IsNullOrWhiteSpace(Arguments) ? Path : $"{Path} {Arguments}";

    /// <summary>True for a folder</summary>
    [JsonIgnore]
    public bool IsFolder => Kind == LauncherItemKind.Folder;

    /// <summary>True for a general organizing group</summary>
    [JsonIgnore]
    public bool IsGroup => Kind == LauncherItemKind.Group;

    /// <summary>True when this item has a command or URL</summary>
    [JsonIgnore]
    public bool IsLaunchable =>
        IsResponseShortcut ||
        (!IsGroup && (!string.IsNullOrWhiteSpace(Path) || !string.IsNullOrWhiteSpace(Website)));

    /// <summary>
    /// Only these two modes count; null or any other mode leaves the item an ordinary entry.
    /// ResponseShortcut is init-only, so nothing re-raises DisplayPath or IsLaunchable for it.
    /// </summary>
    [JsonIgnore]
    public bool IsResponseShortcut =>
        ResponseShortcut is ResponseShortcutMode.BeforeRepair or ResponseShortcutMode.AfterRepair;

    /// <summary>True for the built-in Windows icon</summary>
    private bool IsWindowsIcon => BuiltInIcon.Equals("Win", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool HasChildren => Children.Count > 0;

    [JsonIgnore]
    /// <summary>Current visibility state label</summary>
    public string VisibilityLabel => IsHidden ? "Hidden" : "Visible";

    [JsonIgnore]
    public string VisibilityActionLabel => IsHidden ? "Unhide" : "Hide from menu";

    /// <summary>Launch privilege label</summary>
    [JsonIgnore]
    public string ElevationLabel => RunAsAdministrator ? "Admin" : "Standard";

    /// <summary>Returns true when any exposed launch field matches the filter</summary>
    public bool Matches(string filter)
    {
        // A null, empty or blank filter matches every item.
        if (string.IsNullOrWhiteSpace(filter))
            return true;

        // The trimmed filter is also passed to children, so " ping " matches a title "Ping Test".
        // A parent matches when any descendant does, which keeps its folder in the results.
        var value = filter.Trim();
        return Contains(Title, value) ||
               Contains(Path, value) ||
               Contains(Arguments, value) ||
               Contains(Notes, value) ||
               Tags.Any(tag => Contains(tag, value)) ||
               Children.Any(child => child.Matches(value));
    }

    private static bool Contains(string source, string value)
    {
        // A null field gives a null comparison, which is false, so an unset Arguments or Notes
        // never matches.
        return source?.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>Updates a field and raises its property change only when the value changes</summary>
    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        // Returns false for an unchanged value so callers skip raising dependents. Arrays and
        // collections compare by reference, so mutating Tags or Children in place raises nothing.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
