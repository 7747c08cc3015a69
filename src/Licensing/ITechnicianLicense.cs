namespace TechKit.Licensing;

/// <summary>
/// A technician licence as the licence dialog, the title and Update / Clone see it. The licence
/// service back-end has no edition, identity or deactivation; its defaults are below.
/// </summary>
internal interface ITechnicianLicense
{
    LicenseGrant? Grant { get; }
    Uri CheckoutUrl { get; }
    bool CanRun { get; }
    bool CanStartTrial { get; }
    bool CanActivate { get; }
    bool CanCheckIn { get; }
    bool CanDeactivate => false;
    bool ClockNeedsCheck { get; }
    bool IsRejected { get; }
    bool IsWorking { get; }
    bool HeartbeatDue { get; }
    string? LastError { get; }
    /// <summary>"TechKit" shows as plain "Licensed" in the title.</summary>
    string Edition => "TechKit";
    string IdentityDetail => "";
    Task StartTrial();
    Task Activate(string key);
    Task CheckIn();
    Task Deactivate() => Task.CompletedTask;
    bool CopyToPortable(string sourceRoot, bool sourceInstalled, string destinationRoot);
    /// <summary>The licence reminder due now ("trial-week", "trial-final", "paid-check-in"), once.</summary>
    string? TakeReminder();
}
