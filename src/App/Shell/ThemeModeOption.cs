/*
 * Holds one fixed theme choice whose only changeable state, IsSelected, raises PropertyChanged so
 * a bound list can show which option is current.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TechKit.App.Shell;

/// <summary>
/// One theme-mode choice, with label and detail text for display.
/// </summary>
public sealed class ThemeModeOption : INotifyPropertyChanged
{
    private bool isSelected;

    public ThemeModeOption(ThemeMode mode, string label, string detail)
    {
        Mode = mode;
        Label = label;
        Detail = detail;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public ThemeMode Mode { get; }
    public string Label { get; }
    public string Detail { get; }

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // Setting the same value again returns early, so no change notification is raised.
            if (isSelected == value)
            {
                return;
            }

            isSelected = value;
            // CallerMemberName fills in "IsSelected" here, so listeners see that property's name.
            OnPropertyChanged();
        }
    }

    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
