using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TechKit.App.Shell;

/// <summary>
/// One page of the sidebar. Each flag says which section of the window the page shows.
/// </summary>
public sealed class ShellPage : INotifyPropertyChanged
{
    private bool isSelected;

    public ShellPage(string title, bool showsLauncher, bool showsEvidenceCollection, bool showsScanSetup, bool showsRepair,
        bool showsChecks, bool showsImportExport, bool showsAppearance, bool showsAbout, bool showsResponse, bool showsSettings)
    {
        Title = title;
        IsHome = showsLauncher;
        IsEvidence = showsEvidenceCollection;
        IsScanSetup = showsScanSetup;
        IsCommonRepairs = showsRepair;
        IsChecks = showsChecks;
        IsImportExport = showsImportExport;
        IsAppearance = showsAppearance;
        IsAbout = showsAbout;
        IsResponse = showsResponse;
        IsSettings = showsSettings;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Title { get; }
    public bool IsHome { get; }
    public bool IsEvidence { get; }
    public bool IsScanSetup { get; }
    public bool IsCommonRepairs { get; }
    public bool IsChecks { get; }
    public bool IsImportExport { get; }
    public bool IsAppearance { get; }
    public bool IsAbout { get; }
    public bool IsResponse { get; }
    public bool IsSettings { get; }

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (isSelected == value)
            {
                return;
            }

            isSelected = value;
            OnPropertyChanged();
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
