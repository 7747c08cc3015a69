/*
 * Holds one accent theme choice for the shell. The theme and label are fixed, while the swatch
 * brush and selection flag can change, and each of those raises PropertyChanged only when the new
 * value differs from the stored one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace TechKit.App.Shell;

public sealed class AccentThemeOption : INotifyPropertyChanged
{
    private Brush swatchBrush;
    private bool isSelected;

    public AccentThemeOption(AccentTheme theme, string label, Brush swatchBrush)
    {
        Theme = theme;
        Label = label;
        this.swatchBrush = swatchBrush;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public AccentTheme Theme { get; }
    public string Label { get; }

    public Brush SwatchBrush
    {
        get => swatchBrush;
        set
        {
            // The static object.Equals also handles a null current or new brush without throwing.
            if (Equals(swatchBrush, value))
            {
                return;
            }

            swatchBrush = value;
            OnPropertyChanged();
        }
    }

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

    /// <summary>
    /// CallerMemberName supplies the calling property's name.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
