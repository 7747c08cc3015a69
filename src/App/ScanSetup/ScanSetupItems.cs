using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace TechKit.App.ScanSetup;

/// <summary>
/// One summary card (computer, IPv4, network, share, account). Title is fixed; Update replaces the
/// rest.
/// </summary>
public sealed class ScanSetupStatusCard(string title, string value, string detail, ScanSetupStatus status) : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string Title { get; } = title;
    public string Value { get; private set; } = value;
    public string Detail { get; private set; } = detail;
    public ScanSetupStatus Status { get; private set; } = status;

    /// <summary>
    /// All three are assigned before any notification, so a handler reading one property sees the
    /// other two already updated.
    /// </summary>
    public void Update(string value, string detail, ScanSetupStatus status)
    {
        Value = value;
        Detail = detail;
        Status = status;
        OnPropertyChanged(nameof(Value));
        OnPropertyChanged(nameof(Detail));
        OnPropertyChanged(nameof(Status));
    }

    /// <summary>
    /// Update passes each name explicitly; called without one, CallerMemberName would supply
    /// "Update".
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// One numbered step with the command that runs it. Detail starts empty and holds the latest
/// outcome.
/// </summary>
public sealed class ScanSetupStepItem(string number, string title, string description, ICommand command) : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string Number { get; } = number;
    public string Title { get; } = title;
    public string Description { get; } = description;
    public ICommand Command { get; } = command;
    /// <summary>
    /// Starts at the enum default; any status not listed in StatusLabel shows "Not run".
    /// </summary>
    public ScanSetupStatus Status { get; private set; }
    public string Detail { get; private set; } = "";

    public string StatusLabel => Status switch
    {
        ScanSetupStatus.Ok => "OK",
        ScanSetupStatus.Warning => "Warning",
        ScanSetupStatus.Error => "Error",
        ScanSetupStatus.Info => "Info",
        _ => "Not run"
    };

    public void Update(ScanSetupStatus status, string detail)
    {
        Status = status;
        Detail = detail;
        OnPropertyChanged(nameof(Status));
        // StatusLabel is computed from Status and has no setter, so it must be raised here or
        // bound labels stay stale.
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(Detail));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// A value to type into the printer's web page. The copy command takes the value as its parameter.
/// </summary>
public sealed class ScanSetupCopyValue : INotifyPropertyChanged
{
    private string value;

    /// <summary>
    /// Construction raises no event; only later assignments to Value notify.
    /// </summary>
    public ScanSetupCopyValue(string label, string value, ICommand copyCommand)
    {
        Label = label;
        this.value = value;
        CopyCommand = copyCommand;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Label { get; }
    public ICommand CopyCommand { get; }

    public string Value
    {
        get => value;
        set
        {
            // Assigning equal text (ordinal comparison) raises nothing.
            if (this.value == value)
            {
                return;
            }

            this.value = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
        }
    }
}
