<#
.SYNOPSIS
Collects a TechKit evidence job: runs the collectors for the mode into <OutputRoot>\EvidenceFiles,
then writes system-report.html, evidence-manifest.json and Evidence.zip. Reads only; an offline
collection reads only the selected offline Windows.
Exit codes: 0 complete, 2 complete with collector warnings, 3 stopped early (what was gathered is saved).
.EXAMPLE
powershell.exe -NoProfile -ExecutionPolicy Bypass -File .\Collect-SystemEvidence.ps1 -Mode BlueScreen -EventWindow Last30Days
#>
[CmdletBinding()]
param(
    [string]$OutputRoot,
    [ValidateSet('ThisWindows', 'SafeMode', 'BlueScreen', 'OfflineWindows', 'Performance', 'Assessment')][string]$Mode = 'ThisWindows',
    [string]$OfflineWindowsPath,
    [ValidateSet('Last7Days', 'Last30Days', 'SinceRepairStarted')][string]$EventWindow = 'Last7Days',
    [string]$RepairStartedAt,
    [ValidateRange(0, 86400)][int]$DurationSeconds = 60,
    [ValidateRange(1, 3600)][int]$IntervalSeconds = 2,
    [ValidateSet('All', 'CPU', 'Memory', 'Disk', 'Graphics', 'Desktop')][string]$AssessmentTest = 'All',
    [string]$MarkerFile,
    [string]$StopFile
)

$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
if ([Console]::IsOutputRedirected) { [Console]::OutputEncoding = New-Object Text.UTF8Encoding $false }
$standalone = -not $OutputRoot
if ($standalone) { $OutputRoot = Join-Path ([Environment]::GetFolderPath('Desktop')) ('TechKit-Evidence-' + (Get-Date -Format 'yyyyMMdd-HHmmss')) }
$OutputRoot = [IO.Path]::GetFullPath($OutputRoot)
$files = Join-Path $OutputRoot 'EvidenceFiles'
New-Item -ItemType Directory -Force -Path $files | Out-Null
$started = Get-Date
switch ($EventWindow) {
    'Last30Days' { $since = $started.AddDays(-30) }
    'SinceRepairStarted' {
        if (-not $RepairStartedAt) { throw 'SinceRepairStarted needs -RepairStartedAt (an ISO 8601 time).' }
        $since = [DateTimeOffset]::Parse($RepairStartedAt, [Globalization.CultureInfo]::InvariantCulture).LocalDateTime
    }
    default { $since = $started.AddDays(-7) }
}
$windows = $env:SystemRoot
if ($Mode -eq 'OfflineWindows') {
    if (-not $OfflineWindowsPath) { throw 'OfflineWindows needs -OfflineWindowsPath.' }
    $windows = $OfflineWindowsPath.TrimEnd('\')
    if (-not (Test-Path -LiteralPath (Join-Path $windows 'System32'))) { $windows = Join-Path $OfflineWindowsPath 'Windows' }
    if (-not (Test-Path -LiteralPath (Join-Path $windows 'System32'))) { throw "No Windows folder was found at $OfflineWindowsPath." }
}
$collectors = New-Object System.Collections.ArrayList
$script:stopped = $false

function Save-Text([string]$Name, $Value) {
    $path = Join-Path $files $Name
    New-Item -ItemType Directory -Force -Path (Split-Path $path) | Out-Null
    [IO.File]::WriteAllText($path, (($Value | Out-String -Width 400).TrimEnd() + "`r`n"))
}
function Save-Rows([string]$Name, $Rows) {
    $path = Join-Path $files $Name
    New-Item -ItemType Directory -Force -Path (Split-Path $path) | Out-Null
    @($Rows) | Export-Csv -LiteralPath $path -NoTypeInformation -Encoding UTF8
}
function Invoke-Native([string]$File, [string[]]$Arguments) {
    $ErrorActionPreference = 'Continue'
    ((& $File @Arguments 2>&1) | ForEach-Object { "$_" }) -join "`r`n"
}
function Get-Safe([scriptblock]$Block) { try { & $Block } catch { } }
function Invoke-Collector([string]$Name, [scriptblock]$Body) {
    if ($StopFile -and (Test-Path -LiteralPath $StopFile)) { $script:stopped = $true }
    $entry = [ordered]@{ Name = $Name; Status = 'Not run'; Seconds = 0; Detail = 'Collection was stopped before this collector ran.'; Summary = @() }
    if (-not $script:stopped) {
        Write-Host "Collecting $Name..."
        $watch = [Diagnostics.Stopwatch]::StartNew()
        try {
            $entry.Summary = @(& $Body | Where-Object { $null -ne $_ } | ForEach-Object { "$_" })
            $warnings = @($entry.Summary | Where-Object { $_ -like 'Warning:*' })
            if ($warnings.Count) { $entry.Status = 'Warning'; $entry.Detail = $warnings[0] } else { $entry.Status = 'Completed'; $entry.Detail = '' }
        } catch {
            $entry.Status = 'Failed'; $entry.Detail = $_.Exception.Message
            Write-Host "$Name failed: $($entry.Detail)"
        }
        $entry.Seconds = [math]::Round($watch.Elapsed.TotalSeconds, 1)
    }
    [void]$collectors.Add($entry)
    [IO.File]::AppendAllText((Join-Path $files 'collector-results.jsonl'), (ConvertTo-Json $entry -Compress -Depth 3) + "`r`n")
}
function Run-Sibling([string]$Name, [hashtable]$Arguments) {
    $path = Join-Path $PSScriptRoot $Name
    if (-not (Test-Path -LiteralPath $path)) { throw "$Name is not beside this script." }
    & $path @Arguments
}

function Collect-Hardware {
    Invoke-Collector 'System and hardware' {
        $os = Get-CimInstance Win32_OperatingSystem; $cs = Get-CimInstance Win32_ComputerSystem
        $bios = Get-CimInstance Win32_BIOS; $board = Get-CimInstance Win32_BaseBoard
        $cv = Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion'
        $cpu = @(Get-CimInstance Win32_Processor); $video = @(Get-CimInstance Win32_VideoController)
        $secureBoot = Get-Safe { Confirm-SecureBootUEFI }
        $tpm = Get-Safe { Get-CimInstance -Namespace root/cimv2/Security/MicrosoftTpm -ClassName Win32_Tpm }
        $facts = [ordered]@{
            'Computer'       = $env:COMPUTERNAME
            'Model'          = "$($cs.Manufacturer) $($cs.Model)"
            'Windows'        = "$($os.Caption) $($cv.DisplayVersion) build $($os.BuildNumber).$($cv.UBR) $($os.OSArchitecture)"
            'Installed'      = $os.InstallDate
            'Last boot'      = $os.LastBootUpTime
            'Boot state'     = $cs.BootupState
            'Processor'      = ($cpu | ForEach-Object { "$($_.Name.Trim()) ($($_.NumberOfCores) cores, $($_.NumberOfLogicalProcessors) threads, $($_.MaxClockSpeed) MHz)" }) -join '; '
            'Memory'         = '{0:N1} GB installed, {1:N1} GB free' -f ($cs.TotalPhysicalMemory / 1GB), ($os.FreePhysicalMemory / 1MB)
            'Graphics'       = ($video | ForEach-Object { "$($_.Name) (driver $($_.DriverVersion))" }) -join '; '
            'BIOS'           = "$($bios.Manufacturer) $($bios.SMBIOSBIOSVersion) ($($bios.ReleaseDate))"
            'Baseboard'      = "$($board.Manufacturer) $($board.Product)"
            'Firmware'       = "$env:firmware_type, Secure Boot $(if ($null -eq $secureBoot) { 'unknown' } else { $secureBoot })"
            'TPM'            = $(if ($tpm) { "present, spec $($tpm.SpecVersion)" } else { 'not found or not readable' })
        }
        $lines = @($facts.Keys | ForEach-Object { "${_}: $($facts[$_])" })
        Save-Text 'hardware-summary.txt' $lines
        Save-Rows 'firmware-hardware-identification.csv' @(
            [pscustomobject]@{ Property = 'Manufacturer'; Value = $cs.Manufacturer }, [pscustomobject]@{ Property = 'Model'; Value = $cs.Model },
            [pscustomobject]@{ Property = 'SystemSKU'; Value = $cs.SystemSKUNumber }, [pscustomobject]@{ Property = 'SystemFamily'; Value = $cs.SystemFamily },
            [pscustomobject]@{ Property = 'BIOSVersion'; Value = $bios.SMBIOSBIOSVersion }, [pscustomobject]@{ Property = 'BIOSDate'; Value = $bios.ReleaseDate },
            [pscustomobject]@{ Property = 'SMBIOS'; Value = "$($bios.SMBIOSMajorVersion).$($bios.SMBIOSMinorVersion)" },
            [pscustomobject]@{ Property = 'Baseboard'; Value = "$($board.Manufacturer) $($board.Product) $($board.Version)" },
            [pscustomobject]@{ Property = 'FirmwareType'; Value = $env:firmware_type }, [pscustomobject]@{ Property = 'SecureBoot'; Value = $secureBoot })
        Save-Text 'memory-modules.txt' (Get-CimInstance Win32_PhysicalMemory | Select-Object BankLabel, DeviceLocator,
            @{ n = 'GB'; e = { $_.Capacity / 1GB } }, Speed, ConfiguredClockSpeed, Manufacturer, PartNumber | Format-Table -AutoSize)
        Save-Text 'video-controllers.txt' ($video | Select-Object Name, DriverVersion, DriverDate, VideoProcessor, @{ n = 'AdapterRAMMB'; e = { [math]::Round($_.AdapterRAM / 1MB) } },
            VideoModeDescription, CurrentRefreshRate, Status, PNPDeviceID | Format-List)
        $lines
    }
}

function Collect-Storage {
    Invoke-Collector 'Storage' {
        Save-Text 'disk-drives.txt' (Get-CimInstance Win32_DiskDrive | Select-Object Index, Model, InterfaceType, MediaType,
            @{ n = 'GB'; e = { [math]::Round($_.Size / 1GB) } }, Partitions, Status | Format-Table -AutoSize)
        $physical = Get-Safe { Get-PhysicalDisk | ForEach-Object {
                $r = Get-Safe { $_ | Get-StorageReliabilityCounter }
                [pscustomobject]@{ Name = $_.FriendlyName; Media = $_.MediaType; Bus = $_.BusType; Health = $_.HealthStatus; Operational = "$($_.OperationalStatus)"
                    GB = [math]::Round($_.Size / 1GB); TemperatureC = $r.Temperature; WearPercent = $r.Wear; ReadErrors = $r.ReadErrorsTotal; WriteErrors = $r.WriteErrorsTotal; PowerOnHours = $r.PowerOnHours }
            } }
        if ($physical) { Save-Text 'physical-disks.txt' ($physical | Format-Table -AutoSize) }
        $volumes = @(Get-CimInstance Win32_LogicalDisk -Filter 'DriveType=3' | ForEach-Object {
                [pscustomobject]@{ Drive = $_.DeviceID; FileSystem = $_.FileSystem; SizeGB = [math]::Round($_.Size / 1GB, 1); FreeGB = [math]::Round($_.FreeSpace / 1GB, 1)
                    FreePercent = $(if ($_.Size) { [math]::Round(100 * $_.FreeSpace / $_.Size) } else { 0 }) } })
        Save-Text 'volumes.txt' ($volumes | Format-Table -AutoSize)
        foreach ($v in $volumes) { "$($v.Drive) $($v.FileSystem): $($v.FreeGB) GB free of $($v.SizeGB) GB ($($v.FreePercent)%)"; if ($v.FreePercent -lt 10) { "Warning: $($v.Drive) has less than 10% free space." } }
        foreach ($p in @($physical)) { if ($p) { "$($p.Name) ($($p.Media), $($p.Bus)): health $($p.Health)$(if ($p.WearPercent) { ", wear $($p.WearPercent)%" })"; if ($p.Health -and "$($p.Health)" -ne 'Healthy') { "Warning: $($p.Name) reports health $($p.Health)." } } }
    }
}

function Read-Programs([string]$Software, [string]$Scope) {
    foreach ($key in 'Microsoft\Windows\CurrentVersion\Uninstall', 'WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall') {
        Get-ChildItem -LiteralPath "$Software\$key" -ErrorAction SilentlyContinue | ForEach-Object {
            $p = Get-ItemProperty -LiteralPath $_.PSPath
            if ($p.DisplayName -and -not $p.SystemComponent -and -not $p.ParentKeyName) {
                [pscustomobject]@{ Name = $p.DisplayName; Version = $p.DisplayVersion; Publisher = $p.Publisher; InstallDate = $p.InstallDate; Scope = $Scope }
            }
        }
    }
}

function Collect-Programs {
    Invoke-Collector 'Installed programs' {
        $machine = @(Read-Programs 'HKLM:\SOFTWARE' 'Machine')
        $user = @(Read-Programs 'HKCU:\SOFTWARE' 'Current user')
        $store = @(Get-Safe { Get-AppxPackage | Where-Object { -not $_.IsFramework -and $_.SignatureKind -eq 'Store' } | ForEach-Object {
                    [pscustomobject]@{ Name = $_.Name; Version = "$($_.Version)"; Publisher = $_.PublisherId; InstallDate = ''; Scope = 'Store app (current user)' } } })
        $all = @($machine + $user + $store | Sort-Object Name -Unique)
        Save-Rows 'installed-programs.csv' $all
        $date = [datetime]::MinValue
        $recent = @($all | Where-Object { [datetime]::TryParseExact("$($_.InstallDate)", 'yyyyMMdd', $null, 'None', [ref]$date) -and $date -ge $since.Date })
        Save-Text 'software-inventory-coverage.txt' @("Machine uninstall entries (64-bit and 32-bit): $($machine.Count)", "Current user uninstall entries: $($user.Count)",
            "Store apps for the current user: $($store.Count)", 'Other users'' per-user programs and portable programs are not listed.')
        "$($all.Count) programs listed ($($machine.Count) machine, $($user.Count) current user, $($store.Count) Store apps)."
        if ($recent) { 'Installed since ' + $since.ToString('yyyy-MM-dd') + ': ' + (($recent | ForEach-Object { "$($_.Name) $($_.Version)" }) -join '; ') }
    }
}

function Collect-Events([string[]]$Logs, [string]$LogPath) {
    Invoke-Collector 'Event logs' {
        $arguments = @{ OutputRoot = (Join-Path $files 'EventLogs'); Since = $since }
        if ($Logs) { $arguments.Logs = $Logs }
        if ($LogPath) { $arguments.LogPath = $LogPath }
        Run-Sibling 'Export-RecentEventLogs.ps1' $arguments
    }
}

function Collect-Reliability {
    Invoke-Collector 'Reliability history' {
        $from = [Management.ManagementDateTimeConverter]::ToDmtfDateTime($since)
        $records = @(Get-CimInstance Win32_ReliabilityRecords -Filter "TimeGenerated >= '$from'" | Select-Object TimeGenerated, SourceName, EventIdentifier, ProductName,
            @{ n = 'Message'; e = { $m = "$($_.Message)" -replace '\s+', ' '; $m.Substring(0, [math]::Min(300, $m.Length)) } })
        Save-Rows 'Reliability\records.csv' $records
        $stability = Get-Safe { Get-CimInstance Win32_ReliabilityStabilityMetrics | Sort-Object TimeGenerated -Descending | Select-Object -First 1 }
        $lines = @("Reliability records since $($since.ToString('yyyy-MM-dd HH:mm')): $($records.Count)")
        if ($stability) { $lines += "Latest stability index: $([math]::Round($stability.SystemStabilityIndex, 2)) of 10 ($($stability.TimeGenerated))" }
        $lines += @($records | Group-Object SourceName, ProductName | Sort-Object Count -Descending | Select-Object -First 12 | ForEach-Object { "$($_.Count) x $($_.Name)" })
        Save-Text 'Reliability\summary.txt' $lines
        $lines
    }
}

function Collect-Processes {
    Invoke-Collector 'Running processes and services' { Run-Sibling 'List-RunningProcesses.ps1' @{ OutputRoot = (Join-Path $files 'Processes'); Days = [math]::Max(1, [int]($started - $since).TotalDays) } }
}

function Collect-Devices {
    Invoke-Collector 'Drivers and devices' {
        $problems = @(Get-CimInstance Win32_PnPEntity -Filter 'ConfigManagerErrorCode <> 0' | Select-Object Name, PNPClass, ConfigManagerErrorCode, Status, DeviceID)
        Save-Rows 'Drivers\problem-devices.csv' $problems
        $drivers = @(Get-CimInstance Win32_PnPSignedDriver | Where-Object { $_.DriverProviderName -and $_.DriverProviderName -notmatch '^Microsoft' } |
            Select-Object DeviceName, DeviceClass, DriverVersion, @{ n = 'DriverDate'; e = { if ($_.DriverDate) { $_.DriverDate.ToString('yyyy-MM-dd') } } }, DriverProviderName, InfName, IsSigned)
        Save-Rows 'Drivers\third-party-drivers.csv' $drivers
        "$($drivers.Count) third-party drivers; $($problems.Count) devices with problems."
        foreach ($p in $problems) { "Warning: device problem code $($p.ConfigManagerErrorCode): $($p.Name) ($($p.PNPClass))" }
    }
}

function Collect-Startup {
    Invoke-Collector 'Startup items and scheduled tasks' {
        $items = @(Get-CimInstance Win32_StartupCommand | Select-Object Name, Command, Location, User)
        Save-Rows 'Startup\startup-items.csv' $items
        $tasks = @(Get-Safe { Get-ScheduledTask | Where-Object { $_.TaskPath -notlike '\Microsoft\*' } | Select-Object TaskName, TaskPath, State, Author,
                    @{ n = 'Action'; e = { ($_.Actions | ForEach-Object { "$($_.Execute) $($_.Arguments)".Trim() }) -join '; ' } } })
        Save-Rows 'Startup\scheduled-tasks.csv' $tasks
        "$($items.Count) startup items: " + (($items | ForEach-Object { $_.Name }) -join ', ')
        "$($tasks.Count) non-Microsoft scheduled tasks."
    }
}

function Collect-Updates {
    Invoke-Collector 'Windows Update' {
        $hotfixes = @(Get-HotFix | Select-Object HotFixID, Description, InstalledOn | Sort-Object InstalledOn -Descending)
        Save-Rows 'Updates\hotfixes.csv' $hotfixes
        $searcher = (New-Object -ComObject Microsoft.Update.Session).CreateUpdateSearcher()
        $count = $searcher.GetTotalHistoryCount()
        $history = @(if ($count) { $searcher.QueryHistory(0, [math]::Min($count, 100)) | ForEach-Object {
                    [pscustomobject]@{ Date = $_.Date.ToLocalTime(); Title = $_.Title; Result = @('NotStarted', 'InProgress', 'Succeeded', 'SucceededWithErrors', 'Failed', 'Aborted')[$_.ResultCode]; HResult = '0x{0:X8}' -f $_.HResult } } })
        Save-Rows 'Updates\update-history.csv' $history
        "$($hotfixes.Count) hotfixes; newest $($hotfixes[0].HotFixID) on $($hotfixes[0].InstalledOn)."
        foreach ($f in @($history | Where-Object { $_.Result -eq 'Failed' -and $_.Date -ge $since })) { "Warning: update failed $($f.Date): $($f.Title) ($($f.HResult))" }
    }
}

function Collect-Network {
    Invoke-Collector 'Network' {
        Save-Text 'Network\ipconfig.txt' (Invoke-Native "$env:SystemRoot\System32\ipconfig.exe" @('/all'))
        Save-Text 'Network\winhttp-proxy.txt' (Invoke-Native "$env:SystemRoot\System32\netsh.exe" @('winhttp', 'show', 'proxy'))
        Get-CimInstance Win32_NetworkAdapterConfiguration -Filter 'IPEnabled = TRUE' | ForEach-Object {
            "$($_.Description): $($_.IPAddress -join ', '); gateway $($_.DefaultIPGateway -join ', '); DNS $($_.DNSServerSearchOrder -join ', ')"
        }
    }
}

function Collect-Security {
    Invoke-Collector 'Security' {
        $lines = @()
        $av = @(Get-Safe { Get-CimInstance -Namespace root/SecurityCenter2 -ClassName AntiVirusProduct })
        foreach ($a in $av) { if ($a) { $lines += "Antivirus registered: $($a.displayName)" } }
        $mp = Get-Safe { Get-MpComputerStatus }
        if ($mp) {
            $lines += "Defender: service $($mp.AMServiceEnabled), real-time $($mp.RealTimeProtectionEnabled), signatures $($mp.AntivirusSignatureLastUpdated), last quick scan $($mp.QuickScanEndTime)"
            if (-not $mp.RealTimeProtectionEnabled -and -not ($av | Where-Object { $_ -and $_.displayName -notmatch 'Defender' })) { $lines += 'Warning: Defender real-time protection is off.' }
        }
        Save-Text 'security.txt' $lines
        $lines
    }
}

function Collect-Power {
    Invoke-Collector 'Power' {
        $text = @((Invoke-Native "$env:SystemRoot\System32\powercfg.exe" @('/getactivescheme')), '', (Invoke-Native "$env:SystemRoot\System32\powercfg.exe" @('/a')))
        $battery = @(Get-CimInstance Win32_Battery)
        foreach ($b in $battery) { $text += "Battery: $($b.EstimatedChargeRemaining)% charge, status $($b.BatteryStatus)" }
        Save-Text 'power-plan.txt' $text
        if ($battery) { [void](Invoke-Native "$env:SystemRoot\System32\powercfg.exe" @('/batteryreport', '/output', (Join-Path $files 'battery-report.html'))) }
        $text[0]
    }
}

function Collect-Profiles([hashtable]$Arguments) {
    Invoke-Collector 'User profiles' {
        $Arguments.OutputRoot = Join-Path $files 'UserProfiles'
        Run-Sibling 'Collect-UserProfileEvidence.ps1' $Arguments
    }
}

function Collect-ShadowCopies {
    Invoke-Collector 'Shadow copies and restore points' { Run-Sibling 'Collect-ShadowCopyEvidence.ps1' @{ OutputRoot = (Join-Path $files 'ShadowCopies') } }
}

function Collect-WinRe {
    Invoke-Collector 'Windows Recovery Environment' {
        $ErrorActionPreference = 'Continue'
        $text = (Run-Sibling 'Invoke-WinReStatus.ps1' @{} 2>&1 | ForEach-Object { "$_" }) -join "`r`n"
        Save-Text 'winre-status.txt' $text
        @($text -split "`r?`n" | Where-Object { $_ -match ':' } | Select-Object -First 3)
    }
}

function Get-DumpBugCheck([string]$Path) {
    # A 64-bit dump header ("PAGEDU64") holds the bugcheck code at 0x38 and four parameters from 0x40.
    $stream = [IO.File]::Open($Path, 'Open', 'Read', 'ReadWrite')
    try {
        $bytes = New-Object byte[] 0x60
        if ($stream.Read($bytes, 0, 0x60) -lt 0x60 -or [Text.Encoding]::ASCII.GetString($bytes, 0, 8) -ne 'PAGEDU64') { return '' }
        $parameters = 0..3 | ForEach-Object { '0x{0:X}' -f [BitConverter]::ToUInt64($bytes, 0x40 + 8 * $_) }
        '0x{0:X8} ({1})' -f [BitConverter]::ToUInt32($bytes, 0x38), ($parameters -join ', ')
    } finally { $stream.Dispose() }
}

function Collect-BlueScreen([bool]$Offline) {
    Invoke-Collector 'Blue screen' {
        $dumps = @(Get-ChildItem -LiteralPath (Join-Path $windows 'Minidump') -Filter *.dmp -Force -ErrorAction SilentlyContinue -ErrorVariable unread | Sort-Object LastWriteTime -Descending)
        $target = Join-Path $files 'BlueScreen\Minidump'
        New-Item -ItemType Directory -Force -Path $target | Out-Null
        $rows = @($dumps | ForEach-Object {
                if ($_.LastWriteTime -ge $since) { Copy-Item -LiteralPath $_.FullName -Destination $target }
                [pscustomobject]@{ File = $_.Name; Time = $_.LastWriteTime; SizeKB = [math]::Round($_.Length / 1KB); BugCheck = (Get-Safe { Get-DumpBugCheck $_.FullName }); Copied = ($_.LastWriteTime -ge $since) } })
        Save-Rows 'BlueScreen\minidumps.csv' $rows
        $full = Get-Item -LiteralPath (Join-Path $windows 'MEMORY.DMP') -Force -ErrorAction SilentlyContinue
        $lines = @("$($dumps.Count) minidumps in $windows\Minidump; $(@($rows | Where-Object Copied).Count) from the event window copied.")
        foreach ($e in $unread | Where-Object { $_.CategoryInfo.Category -ne 'ObjectNotFound' }) { $lines += "Warning: the minidumps could not be read: $($e.Exception.Message)" }
        if ($full) { $lines += "MEMORY.DMP: $([math]::Round($full.Length / 1MB)) MB, written $($full.LastWriteTime) (not copied)." }
        foreach ($r in $rows | Select-Object -First 5) { $lines += "Minidump $($r.File) at $($r.Time): bugcheck $($r.BugCheck)" }
        if (-not $Offline) {
            $crash = Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\CrashControl'
            $lines += "Crash dump settings: CrashDumpEnabled $($crash.CrashDumpEnabled), AutoReboot $($crash.AutoReboot), Overwrite $($crash.Overwrite), DumpFile $($crash.DumpFile)"
            $video = @(Get-CimInstance Win32_PnPSignedDriver -Filter "DeviceClass = 'DISPLAY'" | Select-Object DeviceName, DriverVersion, DriverDate, DriverProviderName, InfName)
            Save-Rows 'BlueScreen\video-drivers.csv' $video
            foreach ($v in $video) { $lines += "Video driver: $($v.DeviceName) $($v.DriverVersion) from $($v.DriverProviderName)" }
        }
        Save-Text 'BlueScreen\summary.txt' $lines
        $lines
    }
}

function Collect-Offline {
    Invoke-Collector 'Offline Windows' {
        # The hive is copied first and the copy is loaded, so the offline SOFTWARE hive is only read.
        $work = Join-Path $env:TEMP ('TechKit-Offline-' + [guid]::NewGuid().ToString('N'))
        New-Item -ItemType Directory -Path $work | Out-Null
        $mount = 'TechKitOffline' + [guid]::NewGuid().ToString('N').Substring(0, 8)
        try {
            Copy-Item -LiteralPath (Join-Path $windows 'System32\config\SOFTWARE') -Destination $work
            $load = Invoke-Native "$env:SystemRoot\System32\reg.exe" @('load', "HKLM\$mount", (Join-Path $work 'SOFTWARE'))
            if ($LASTEXITCODE -ne 0) { throw "The offline SOFTWARE hive could not be loaded: $load" }
            try {
                $cv = Get-ItemProperty "HKLM:\$mount\Microsoft\Windows NT\CurrentVersion"
                $programs = @(Read-Programs "HKLM:\$mount" 'Offline machine')
                $lines = @("Offline Windows: $($cv.ProductName) $($cv.DisplayVersion) build $($cv.CurrentBuild).$($cv.UBR), installed $([DateTimeOffset]::FromUnixTimeSeconds([int64]$cv.InstallDate).LocalDateTime)", "Folder: $windows")
            } finally {
                [gc]::Collect(); [gc]::WaitForPendingFinalizers()
                [void](Invoke-Native "$env:SystemRoot\System32\reg.exe" @('unload', "HKLM\$mount"))
            }
            Save-Rows 'installed-programs.csv' ($programs | Sort-Object Name -Unique)
            Save-Text 'software-inventory-coverage.txt' "Offline machine uninstall entries read from a copy of $windows\System32\config\SOFTWARE: $($programs.Count). Per-user and Store programs are not listed."
            $lines += "$($programs.Count) programs listed from the offline registry."
        } finally { Remove-Item -LiteralPath $work -Recurse -Force -ErrorAction SilentlyContinue }
        $drive = New-Object IO.DriveInfo ([IO.Path]::GetPathRoot($windows))
        $lines += "Drive $($drive.Name): $([math]::Round($drive.AvailableFreeSpace / 1GB, 1)) GB free of $([math]::Round($drive.TotalSize / 1GB, 1)) GB"
        Save-Text 'offline-windows.txt' $lines
        $lines
    }
    Invoke-Collector 'Offline drivers' {
        $drivers = @(Get-ChildItem -LiteralPath (Join-Path $windows 'System32\drivers') -Filter *.sys -File | ForEach-Object {
                $info = $_.VersionInfo
                if ($info.CompanyName -notmatch 'Microsoft') { [pscustomobject]@{ File = $_.Name; Company = $info.CompanyName; Version = $info.FileVersion; Description = $info.FileDescription; Modified = $_.LastWriteTime } } })
        Save-Rows 'Drivers\offline-third-party-drivers.csv' $drivers
        "$($drivers.Count) non-Microsoft drivers in System32\drivers."
        foreach ($d in $drivers | Where-Object { $_.Modified -ge $since }) { "Changed in the event window: $($d.File) ($($d.Company), $($d.Modified))" }
    }
    Invoke-Collector 'Offline setup and repair logs' {
        $logs = @{ 'Panther\setupact.log' = 200; 'Panther\setuperr.log' = 100; 'Logs\CBS\CBS.log' = 300; 'System32\LogFiles\Srt\SrtTrail.txt' = 300 }
        foreach ($name in $logs.Keys) {
            $path = Join-Path $windows $name
            if (Test-Path -LiteralPath $path) {
                Save-Text ('OfflineLogs\' + (Split-Path $name -Leaf)) (Get-Content -LiteralPath $path -Tail $logs[$name])
                "$name`: last $($logs[$name]) lines saved (written $((Get-Item -LiteralPath $path).LastWriteTime))."
            } else { "$name`: not present." }
        }
        if (Test-Path -LiteralPath (Join-Path $windows 'WinSxS\pending.xml')) { 'Warning: WinSxS\pending.xml exists; servicing operations are pending.' }
    }
}

function Collect-Performance {
    Invoke-Collector 'Performance samples' {
        $arguments = @{ OutputRoot = $files; DurationSeconds = $DurationSeconds; IntervalSeconds = $IntervalSeconds }
        if ($StopFile) { $arguments.StopFile = $StopFile }
        if ($MarkerFile) { $arguments.MarkerFile = $MarkerFile }
        Run-Sibling 'Collect-PerformanceEvidence.ps1' $arguments
    }
}

function Collect-Assessment {
    Invoke-Collector 'Windows assessment' {
        $arguments = @{ OutputRoot = (Join-Path $files 'WindowsAssessment'); Test = $AssessmentTest }
        if ($StopFile) { $arguments.StopFile = $StopFile }
        Run-Sibling 'Invoke-WinSatAssessment.ps1' $arguments
    }
}

Write-Host "TechKit $Mode collection started; events since $($since.ToString('yyyy-MM-dd HH:mm'))."
switch ($Mode) {
    'ThisWindows' { Collect-Hardware; Collect-Storage; Collect-Programs; Collect-Events; Collect-Reliability; Collect-Processes; Collect-Devices; Collect-Startup
        Collect-Updates; Collect-Network; Collect-Security; Collect-Power; Collect-Profiles @{}; Collect-ShadowCopies; Collect-WinRe }
    'SafeMode' { Collect-Hardware; Collect-Storage; Collect-Programs; Collect-Events; Collect-Processes; Collect-Devices; Collect-Startup; Collect-Profiles @{ SkipSizes = $true }; Collect-WinRe }
    'BlueScreen' { Collect-Hardware; Collect-BlueScreen $false; Collect-Events @('System'); Collect-Devices }
    'OfflineWindows' { Collect-Offline; Collect-Events $null (Join-Path $windows 'System32\winevt\Logs'); Collect-BlueScreen $true; Collect-Profiles @{ UsersPath = (Join-Path ([IO.Path]::GetPathRoot($windows)) 'Users') } }
    'Performance' { Collect-Hardware; Collect-Performance }
    'Assessment' { Collect-Hardware; Collect-Assessment }
}
if ($StopFile -and (Test-Path -LiteralPath $StopFile)) { $script:stopped = $true }

Write-Host 'Writing the report, manifest and ZIP...'
$completed = Get-Date
$manifest = [ordered]@{
    Tool = 'TechKit'; Mode = $Mode; ComputerName = $env:COMPUTERNAME; StartedAt = $started.ToString('o'); CompletedAt = $completed.ToString('o')
    EventWindow = $EventWindow; EventsSince = $since.ToString('o'); OfflineWindowsPath = $(if ($Mode -eq 'OfflineWindows') { $windows } else { $null }); Stopped = $script:stopped
    Collectors = @($collectors | ForEach-Object { [ordered]@{ Name = $_.Name; Status = $_.Status; Seconds = $_.Seconds; Detail = $_.Detail } })
}
[IO.File]::WriteAllText((Join-Path $OutputRoot 'evidence-manifest.json'), (ConvertTo-Json $manifest -Depth 4))

function Encode([string]$Text) { [Net.WebUtility]::HtmlEncode($Text) }
$html = New-Object Text.StringBuilder
[void]$html.Append('<!DOCTYPE html><html><head><meta charset="utf-8"><title>TechKit evidence report</title><style>body{font-family:Segoe UI,sans-serif;margin:24px}table{border-collapse:collapse}td,th{border:1px solid #bbb;padding:4px 8px;text-align:left}.Failed,.Warning{color:#b00}</style></head><body>')
[void]$html.Append("<h1>TechKit evidence report</h1><p>Mode: $(Encode $Mode). Computer: $(Encode $env:COMPUTERNAME). Collected $(Encode $started.ToString('yyyy-MM-dd HH:mm')) to $(Encode $completed.ToString('HH:mm')).</p>")
[void]$html.Append("<p>Event window: $(Encode $EventWindow), events since $(Encode $since.ToString('yyyy-MM-dd HH:mm')).$(if ($Mode -eq 'OfflineWindows') { ' Offline Windows: ' + (Encode $windows) + '.' })$(if ($script:stopped) { ' Collection was stopped early; the evidence is partial.' })</p>")
[void]$html.Append('<h2>Collector status</h2><table><tr><th>Collector</th><th>Status</th><th>Seconds</th><th>Detail</th></tr>')
foreach ($c in $collectors) { [void]$html.Append("<tr><td>$(Encode $c.Name)</td><td class=""$($c.Status)"">$(Encode $c.Status)</td><td>$($c.Seconds)</td><td>$(Encode $c.Detail)</td></tr>") }
[void]$html.Append('</table>')
foreach ($c in $collectors | Where-Object { $_.Summary.Count }) {
    [void]$html.Append("<h2>$(Encode $c.Name)</h2><ul>")
    foreach ($line in $c.Summary) { [void]$html.Append("<li>$(Encode $line)</li>") }
    [void]$html.Append('</ul>')
}
[void]$html.Append('</body></html>')
[IO.File]::WriteAllText((Join-Path $OutputRoot 'system-report.html'), $html.ToString())

Add-Type -AssemblyName System.IO.Compression, System.IO.Compression.FileSystem
$zipPath = Join-Path $OutputRoot 'Evidence.zip'
if (Test-Path -LiteralPath $zipPath) { Remove-Item -LiteralPath $zipPath -Force }
$zip = [IO.Compression.ZipFile]::Open($zipPath, 'Create')
try {
    foreach ($file in Get-ChildItem -LiteralPath $OutputRoot -Recurse -File -Force | Where-Object { $_.FullName -ne $zipPath -and $_.Extension -ne '.etl' }) {
        try { [void][IO.Compression.ZipFileExtensions]::CreateEntryFromFile($zip, $file.FullName, $file.FullName.Substring($OutputRoot.Length + 1).Replace('\', '/')) }
        catch { Write-Host "Not added to the ZIP: $($file.Name) ($($_.Exception.Message))" }
    }
} finally { $zip.Dispose() }

$problems = @($collectors | Where-Object { $_.Status -ne 'Completed' -and $_.Status -ne 'Not run' })
Write-Host "Evidence saved to $OutputRoot ($(@($collectors).Count) collectors, $($problems.Count) with warnings or failures)."
if ($standalone) { Start-Process explorer.exe $OutputRoot }
if ($script:stopped) { exit 3 }
if ($problems.Count) { exit 2 }
exit 0
