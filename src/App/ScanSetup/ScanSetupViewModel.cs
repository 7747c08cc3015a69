/*
 * Drives a scan-to-folder setup screen: input properties and per-step commands call
 * ScanSetupService, and the results go into three collections addressed by position (summary
 * cards, numbered steps, copy-ready printer values) plus a capped, timestamped log. Every step
 * command runs through RunBusyAsync. Its depth counter lets Run Complete and Remove call other
 * steps within one busy period, while IsBusy disables the step commands. A step reports a failed
 * result by setting its Steps entry to Error, and Run Complete reads that entry to decide whether
 * to go on. The UNC path shown for the printer comes from the last preflight's IPv4 address, so a
 * network check or recheck must run before it names a real host.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using TechKit.App.Shell;

namespace TechKit.App.ScanSetup;

public sealed class ScanSetupViewModel : INotifyPropertyChanged
{
    private readonly ScanSetupService service;
    /// <summary>
    /// These are kept as concrete RelayCommand fields so RaiseCanExecuteChanged can be called. The
    /// ten step and action commands are refreshed together by RaiseCommandStates when IsBusy flips;
    /// the copy-log and web-page commands are refreshed from AppendLog and the PrinterIp setter
    /// instead.
    /// </summary>
    private readonly RelayCommand checkNetworkCommand;
    private readonly RelayCommand setupAccountCommand;
    private readonly RelayCommand setupShareCommand;
    private readonly RelayCommand configureFirewallCommand;
    private readonly RelayCommand verifyCommand;
    private readonly RelayCommand showValuesCommand;
    private readonly RelayCommand finishCommand;
    private readonly RelayCommand runCompleteSetupCommand;
    private readonly RelayCommand recheckCommand;
    private readonly RelayCommand removeSetupCommand;
    private readonly RelayCommand copyLogCommand;
    private readonly RelayCommand openPrinterHttpCommand;
    private readonly RelayCommand openPrinterHttpsCommand;

    private bool isBusy;
    private string printerIp = "";
    /// <summary>
    /// Defaults prefill the form. The public setters turn null into an empty string, so the many
    /// Trim calls below never see null.
    /// </summary>
    private string accountName = "EpsonScan";
    private string folderPath = @"C:\Scans";
    private string shareName = "Scans";
    /// <summary>
    /// Password values are stored only through SetPasswords and have no public getter. They are
    /// read by validation, by the warning text and by SetupAccountAsync.
    /// </summary>
    private string password = "";
    private string confirmPassword = "";
    private string status = "Ready.";
    private string lastLogPath = "";
    /// <summary>
    /// Defaults to true, so a fresh form requires a matching password before account setup or Run
    /// Complete.
    /// </summary>
    private bool changeExistingPassword = true;
    private bool changePublicToPrivate;
    private bool removeShare = true;
    private bool removeAccount;
    private bool removePermissions = true;
    private bool removeEmptyFolder;
    /// <summary>
    /// Counts the RunBusyAsync calls in progress. IsBusy is true exactly while this is above zero;
    /// for example, Run Complete is at depth 1 and each step it calls runs at depth 2.
    /// </summary>
    private int busyDepth;
    /// <summary>
    /// Set only after a successful network check or recheck. BuildUncPath reads its IPv4 address,
    /// so until then the UNC path shows a placeholder host.
    /// </summary>
    private ScanSetupPreflight? lastPreflight;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ScanSetupViewModel(ScanSetupService service)
    {
        this.service = service;
        // Each step and action command is enabled only while IsBusy is false. RaiseCommandStates
        // re-queries these predicates whenever IsBusy changes.
        checkNetworkCommand = new RelayCommand(async _ => await CheckNetworkAsync(), _ => !IsBusy);
        setupAccountCommand = new RelayCommand(async _ => await SetupAccountAsync(), _ => !IsBusy);
        setupShareCommand = new RelayCommand(async _ => await SetupShareAsync(), _ => !IsBusy);
        configureFirewallCommand = new RelayCommand(async _ => await ConfigureFirewallAsync(), _ => !IsBusy);
        verifyCommand = new RelayCommand(async _ => await VerifyAsync(), _ => !IsBusy);
        showValuesCommand = new RelayCommand(_ => RefreshCopyValues(), _ => !IsBusy);
        finishCommand = new RelayCommand(_ => Finish(), _ => !IsBusy);
        runCompleteSetupCommand = new RelayCommand(async _ => await RunCompleteSetupAsync(), _ => !IsBusy);
        recheckCommand = new RelayCommand(async _ => await RecheckAsync(), _ => !IsBusy);
        removeSetupCommand = new RelayCommand(async _ => await RemoveSetupAsync(), _ => !IsBusy);
        // Enablement depends only on the log having lines, not on IsBusy; AppendLog re-queries it
        // after each entry.
        copyLogCommand = new RelayCommand(_ => CopyLog(), _ => LogLines.Count > 0);
        // Both web-page commands are enabled only for a printer IP that passes validation; the
        // PrinterIp setter re-queries them.
        openPrinterHttpCommand = new RelayCommand(_ => OpenPrinterWebPage("http"), _ => ScanSetupValidation.IsValidPrinterIp(PrinterIp));
        openPrinterHttpsCommand = new RelayCommand(_ => OpenPrinterWebPage("https"), _ => ScanSetupValidation.IsValidPrinterIp(PrinterIp));

        // Card positions are fixed: 0 computer, 1 IPv4, 2 network, 3 SMB share, 4 scanner account.
        // The Apply methods update the cards by these indexes, so reordering this list would put
        // results on the wrong card.
        SummaryCards = new ObservableCollection<ScanSetupStatusCard>
        {
            new("Computer", Environment.MachineName, "Local computer name.", ScanSetupStatus.Ok),
            new("IPv4", "Unknown", "Run check PC and network.", ScanSetupStatus.Unknown),
            new("Network", "Unknown", "Run check PC and network.", ScanSetupStatus.Unknown),
            new("SMB share", "Unknown", "Run recheck or setup.", ScanSetupStatus.Unknown),
            new("Scanner account", "Unknown", "Run recheck or setup.", ScanSetupStatus.Unknown)
        };

        // Positions 0 to 6 match labels 01 to 07. They are addressed by index in the step methods,
        // MarkStepError, RefreshCopyValues (5), Finish (6) and Run Complete's status checks.
        Steps = new ObservableCollection<ScanSetupStepItem>
        {
            new("01", "Check PC and Network", "Collect PC identity, DHCP reservation details, and printer reachability.", checkNetworkCommand),
            new("02", "Create Scanner Account", "Create or repair a standard local account for scan-to-folder.", setupAccountCommand),
            new("03", "Create Scan Folder and Share", "Create or repair the folder, NTFS Modify permission, and SMB Change permission.", setupShareCommand),
            new("04", "Configure Private Firewall Rules", "Optionally change Public to Private, then enable File and Printer Sharing for Private only.", configureFirewallCommand),
            new("05", "Verify Scan Destination", "Confirm account, folder, share, permissions, and a harmless local test file.", verifyCommand),
            new("06", "Display Printer Web Config Values", "Refresh copy-ready values for the printer web interface.", showValuesCommand),
            new("07", "Test and Finish", "Write a dated technician log for the job report/evidence folder.", finishCommand)
        };

        // Positions 0 to 3 are overwritten by RefreshCopyValues. Each copy command receives the
        // text through its command parameter and copies it only when it is a non-blank string.
        CopyValues = new ObservableCollection<ScanSetupCopyValue>
        {
            new("Display name", "Scans", new RelayCommand(parameter => CopyValue(parameter))),
            new("Destination type", "Network Folder (SMB)", new RelayCommand(parameter => CopyValue(parameter))),
            new("Save-to path", "", new RelayCommand(parameter => CopyValue(parameter))),
            new("Username", "", new RelayCommand(parameter => CopyValue(parameter)))
        };

        // This must come after the collections and copyLogCommand are assigned, because AppendLog
        // raises that command's state. RefreshCopyValues likewise needs CopyValues and Steps[5] to
        // exist, and it leaves step 06 at Info from the start.
        AppendLog("Ready. Enter the printer IP, scanner account, folder, and share details, then run the numbered steps.");
        RefreshCopyValues();
    }

    public ObservableCollection<ScanSetupStatusCard> SummaryCards { get; }
    public ObservableCollection<ScanSetupStepItem> Steps { get; }
    public ObservableCollection<ScanSetupCopyValue> CopyValues { get; }
    public ObservableCollection<string> LogLines { get; } = new();
    /// <summary>
    /// Rebuilt on every read. AppendLog raises its change notification, because it has no backing
    /// field.
    /// </summary>
    public string LogText => string.Join(Environment.NewLine, LogLines);
    public ICommand RunCompleteSetupCommand => runCompleteSetupCommand;
    public ICommand RecheckCommand => recheckCommand;
    public ICommand RemoveSetupCommand => removeSetupCommand;
    public ICommand CopyLogCommand => copyLogCommand;
    public ICommand OpenPrinterHttpCommand => openPrinterHttpCommand;
    public ICommand OpenPrinterHttpsCommand => openPrinterHttpsCommand;

    public string PrinterIp
    {
        get => printerIp;
        set
        {
            // The dependent refresh and the CanExecute re-queries run only when the value actually
            // changes, since SetProperty returns false for an equal value.
            if (SetProperty(ref printerIp, value ?? ""))
            {
                RefreshCopyValues();
                openPrinterHttpCommand.RaiseCanExecuteChanged();
                openPrinterHttpsCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string AccountName
    {
        get => accountName;
        set
        {
            if (SetProperty(ref accountName, value ?? ""))
            {
                RefreshCopyValues();
            }
        }
    }

    public string FolderPath
    {
        get => folderPath;
        // No copy value uses the folder path, so unlike the other inputs this setter does not call
        // RefreshCopyValues.
        set => SetProperty(ref folderPath, value ?? "");
    }

    public string ShareName
    {
        get => shareName;
        set
        {
            if (SetProperty(ref shareName, value ?? ""))
            {
                RefreshCopyValues();
            }
        }
    }

    public string Status
    {
        get => status;
        private set
        {
            // BusyOverlayDetailText mirrors Status, so both derived properties are announced
            // whenever Status changes.
            if (SetProperty(ref status, value))
            {
                OnPropertyChanged(nameof(BusyOverlayDetailText));
                OnPropertyChanged(nameof(BusyOverlayDetailVisible));
            }
        }
    }

    public bool BusyOverlayBlocksInput => IsBusy;

    public string BusyOverlayTitle => "Running scan-folder setup";

    public string BusyOverlayDetailText => Status;

    public bool BusyOverlayDetailVisible => !string.IsNullOrWhiteSpace(BusyOverlayDetailText);

    public string LastLogPath
    {
        get => lastLogPath;
        private set
        {
            if (SetProperty(ref lastLogPath, value))
            {
                OnPropertyChanged(nameof(HasLastLogPath));
            }
        }
    }

    public bool HasLastLogPath => !string.IsNullOrWhiteSpace(LastLogPath);

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            // This flips only at the outermost RunBusyAsync call, so steps nested inside Run
            // Complete don't toggle the command states.
            if (SetProperty(ref isBusy, value))
            {
                OnPropertyChanged(nameof(BusyOverlayBlocksInput));
                RaiseCommandStates();
            }
        }
    }

    public bool ChangeExistingPassword
    {
        get => changeExistingPassword;
        set
        {
            // PasswordWarningText depends on this flag; turning the flag off clears the warning.
            if (SetProperty(ref changeExistingPassword, value))
            {
                OnPropertyChanged(nameof(PasswordWarningText));
                OnPropertyChanged(nameof(PasswordWarningVisible));
            }
        }
    }

    public bool ChangePublicToPrivate
    {
        get => changePublicToPrivate;
        set => SetProperty(ref changePublicToPrivate, value);
    }

    public bool RemoveShare
    {
        get => removeShare;
        set => SetProperty(ref removeShare, value);
    }

    public bool RemoveAccount
    {
        get => removeAccount;
        set => SetProperty(ref removeAccount, value);
    }

    public bool RemovePermissions
    {
        get => removePermissions;
        set => SetProperty(ref removePermissions, value);
    }

    public bool RemoveEmptyFolder
    {
        get => removeEmptyFolder;
        set => SetProperty(ref removeEmptyFolder, value);
    }

    public string PrinterChecklist =>
        "Reserve the workstation IP in the router. Open the printer Web Config. Add a Network Folder (SMB) contact. " +
        "Enter the displayed UNC path and username. Enter the password manually. Test from the printer control panel.";

    public string PasswordWarningText
    {
        get
        {
            // Checked in order: with the flag off there is no warning; then a blank box gives the
            // both-boxes message; then a mismatch is reported. For example, "abc" with a blank
            // confirm gives the both-boxes message, and "abc" with "abd" gives "Passwords do not
            // match."
            if (!ChangeExistingPassword)
            {
                return "";
            }

            if (string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(confirmPassword))
            {
                return "Enter the scanner account password in both boxes.";
            }

            return password != confirmPassword ? "Passwords do not match." : "";
        }
    }

    public bool PasswordWarningVisible => !string.IsNullOrWhiteSpace(PasswordWarningText);

    /// <summary>
    /// The values are stored as given, untrimmed. The same rule (non-blank and exactly equal) is
    /// enforced again in ValidateBaseInputs before any account work.
    /// </summary>
    public void SetPasswords(string passwordValue, string confirmPasswordValue)
    {
        password = passwordValue;
        confirmPassword = confirmPasswordValue;
        OnPropertyChanged(nameof(PasswordWarningText));
        OnPropertyChanged(nameof(PasswordWarningVisible));
    }

    private async Task CheckNetworkAsync()
    {
        // A failed validation returns before RunBusyAsync. It sets Status and logs, but it marks
        // no step Error.
        if (!ValidateBaseInputs(requirePrinterIp: true))
        {
            return;
        }

        await RunBusyAsync("Checking PC and network...", async () =>
        {
            ScanSetupPreflight preflight;
            // The service throws when the worker fails; the step is marked so Run Complete stops.
            try
            {
                preflight = await service.GetPreflightAsync(PrinterIp.Trim(), AccountName.Trim(), FolderPath.Trim(), ShareName.Trim());
            }
            catch (Exception ex)
            {
                MarkStepError(0, ex.Message);
                return;
            }

            // Stored before ApplyPreflight, because that method's RefreshCopyValues call builds
            // the UNC path from lastPreflight. Swapping these lines would show the previous
            // address.
            lastPreflight = preflight;
            ApplyPreflight(preflight);
            // Marked Ok only after the cards are applied; Run Complete reads this entry.
            Steps[0].Update(ScanSetupStatus.Ok, "PC and network details collected.");
            AppendLog($"Checked PC/network. IPv4 {preflight.IPv4Address}; network {preflight.NetworkCategory}; printer tests: {FormatPortResults(preflight.PortResults)}.");
        });
    }

    private async Task SetupAccountAsync()
    {
        // A password is required only when ChangeExistingPassword is set. Otherwise the possibly
        // empty password is still passed to the service, together with false.
        if (!ValidateBaseInputs(requirePassword: ChangeExistingPassword))
        {
            return;
        }

        await RunBusyAsync("Creating or repairing scanner account...", async () =>
        {
            // The password is sent untrimmed, matching the exact comparison used in validation.
            var result = await service.SetupAccountAsync(AccountName.Trim(), password, ChangeExistingPassword);
            if (!result.Succeeded)
            {
                MarkStepError(1, result.Error);
                return;
            }

            ApplyAccountState(result.Data);
            Steps[1].Update(ScanSetupStatus.Ok, "Scanner account exists, is enabled, and has PasswordNeverExpires set.");
            AppendLog($"Scanner account checked/repaired: {Environment.MachineName}\\{AccountName.Trim()}.");
        });
    }

    private async Task SetupShareAsync()
    {
        if (!ValidateBaseInputs())
        {
            return;
        }

        await RunBusyAsync("Creating or repairing scan folder and SMB share...", async () =>
        {
            var result = await service.SetupShareAsync(AccountName.Trim(), FolderPath.Trim(), ShareName.Trim());
            if (!result.Succeeded)
            {
                MarkStepError(2, result.Error);
                return;
            }

            // A successful result is treated as the folder being present, while the Modify flag
            // comes from the returned data. If Data is null, ApplyShareState shows the share card
            // as Missing.
            ApplyShareState(result.Data, folderExists: true, result.Data?.FolderHasModifyPermission == true);
            Steps[2].Update(ScanSetupStatus.Ok, "Scan folder and SMB share are ready.");
            AppendLog($"Scan folder/share checked/repaired: {FolderPath.Trim()} shared as {ShareName.Trim()}.");
            RefreshCopyValues();
        });
    }

    private async Task ConfigureFirewallAsync()
    {
        // This step reads no form input, so there is no validation. Its only parameter is whether
        // to switch a Public network to Private.
        await RunBusyAsync("Configuring Private firewall rules...", async () =>
        {
            var result = await service.ConfigureFirewallAsync(ChangePublicToPrivate);
            if (!result.Succeeded)
            {
                MarkStepError(3, result.Error);
                return;
            }

            Steps[3].Update(ScanSetupStatus.Ok, "File and Printer Sharing firewall rules are enabled for Private profiles.");
            AppendLog("Configured File and Printer Sharing firewall rules for Private profile. Public SMB was not opened.");
        });
    }

    private async Task VerifyAsync()
    {
        if (!ValidateBaseInputs(requirePrinterIp: true))
        {
            return;
        }

        await RunBusyAsync("Verifying scan destination...", async () =>
        {
            var result = await service.VerifyAsync(AccountName.Trim(), FolderPath.Trim(), ShareName.Trim(), PrinterIp.Trim());
            if (!result.Succeeded)
            {
                MarkStepError(4, result.Error);
                return;
            }

            var verification = result.Data;
            ApplyAccountState(verification?.Account);
            ApplyShareState(verification?.Share, verification?.FolderExists == true, verification?.FolderHasModifyPermission == true);
            // Each later dereference is reached only after the first term has shown that
            // verification and Account are non-null, and the Share members only after
            // Share?.Exists has shown Share is non-null. All eight conditions must hold for Ok;
            // any false one gives Warning.
            var ok = verification?.Account?.Exists == true &&
                     verification.Account.Enabled &&
                     verification.Account.PasswordNeverExpires &&
                     verification.FolderExists &&
                     verification.FolderHasModifyPermission &&
                     verification.Share?.Exists == true &&
                     verification.Share.PathMatches &&
                     verification.Share.HasChangePermission;
            Steps[4].Update(ok ? ScanSetupStatus.Ok : ScanSetupStatus.Warning, ok ? "Scan destination verified." : "Verification found items to review.");
            // A null TestFileResult is logged as "Unknown".
            AppendLog($"Verified scan destination. Test file: {verification?.TestFileResult ?? "Unknown"}.");
        });
    }

    /// <summary>
    /// Runs steps 01 to 05 and then writes the technician log. The step methods report a failed
    /// result by setting their Steps entry to Error, so the sequence reads Steps[n].Status after
    /// each call to decide whether to go on; an exception in a step ends the sequence.
    /// </summary>
    private async Task RunCompleteSetupAsync()
    {
        // Guards against a second start, in addition to the command's own IsBusy predicate.
        if (IsBusy)
        {
            return;
        }

        // Validates everything any step needs in one pass, so a run does not start with inputs
        // that a later step would reject.
        if (!ValidateBaseInputs(requirePrinterIp: true, requirePassword: ChangeExistingPassword))
        {
            AppendLog("Run Complete did not start because the setup values are incomplete.");
            return;
        }

        await RunBusyAsync("Running complete scan-folder setup...", async () =>
        {
            AppendLog("Run Complete started.");
            Status = "Run Complete: checking PC and network...";
            // Step 01 turns a service exception into an Error entry, so it is handled by this
            // status check rather than by an exception ending the run.
            await CheckNetworkAsync();
            if (Steps[0].Status == ScanSetupStatus.Error)
            {
                AppendLog("Run Complete stopped because PC/network check failed.");
                return;
            }

            Status = "Run Complete: creating or repairing scanner account...";
            await SetupAccountAsync();
            if (Steps[1].Status == ScanSetupStatus.Error)
            {
                AppendLog("Run Complete stopped because scanner account setup failed.");
                return;
            }

            // A status that is neither Error nor Ok also stops the run, and its label is written
            // to the log.
            if (Steps[1].Status != ScanSetupStatus.Ok)
            {
                AppendLog($"Run Complete stopped before scan folder/share setup because scanner account status is {Steps[1].StatusLabel}.");
                return;
            }

            Status = "Run Complete: creating or repairing scan folder and share...";
            await SetupShareAsync();
            if (Steps[2].Status == ScanSetupStatus.Error)
            {
                AppendLog("Run Complete stopped because scan folder/share setup failed.");
                return;
            }

            if (Steps[2].Status != ScanSetupStatus.Ok)
            {
                AppendLog($"Run Complete stopped before firewall setup because scan folder/share status is {Steps[2].StatusLabel}.");
                return;
            }

            Status = "Run Complete: configuring Private firewall rules...";
            await ConfigureFirewallAsync();
            if (Steps[3].Status == ScanSetupStatus.Error)
            {
                AppendLog("Run Complete stopped because firewall setup failed.");
                return;
            }

            if (Steps[3].Status != ScanSetupStatus.Ok)
            {
                AppendLog($"Run Complete stopped before verification because firewall status is {Steps[3].StatusLabel}.");
                return;
            }

            Status = "Run Complete: verifying scan destination...";
            await VerifyAsync();
            // Only Error stops the run here. A Warning from verification still reaches Finish, so
            // the technician log is written with items to review.
            if (Steps[4].Status == ScanSetupStatus.Error)
            {
                AppendLog("Run Complete stopped because verification failed.");
                return;
            }

            AppendLog("Run Complete finished.");
            // Finish runs inside the outer busy period, so an exception it throws is caught and
            // logged by RunBusyAsync.
            Finish();
        });
    }

    private async Task RecheckAsync()
    {
        if (!ValidateBaseInputs())
        {
            return;
        }

        await RunBusyAsync("Rechecking existing setup...", async () =>
        {
            // Unlike CheckNetworkAsync this has no try/catch, so a service exception is handled by
            // RunBusyAsync and Steps[0] is not marked. The printer IP is not validated here and
            // may be blank.
            var preflight = await service.GetPreflightAsync(PrinterIp.Trim(), AccountName.Trim(), FolderPath.Trim(), ShareName.Trim());
            lastPreflight = preflight;
            ApplyPreflight(preflight);
            AppendLog($"Rechecked existing scan-folder setup. IPv4 {FormatUnknown(preflight.IPv4Address)}; network {preflight.NetworkCategory}.");
            // Overrides the status that ApplyPreflight just set.
            Status = "Existing setup recheck complete.";
        });
    }

    private async Task RemoveSetupAsync()
    {
        if (!ValidateBaseInputs())
        {
            return;
        }

        // This list only feeds the confirmation text. The service receives the four flags
        // directly.
        var actions = new List<string>();
        if (RemoveShare)
        {
            actions.Add($"Remove SMB share '{ShareName.Trim()}'");
        }
        if (RemovePermissions)
        {
            actions.Add($"Remove NTFS permissions for {Environment.MachineName}\\{AccountName.Trim()} from {FolderPath.Trim()}");
        }
        if (RemoveAccount)
        {
            actions.Add($"Remove local account '{AccountName.Trim()}'");
        }
        if (RemoveEmptyFolder)
        {
            actions.Add($"Remove scan folder only if empty: {FolderPath.Trim()}");
        }

        // With no option selected, nothing is confirmed and no busy state starts.
        if (actions.Count == 0)
        {
            Status = "Select at least one removal option.";
            AppendLog(Status);
            return;
        }

        // Confirmation happens before RunBusyAsync, so the commands stay enabled while the dialog
        // is open. Any answer other than Yes cancels the removal.
        if (TechKitMessageDialog.Show(
                DialogOwner.Current,
                "Remove scan-folder setup",
                "Remove selected scan setup components?",
                string.Join(Environment.NewLine, actions) + Environment.NewLine + Environment.NewLine +
                "TechKit will not delete scanned documents or a non-empty scan folder.",
                MessageBoxButton.YesNo) != MessageBoxResult.Yes)
        {
            Status = "Removal cancelled.";
            return;
        }

        await RunBusyAsync("Removing selected scan setup components...", async () =>
        {
            var result = await service.RemoveAsync(
                AccountName.Trim(),
                FolderPath.Trim(),
                ShareName.Trim(),
                RemoveShare,
                RemoveAccount,
                RemovePermissions,
                RemoveEmptyFolder);

            // A failed removal is reported only in Status and the log; no step or card changes.
            if (!result.Succeeded)
            {
                Status = "Removal failed: " + result.Error;
                AppendLog(Status);
                return;
            }

            // With two actions returned, they are logged joined by "; ". An empty Actions array,
            // or a null Data (the lifted comparison with null is false), logs "Nothing needed
            // removal."
            var actionText = result.Data?.Actions.Length > 0 ? string.Join("; ", result.Data.Actions) : "Nothing needed removal.";
            Status = "Removal completed.";
            AppendLog(actionText);
            // The nested recheck runs at depth 2, validates again and refreshes the cards. Its
            // final message replaces "Removal completed." as the status.
            await RecheckAsync();
        });
    }

    /// <summary>
    /// Builds a plain-text report from the current inputs and log lines, and hands it to the
    /// service, which chooses the file path. This method is not wrapped in RunBusyAsync, so it runs
    /// synchronously and leaves IsBusy unchanged.
    /// </summary>
    private void Finish()
    {
        // Keeps the displayed copy values in step with the values written into the report.
        RefreshCopyValues();
        var sb = new StringBuilder();
        sb.AppendLine("TechKit Network Printer & Scan Setup");
        sb.AppendLine("====================================");
        // Uses local time in 24-hour form.
        sb.AppendLine($"Created: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Computer: {Environment.MachineName}");
        sb.AppendLine($"Printer IP: {PrinterIp.Trim()}");
        sb.AppendLine($"Account: {Environment.MachineName}\\{AccountName.Trim()}");
        sb.AppendLine($"Folder: {FolderPath.Trim()}");
        sb.AppendLine($"Share: {ShareName.Trim()}");
        sb.AppendLine($"UNC: {BuildUncPath()}");
        sb.AppendLine();
        sb.AppendLine("Log:");
        // The log holds at most 120 lines because of the cap in AppendLog, so older entries from a
        // long session are not in the report.
        foreach (var line in LogLines)
        {
            sb.AppendLine($"- {line}");
        }

        sb.AppendLine();
        sb.AppendLine("Remaining manual tasks:");
        sb.AppendLine("- Reserve the workstation IP address in the router.");
        sb.AppendLine("- Enter the displayed SMB destination values in the printer Web Config page.");
        sb.AppendLine("- Enter the scanner account password manually on the printer.");
        sb.AppendLine("- Test from the printer control panel.");

        var path = service.WriteTechnicianLog(sb.ToString());
        // Setting this also raises HasLastLogPath.
        LastLogPath = path;
        Steps[6].Update(ScanSetupStatus.Ok, $"Technician log written: {path}");
        Status = "Technician log written.";
        AppendLog($"Technician log written to {path}.");
    }

    private void ApplyPreflight(ScanSetupPreflight preflight)
    {
        // The computer card is replaced with the preflight's name, version and architecture, and
        // is always Ok.
        SummaryCards[0].Update(preflight.ComputerName, $"{preflight.WindowsVersion}; {preflight.Architecture}", ScanSetupStatus.Ok);
        // A blank IPv4 address shows as "Unknown" with Warning; any other value is Ok.
        SummaryCards[1].Update(
            string.IsNullOrWhiteSpace(preflight.IPv4Address) ? "Unknown" : preflight.IPv4Address,
            $"Subnet {FormatUnknown(preflight.SubnetMask)}; gateway {FormatUnknown(preflight.DefaultGateway)}; MAC {FormatUnknown(preflight.MacAddress)}",
            string.IsNullOrWhiteSpace(preflight.IPv4Address) ? ScanSetupStatus.Warning : ScanSetupStatus.Ok);
        // For example, "DomainAuthenticated" maps to Ok, "Public" to Warning, and an empty or
        // unlisted value to Unknown.
        var networkStatus = preflight.NetworkCategory switch
        {
            "Private" or "DomainAuthenticated" => ScanSetupStatus.Ok,
            "Public" => ScanSetupStatus.Warning,
            _ => ScanSetupStatus.Unknown
        };
        SummaryCards[2].Update(preflight.NetworkCategory, preflight.ActiveAdapter, networkStatus);

        if (preflight.IsArm64)
        {
            AppendLog("ARM64 Windows detected. Printer driver installation must use ARM64-compatible manufacturer or universal drivers.");
        }

        // Runs after card 2 is set, so a non-blank category in the inspect state replaces the
        // preflight's value. That branch marks any non-Public value Ok, including values the
        // switch above would mark Unknown.
        ApplyInspectState(preflight.InspectState);
        // The save-to path names this PC's address, which the preflight has just refreshed.
        RefreshCopyValues();
        Status = "PC and network check complete.";
    }

    private static string FormatUnknown(string value)
    {
        // Used for log and card text, so blank fields read "Unknown" rather than empty.
        return string.IsNullOrWhiteSpace(value) ? "Unknown" : value;
    }

    private void ApplyInspectState(InspectState? state)
    {
        // With no inspect state, the account, share and network cards keep their previous values.
        if (state == null)
        {
            return;
        }
        ApplyAccountState(state.Account);
        ApplyShareState(state.Share, state.FolderExists, state.FolderHasModifyPermission);

        if (!string.IsNullOrWhiteSpace(state.NetworkCategory))
        {
            SummaryCards[2].Update(
                state.NetworkCategory,
                state.NetworkInterfaceAlias,
                state.NetworkCategory == "Public" ? ScanSetupStatus.Warning : ScanSetupStatus.Ok);
        }
    }

    private void ApplyAccountState(AccountState? state)
    {
        // A null state and a state with Exists false are shown the same way, as Missing with
        // Warning.
        if (state == null || !state.Exists)
        {
            SummaryCards[4].Update("Missing", "Scanner account has not been created.", ScanSetupStatus.Warning);
            return;
        }

        // Ok needs both flags; an existing account that is disabled or has an expiring password
        // shows Warning.
        var status = state.Enabled && state.PasswordNeverExpires ? ScanSetupStatus.Ok : ScanSetupStatus.Warning;
        SummaryCards[4].Update(
            AccountName.Trim(),
            $"Enabled: {state.Enabled}; Password never expires: {state.PasswordNeverExpires}",
            status);
    }

    private void ApplyShareState(ShareState? state, bool folderExists, bool folderHasModify)
    {
        // When the share is missing, the folder and Modify flags are still shown so the technician
        // can see which parts exist.
        if (state == null || !state.Exists)
        {
            SummaryCards[3].Update("Missing", $"Folder exists: {folderExists}; Modify permission: {folderHasModify}", ScanSetupStatus.Warning);
            return;
        }

        // All four must hold for Ok. For example, a share whose path does not match the folder
        // shows Warning even when both permissions are present.
        var ok = folderExists && folderHasModify && state.PathMatches && state.HasChangePermission;
        SummaryCards[3].Update(ShareName.Trim(), $"Path: {state.Path}; path matches: {state.PathMatches}; Change permission: {state.HasChangePermission}; NTFS Modify: {folderHasModify}", ok ? ScanSetupStatus.Ok : ScanSetupStatus.Warning);
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, so only one message is shown. An
    /// invalid account name together with an invalid IP reports only the account name. Values are
    /// checked untrimmed, while callers trim them before calling the service.
    /// </summary>
    private bool ValidateBaseInputs(bool requirePrinterIp = false, bool requirePassword = false)
    {
        if (!ScanSetupValidation.IsValidAccountName(AccountName))
        {
            Status = "Enter a valid local account name.";
            AppendLog(Status);
            return false;
        }

        if (!ScanSetupValidation.IsValidLocalFolderPath(FolderPath))
        {
            Status = "Enter a valid local folder path.";
            AppendLog(Status);
            return false;
        }

        if (!ScanSetupValidation.IsValidShareName(ShareName))
        {
            Status = "Enter a valid SMB share name.";
            AppendLog(Status);
            return false;
        }

        if (requirePrinterIp && !ScanSetupValidation.IsValidPrinterIp(PrinterIp))
        {
            Status = "Enter a valid IPv4 printer address.";
            AppendLog(Status);
            return false;
        }

        // A whitespace-only password is rejected. Equality is exact, so trailing spaces in only
        // one box count as a mismatch.
        if (requirePassword && (string.IsNullOrWhiteSpace(password) || password != confirmPassword))
        {
            Status = "Enter matching scanner account passwords.";
            AppendLog(Status);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Wraps one piece of work in a busy period. IsBusy is set only when entering from idle and
    /// cleared only when the outermost call unwinds.
    /// </summary>
    private async Task RunBusyAsync(string busyStatus, Func<Task> work)
    {
        var wasIdle = busyDepth == 0;
        busyDepth++;
        if (wasIdle)
        {
            IsBusy = true;
        }

        // Set at every depth, so a nested step replaces the outer call's status message.
        Status = busyStatus;
        try
        {
            // Exceptions from work are caught and logged by the outermost call only. A nested step
            // that throws passes the exception on, so it ends the outer sequence (Run Complete).
            await work();
        }
        catch (Exception ex) when (wasIdle)
        {
            Status = "Scan setup action failed: " + ex.Message;
            AppendLog(Status);
        }
        finally
        {
            // Running in finally keeps the counter balanced even when work throws, so IsBusy
            // returns to false once the outermost call ends.
            busyDepth--;
            if (busyDepth == 0)
            {
                IsBusy = false;
            }
        }
    }

    private void MarkStepError(int index, string error)
    {
        // A blank service error becomes "Action failed.", so the step, Status and log never show
        // an empty message.
        var message = string.IsNullOrWhiteSpace(error) ? "Action failed." : error;
        Steps[index].Update(ScanSetupStatus.Error, message);
        Status = message;
        AppendLog(message);
    }

    private void RefreshCopyValues()
    {
        // The two fallbacks differ: an empty share name shows "Scans" as the display name but
        // "ShareName" in the UNC path.
        CopyValues[0].Value = ShareName.Trim().Length == 0 ? "Scans" : ShareName.Trim();
        CopyValues[1].Value = "Network Folder (SMB)";
        CopyValues[2].Value = BuildUncPath();
        CopyValues[3].Value = Environment.MachineName + "\\" + AccountName.Trim();
        // Reset to Info on every refresh, including the ones triggered by input changes.
        Steps[5].Update(ScanSetupStatus.Info, "Printer Web Config values are ready to copy. Enter the password manually on the printer.");
    }

    /// <summary>
    /// The share lives on this PC, so the host is this PC's IPv4 address from the last check (the
    /// address the technician reserves in the router).
    /// </summary>
    private string BuildUncPath()
    {
        // With no preflight yet and ShareName "  Scans ", the result is \\IP-address\Scans; a
        // whitespace-only share name gives \\IP-address\ShareName.
        var ip = string.IsNullOrWhiteSpace(lastPreflight?.IPv4Address) ? "IP-address" : lastPreflight.IPv4Address.Trim();
        var share = string.IsNullOrWhiteSpace(ShareName) ? "ShareName" : ShareName.Trim();
        return @"\\" + ip + @"\" + share;
    }

    private static void CopyValue(object? parameter)
    {
        // Null, non-string or blank parameters are ignored, so the clipboard is left untouched.
        if (parameter is string text && !string.IsNullOrWhiteSpace(text))
        {
            System.Windows.Clipboard.SetText(text);
        }
    }

    private void OpenPrinterWebPage(string scheme)
    {
        // Validated again because the method can be reached even when the command's predicate
        // would be false.
        if (!ScanSetupValidation.IsValidPrinterIp(PrinterIp))
        {
            Status = "Enter a valid IPv4 printer address before opening Web Config.";
            AppendLog(Status);
            return;
        }

        var url = $"{scheme}://{PrinterIp.Trim()}";
        try
        {
            // UseShellExecute hands the URL to the shell's default handler instead of starting it
            // as an executable.
            Process.Start(new ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
            AppendLog("Opened printer Web Config: " + url);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Only these two exception types are reported here; any other exception passes to the
            // caller.
            Status = "Could not open printer Web Config: " + ex.Message;
            AppendLog(Status);
        }
    }

    private void AppendLog(string message)
    {
        // Each entry is prefixed with local HH:mm:ss. Past 120 lines the oldest entries are
        // dropped from the front, one at a time.
        LogLines.Add($"{DateTime.Now:HH:mm:ss} {message}");
        while (LogLines.Count > 120)
        {
            LogLines.RemoveAt(0);
        }

        // LogText is derived, and the copy command's enablement depends on the line count, so both
        // are raised after every append.
        OnPropertyChanged(nameof(LogText));
        copyLogCommand.RaiseCanExecuteChanged();
    }

    private void CopyLog()
    {
        // Skips the clipboard call when the log is empty.
        if (!string.IsNullOrWhiteSpace(LogText))
        {
            System.Windows.Clipboard.SetText(LogText);
        }
    }

    private static string FormatPortResults(IEnumerable<PortProbeResult> results)
    {
        // Two results, A succeeded and B failed, give "A OK, B failed"; no results give an empty
        // string.
        return string.Join(", ", results.Select(result => $"{result.Name} {(result.Succeeded ? "OK" : "failed")}"));
    }

    /// <summary>
    /// Covers only the IsBusy-dependent commands. The copy-log and web-page commands depend on
    /// other state and are raised elsewhere.
    /// </summary>
    private void RaiseCommandStates()
    {
        checkNetworkCommand.RaiseCanExecuteChanged();
        setupAccountCommand.RaiseCanExecuteChanged();
        setupShareCommand.RaiseCanExecuteChanged();
        configureFirewallCommand.RaiseCanExecuteChanged();
        verifyCommand.RaiseCanExecuteChanged();
        showValuesCommand.RaiseCanExecuteChanged();
        finishCommand.RaiseCanExecuteChanged();
        runCompleteSetupCommand.RaiseCanExecuteChanged();
        recheckCommand.RaiseCanExecuteChanged();
        removeSetupCommand.RaiseCanExecuteChanged();
    }

    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses the type's default equality, so for strings a case change counts as a change. A
        // false return tells the setters to skip their dependent notifications.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // Called with no argument, CallerMemberName supplies the calling property's name.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
