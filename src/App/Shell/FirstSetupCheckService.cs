/*
 * Runs a fixed set of Windows health and configuration checks and turns each one into a
 * FirstSetupCheckResult with a state and a one-line detail. Each check reads one source: the
 * registry, the file system, a process list, a PowerShell query, or a console tool such as
 * pnputil, manage-bde, vssadmin or reagentc. It then matches the text or value it gets back and
 * picks one of four outcomes: Ok, Action, Manual or Unknown. PowerShell queries go through
 * RunPowerShell, which encodes the script and hands it to RunCommand. Output that has several rows
 * is filtered by SplitDataLines before any pattern is tested. No state is shared between checks,
 * so their order only sets the order of the results.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using TechKit.App.Prerequisites;

namespace TechKit.App.Shell;

public sealed partial class FirstSetupCheckService
{
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Outcome of one external command. Every check tests Succeeded before it trusts Output, and
    /// the access-denied checks also read Output when Succeeded is false.
    /// </summary>
    private sealed record CommandResult(bool Succeeded, string Output);

    /// <summary>
    /// Holds the used and maximum shadow-storage values exactly as vssadmin printed them, units
    /// included, because they are only echoed back to the user.
    /// </summary>
    private sealed record ShadowStorageInfo(string Used, string Max);
    /// <summary>
    /// Speeds of one memory module in MT/s; 0 means the field was missing or did not parse as a
    /// number.
    /// </summary>
    private sealed record MemoryModule(int ConfiguredClockSpeed, int Speed);

    /// <summary>
    /// Builds the 20 results in the order listed by calling each check one after another on the
    /// calling thread. There is no exception handling here, so an exception escaping any check
    /// aborts the whole list.
    /// </summary>
    public IReadOnlyList<FirstSetupCheckResult> RunAll()
    {
        return new[]
        {
            WindowsActivation(),
            WindowsUpdate(),
            DeviceManager(),
            VisualCppRuntime(),
            DriveHealth(),
            FreeSpace(),
            Hiberfile(),
            BatteryHealth(),
            PowerMode(),
            DefenderStatus(),
            MemoryIntegrity(),
            BitLockerState(),
            RestorePoint(),
            RecoveryEnvironment(),
            DefaultBrowser(),
            DefaultPdfApp(),
            OneDriveStatus(),
            StartupApps(),
            ServicesReview(),
            MemoryProfile()
        };
    }

    private static FirstSetupCheckResult VisualCppRuntime()
    {
        // Hands the whole check to VisualCppRuntimeService and reuses its Detail text. When the
        // runtime is not ready, a hint to reopen the app is appended.
        RuntimeCheck check = VisualCppRuntimeService.Check();
        if (!check.Ready)
        {
            return Action("Microsoft Visual C++ runtime", check.Detail + " Reopen TechKit to use its runtime setup option.");
        }

        return Ok("Microsoft Visual C++ runtime", check.Detail);
    }

    private static FirstSetupCheckResult WindowsActivation()
    {
        // Asks for the name of the first licensing product that has a partial key and
        // LicenseStatus 1. The raw output is tested rather than filtered rows, so any non-blank
        // text counts as an active license, and blank output means Action.
        var result = RunPowerShell("(Get-CimInstance -ClassName SoftwareLicensingProduct -Filter \"PartialProductKey IS NOT NULL AND LicenseStatus=1\" | Select-Object -First 1 -ExpandProperty Name)");
        if (!result.Succeeded)
        {
            return Unknown("Windows activation", "Activation state was not available.");
        }

        if (!string.IsNullOrWhiteSpace(result.Output))
        {
            return Ok("Windows activation", "Windows reports an active license.");
        }

        return Action("Windows activation", "No activated Windows license was reported.");
    }

    private static FirstSetupCheckResult WindowsUpdate()
    {
        // ReadRegistryString turns the Start DWORD into text, which is why it is compared with
        // "4", the Windows service start type for disabled. This registry test runs before any
        // PowerShell is started.
        if (ReadRegistryString(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\wuauserv", "Start") == "4")
        {
            return Action("Windows Update", "Windows Update service is disabled.");
        }

        // Each row has the form Name|Status|StartType, for example "bits|Running|Manual", so
        // "|Running|" matches only the Status field.
        var result = RunPowerShell("Get-Service wuauserv,UsoSvc,bits | ForEach-Object { \"$($_.Name)|$($_.Status)|$($_.StartType)\" }");
        if (result.Succeeded)
        {
            var rows = SplitDataLines(result.Output);
            // Only UsoSvc and bits must be running. A row such as "UsoSvc|Stopped|Manual" gives
            // Action, while a stopped wuauserv still passes if another row is running.
            if (rows.Any(row => (row.StartsWith("UsoSvc|", StringComparison.OrdinalIgnoreCase)
                              || row.StartsWith("bits|", StringComparison.OrdinalIgnoreCase))
                             && !row.Contains("|Running|", StringComparison.OrdinalIgnoreCase)))
            {
                return Action("Windows Update", "One or more required update services are not running.");
            }

            if (rows.Any(row => row.Contains("|Running|", StringComparison.OrdinalIgnoreCase)))
            {
                return Ok("Windows Update", "Windows Update services are available and running.");
            }
        }

        // Fallback used when PowerShell failed or reported no running service. It reads the time
        // of the last successful install from the registry.
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\Install", false);
        var lastSuccess = key?.GetValue("LastSuccessTime") as string;
        if (lastSuccess is not null && DateTime.TryParse(lastSuccess, out var parsed))
        {
            // DateTime.TryParse uses the current culture. A timestamp in the future is clamped to
            // 0 days, and 46 days or more gives Action.
            var daysSince = Math.Max(0, (DateTime.Now - parsed).Days);
            if (daysSince > 45)
            {
                return Action("Windows Update", $"Last successful install was {daysSince} day(s) ago.");
            }

            return Ok("Windows Update", $"Last successful install was {daysSince} day(s) ago.");
        }

        // Reached when neither the services nor the registry timestamp gave an answer.
        return Manual("Windows Update", "Open Windows Update and confirm current patch status.");
    }

    private static FirstSetupCheckResult DeviceManager()
    {
        var result = RunCommand("pnputil.exe", "/enum-devices /problem");
        if (!result.Succeeded)
        {
            return Unknown("Device Manager", "Could not query problem devices.");
        }

        // Only lines that start with "Device Description:" and have a non-blank value count as
        // problem devices.
        var devices = ExtractDeviceDescriptions(result.Output);
        if (devices.Length == 0)
        {
            // Zero descriptions count as OK only when the output is empty or contains one of these
            // recognised phrases. The utility banner is printed every time, so it proves nothing.
            if (result.Output.Contains("No devices", StringComparison.OrdinalIgnoreCase)
                || result.Output.Contains("No matching devices", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(result.Output))
            {
                return Ok("Device Manager", "No problem devices were reported.");
            }
        }

        // A single device is named in the detail. Two or more devices are reported only by count,
        // at the end of the method.
        if (devices.Length == 1)
        {
            return Action("Device Manager", "Problem or disabled device reported: " + devices[0] + ".");
        }

        // After the equality test above, only zero descriptions can reach this point, so it
        // catches output that had no descriptions and none of the recognised phrases.
        if (devices.Length <= 1)
        {
            return Unknown("Device Manager", "Device query returned an unrecognized result.");
        }

        return Action("Device Manager", $"{devices.Length} problem or disabled device(s) reported.");
    }

    private static FirstSetupCheckResult DriveHealth()
    {
        // Each disk row has the form FriendlyName|HealthStatus|OperationalStatus, for example
        // "Disk 0|Healthy|OK".
        var result = RunPowerShell("Get-PhysicalDisk | ForEach-Object { \"$($_.FriendlyName)|$($_.HealthStatus)|$($_.OperationalStatus)\" }");
        if (!result.Succeeded || string.IsNullOrWhiteSpace(result.Output))
        {
            return Unknown("Drive health", "Drive health was not exposed by Windows.");
        }

        var rows = SplitDataLines(result.Output);
        // Warnings must be tested before the all-healthy test, because "Unhealthy" contains
        // "Healthy" and would otherwise pass it.
        if (rows.Any(row =>
                row.Contains("Unhealthy", StringComparison.OrdinalIgnoreCase)
                || row.Contains("Warning", StringComparison.OrdinalIgnoreCase)
                || row.Contains("Lost Communication", StringComparison.OrdinalIgnoreCase)))
        {
            return Action("Drive health", "One or more drives reported a health warning.");
        }

        // Every row must mention Healthy or OK. A row that matches neither pattern, such as one
        // with an empty status, leads to Unknown.
        if (rows.All(row => row.Contains("Healthy", StringComparison.OrdinalIgnoreCase) || row.Contains("OK", StringComparison.OrdinalIgnoreCase)))
        {
            return Ok("Drive health", $"{rows.Length} drive(s) reported healthy.");
        }

        return Unknown("Drive health", "Windows returned drive health, but not a clear healthy state.");
    }

    private static FirstSetupCheckResult FreeSpace()
    {
        // Uses the root of the Windows system directory and falls back to C:\ only when
        // GetPathRoot returns null.
        var root = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
        var drive = new DriveInfo(root);
        if (!drive.IsReady)
        {
            return Unknown("Free space", "System drive is not ready.");
        }

        // Example: 20 GB free on a 256 GB drive is about 7.8%, which fails the 10% rule, and 12 GB
        // free on 100 GB fails the 15 GB rule.
        var freePercent = drive.AvailableFreeSpace * 100.0 / drive.TotalSize;
        var freeGb = drive.AvailableFreeSpace / 1024d / 1024d / 1024d;
        var detail = $"{freeGb:0.0} GB free on {drive.Name.TrimEnd('\\')} ({freePercent:0}%).";
        // The negated form also sends NaN to Action, which happens when TotalSize is 0 and the
        // division gives 0/0.
        if (!(freeGb >= 15) || !(freePercent >= 10))
        {
            return Action("Free space", detail);
        }

        return Ok("Free space", detail);
    }

    private static FirstSetupCheckResult Hiberfile()
    {
        var root = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
        var path = Path.Combine(root, "hiberfil.sys");
        // The mere presence of the file gives Action, and its size is only reported in the detail.
        if (File.Exists(path))
        {
            var info = new FileInfo(path);
            var sizeGb = info.Length / 1024d / 1024d / 1024d;
            return Action("Hiberfile", $"hiberfil.sys exists on {root.TrimEnd('\\')} ({sizeGb:0.0} GB).");
        }

        return Ok("Hiberfile", "hiberfil.sys was not found on " + root.TrimEnd('\\') + ".");
    }

    private static FirstSetupCheckResult BatteryHealth()
    {
        // Batteries without a name or with Availability 8 are skipped. Each remaining row has the
        // form charge|BatteryStatus.
        var result = RunPowerShell("Get-CimInstance Win32_Battery | Where-Object { $_.Name -and $_.Availability -ne 8 } | ForEach-Object { \"$($_.EstimatedChargeRemaining)|$($_.BatteryStatus)\" }");
        if (!result.Succeeded)
        {
            return Unknown("Battery health", "Battery state was not available.");
        }

        var rows = SplitDataLines(result.Output);
        // No rows means nothing passed the filter, which is treated as a machine without a
        // battery.
        if (rows.Length == 0)
        {
            return Ok("Battery health", "No battery detected.");
        }

        // A row whose charge field does not parse is ignored. For example "15|1" gives Action,
        // while "85|2" and "abc|2" do not.
        if (rows.Any(row => int.TryParse(row.Split('|')[0], out var charge) && charge < 20))
        {
            return Action("Battery health", "Battery charge is below 20%.");
        }

        return Ok("Battery health", "Battery is detected and charge is above 20%.");
    }

    private static FirstSetupCheckResult PowerMode()
    {
        var service = new WindowsPowerModeService();
        var ac = service.GetAcMode();
        var dc = service.GetDcMode();
        // Built before the null checks, so Describe must accept null for a mode that could not be
        // read.
        var detail = $"Plugged in: {WindowsPowerModeService.Describe(ac)}; on battery: {WindowsPowerModeService.Describe(dc)}.";

        if (ac is null && dc is null)
        {
            return Unknown("Power mode", "Windows power mode was not available; a custom power plan or unsupported device may hide it.");
        }

        // The battery mode is checked first, so when both modes are BestPowerEfficiency the
        // battery message wins. A single null mode does not stop the remaining tests.
        if (dc is WindowsPowerMode.BestPowerEfficiency)
        {
            return Action("Power mode", detail + " Set on battery to Balanced if the laptop feels unusually slow.");
        }

        if (ac is WindowsPowerMode.BestPowerEfficiency)
        {
            return Action("Power mode", detail + " Plugged-in mode is biased toward battery life.");
        }

        return Ok("Power mode", detail);
    }

    private static FirstSetupCheckResult DefenderStatus()
    {
        // Prints three Booleans joined by "|"; PowerShell writes them as True or False.
        var result = RunPowerShell("$s=Get-MpComputerStatus; \"$($s.AntivirusEnabled)|$($s.RealTimeProtectionEnabled)|$($s.AMServiceEnabled)\"");
        if (!result.Succeeded || string.IsNullOrWhiteSpace(result.Output))
        {
            return Unknown("Defender status", "Microsoft Defender status was not available.");
        }

        // Any False or empty field breaks the "True|True|True" match and gives Action.
        if (!result.Output.Trim().Contains("True|True|True", StringComparison.OrdinalIgnoreCase))
        {
            return Action("Defender status", "Defender is not fully enabled.");
        }

        return Ok("Defender status", "Defender antivirus and real-time protection are enabled.");
    }

    private static FirstSetupCheckResult MemoryIntegrity()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", false);
        var value = key?.GetValue("Enabled");
        // The value must be a REG_DWORD, which arrives boxed as an int. A missing key, a missing
        // value or any other type gives Unknown.
        if (value is not int enabled)
        {
            return Unknown("Memory integrity", "Memory integrity state was not found.");
        }

        // Any value other than 1, including 0, counts as off.
        if (enabled != 1)
        {
            return Action("Memory integrity", "Core isolation memory integrity is off.");
        }

        return Ok("Memory integrity", "Core isolation memory integrity is enabled.");
    }

    private static FirstSetupCheckResult BitLockerState()
    {
        // Always queries C: and not the drive found through Environment.SystemDirectory.
        var result = RunCommand("manage-bde.exe", "-status C:");
        if (!result.Succeeded)
        {
            if (IsAccessDenied(result.Output))
            {
                return Manual("BitLocker state", "Run as administrator to read BitLocker status.");
            }

            return Unknown("BitLocker state", "BitLocker state was not available.");
        }

        // Both spellings are accepted because the tool pads the label with spaces; output in any
        // other form, such as another language, falls through to Unknown.
        if (result.Output.Contains("Protection Status:    Protection On", StringComparison.OrdinalIgnoreCase)
            || result.Output.Contains("Protection Status: Protection On", StringComparison.OrdinalIgnoreCase))
        {
            return Ok("BitLocker state", "Protection is on for C:.");
        }

        if (result.Output.Contains("Protection Status:    Protection Off", StringComparison.OrdinalIgnoreCase)
            || result.Output.Contains("Protection Status: Protection Off", StringComparison.OrdinalIgnoreCase))
        {
            return Action("BitLocker state", "Protection is off for C:.");
        }

        return Unknown("BitLocker state", "BitLocker output did not include a clear protection state.");
    }

    private static FirstSetupCheckResult RestorePoint()
    {
        // The primary source is vssadmin; the Get-ComputerRestorePoint count is used only when
        // vssadmin gives no decisive answer.
        var vssResult = RunCommand("vssadmin.exe", "list shadowstorage /for=C:");
        // A successful run that has neither parsable storage lines nor "No items found" falls
        // through to the PowerShell fallback below.
        if (vssResult.Succeeded)
        {
            var shadow = ParseShadowStorage(vssResult.Output);
            if (shadow is not null)
            {
                return Ok("Restore point", $"System protection is on for C:. Used {shadow.Used}; max {shadow.Max}.");
            }

            if (vssResult.Output.Contains("No items found", StringComparison.OrdinalIgnoreCase))
            {
                return Action("Restore point", "System protection shadow storage was not found for C:.");
            }
        }
        else if (IsAccessDenied(vssResult.Output))
        {
            return Manual("Restore point", "Run as administrator to read System Protection for C:.");
        }

        // Measure-Object reports 0 when there are no restore points, so an empty history parses as
        // 0 and gives Action.
        var fallback = RunPowerShell("(Get-ComputerRestorePoint -ErrorAction Stop | Measure-Object).Count");
        if (!fallback.Succeeded)
        {
            if (IsAccessDenied(fallback.Output))
            {
                return Manual("Restore point", "Run as administrator to read restore points.");
            }

            return Unknown("Restore point", "Restore point state was not available.");
        }

        if (!int.TryParse(fallback.Output.Trim(), out var count))
        {
            return Unknown("Restore point", "Restore point count was not readable.");
        }

        if (count <= 0)
        {
            return Action("Restore point", "No restore points were found.");
        }

        return Ok("Restore point", $"{count} restore point(s) found.");
    }

    private static FirstSetupCheckResult RecoveryEnvironment()
    {
        var result = RunCommand("reagentc.exe", "/info");
        if (!result.Succeeded)
        {
            // Besides the shared access-denied phrases, reagentc's request for an elevated prompt
            // is also treated as a permissions problem.
            if (IsAccessDenied(result.Output) || result.Output.Contains("elevated command prompt", StringComparison.OrdinalIgnoreCase))
            {
                return Manual("Recovery environment", "Run as administrator to read Windows RE status.");
            }

            return Unknown("Recovery environment", "Windows RE status was not available.");
        }

        // As with BitLocker, both the padded and the single-space label forms are matched.
        if (result.Output.Contains("Windows RE status:         Enabled", StringComparison.OrdinalIgnoreCase)
            || result.Output.Contains("Windows RE status: Enabled", StringComparison.OrdinalIgnoreCase))
        {
            return Ok("Recovery environment", "Windows Recovery Environment is enabled.");
        }

        if (result.Output.Contains("Windows RE status:         Disabled", StringComparison.OrdinalIgnoreCase)
            || result.Output.Contains("Windows RE status: Disabled", StringComparison.OrdinalIgnoreCase))
        {
            return Action("Recovery environment", "Windows Recovery Environment is disabled.");
        }

        return Unknown("Recovery environment", "Windows RE output did not include a clear state.");
    }

    private static FirstSetupCheckResult DefaultBrowser()
    {
        // UserChoice ProgId is read from the current user's hive only, so the result reflects the
        // account running the check.
        var value = ReadRegistryString(
            Registry.CurrentUser,
            @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice",
            "ProgId");

        if (!string.IsNullOrWhiteSpace(value))
        {
            return Ok("Default browser", "Current HTTP handler: " + value + ".");
        }

        return Manual("Default browser", "Open default apps and confirm the browser.");
    }

    private static FirstSetupCheckResult DefaultPdfApp()
    {
        var value = ReadRegistryString(
            Registry.CurrentUser,
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.pdf\UserChoice",
            "ProgId");

        if (!string.IsNullOrWhiteSpace(value))
        {
            return Ok("Default PDF app", "Current PDF handler: " + value + ".");
        }

        return Manual("Default PDF app", "Open default apps and confirm the PDF handler.");
    }

    private static FirstSetupCheckResult OneDriveStatus()
    {
        // A OneDrive profile counts as present when the OneDrive environment variable is set or a
        // OneDrive folder exists under the user profile.
        var profileOneDrive = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("OneDrive"))
            || Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OneDrive"));
        var processes = Process.GetProcessesByName("OneDrive");
        // The handles are released at once; only the array Length is used afterwards, and it stays
        // valid after Dispose.
        foreach (var process in processes)
        {
            process.Dispose();
        }

        // A running process wins over the folder test, so OneDrive running without a folder still
        // reports Ok.
        if (processes.Length > 0)
        {
            return Ok("OneDrive status", "OneDrive is running.");
        }

        if (!profileOneDrive)
        {
            return Manual("OneDrive status", "No OneDrive profile folder was found.");
        }

        return Action("OneDrive status", "OneDrive folder exists, but OneDrive is not running.");
    }

    private static FirstSetupCheckResult StartupApps()
    {
        // Counts value names under both Run keys, and a missing key counts as 0. For example 3
        // user entries and 5 machine entries report 8; the result is always Manual.
        var count = CountRegistryValues(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run")
            + CountRegistryValues(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
        return Manual("Startup apps", $"Review startup apps; {count} Run entry/entries detected.");
    }

    private static FirstSetupCheckResult ServicesReview()
    {
        // Counts services that are set to Automatic but are not in the Running state.
        var result = RunPowerShell("(Get-Service | Where-Object { $_.StartType -eq 'Automatic' -and $_.Status -ne 'Running' } | Measure-Object).Count");
        if (!result.Succeeded)
        {
            return Unknown("Services review", "Automatic service state was not available.");
        }

        if (!int.TryParse(result.Output.Trim(), out var stopped))
        {
            return Unknown("Services review", "Service count was not readable.");
        }

        // A non-zero count is only flagged for review (Manual), not Action.
        if (stopped != 0)
        {
            return Manual("Services review", $"{stopped} automatic service(s) are not running; review before changing.");
        }

        return Ok("Services review", "All automatic services are running.");
    }

    private static FirstSetupCheckResult MemoryProfile()
    {
        // Rows have the form ConfiguredClockSpeed|Speed|SMBIOSMemoryType; ParseMemoryModule reads
        // only the first two fields.
        var result = RunPowerShell("Get-CimInstance Win32_PhysicalMemory | ForEach-Object { \"$($_.ConfiguredClockSpeed)|$($_.Speed)|$($_.SMBIOSMemoryType)\" }");
        if (!result.Succeeded || string.IsNullOrWhiteSpace(result.Output))
        {
            return Unknown("XMP / DOCP / EXPO", "Windows did not expose memory speed details.");
        }

        // Modules where both speeds are 0 or unreadable are dropped, so empty slots and garbage
        // rows do not count.
        var modules = SplitDataLines(result.Output)
            .Select(ParseMemoryModule)
            .Where(module => module.ConfiguredClockSpeed > 0 || module.Speed > 0)
            .ToArray();

        if (modules.Length == 0)
        {
            return Unknown("XMP / DOCP / EXPO", "Memory speed details were not readable.");
        }

        // The slowest positive value is taken for each field. DefaultIfEmpty(0) keeps Min from
        // throwing when no module reported that field.
        var configured = modules.Where(module => module.ConfiguredClockSpeed > 0).Select(module => module.ConfiguredClockSpeed).DefaultIfEmpty(0).Min();
        var rated = modules.Where(module => module.Speed > 0).Select(module => module.Speed).DefaultIfEmpty(0).Min();
        var detail = configured > 0 && rated > 0
            ? $" Configured {configured} MT/s; module reports {rated} MT/s."
            : "";

        // Examples: 3200/3200 gives Ok as equal; configured 6000 against rated 4800 is above 5040
        // and gives Ok; 2133/3200 gives Unknown with the detail appended.
        if (configured > 0 && rated > 0 && configured == rated)
        {
            return Ok("XMP / DOCP / EXPO", $"Memory reports {rated} MT/s; running at {configured} MT/s.");
        }

        if (configured > 0 && rated > 0 && configured > rated * 1.05)
        {
            return Ok("XMP / DOCP / EXPO", $"Memory reports {rated} MT/s; running at {configured} MT/s.");
        }

        // The detail suffix stays empty unless both speeds were found, so the message never shows
        // a 0.
        return Unknown("XMP / DOCP / EXPO", "Memory speed could not be confirmed." + detail);
    }

    private static ShadowStorageInfo? ParseShadowStorage(string output)
    {
        string? used = null;
        string? max = null;
        // If several lines match, the last one wins. Splitting at the first colon only keeps any
        // later colons in the value.
        foreach (var line in SplitDataLines(output))
        {
            if (line.Contains("Used Shadow Copy Storage space:", StringComparison.OrdinalIgnoreCase))
            {
                used = line.Split(':', 2)[1].Trim();
            }
            else if (line.Contains("Maximum Shadow Copy Storage space:", StringComparison.OrdinalIgnoreCase))
            {
                max = line.Split(':', 2)[1].Trim();
            }
        }

        // Both values must be present and non-blank, otherwise the caller gets null and moves on
        // to other tests.
        return string.IsNullOrWhiteSpace(used) || string.IsNullOrWhiteSpace(max) ? null : new ShadowStorageInfo(used, max);
    }

    private static MemoryModule ParseMemoryModule(string row)
    {
        var parts = row.Split('|');
        // A missing or non-numeric field becomes 0, which the caller treats as "not reported".
        var configured = parts.Length > 0 && int.TryParse(parts[0], out var configuredValue) ? configuredValue : 0;
        var rated = parts.Length > 1 && int.TryParse(parts[1], out var ratedValue) ? ratedValue : 0;
        return new MemoryModule(configured, rated);
    }

    private static string[] ExtractDeviceDescriptions(string output)
    {
        return SplitDataLines(output)
            .Where(line => line.StartsWith("Device Description:", StringComparison.OrdinalIgnoreCase))
            .Select(line => line["Device Description:".Length..].Trim())
            .Where(description => !string.IsNullOrWhiteSpace(description))
            .ToArray();
    }

    private static FirstSetupCheckResult Ok(string title, string detail)
    {
        // Each factory pairs a FirstSetupCheckState with its short label, so every check builds
        // its result the same way.
        return new FirstSetupCheckResult(title, FirstSetupCheckState.Ok, "OK", detail);
    }

    private static FirstSetupCheckResult Action(string title, string detail)
    {
        return new FirstSetupCheckResult(title, FirstSetupCheckState.ActionNeeded, "Action", detail);
    }

    private static FirstSetupCheckResult Manual(string title, string detail)
    {
        return new FirstSetupCheckResult(title, FirstSetupCheckState.Manual, "Manual", detail);
    }

    private static FirstSetupCheckResult Unknown(string title, string detail)
    {
        return new FirstSetupCheckResult(title, FirstSetupCheckState.Unknown, "Unknown", detail);
    }

    private static int CountRegistryValues(RegistryKey root, string path)
    {
        using var key = root.OpenSubKey(path, false);
        // A missing key counts as zero entries instead of throwing.
        return key?.GetValueNames().Length ?? 0;
    }

    private static string? ReadRegistryString(RegistryKey root, string path, string name)
    {
        using var key = root.OpenSubKey(path, false);
        // Any value type is turned into text through ToString, so a DWORD comes back as its
        // decimal digits, for example "4". A missing key or value gives null.
        return key?.GetValue(name)?.ToString();
    }

    private static bool IsAccessDenied(string output)
    {
        // "administrator" alone is enough to match, so any output that mentions it is treated as
        // needing elevation.
        return output.Contains("access denied", StringComparison.OrdinalIgnoreCase)
            || output.Contains("resource was denied", StringComparison.OrdinalIgnoreCase)
            || output.Contains("administrative rights", StringComparison.OrdinalIgnoreCase)
            || output.Contains("administrator", StringComparison.OrdinalIgnoreCase);
    }

    private static string[] SplitLines(string text)
    {
        // Empty lines are removed and each line is trimmed, so every check sees only non-blank,
        // trimmed rows for both CRLF and LF endings.
        return text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static string[] SplitDataLines(string text)
    {
        // Drops lines from PowerShell's CLIXML stream serialization and the module-preparation
        // message, so they are never counted as data rows or matched as statuses.
        return SplitLines(text)
            .Where(line =>
                !line.StartsWith("#< CLIXML", StringComparison.OrdinalIgnoreCase)
                && !line.StartsWith("<Objs", StringComparison.OrdinalIgnoreCase)
                && !line.StartsWith("<Obj", StringComparison.OrdinalIgnoreCase)
                && !line.StartsWith("<TN", StringComparison.OrdinalIgnoreCase)
                && !line.StartsWith("<MS>", StringComparison.OrdinalIgnoreCase)
                && !line.Contains("Preparing modules for first use.", StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    private static CommandResult RunPowerShell(string command)
    {
        // Silencing progress and information output keeps extra records out of the text that the
        // checks parse.
        command = "$ProgressPreference='SilentlyContinue'; $InformationPreference='SilentlyContinue'; " + command;
        // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces. This
        // avoids escaping the quotes and $ signs inside the scripts.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
        // -NoProfile keeps user profile scripts from adding output or changing the session before
        // the query runs.
        return RunCommand("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + encoded);
    }
}
