/*
 * Tracks setup checks for display. Each FirstSetupCheckItem starts Pending, SetChecking marks it
 * in progress, and Update copies a FirstSetupCheckResult's state, status and detail onto it.
 * Setters are private, so those two methods are the only way to change an item, and each property
 * raises PropertyChanged only when its value differs. FirstSetupCheckSection groups items under a
 * title.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TechKit.App.Shell;

/// <summary>
/// Carries the outcome of one check; Update reads State, Status and Detail but ignores Title.
/// </summary>
public sealed record FirstSetupCheckResult(string Title, FirstSetupCheckState State, string Status, string Detail);

public sealed class FirstSetupCheckItem : INotifyPropertyChanged
{
    private FirstSetupCheckState state;
    private string status;
    private string detail;

    public FirstSetupCheckItem(string title)
    {
        Title = title;
        state = FirstSetupCheckState.Pending;
        status = "Pending";
        detail = "Waiting to check.";
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public string Title { get; }

    public FirstSetupCheckState State
    {
        get => state;
        private set
        {
            if (state == value)
            {
                return;
            }

            state = value;
            OnPropertyChanged();
        }
    }

    public string Status
    {
        get => status;
        private set
        {
            if (status == value)
            {
                return;
            }

            status = value;
            OnPropertyChanged();
        }
    }

    public string Detail
    {
        get => detail;
        private set
        {
            if (detail == value)
            {
                return;
            }

            detail = value;
            OnPropertyChanged();
        }
    }

    public void Update(FirstSetupCheckResult result)
    {
        State = result.State;
        Status = result.Status;
        Detail = result.Detail;
    }

    /// <summary>
    /// State stays Pending here and only the text shows the check is under way, so an item
    /// rechecked after a result goes back to Pending.
    /// </summary>
    public void SetChecking()
    {
        State = FirstSetupCheckState.Pending;
        Status = "Checking";
        Detail = "Reading Windows state.";
    }

    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

public sealed class FirstSetupCheckSection
{
    public FirstSetupCheckSection(string title, IEnumerable<FirstSetupCheckItem> checks)
    {
        Title = title;
        // The items are copied into a new collection, so later changes to the passed sequence are
        // not seen.
        Checks = new ObservableCollection<FirstSetupCheckItem>(checks);
    }

    public string Title { get; }
    public ObservableCollection<FirstSetupCheckItem> Checks { get; }
}
