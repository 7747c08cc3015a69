/*
 * Drives the Common Repairs screen. It holds a fixed catalog of repair actions grouped into
 * categories and tracks the chosen drive, user profile, offline Windows location, and disk or
 * volume number. It runs one action at a time as an embedded PowerShell script in a child process.
 * A run goes through RunActionAsync, which checks Publisher availability, elevation, target input
 * and an optional Yes/No confirmation, then builds named script parameters from the current
 * selections and streams the script's output into a shared log. IsRunning, LogText and LastLogPath
 * are shared state, and changing any of them re-queries every command's CanExecute. When a run
 * ends, its log is written to a timestamped file under the application's Logs folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using TechKit.App.Shell;

namespace TechKit.App.CommonRepairs;

/// <summary>
/// Raises PropertyChanged by hand for computed properties such as SelectedCategoryActions and
/// IsIdle whenever something they read changes, because bindings cannot see those dependencies.
/// AppendLog is the only member that marshals to the dispatcher itself, so it is the one the
/// process output handlers, which fire off the UI thread, may call.
/// </summary>
public sealed class CommonRepairsViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Shown on the Publisher category, and when a Publisher action is requested, while
    /// Publisher.Application is not registered.
    /// </summary>
    public const string PublisherUnavailableMessage = "Microsoft Publisher was not detected on this PC. Conversion requires a working, licensed Publisher installation.";

    /// <summary>
    /// Static catalog shared by every instance. The first argument is the group that must match a
    /// category's ActionGroup for the entry to be listed. Entries without a target kind run against
    /// the running Windows, and entries without a confirmation start as soon as validation passes.
    /// Several entries share a script (the DiskPart inspect entries, the two print spooler
    /// restarts), and BuildPowerShellParameters tells them apart by Title. Renaming "List disks",
    /// "List volumes" or a title containing "partition" therefore changes the Mode the script
    /// receives.
    /// </summary>
    internal static IReadOnlyList<CommonRepairAction> BuiltInActions { get; } = new[]
    {
        new CommonRepairAction(
            "Publisher",
            "Convert Publisher files - all fixed drives",
            "Finds .pub files in every accessible folder on ready fixed drives and exports PDFs beside them. Requires working, licensed Publisher. Originals and existing PDFs are preserved.",
            "Invoke-PublisherToPdf.ps1",
            CommonRepairTargetKind.None,
            impact: "Creates PDFs",
            expectedTime: "Depends on file count; may take hours",
            confirmation: "Convert Publisher files on all ready fixed drives? Close Publisher first and keep it closed during conversion. PDFs are saved beside the originals; existing PDFs are skipped. Cloud files must be available locally. Review the log for skipped folders and failures."),
        new CommonRepairAction(
            "Publisher",
            "Convert Publisher files - selected drive",
            "Recursively exports .pub files on the target drive to PDFs in their original folders. Includes selected USB drives. Requires working, licensed Publisher; existing PDFs are skipped.",
            "Invoke-PublisherToPdf.ps1",
            CommonRepairTargetKind.DriveLetter,
            impact: "Creates PDFs",
            expectedTime: "Depends on file count; may take hours",
            confirmation: "Convert Publisher files on the selected drive? Close Publisher first and keep it closed during conversion. Originals and existing PDFs are preserved. Cloud files must be available locally. Review the log for skipped folders and failures."),
        new("Online Repairs", "CHKDSK scan", "Online file system scan for the selected volume.", "Invoke-ChkdskScan.ps1", CommonRepairTargetKind.DriveLetter, requiresAdministrator: true, impact: "Low", expectedTime: "Usually 1-10 minutes"),
        new("Online Repairs", "CHKDSK dirty query", "Checks whether the selected volume is marked dirty.", "Invoke-ChkdskDirtyQuery.ps1", CommonRepairTargetKind.DriveLetter, requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Online Repairs", "CHKDSK fix on reboot", "Schedules file system repair for the selected volume.", "Invoke-ChkdskFix.ps1", CommonRepairTargetKind.DriveLetter, requiresAdministrator: true, impact: "High", expectedTime: "Runs during boot", confirmation: "Schedule CHKDSK repair for the selected drive on next reboot?"),
        new("Online Repairs", "CHKDSK spot fix", "Schedules targeted CHKDSK spot repair for the selected NTFS volume.", "Invoke-ChkdskSpotFix.ps1", CommonRepairTargetKind.DriveLetter, requiresAdministrator: true, impact: "High", expectedTime: "Runs during boot", confirmation: "Schedule CHKDSK spot fix for the selected drive on next reboot?"),
        new("Online Repairs", "Check pending reboot", "Checks common Windows pending reboot indicators.", "Invoke-PendingRebootCheck.ps1", requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Online Repairs", "SFC scan now", "Checks and repairs protected system files in the running Windows session.", "Invoke-SfcScanNow.ps1", requiresAdministrator: true, impact: "Medium", expectedTime: "Usually 10-30 minutes"),
        new("Online Repairs", "SFC verify only", "Checks protected system files without repairing them.", "Invoke-SfcVerifyOnly.ps1", requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually 10-30 minutes"),
        new("Online Repairs", "DISM CheckHealth", "Checks whether the running Windows image is already flagged as corrupt.", "Invoke-DismCheckHealth.ps1", requiresAdministrator: true, impact: "Low", expectedTime: "Usually under 2 minutes"),
        new("Online Repairs", "DISM ScanHealth", "Scans the running Windows component store for corruption.", "Invoke-DismScanHealth.ps1", requiresAdministrator: true, impact: "Low", expectedTime: "Usually 5-20 minutes"),
        new("Online Repairs", "DISM RestoreHealth", "Repairs the running Windows component store.", "Invoke-DismRestoreHealth.ps1", requiresAdministrator: true, impact: "Medium", expectedTime: "Usually 10-45 minutes"),
        new("Online Repairs", "DISM analyze component store", "Reports component store size and cleanup recommendations.", "Invoke-DismAnalyzeComponentStore.ps1", requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually 1-5 minutes"),
        new("Online Repairs", "DISM component cleanup", "Runs StartComponentCleanup against the running Windows image.", "Invoke-DismStartComponentCleanup.ps1", requiresAdministrator: true, impact: "Medium", expectedTime: "Usually 5-30 minutes", confirmation: "Run component cleanup now? This can take a while and should be allowed to finish."),
        new("Online Repairs", "DISM component cleanup reset base", "Runs StartComponentCleanup with ResetBase, preventing uninstall of current superseded updates.", "Invoke-DismStartComponentCleanupResetBase.ps1", requiresAdministrator: true, impact: "High", expectedTime: "Usually 5-30 minutes", confirmation: "Run component cleanup with ResetBase now? Superseded updates cannot be uninstalled afterward."),
        new("Online Repairs", "Verify WMI repository", "Checks WMI repository consistency.", "Invoke-WmiVerifyRepository.ps1", requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 2 minutes"),
        new("Online Repairs", "Salvage WMI repository", "Attempts to repair the WMI repository while preserving readable data.", "Invoke-WmiSalvageRepository.ps1", requiresAdministrator: true, impact: "High", expectedTime: "Usually 1-5 minutes", confirmation: "Attempt WMI repository salvage now? This can affect management tools and monitoring agents."),
        new("Online Repairs", "Create restore point", "Creates a system restore point before repair work.", "Invoke-CreateRestorePoint.ps1", requiresAdministrator: true, impact: "Low", expectedTime: "Usually under 2 minutes"),
        new("Online Repairs", "Enable System Protection", "Enables System Protection on the selected drive and configures shadow storage.", "Invoke-EnableSystemProtection.ps1", CommonRepairTargetKind.DriveLetter, requiresAdministrator: true, impact: "Medium", expectedTime: "Usually under 2 minutes", confirmation: "Enable System Protection on the selected drive and allocate shadow storage now?"),
        new("Online Repairs", "Configure automatic memory dumps", "Configures Windows crash dump settings for automatic memory dumps.", "Invoke-ConfigureAutomaticMemoryDumps.ps1", requiresAdministrator: true, impact: "Medium", expectedTime: "Usually under 1 minute", confirmation: "Configure automatic memory dumps now? A restart may be required before the setting is fully effective."),
        new("Online Repairs", "Restart Explorer shell", "Restarts Windows Explorer to recover the taskbar, desktop, and Start shell.", "Invoke-RestartExplorerShell.ps1", impact: "Low", expectedTime: "Usually under 1 minute", confirmation: "Restart Explorer now? The taskbar and desktop will briefly disappear."),
        new("Online Repairs", "Restart Windows Search", "Restarts the Windows Search service without deleting the index.", "Invoke-RestartWindowsSearch.ps1", requiresAdministrator: true, impact: "Low", expectedTime: "Usually under 1 minute", confirmation: "Restart Windows Search now? Search may be briefly unavailable."),
        new("Online Repairs", "Repair Windows Search service startup", "Sets Windows Search back to delayed automatic startup and starts it.", "Invoke-RepairWindowsSearchServiceStartup.ps1", requiresAdministrator: true, impact: "Medium", expectedTime: "Usually under 1 minute", confirmation: "Repair Windows Search service startup now?"),
        new("Online Repairs", "Rebuild Windows Search index", "Deletes the Windows Search index database and restarts indexing.", "Invoke-RebuildWindowsSearchIndex.ps1", requiresAdministrator: true, impact: "High", expectedTime: "Usually 1-5 minutes to reset; indexing continues afterward", confirmation: "Rebuild the Windows Search index now? Search results may be incomplete while Windows re-indexes."),
        new("Online Repairs", "Restart print spooler", "Restarts the Windows print spooler service.", "Invoke-PrintSpoolerRestart.ps1", requiresAdministrator: true, impact: "Medium", expectedTime: "Usually under 1 minute", confirmation: "Restart the print spooler now? Active print jobs may be interrupted."),
        new("Network Repairs", "Flush DNS", "Clears the local DNS resolver cache.", "Invoke-FlushDns.ps1", requiresAdministrator: true, impact: "Low", expectedTime: "Usually under 1 minute"),
        new("Network Repairs", "Renew DHCP lease", "Releases and renews DHCP leases for network adapters.", "Invoke-DhcpRenew.ps1", requiresAdministrator: true, impact: "Medium", expectedTime: "Usually 1-3 minutes", confirmation: "Renew DHCP leases now? Network connectivity may drop briefly."),
        new("Network Repairs", "Reset TCP/IP", "Resets the TCP/IP stack. A reboot is usually required.", "Invoke-TcpIpReset.ps1", requiresAdministrator: true, impact: "High", expectedTime: "Usually under 2 minutes", confirmation: "Reset TCP/IP now? A reboot is usually required afterward."),
        new("Network Repairs", "Reset Winsock", "Resets the Winsock catalog. A reboot is usually required.", "Invoke-WinsockReset.ps1", requiresAdministrator: true, impact: "High", expectedTime: "Usually under 2 minutes", confirmation: "Reset Winsock now? Network-related applications may need a reboot afterward."),
        new("Network Repairs", "Clear ARP and DNS caches", "Clears ARP/neighbor entries and DNS resolver cache without resetting the whole network stack.", "Invoke-ClearNetworkCaches.ps1", requiresAdministrator: true, impact: "Low", expectedTime: "Usually under 1 minute", confirmation: "Clear ARP, neighbor, and DNS caches now? Existing network connections may briefly re-resolve."),
        new("Network Repairs", "Set active networks private", "Sets connected network profiles to Private for file and printer sharing scenarios.", "Invoke-SetActiveNetworksPrivate.ps1", requiresAdministrator: true, impact: "Medium", expectedTime: "Usually under 1 minute", confirmation: "Set connected network profiles to Private now?"),
        new("Network Repairs", "Network connectivity test", "Separates adapter, gateway, DNS, TCP, and HTTPS connectivity checks.", "Invoke-NetworkConnectivityTest.ps1", impact: "Read-only", expectedTime: "Usually under 2 minutes"),
        new("Network Repairs", "Proxy configuration report", "Reports WinHTTP, current-user, policy, and environment proxy settings without changing them.", "Invoke-ProxyConfigurationReport.ps1", impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Network Repairs", "Reset WinHTTP proxy", "Exports and resets the machine WinHTTP proxy back to direct access.", "Invoke-ResetWinHttpProxy.ps1", requiresAdministrator: true, impact: "Medium", expectedTime: "Usually under 1 minute", confirmation: "Reset WinHTTP proxy to direct access now? This can break intentional corporate or VPN proxy configurations."),
        new("Network Repairs", "Reset current-user proxy", "Exports and disables the current user's manual proxy and PAC URL settings.", "Invoke-ResetCurrentUserProxy.ps1", impact: "Medium", expectedTime: "Usually under 1 minute", confirmation: "Reset the current user's proxy settings now? This can break intentional corporate, VPN, or managed proxy configurations."),
        new("Device / Drivers", "Driver update settings check", "Checks whether Windows is really configured to receive driver updates.", "Invoke-DriverUpdateSettingsCheck.ps1", requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Device / Drivers", "Enable Windows driver updates", "Sets local driver update registry settings back to allow Windows driver updates.", "Invoke-EnableWindowsDriverUpdates.ps1", requiresAdministrator: true, impact: "Medium", expectedTime: "Usually under 1 minute", confirmation: "Enable Windows driver updates locally? Domain, Intune, or Group Policy may set this back later."),
        new("Device / Drivers", "Driver store inventory", "Lists third-party driver packages and highlights possible older duplicate packages.", "Invoke-DriverStoreInventory.ps1", requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually 1-3 minutes"),
        new("Device / Drivers", "Disconnected devices report", "Lists disconnected/non-present devices that may appear greyed out in Device Manager.", "Invoke-DisconnectedDevicesReport.ps1", requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Device / Drivers", "Problem devices report", "Lists present devices with problem status or ConfigManager error codes.", "Invoke-ProblemDevicesReport.ps1", requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Device / Drivers", "Rescan hardware", "Forces Plug and Play to scan for hardware changes.", "Invoke-RescanHardware.ps1", requiresAdministrator: true, impact: "Low", expectedTime: "Usually under 1 minute"),
        new("Device / Drivers", "Export third-party drivers", "Exports third-party driver packages to a TechKit log folder.", "Invoke-ExportThirdPartyDrivers.ps1", requiresAdministrator: true, impact: "Low", expectedTime: "Usually 1-10 minutes"),
        new("Device / Drivers", "Hardware troubleshooter status", "Checks whether the legacy hardware troubleshooter is still available on this Windows installation.", "Invoke-HardwareTroubleshooterStatus.ps1", impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Device / Drivers", "Open hardware troubleshooter", "Opens the legacy DeviceDiagnostic hardware troubleshooter when available.", "Invoke-OpenHardwareTroubleshooter.ps1", impact: "Low", expectedTime: "Usually under 1 minute"),
        new("Device / Drivers", "Open supported troubleshooters", "Opens Get Help and Windows Troubleshoot settings when the legacy hardware troubleshooter has been removed.", "Invoke-OpenSupportedTroubleshooters.ps1", impact: "Low", expectedTime: "Usually under 1 minute"),
        new("Antivirus Removal", "Scan Norton remnants", "Finds Norton, Symantec, NortonLifeLock, and GenDigital remnants without changing anything.", "Invoke-NortonRemnantScan.ps1", requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 2 minutes"),
        new("Antivirus Removal", "Delete Norton remnants", "Deletes orphaned Norton-related folders and task files only when no active Norton install is detected.", "Invoke-NortonRemnantDelete.ps1", requiresAdministrator: true, impact: "High", expectedTime: "Usually 1-5 minutes", confirmation: "Delete discovered Norton/Symantec/GenDigital remnant folders and task files? This will stop if Norton still appears installed, registered, running, serviced, driver-backed, or scheduled."),
        new("Printers", "Printer inventory", "Lists installed printer queues and ports.", "Invoke-PrinterInventory.ps1", requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Printers", "Printer port connectivity test", "Tests installed network printer ports for DNS, reachability, and print-port connectivity.", "Invoke-PrinterPortConnectivityTest.ps1", impact: "Read-only", expectedTime: "Usually under 2 minutes"),
        new("Printers", "Printer IP/port mismatch report", "Highlights WSD queues, missing ports, hostname failures, unusual ports, and likely stale printer paths.", "Invoke-PrinterIpPortMismatchReport.ps1", impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Printers", "List print jobs", "Lists queued print jobs for installed printers.", "Invoke-PrintJobList.ps1", requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Printers", "Restart print spooler", "Restarts the Windows print spooler service.", "Invoke-PrintSpoolerRestart.ps1", requiresAdministrator: true, impact: "Medium", expectedTime: "Usually under 1 minute", confirmation: "Restart the print spooler now? Active print jobs may be interrupted."),
        new("Printers", "Repair print spooler startup", "Sets the print spooler to automatic startup and starts it.", "Invoke-RepairPrintSpoolerStartup.ps1", requiresAdministrator: true, impact: "Low", expectedTime: "Usually under 1 minute", confirmation: "Set the print spooler to automatic startup and start it now?"),
        new("Printers", "Clear stuck print queue", "Stops the spooler, clears spool files, and starts the spooler again.", "Invoke-ClearPrintQueue.ps1", requiresAdministrator: true, impact: "High", expectedTime: "Usually under 1 minute", confirmation: "Clear all queued spooler files now? Active print jobs will be removed."),
        new("Windows Update Repairs", "Reset Windows Update components", "Stops update services, renames update caches, and starts the services again.", "Invoke-WindowsUpdateReset.ps1", requiresAdministrator: true, impact: "High", expectedTime: "Usually 2-10 minutes", confirmation: "Reset Windows Update components now? This renames SoftwareDistribution and catroot2 cache folders."),
        new("Windows Update Repairs", "Windows Update service status", "Shows core Windows Update service states.", "Invoke-WindowsUpdateServiceStatus.ps1", requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Windows Update Repairs", "Start Windows Update services", "Starts the core Windows Update services if they are stopped.", "Invoke-StartWindowsUpdateServices.ps1", requiresAdministrator: true, impact: "Low", expectedTime: "Usually under 1 minute", confirmation: "Start Windows Update services now?"),
        new("Windows Update Repairs", "Repair Windows Update service startup", "Restores common Windows Update service startup modes and starts update services.", "Invoke-RepairWindowsUpdateServiceStartup.ps1", requiresAdministrator: true, impact: "Medium", expectedTime: "Usually under 1 minute", confirmation: "Repair Windows Update service startup modes now?"),
        new("Windows Update Repairs", "Clear BITS transfer queue", "Cancels stuck BITS transfer jobs that can block updates.", "Invoke-ClearBitsTransferQueue.ps1", requiresAdministrator: true, impact: "Medium", expectedTime: "Usually under 1 minute", confirmation: "Cancel all BITS transfer jobs now? This may interrupt active background downloads."),
        new("BitLocker", "BitLocker status", "Shows BitLocker status for available volumes.", "Invoke-BitLockerStatus.ps1", requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("BitLocker", "Suspend BitLocker one reboot", "Suspends BitLocker protectors on the selected drive for one reboot.", "Invoke-BitLockerSuspendOneReboot.ps1", CommonRepairTargetKind.DriveLetter, requiresAdministrator: true, impact: "High", expectedTime: "Usually under 1 minute", confirmation: "Suspend BitLocker protectors for one reboot on the selected drive?"),
        new("BitLocker", "Resume BitLocker protectors", "Resumes BitLocker protectors on the selected drive.", "Invoke-BitLockerResume.ps1", CommonRepairTargetKind.DriveLetter, requiresAdministrator: true, impact: "Medium", expectedTime: "Usually under 1 minute", confirmation: "Resume BitLocker protectors on the selected drive?"),
        new("Boot / Recovery", "Windows RE status", "Shows Windows Recovery Environment configuration.", "Invoke-WinReStatus.ps1", requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Boot / Recovery", "BCD summary", "Shows boot manager and loader entries.", "Invoke-BcdSummary.ps1", requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Boot / Recovery", "Enable Windows RE", "Enables Windows Recovery Environment for the running Windows installation.", "Invoke-WinReEnable.ps1", requiresAdministrator: true, impact: "Medium", expectedTime: "Usually under 1 minute", confirmation: "Enable Windows Recovery Environment now?"),
        new("Boot / Recovery", "Disable Windows RE", "Disables Windows Recovery Environment for partition or recovery maintenance.", "Invoke-WinReDisable.ps1", requiresAdministrator: true, impact: "Medium", expectedTime: "Usually under 1 minute", confirmation: "Disable Windows Recovery Environment now? Re-enable it when maintenance is complete."),
        new("Power", "Power configuration report", "Shows available sleep states, hibernation file status, Fast Startup state, and active power plan.", "Invoke-PowerConfigurationReport.ps1", impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Power", "Hibernation file status", "Checks whether hiberfil.sys is present and reports its size when accessible.", "Invoke-HibernationFileStatus.ps1", impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Power", "Disable hibernation / remove hiberfil.sys", "Turns hibernation off with powercfg, which removes the Windows hibernation file.", "Invoke-DisableHibernation.ps1", requiresAdministrator: true, impact: "Medium", expectedTime: "Usually under 1 minute", confirmation: "Disable hibernation and remove hiberfil.sys now? Hibernate and Fast Startup will be unavailable until hibernation is re-enabled."),
        new("Power", "Enable hibernation", "Turns hibernation back on with powercfg.", "Invoke-EnableHibernation.ps1", requiresAdministrator: true, impact: "Low", expectedTime: "Usually under 1 minute", confirmation: "Enable hibernation now? Windows may recreate hiberfil.sys on the system drive."),
        new("Power", "Disable Fast Startup", "Disables Windows hybrid boot/Fast Startup without changing full hibernation state.", "Invoke-DisableFastStartup.ps1", requiresAdministrator: true, impact: "Medium", expectedTime: "Usually under 1 minute", confirmation: "Disable Fast Startup now? This can help shutdown/startup reliability but may make cold boots slower."),
        new("Power", "Enable Fast Startup", "Enables Windows hybrid boot/Fast Startup when hibernation support is available.", "Invoke-EnableFastStartup.ps1", requiresAdministrator: true, impact: "Low", expectedTime: "Usually under 1 minute", confirmation: "Enable Fast Startup now? This uses hibernation support for faster startup."),
        new("Storage", "Free space report", "Shows drive free space and volume details.", "Invoke-FreeSpaceReport.ps1", requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Storage", "Physical disk health", "Reports physical disk model, serial, media type, bus type, operational status, and health status.", "Invoke-PhysicalDiskHealth.ps1", requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Storage", "Storage reliability counters", "Reports temperature, wear, power-on hours, and read/write error counters where exposed by the device.", "Invoke-StorageReliabilityCounters.ps1", requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Storage", "Recent disk and filesystem errors", "Lists recent Disk, NTFS, storage, volume manager, and partition manager events.", "Invoke-RecentDiskFileSystemErrors.ps1", requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Storage", "Analyze drive optimization", "Analyzes optimization status for the selected drive.", "Invoke-OptimizeVolumeAnalyze.ps1", CommonRepairTargetKind.DriveLetter, requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually 1-5 minutes"),
        new("Storage", "Optimize selected drive", "Runs Windows drive optimization on the selected drive.", "Invoke-OptimizeVolume.ps1", CommonRepairTargetKind.DriveLetter, requiresAdministrator: true, impact: "Medium", expectedTime: "Usually 1-20 minutes", confirmation: "Optimize the selected drive now? This may run TRIM or defrag depending on media type."),
        new("Storage", "Enable TRIM", "Enables NTFS delete notifications/TRIM support.", "Invoke-EnableTrim.ps1", requiresAdministrator: true, impact: "Low", expectedTime: "Usually under 1 minute", confirmation: "Enable TRIM/delete notifications now?"),
        new("USB Storage", "USB storage report", "Identifies the selected drive's backing disk, bus type, model, serial, capacity, and safe-removal notes.", "Invoke-UsbStorageReport.ps1", CommonRepairTargetKind.DriveLetter, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("USB Storage", "Enable USB Better Performance", "Sets the selected USB drive to orderly removal so Windows may use write caching. Safe eject is required.", "Invoke-EnableUsbBetterPerformance.ps1", CommonRepairTargetKind.DriveLetter, requiresAdministrator: true, impact: "High", expectedTime: "Usually under 1 minute", confirmation: "Enable Better Performance for the selected USB drive? The drive may be briefly disabled/enabled to apply the policy, and you must use Safely Remove Hardware before unplugging it."),
        new("USB Storage", "Restore USB Quick Removal", "Sets the selected USB drive back to surprise-removal behavior, disabling cached writes.", "Invoke-RestoreUsbQuickRemoval.ps1", CommonRepairTargetKind.DriveLetter, requiresAdministrator: true, impact: "Medium", expectedTime: "Usually under 1 minute", confirmation: "Restore Quick Removal for the selected USB drive? The drive may be briefly disabled/enabled to apply the policy."),
        new("USB Storage", "Disk speed benchmark", "Opens the official CrystalDiskMark download page for full read/write disk benchmarking.", "Invoke-OpenCrystalDiskMarkDownload.ps1", impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("USB Storage", "Flush selected USB drive", "Flushes cached filesystem writes for the selected USB drive when Windows exposes the cache flush command.", "Invoke-FlushUsbDrive.ps1", CommonRepairTargetKind.DriveLetter, requiresAdministrator: true, impact: "Low", expectedTime: "Usually under 1 minute", confirmation: "Flush cached writes for the selected USB drive now? Keep the device connected until this finishes."),
        new("USB Storage", "Safely eject selected USB drive", "Requests Windows safe removal for the selected USB drive.", "Invoke-EjectUsbDrive.ps1", CommonRepairTargetKind.DriveLetter, impact: "Medium", expectedTime: "Usually under 1 minute", confirmation: "Safely eject the selected USB drive now? Close any open files or Explorer windows using the drive first."),
        new("Offline Repairs", "Offline Windows installations report", "Finds mounted Windows installation candidates and distinguishes the running technician OS from the selected offline Windows target.", "Invoke-OfflineWindowsInstallationsReport.ps1", CommonRepairTargetKind.OfflineWindows, requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Offline Repairs", "Offline reset state report", "Checks reset, rollback, Windows.old, and pending servicing artifacts for the selected offline Windows target.", "Invoke-OfflineResetStateReport.ps1", CommonRepairTargetKind.OfflineWindows, requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Offline Repairs", "Offline reset logs report", "Summarises reset, setup, rollback, CBS, and DISM logs for the selected offline Windows target.", "Invoke-OfflineResetLogsReport.ps1", CommonRepairTargetKind.OfflineWindows, requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Offline Repairs", "Offline boot configuration report", "Maps disks, partitions, BCD store candidates, and boot loader entries without repairing them.", "Invoke-OfflineBootConfigurationReport.ps1", CommonRepairTargetKind.OfflineWindows, requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Offline Repairs", "Offline target in-use report", "Checks whether the running technician environment is using the selected offline target for paging, temp, mounted images, or storage features.", "Invoke-OfflineTargetInUseReport.ps1", CommonRepairTargetKind.OfflineWindows, requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Offline Repairs", "Profile permissions report", "Shows owner and top-level ACL information for the selected user profile.", "Invoke-ProfilePermissionsReport.ps1", CommonRepairTargetKind.UserProfile, requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Offline Repairs", "Take ownership of profile", "Takes ownership of the selected user profile tree for the local Administrators group.", "Invoke-TakeOwnershipOfProfile.ps1", CommonRepairTargetKind.UserProfile, requiresAdministrator: true, impact: "High", expectedTime: "Usually 1-30 minutes", confirmation: "Take ownership of the selected profile tree for Administrators? This changes ownership recursively and should only be used when customer data access is blocked."),
        new("Offline Repairs", "Grant Administrators profile access", "Grants local Administrators full control over the selected user profile tree.", "Invoke-GrantAdministratorsProfileFullControl.ps1", CommonRepairTargetKind.UserProfile, requiresAdministrator: true, impact: "High", expectedTime: "Usually 1-30 minutes", confirmation: "Grant local Administrators full control over the selected profile tree? This changes permissions recursively and should only be used when customer data access is blocked."),
        new("Offline Repairs", "Offline SFC", "Runs SFC against another Windows installation.", "Invoke-OfflineSfc.ps1", CommonRepairTargetKind.OfflineWindows, requiresAdministrator: true, impact: "Medium", expectedTime: "Usually 10-30 minutes"),
        new("Offline Repairs", "Offline DISM ScanHealth", "Scans an offline Windows image for component store corruption.", "Invoke-OfflineDismScanHealth.ps1", CommonRepairTargetKind.OfflineWindows, requiresAdministrator: true, impact: "Low", expectedTime: "Usually 5-20 minutes"),
        new("Offline Repairs", "Offline DISM RestoreHealth", "Repairs an offline Windows image component store.", "Invoke-OfflineDismRestoreHealth.ps1", CommonRepairTargetKind.OfflineWindows, requiresAdministrator: true, impact: "Medium", expectedTime: "Usually 10-45 minutes", confirmation: "Run offline DISM RestoreHealth against the selected Windows drive?"),
        new("DiskPart Inspect", "List disks", "Shows disks detected by DiskPart.", "Invoke-DiskPartInspect.ps1", requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("DiskPart Inspect", "List volumes", "Shows volumes detected by DiskPart.", "Invoke-DiskPartInspect.ps1", requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("DiskPart Inspect", "Rescan disks", "Asks DiskPart to rescan disks and volumes.", "Invoke-DiskPartRescan.ps1", requiresAdministrator: true, impact: "Low", expectedTime: "Usually under 1 minute"),
        new("DiskPart Inspect", "Detail disk", "Shows DiskPart detail for the selected disk number.", "Invoke-DiskPartInspect.ps1", CommonRepairTargetKind.DiskNumber, requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("DiskPart Inspect", "List partitions", "Shows partitions for the selected disk number.", "Invoke-DiskPartInspect.ps1", CommonRepairTargetKind.DiskNumber, requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("DiskPart Inspect", "Detail volume", "Shows DiskPart detail for the selected volume number.", "Invoke-DiskPartInspect.ps1", CommonRepairTargetKind.VolumeNumber, requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Advanced", "Local administrators", "Lists local Administrators group members.", "Invoke-LocalAdministrators.ps1", requiresAdministrator: true, impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Advanced", "Resync Windows time", "Asks the Windows Time service to resync.", "Invoke-TimeResync.ps1", requiresAdministrator: true, impact: "Low", expectedTime: "Usually under 1 minute", confirmation: "Resync Windows time now?"),
        new("Advanced", "Repair Windows Time service", "Sets Windows Time service to manual, starts it, and resyncs time.", "Invoke-RepairWindowsTimeService.ps1", requiresAdministrator: true, impact: "Low", expectedTime: "Usually under 1 minute", confirmation: "Repair and resync the Windows Time service now?"),
        new("Advanced", "Reset Microsoft Store cache", "Runs wsreset to clear the Microsoft Store cache.", "Invoke-ResetMicrosoftStoreCache.ps1", impact: "Low", expectedTime: "Usually 1-3 minutes", confirmation: "Reset the Microsoft Store cache now?"),
        new("Advanced", "Disable Windows Error Reporting", "Disables Windows Error Reporting policy and stops/disables the reporting service when available.", "Invoke-DisableWindowsErrorReporting.ps1", requiresAdministrator: true, impact: "Medium", expectedTime: "Usually under 1 minute", confirmation: "Disable Windows Error Reporting now? Windows may stop prompting to report application and system faults to Microsoft."),
        new("Advanced", "Enable Windows Error Reporting", "Restores Windows Error Reporting policy and service startup.", "Invoke-EnableWindowsErrorReporting.ps1", requiresAdministrator: true, impact: "Low", expectedTime: "Usually under 1 minute", confirmation: "Enable Windows Error Reporting now?"),
        new("Advanced", "Repair Task Scheduler service startup", "Restores Task Scheduler startup settings and starts the service.", "Invoke-RepairTaskSchedulerServiceStartup.ps1", requiresAdministrator: true, impact: "Medium", expectedTime: "Usually under 1 minute", confirmation: "Repair Task Scheduler service startup now?"),
        new("Advanced", "TechKit catalog report", "Lists launcher tools, app shortcuts, folders, Common Repairs scripts, and Evidence scripts.", "Invoke-TechKitCatalogReport.ps1", impact: "Read-only", expectedTime: "Usually under 1 minute"),
        new("Advanced", "Refresh Group Policy", "Runs a foreground computer and user policy refresh.", "Invoke-GroupPolicyRefresh.ps1", requiresAdministrator: true, impact: "Medium", expectedTime: "Usually 1-5 minutes", confirmation: "Refresh Group Policy now? This may briefly update user and computer policy settings.")
    };

    /// <summary>
    /// Copied from BuiltInActions in the constructor. This copy, not the static list, is what the
    /// category filter reads and what the catalog report action receives.
    /// </summary>
    public ObservableCollection<CommonRepairAction> Actions { get; }
    /// <summary>
    /// Filled only by RefreshDrives, which clears and refills this same instance so existing
    /// bindings keep working; it stays empty until that method first runs.
    /// </summary>
    public ObservableCollection<DriveTargetOption> DriveTargets { get; } = new();
    /// <summary>
    /// Filled only by RefreshProfiles, which also runs whenever SelectedDrive changes. It is
    /// rebuilt in place and reordered by SortProfileTargets.
    /// </summary>
    public ObservableCollection<ProfileTargetOption> ProfileTargets { get; } = new();
    /// <summary>
    /// Display order of the category list. The constructor selects the first entry, so the screen
    /// opens on Online Repairs.
    /// </summary>
    public ObservableCollection<CommonRepairCategory> Categories { get; }
    /// <summary>
    /// Re-evaluated on every read with ordinal string equality between action.Group and the
    /// selected category's ActionGroup. When no category is selected, the comparison is against
    /// null and no built-in action matches.
    /// </summary>
    public IEnumerable<CommonRepairAction> SelectedCategoryActions => Actions.Where(action => action.Group == SelectedCategory?.ActionGroup);
    public string SelectedCategoryTitle => SelectedCategory?.Title ?? "Common Repairs";
    /// <summary>
    /// For a category titled "Power" this reads "No Power scripts have been added yet."; it only
    /// shows through SelectedCategoryEmptyVisibility.
    /// </summary>
    public string SelectedCategoryEmptyText => "No " + SelectedCategoryTitle + " scripts have been added yet.";
    /// <summary>
    /// Visible only when the current filter yields no actions, so the empty text and the action
    /// list never show together.
    /// </summary>
    public Visibility SelectedCategoryEmptyVisibility => SelectedCategoryActions.Any() ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Each command is a RelayCommand whose CanExecute is re-queried only when RaiseCommandStates
    /// or RefreshPublisherAvailability raises it. New commands need a line in RaiseCommandStates or
    /// their enablement will go stale.
    /// </summary>
    public ICommand RefreshDrivesCommand { get; }
    public ICommand RefreshProfilesCommand { get; }
    public ICommand RunActionCommand { get; }
    public ICommand SelectCategoryCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand ClearLogCommand { get; }
    public ICommand CopyLogCommand { get; }
    public ICommand OpenLastLogCommand { get; }

    /// <summary>
    /// Non-null only while RunActionAsync has a started process. CancelRun uses it to detect a live
    /// run and to kill it.
    /// </summary>
    private Process? runningProcess;
    /// <summary>
    /// Kept only so the cancel prompt can name the repair; it is cleared in the same finally block
    /// as runningProcess.
    /// </summary>
    private CommonRepairAction? runningAction;
    private DriveTargetOption? selectedDrive;
    private ProfileTargetOption? selectedProfile;
    private CommonRepairCategory? selectedCategory;
    private bool isRunning;
    /// <summary>
    /// Cached result of the Publisher ProgID lookup. It is refreshed on demand, not watched, so it
    /// can be stale until the Publisher category is opened or a Publisher action runs.
    /// </summary>
    private bool isPublisherAvailable;
    /// <summary>
    /// Temp file path created per Publisher run. Its presence during a run decides three things:
    /// the CancelFile script parameter, cooperative cancellation in CancelRun, and the
    /// Publisher-specific exit code wording.
    /// </summary>
    private string? publisherCancelPath;
    /// <summary>
    /// Accumulates every log line. LogText is a full snapshot of it rebuilt after each append, and
    /// it is only touched inside AppendLog's dispatcher call or by ClearRunOutput.
    /// </summary>
    private readonly StringBuilder logBuilder = new();
    /// <summary>
    /// Default offline targets. Setting OfflineWindowsDrive later overwrites offlineBootDrive, so
    /// the two only differ after OfflineBootDrive is set on its own.
    /// </summary>
    private string offlineWindowsDrive = "D:";
    private string offlineBootDrive = "D:";
    private string offlineWindowsFolder = "Windows";
    /// <summary>
    /// Kept as text so the bound field can hold anything. ValidateTarget checks it with
    /// int.TryParse before a disk-targeted run, so the default "0" passes while the blank volume
    /// number does not.
    /// </summary>
    private string diskNumber = "0";
    private string volumeNumber = "";
    private string status = "Ready";
    private string progressText = "Choose a repair.";
    private string logText = "";
    /// <summary>
    /// Path of the most recent run's log file. It is set when a run starts, but the file only
    /// appears once the run's finally block writes it.
    /// </summary>
    private string lastLogPath = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Builds the catalog and categories, probes Publisher once and wires the commands. It does not
    /// enumerate drives or profiles. Because AppendLog goes through Application.Current.Dispatcher,
    /// constructing this requires a running WPF Application.
    /// </summary>
    public CommonRepairsViewModel()
    {
        Actions = new ObservableCollection<CommonRepairAction>(BuiltInActions);
        // Checked once here so RunActionCommand's CanExecute has a value before the user opens the
        // Publisher category.
        isPublisherAvailable = IsPublisherRegistered();
        Categories = new ObservableCollection<CommonRepairCategory>
        {
            new("Online Repairs", "Online Repairs"),
            new("Network Repairs", "Network Repairs"),
            new("Device / Drivers", "Device / Drivers"),
            new("Antivirus Removal", "Antivirus Removal"),
            new("Windows Update", "Windows Update Repairs"),
            new("Printers", "Printers"),
            new("Publisher", "Publisher"),
            new("BitLocker", "BitLocker"),
            new("Boot / Recovery", "Boot / Recovery"),
            new("Power", "Power"),
            new("Storage", "Storage"),
            new("USB Storage", "USB Storage"),
            new("Offline Repairs", "Offline Repairs"),
            new("DiskPart Inspect", "DiskPart Inspect"),
            new("Advanced", "Advanced")
        };

        // Refresh commands are disabled during a run because a refresh clears and replaces the
        // target collections that the running script's parameters were built from.
        RefreshDrivesCommand = new RelayCommand(_ => RefreshDrives(), _ => !IsRunning);
        RefreshProfilesCommand = new RelayCommand(_ => RefreshProfiles(), _ => !IsRunning);
        // CanExecute takes the action as its parameter, so each action button is enabled
        // separately. Publisher actions stay disabled while Publisher is unregistered, and every
        // action is disabled while another one runs.
        RunActionCommand = new RelayCommand(async parameter => await RunActionAsync(parameter as CommonRepairAction),
            parameter => !IsRunning && parameter is CommonRepairAction action && (!action.RequiresPublisher || IsPublisherAvailable));
        // Selecting a category only changes which actions are listed. It is allowed even during a
        // run because it is not tied to IsRunning.
        SelectCategoryCommand = new RelayCommand(parameter =>
        {
            if (parameter is CommonRepairCategory category)
            {
                // Re-probes the registration before showing the category, so installing or
                // removing Publisher while the app is open is picked up when the user opens it.
                if (category.ActionGroup == "Publisher")
                    RefreshPublisherAvailability();
                SelectedCategory = category;
            }
        });
        // Enabled only while a run is active; CancelRun also re-checks that the process has not
        // already exited.
        CancelCommand = new RelayCommand(_ => CancelRun(), _ => IsRunning);
        // Clearing is blocked during a run because the finally block writes LogText to the run's
        // file, and clearing mid-run would drop the run's header from it.
        ClearLogCommand = new RelayCommand(_ => ClearLog(), _ => !IsRunning && !string.IsNullOrWhiteSpace(LogText));
        CopyLogCommand = new RelayCommand(_ => Clipboard.SetText(LogText), _ => !string.IsNullOrWhiteSpace(LogText));
        // File.Exists is evaluated whenever CanExecute is queried, so the button enables once the
        // finally block has written the file and RaiseCommandStates has fired.
        OpenLastLogCommand = new RelayCommand(_ => OpenPath(LastLogPath), _ => File.Exists(LastLogPath));

        // Set after the commands exist. The setter marks the category as selected and raises the
        // dependent list properties.
        SelectedCategory = Categories.FirstOrDefault();
        AppendLog("Common Repairs ready.");
    }

    /// <summary>
    /// The single run lock. RunActionAsync sets it before starting a process and clears it in its
    /// finally block, and every command's enablement depends on it.
    /// </summary>
    public bool IsRunning
    {
        get => isRunning;
        private set
        {
            // Skipping unchanged values avoids re-raising all seven CanExecuteChanged events for
            // no reason.
            if (isRunning == value)
            {
                return;
            }

            isRunning = value;
            OnPropertyChanged();
            // IsIdle is computed from this value, so it has to be announced here as well.
            OnPropertyChanged(nameof(IsIdle));
            RaiseCommandStates();
        }
    }

    public bool IsIdle => !IsRunning;
    /// <summary>
    /// Queries the current Windows identity on every read and is not cached. ElevationSummary reads
    /// it too but never raises a change.
    /// </summary>
    public bool IsAdministrator => IsRunningAsAdministrator();
    public bool IsPublisherAvailable => isPublisherAvailable;

    /// <summary>
    /// The setter is private, so selection only changes through SelectCategoryCommand or the
    /// constructor.
    /// </summary>
    public CommonRepairCategory? SelectedCategory
    {
        get => selectedCategory;
        private set
        {
            // Reference equality, so re-selecting the same category object skips deselect/select
            // and leaves every notification unraised.
            if (ReferenceEquals(selectedCategory, value))
                return;
            // Clears the old category's IsSelected flag before setting the new one, so at most one
            // category in the list is marked selected.
            if (selectedCategory is not null)
                selectedCategory.IsSelected = false;
            selectedCategory = value;
            if (selectedCategory is not null)
                selectedCategory.IsSelected = true;
            OnPropertyChanged();
            // These four properties are all computed from selectedCategory and have no setters of
            // their own, so they are announced here.
            OnPropertyChanged(nameof(SelectedCategoryActions));
            OnPropertyChanged(nameof(SelectedCategoryTitle));
            OnPropertyChanged(nameof(SelectedCategoryEmptyText));
            OnPropertyChanged(nameof(SelectedCategoryEmptyVisibility));
        }
    }

    /// <summary>
    /// Changing the drive also rescans profiles, so profile selection falls back to the previous
    /// path, then the current user's profile, then the first found.
    /// </summary>
    public DriveTargetOption? SelectedDrive
    {
        get => selectedDrive;
        set
        {
            // Uses Equals, so it depends on DriveTargetOption's equality. When it reports equal,
            // the profile rescan is skipped too.
            if (Equals(selectedDrive, value))
            {
                return;
            }

            selectedDrive = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedDriveLetter));
            // RefreshProfiles scans every ready fixed or removable drive, not just the selected
            // one. This call re-lists profiles and restores a selection; it does not filter by
            // drive.
            RefreshProfiles();
        }
    }

    /// <summary>
    /// Falls back to "C:" when no drive is selected. DriveLetter-targeted scripts therefore get C:
    /// even before RefreshDrives has filled the list.
    /// </summary>
    public string SelectedDriveLetter => SelectedDrive?.DriveLetter ?? "C:";

    /// <summary>
    /// No equality guard, so every assignment, including one with the same or a null value, raises
    /// all three notifications.
    /// </summary>
    public ProfileTargetOption? SelectedProfile
    {
        get => selectedProfile;
        set
        {
            selectedProfile = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedProfileName));
            OnPropertyChanged(nameof(SelectedProfilePath));
        }
    }

    /// <summary>
    /// Empty strings stand for no selection. ValidateTarget rejects a user-profile action when the
    /// path is blank.
    /// </summary>
    public string SelectedProfileName => SelectedProfile?.ProfileName ?? "";
    public string SelectedProfilePath => SelectedProfile?.ProfilePath ?? "";

    /// <summary>
    /// Stores only the first character as a drive letter ("e:\\" becomes "E:") and copies it into
    /// OfflineBootDrive, so set the boot drive after this one when they differ.
    /// </summary>
    public string OfflineWindowsDrive
    {
        get => offlineWindowsDrive;
        set
        {
            offlineWindowsDrive = NormalizeDriveLetter(value);
            offlineBootDrive = offlineWindowsDrive;
            OnPropertyChanged();
            OnPropertyChanged(nameof(OfflineBootDrive));
        }
    }

    /// <summary>
    /// Normalized the same way, for example " f " becomes "F:". A blank value stays blank.
    /// </summary>
    public string OfflineBootDrive
    {
        get => offlineBootDrive;
        set
        {
            offlineBootDrive = NormalizeDriveLetter(value);
            OnPropertyChanged();
        }
    }

    public string OfflineWindowsFolder
    {
        get => offlineWindowsFolder;
        set
        {
            // Blank input resets to "Windows". Otherwise the value is trimmed and its leading
            // backslashes removed, so " \\Windows " becomes "Windows" and BuildTargetSummary does
            // not print a doubled separator.
            offlineWindowsFolder = string.IsNullOrWhiteSpace(value) ? "Windows" : value.Trim().TrimStart('\\');
            OnPropertyChanged();
        }
    }

    public string DiskNumber
    {
        get => diskNumber;
        set
        {
            // A null value becomes an empty string, so the int.TryParse check in ValidateTarget
            // never sees null and a blank entry fails with "Enter a disk number.".
            diskNumber = value?.Trim() ?? "";
            OnPropertyChanged();
        }
    }

    public string VolumeNumber
    {
        get => volumeNumber;
        set
        {
            // Starts empty, so volume-targeted actions are refused until a number is typed.
            volumeNumber = value?.Trim() ?? "";
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// One-line outcome text. RunActionAsync, the refresh methods and ClearLog overwrite it; it is
    /// never appended to.
    /// </summary>
    public string Status
    {
        get => status;
        private set
        {
            status = value;
            OnPropertyChanged();
        }
    }

    public string ProgressText
    {
        get => progressText;
        private set
        {
            progressText = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Private setter. Every change comes from AppendLog or ClearRunOutput, and each change
    /// re-queries command states because the clear and copy commands depend on whether it is blank.
    /// </summary>
    public string LogText
    {
        get => logText;
        private set
        {
            logText = value;
            OnPropertyChanged();
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// Raises command states so OpenLastLogCommand re-checks File.Exists against the new path.
    /// </summary>
    public string LastLogPath
    {
        get => lastLogPath;
        private set
        {
            lastLogPath = value;
            OnPropertyChanged();
            RaiseCommandStates();
        }
    }

    public string ElevationSummary => IsAdministrator
        ? "Running as administrator"
        : "Administrator required for most repairs";

    /// <summary>
    /// With throwOnError false, GetTypeFromProgID returns null for an unregistered ProgID instead
    /// of throwing, so this only tests for COM registration and does not launch Publisher.
    /// </summary>
    private static bool IsPublisherRegistered() => Type.GetTypeFromProgID("Publisher.Application", throwOnError: false) is not null;

    /// <summary>
    /// Raises notifications only on a change. When it does, it re-queries only RunActionCommand,
    /// the only command whose CanExecute reads IsPublisherAvailable.
    /// </summary>
    private void RefreshPublisherAvailability()
    {
        var available = IsPublisherRegistered();
        if (available == isPublisherAvailable)
            return;
        isPublisherAvailable = available;
        OnPropertyChanged(nameof(IsPublisherAvailable));
        (RunActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Runs one repair end to end. The pre-checks run in a fixed order and each one stops with a
    /// dialog or status: Publisher availability, then administrator rights, then target input, then
    /// the optional confirmation. Only after all of them pass does any state change, so a refused
    /// action leaves the log and the previous LastLogPath untouched.
    /// </summary>
    private async Task RunActionAsync(CommonRepairAction? action)
    {
        if (action is null)
        {
            return;
        }

        if (action.RequiresPublisher)
        {
            // Re-probes even though CanExecute already checked, because the cached flag may be
            // stale.
            RefreshPublisherAvailability();
            if (!IsPublisherAvailable)
            {
                TechKitMessageDialog.Show(Shell.DialogOwner.Current, action.Title, PublisherUnavailableMessage);
                return;
            }
        }

        // Only actions flagged requiresAdministrator are blocked here. Others start unelevated
        // even when the app lacks rights.
        if (action.RequiresAdministrator && !IsAdministrator)
        {
            TechKitMessageDialog.Show(Shell.DialogOwner.Current, action.Title, "Restart TechKit as administrator before running this repair.");
            return;
        }

        // ValidateTarget returns null when the inputs for the action's target kind are usable; any
        // text it returns is shown as the reason for refusing.
        var validationMessage = ValidateTarget(action);
        if (validationMessage is not null)
        {
            TechKitMessageDialog.Show(Shell.DialogOwner.Current, action.Title, validationMessage);
            return;
        }

        if (!string.IsNullOrWhiteSpace(action.Confirmation))
        {
            // The target summary goes into the dialog so the user confirms against the actual
            // drive, profile or number that will be passed to the script. Any answer other than
            // Yes cancels.
            var confirmed = TechKitMessageDialog.Show(Shell.DialogOwner.Current, action.Title, action.Confirmation, BuildTargetSummary(action), MessageBoxButton.YesNo);
            if (confirmed != MessageBoxResult.Yes)
            {
                Status = action.Title + " cancelled.";
                return;
            }
        }

        // A null result is reported and appended to the current log without clearing it or
        // starting a run.
        var script = EmbeddedRepairScript.Read(action.ScriptName);
        if (script is null)
        {
            Status = action.Title + " script missing.";
            AppendLog("Missing embedded script: " + action.ScriptName);
            return;
        }

        // Computed before the directory is created so the folder derived from it exists before the
        // finally block writes the file.
        var logPath = CreateLogPath(action);
        // The cancel path must be set before BuildPowerShellParameters runs inside the SendAsync
        // call below, or the script would receive no CancelFile parameter. A fresh GUID keeps runs
        // from sharing a cancel file.
        publisherCancelPath = action.RequiresPublisher
            ? Path.Combine(Path.GetTempPath(), $"TechKit-Publisher-{Guid.NewGuid():N}.cancel")
            : null;
        Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
        // Wipes the previous log so the file written in finally contains only this run's header
        // and output.
        ClearRunOutput();
        LastLogPath = logPath;
        runningAction = action;
        // Set before the process starts, so every command is re-evaluated and a second run cannot
        // begin while this one is being prepared.
        IsRunning = true;
        Status = "Running " + action.Title + "...";
        ProgressText = "Running " + action.Title;
        AppendLog("");
        AppendLog("=== " + action.Title + " ===");
        AppendLog(BuildTargetSummary(action));
        AppendLog("Embedded script: " + action.ScriptName);
        AppendLog("Log: " + logPath);

        try
        {
            // Disposed when the try block ends. runningProcess is cleared in finally so CancelRun
            // stops using it after that.
            using var process = new Process
            {
                StartInfo = EmbeddedRepairScript.CreateStartInfo(),
                EnableRaisingEvents = true
            };

            runningProcess = process;

            // These handlers fire on background threads and get null once a stream closes;
            // AppendProcessLine drops the null, and AppendLog marshals the rest to the UI thread.
            process.OutputDataReceived += (_, e) => AppendProcessLine(e.Data);
            process.ErrorDataReceived += (_, e) => AppendProcessLine(e.Data);

            // Process.Start returns false when no new process was started. Throwing routes that
            // into the same catch as other start failures.
            if (!process.Start())
            {
                throw new InvalidOperationException("PowerShell did not start.");
            }

            // Reading begins before the script is sent, so output produced while SendAsync is
            // still writing is consumed rather than left in the pipe.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // EmbeddedRepairScript.SendAsync receives the script text and the parameter
            // dictionary; the parameters are built here, after publisherCancelPath has been set.
            await EmbeddedRepairScript.SendAsync(process, script, BuildPowerShellParameters(action));
            // Cancellation does not end this await directly. The killed process, or a Publisher
            // script that honors its cancel file, exits, and control continues with the exit code.
            await process.WaitForExitAsync();

            // Exit code 0 reads "Completed"; any other code reads like "Failed with exit code 5".
            var resultText = process.ExitCode == 0 ? "Completed" : $"Failed with exit code {process.ExitCode}";
            // Publisher runs give exit codes 1 and 2 their own wording: 2 becomes "Cancelled -
            // scan/conversion is incomplete". Other codes keep the generic text.
            if (publisherCancelPath is not null)
            {
                resultText = process.ExitCode switch
                {
                    1 => "Needs review - see log for failures or skipped paths",
                    2 => "Cancelled - scan/conversion is incomplete",
                    _ => resultText
                };
            }
            Status = action.Title + ": " + resultText;
            ProgressText = resultText;
            AppendLog(resultText);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
        {
            // Reached for start failures such as a missing executable (Win32Exception) or the
            // thrown "did not start". Other exception types are not caught here, though the
            // finally block still runs.
            Status = action.Title + " failed to start.";
            ProgressText = "Failed";
            AppendLog(ex.Message);
        }
        finally
        {
            // Removes the cancel file only if CancelRun actually created it, then forgets the path
            // so later runs do not treat themselves as Publisher runs.
            if (publisherCancelPath is not null && File.Exists(publisherCancelPath))
                File.Delete(publisherCancelPath);
            publisherCancelPath = null;
            runningProcess = null;
            runningAction = null;
            // Written before IsRunning is cleared, so when the commands re-enable,
            // OpenLastLogCommand's File.Exists check already finds the file.
            File.WriteAllText(logPath, LogText);
            IsRunning = false;
        }
    }

    /// <summary>
    /// Maps the current selections onto named script parameters. Values are passed as strings, for
    /// example Number "2" rather than the integer 2.
    /// </summary>
    private Dictionary<string, object?> BuildPowerShellParameters(CommonRepairAction action)
    {
        // The catalog report gets its own parameter set and returns early, so it never receives
        // CancelFile or target parameters.
        if (action.ScriptName == "Invoke-TechKitCatalogReport.ps1")
        {
            return EmbeddedRepairScript.CatalogParameters(AppContext.BaseDirectory, Actions);
        }

        var parameters = new Dictionary<string, object?>();

        // Present only on Publisher runs, where the script is given the path that CancelRun writes
        // to ask for a stop.
        if (publisherCancelPath is not null)
            parameters["CancelFile"] = publisherCancelPath;

        // Each target kind fills its own keys. A script expecting a different target kind's keys
        // would not receive them.
        switch (action.TargetKind)
        {
            case CommonRepairTargetKind.DriveLetter:
                parameters["DriveLetter"] = SelectedDriveLetter;
                break;
            case CommonRepairTargetKind.OfflineWindows:
                parameters["WindowsDrive"] = OfflineWindowsDrive;
                parameters["BootDrive"] = OfflineBootDrive;
                parameters["WindowsFolder"] = OfflineWindowsFolder;
                break;
            // WindowsDrive is derived from the profile path's root, for example "E:\\Users\\x"
            // gives "E:", so it can differ from the selected drive.
            case CommonRepairTargetKind.UserProfile:
                parameters["ProfileName"] = SelectedProfileName;
                parameters["ProfilePath"] = SelectedProfilePath;
                parameters["WindowsDrive"] = GetProfileDriveLetter();
                break;
            case CommonRepairTargetKind.DiskNumber:
                // Both disk-number actions share one script. "List partitions" contains
                // "partition" and becomes ListPartitions; "Detail disk" falls through to
                // DetailDisk.
                parameters["Mode"] = action.Title.Contains("partition", StringComparison.OrdinalIgnoreCase)
                    ? "ListPartitions"
                    : "DetailDisk";
                parameters["Number"] = DiskNumber;
                break;
            case CommonRepairTargetKind.VolumeNumber:
                parameters["Mode"] = "DetailVolume";
                parameters["Number"] = VolumeNumber;
                break;
            default:
                // Untargeted actions get a Mode only for these two exact titles, compared
                // case-insensitively. Every other untargeted action gets an empty dictionary,
                // apart from CancelFile for Publisher.
                if (action.Title.Equals("List disks", StringComparison.OrdinalIgnoreCase))
                {
                    parameters["Mode"] = "ListDisks";
                }
                else if (action.Title.Equals("List volumes", StringComparison.OrdinalIgnoreCase))
                {
                    parameters["Mode"] = "ListVolumes";
                }
                break;
        }

        if (action.ScriptName is "Invoke-EnableUsbBetterPerformance.ps1" or "Invoke-RestoreUsbQuickRemoval.ps1")
        {
            // Passes the root of the application's own folder, for example "E:\\" with its
            // trailing backslash kept, to both USB removal-policy scripts.
            parameters["TechKitDrive"] = Path.GetPathRoot(AppContext.BaseDirectory);
        }

        return parameters;
    }

    /// <summary>
    /// Returns refusal text or null. Unlisted target kinds always pass. The drive check only fails
    /// if the selected option carries a blank letter, because SelectedDriveLetter otherwise falls
    /// back to "C:". The number checks accept any text int.TryParse reads as an integer.
    /// </summary>
    private string? ValidateTarget(CommonRepairAction action)
    {
        return action.TargetKind switch
        {
            CommonRepairTargetKind.DriveLetter when string.IsNullOrWhiteSpace(SelectedDriveLetter) => "Choose a target drive.",
            CommonRepairTargetKind.OfflineWindows when string.IsNullOrWhiteSpace(OfflineWindowsDrive) => "Enter the offline Windows drive.",
            CommonRepairTargetKind.UserProfile when string.IsNullOrWhiteSpace(SelectedProfilePath) => "Choose a target profile.",
            CommonRepairTargetKind.DiskNumber when !int.TryParse(DiskNumber, out _) => "Enter a disk number.",
            CommonRepairTargetKind.VolumeNumber when !int.TryParse(VolumeNumber, out _) => "Enter a volume number.",
            _ => null
        };
    }

    /// <summary>
    /// Builds the one-line target description used both in the confirmation dialog and as the run's
    /// log header. It reads the same properties that BuildPowerShellParameters passes to the
    /// script.
    /// </summary>
    private string BuildTargetSummary(CommonRepairAction action)
    {
        // A Publisher action with no target kind scans all fixed drives, so it gets this summary
        // instead of "Target: running Windows".
        if (action.RequiresPublisher && action.TargetKind == CommonRepairTargetKind.None)
            return "Target: all ready fixed drives (excludes removable and network drives)";
        return action.TargetKind switch
        {
            CommonRepairTargetKind.DriveLetter => "Target drive: " + SelectedDriveLetter,
            CommonRepairTargetKind.OfflineWindows => "Offline Windows: " + OfflineWindowsDrive + "\\" + OfflineWindowsFolder,
            CommonRepairTargetKind.UserProfile => $"Target profile: {SelectedProfileName} ({SelectedProfilePath})",
            CommonRepairTargetKind.DiskNumber => "Disk number: " + DiskNumber,
            CommonRepairTargetKind.VolumeNumber => "Volume number: " + VolumeNumber,
            _ => "Target: running Windows"
        };
    }

    /// <summary>
    /// Rebuilds the drive list from fixed and removable drives sorted by name, then restores the
    /// selection by letter. Setting SelectedDrive also rescans profiles.
    /// </summary>
    public void RefreshDrives()
    {
        // Read before clearing. With nothing selected it is already "C:", so the first refresh
        // prefers C: anyway.
        var previous = SelectedDriveLetter;
        DriveTargets.Clear();

        // Network, optical and other drive types are left out, so none of them can be chosen as a
        // target.
        foreach (var drive in DriveInfo.GetDrives().Where(drive => drive.DriveType is DriveType.Fixed or DriveType.Removable).OrderBy(drive => drive.Name))
        {
            var letter = NormalizeDriveLetter(drive.Name);
            // drive.Name like "E:\\" becomes "E:". Volume label and format are only read when the
            // drive is ready, giving for example "E: DATA (NTFS)"; otherwise "E: not ready".
            var label = drive.IsReady
                ? $"{letter} {drive.VolumeLabel} ({drive.DriveFormat})"
                : letter + " not ready";
            DriveTargets.Add(new DriveTargetOption(letter, label));
        }

        // Keeps the previous letter if it is still present, otherwise C:, otherwise the first
        // drive, or null when the list is empty.
        SelectedDrive = DriveTargets.FirstOrDefault(drive => drive.DriveLetter.Equals(previous, StringComparison.OrdinalIgnoreCase))
                        ?? DriveTargets.FirstOrDefault(drive => drive.DriveLetter.Equals("C:", StringComparison.OrdinalIgnoreCase))
                        ?? DriveTargets.FirstOrDefault();
        Status = "Drive targets refreshed.";
    }

    /// <summary>
    /// Lists candidate profile folders under the Users folder of every ready fixed or removable
    /// drive, so offline installs on other disks appear too. Paths are kept unique regardless of
    /// case.
    /// </summary>
    public void RefreshProfiles()
    {
        var previous = SelectedProfilePath;
        // Used both to order the current user's profile first and as the second selection
        // fallback.
        var currentProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        ProfileTargets.Clear();
        // Only counted, for the status text; the paths themselves are not shown.
        var skippedPaths = new List<string>();

        foreach (var drive in DriveInfo.GetDrives()
                     .Where(drive => drive.DriveType is DriveType.Fixed or DriveType.Removable)
                     .OrderBy(drive => drive.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Drives that are not ready are skipped silently and do not count as inaccessible.
            if (!drive.IsReady)
            {
                continue;
            }

            // "C:" plus the separator, combined with "Users", gives "C:\\Users".
            var usersRoot = Path.Combine(NormalizeDriveLetter(drive.Name) + Path.DirectorySeparatorChar, "Users");
            // The try covers the existence check and the lazy enumeration, so an access error
            // partway through one drive's Users folder drops the rest of that drive but not the
            // other drives.
            try
            {
                if (!Directory.Exists(usersRoot))
                {
                    continue;
                }

                foreach (var directory in new DirectoryInfo(usersRoot).EnumerateDirectories().Where(IsUserProfileDirectory))
                {
                    // Case-insensitive duplicate check by full path, so the same folder reached
                    // twice is listed once.
                    if (!ProfileTargets.Any(profile => profile.ProfilePath.Equals(directory.FullName, StringComparison.OrdinalIgnoreCase)))
                    {
                        ProfileTargets.Add(new ProfileTargetOption(directory.Name, directory.FullName, directory.Name + " (" + directory.FullName + ")"));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                skippedPaths.Add(usersRoot);
            }
        }

        // Sorted before selecting so the fallbacks below choose from the final order.
        SortProfileTargets(currentProfile);
        // Keeps the previously selected path if it is still present, otherwise the current user's
        // profile, otherwise the first entry, or null when none were found.
        SelectedProfile = ProfileTargets.FirstOrDefault(profile => profile.ProfilePath.Equals(previous, StringComparison.OrdinalIgnoreCase))
                          ?? ProfileTargets.FirstOrDefault(profile => profile.ProfilePath.Equals(currentProfile, StringComparison.OrdinalIgnoreCase))
                          ?? ProfileTargets.FirstOrDefault();
        // Status changes only when nothing was found or some folders were skipped; a clean refresh
        // leaves the previous status text in place.
        if (ProfileTargets.Count == 0)
        {
            Status = "No user profiles found on ready fixed or removable drives.";
        }
        else if (skippedPaths.Count > 0)
        {
            Status = $"Profiles refreshed. Skipped {skippedPaths.Count} inaccessible Users folder(s).";
        }
    }

    /// <summary>
    /// Orders profiles with the current user's first, then by drive root, then by name. For
    /// example, with current C:\\Users\\a, the list D:\\Users\\b, C:\\Users\\c becomes
    /// C:\\Users\\a, C:\\Users\\c, D:\\Users\\b.
    /// </summary>
    private void SortProfileTargets(string currentProfile)
    {
        // OrderByDescending on a bool puts true first. ToList materializes the order before Clear,
        // otherwise the lazy query would read the collection after it had been emptied.
        var sorted = ProfileTargets
            .OrderByDescending(profile => profile.ProfilePath.Equals(currentProfile, StringComparison.OrdinalIgnoreCase))
            .ThenBy(profile => Path.GetPathRoot(profile.ProfilePath), StringComparer.OrdinalIgnoreCase)
            .ThenBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // ObservableCollection has no in-place sort, so it is cleared and refilled, which raises
        // collection notifications for each step.
        ProfileTargets.Clear();
        foreach (var profile in sorted)
        {
            ProfileTargets.Add(profile);
        }
    }

    /// <summary>
    /// Asks before stopping. Publisher runs are asked to stop through their cancel file, and every
    /// other run's process tree is killed.
    /// </summary>
    private void CancelRun()
    {
        // Guards against a cancel arriving after the process has ended but before the finally
        // block has cleared runningProcess.
        if (runningProcess is null || runningProcess.HasExited)
        {
            return;
        }

        var confirmed = TechKitMessageDialog.Show(Shell.DialogOwner.Current, "Cancel repair", "Try to stop " + (runningAction?.Title ?? "the running repair") + "? Some Windows repairs should be allowed to finish.", "", MessageBoxButton.YesNo);
        if (confirmed != MessageBoxResult.Yes)
        {
            return;
        }

        // Publisher runs are not killed. Writing the cancel file leaves the script to finish its
        // current export and exit, which RunActionAsync then reports through exit code 2.
        if (publisherCancelPath is not null)
        {
            File.WriteAllText(publisherCancelPath, "Cancel");
            AppendLog("Cancellation requested. Waiting for the current Publisher export to finish and close safely. If Publisher is showing a dialog, dismiss it to continue.");
        }
        else
        {
            // Kill(true) ends the PowerShell process and all its child processes, for example a
            // running DISM or SFC tool, not just the host.
            runningProcess.Kill(true);
            AppendLog("Cancellation requested.");
        }
    }

    /// <summary>
    /// Reachable only while idle, because ClearLogCommand is disabled during a run.
    /// </summary>
    private void ClearLog()
    {
        ClearRunOutput();
        Status = "Log cleared.";
    }

    /// <summary>
    /// Resets both the builder and the snapshot so the next AppendLog does not bring back old
    /// lines.
    /// </summary>
    private void ClearRunOutput()
    {
        logBuilder.Clear();
        LogText = "";
    }

    /// <summary>
    /// Output and error events deliver null when their stream closes; that marker is dropped rather
    /// than written as an empty line.
    /// </summary>
    private void AppendProcessLine(string? line)
    {
        if (line is not null)
        {
            AppendLog(line);
        }
    }

    /// <summary>
    /// Safe to call from the process output threads. Dispatcher.Invoke is synchronous, so each
    /// reader thread waits until its line is appended, and lines from one stream keep their order.
    /// </summary>
    private void AppendLog(string line)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            logBuilder.AppendLine(line);
            // Rebuilds the whole text on every line so bindings receive a complete snapshot. Each
            // append also re-raises all command states through the LogText setter.
            LogText = logBuilder.ToString();
        });
    }

    /// <summary>
    /// Local time to the second followed by the cleaned title, for example a name ending in
    /// "-Reset-TCP-IP.log" under Logs\\CommonRepairs beside the executable.
    /// </summary>
    private static string CreateLogPath(CommonRepairAction action)
    {
        var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var safeTitle = MakeSafeFileName(action.Title);
        return Path.Combine(AppContext.BaseDirectory, "Logs", "CommonRepairs", $"{timestamp}-{safeTitle}.log");
    }

    private static string MakeSafeFileName(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        // Splits on invalid file-name characters, joins the pieces with hyphens, then turns spaces
        // into hyphens. "Disable hibernation / remove hiberfil.sys" becomes
        // "Disable-hibernation---remove-hiberfil.sys".
        return string.Join("-", value.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries)).Replace(' ', '-');
    }

    /// <summary>
    /// Keeps only the first non-blank character, upper-cased, plus a colon: "d:\\" and "d" both
    /// become "D:". Blank or null input gives "". Nothing checks that the character is a letter.
    /// </summary>
    private static string NormalizeDriveLetter(string value)
    {
        var text = (value ?? "").Trim();
        if (text.Length == 0)
        {
            return "";
        }

        return text.Substring(0, 1).ToUpperInvariant() + ":";
    }

    private string GetProfileDriveLetter()
    {
        // Path.GetPathRoot returns "" for a relative or empty path, which happens when no profile
        // is selected.
        var root = Path.GetPathRoot(SelectedProfilePath);
        if (!string.IsNullOrWhiteSpace(root))
        {
            return NormalizeDriveLetter(root);
        }

        // Falls back to the selected drive, which is itself "C:" when nothing is selected.
        return SelectedDriveLetter;
    }

    /// <summary>
    /// True only when the process token is in the built-in Administrators role. Under UAC that
    /// means the app was started elevated.
    /// </summary>
    private static bool IsRunningAsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Opens the file with its associated program through the shell. A blank path does nothing.
    /// </summary>
    private static void OpenPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        Process.Start(new ProcessStartInfo(path)
        {
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Re-queries every command. Called from the IsRunning, LogText and LastLogPath setters, since
    /// each of those feeds some command's CanExecute.
    /// </summary>
    private void RaiseCommandStates()
    {
        (RefreshDrivesCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RefreshProfilesCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RunActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CancelCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ClearLogCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CopyLogCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (OpenLastLogCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters call this with no argument
    /// and computed properties pass nameof explicitly.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Decides whether a folder under Users is offered as a profile target.
    /// </summary>
    private static bool IsUserProfileDirectory(DirectoryInfo directory)
    {
        // Reparse points such as junctions are skipped so links inside Users do not show up as
        // extra profiles.
        if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
            return false;

        var name = directory.Name;
        // Excludes the listed names case-insensitively, and anything starting with "CodexSandbox",
        // so only folders with other names remain as candidate profiles.
        return !new[] { "All Users", "CodexSandboxOffline", "CodexSandboxOnline", "Default", "Default User", "Public" }.Contains(name, StringComparer.OrdinalIgnoreCase)
               && !name.StartsWith("CodexSandbox", StringComparison.OrdinalIgnoreCase);
    }
}
