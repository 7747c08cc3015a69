<#
.SYNOPSIS
Lists running processes (CPU time, memory, command line, publisher) to processes.csv and services
to services.csv, flagging executables created or changed in the last -Days days.
.EXAMPLE
powershell.exe -NoProfile -ExecutionPolicy Bypass -File .\List-RunningProcesses.ps1 -Days 7
#>
[CmdletBinding()]
param(
    [string]$OutputRoot,
    [ValidateRange(1, 365)][int]$Days = 7
)

$ErrorActionPreference = 'Stop'
$standalone = -not $OutputRoot
if ($standalone) { $OutputRoot = Join-Path ([Environment]::GetFolderPath('Desktop')) ('TechKit-Processes-' + (Get-Date -Format 'yyyyMMdd-HHmmss')) }
New-Item -ItemType Directory -Force -Path $OutputRoot | Out-Null
$cutoff = (Get-Date).AddDays(-$Days)
$files = @{}

function Describe-File([string]$Path) {
    if (-not $Path) { return $null }
    if (-not $files.ContainsKey($Path)) {
        $item = Get-Item -LiteralPath $Path -Force -ErrorAction SilentlyContinue
        $files[$Path] = if ($item) { [pscustomobject]@{ Company = $item.VersionInfo.CompanyName; Changed = @($item.CreationTime, $item.LastWriteTime | Sort-Object)[-1] } }
    }
    $files[$Path]
}

$processes = @(Get-CimInstance Win32_Process | ForEach-Object {
        $file = Describe-File $_.ExecutablePath
        [pscustomobject]@{
            Name = $_.Name; Id = $_.ProcessId; ParentId = $_.ParentProcessId
            CpuSeconds = [math]::Round(($_.KernelModeTime + $_.UserModeTime) / 1e7, 1)
            WorkingSetMB = [math]::Round($_.WorkingSetSize / 1MB, 1); PrivateMB = [math]::Round($_.PrivatePageCount / 1MB, 1)
            Handles = $_.HandleCount; Threads = $_.ThreadCount; Started = $_.CreationDate; Company = $file.Company
            RecentlyChanged = [bool]($file -and $file.Changed -ge $cutoff); Path = $_.ExecutablePath; CommandLine = $_.CommandLine
        } } | Sort-Object CpuSeconds -Descending)
$processes | Export-Csv -LiteralPath (Join-Path $OutputRoot 'processes.csv') -NoTypeInformation -Encoding UTF8
$services = @(Get-CimInstance Win32_Service | Select-Object Name, DisplayName, State, StartMode, DelayedAutoStart, ProcessId, StartName, PathName | Sort-Object Name)
$services | Export-Csv -LiteralPath (Join-Path $OutputRoot 'services.csv') -NoTypeInformation -Encoding UTF8

"$($processes.Count) processes, $(@($services | Where-Object State -eq 'Running').Count) running services."
'Most CPU time: ' + (($processes | Select-Object -First 5 | ForEach-Object { "$($_.Name) $($_.CpuSeconds) s" }) -join '; ')
'Most private memory: ' + (($processes | Sort-Object PrivateMB -Descending | Select-Object -First 5 | ForEach-Object { "$($_.Name) $($_.PrivateMB) MB" }) -join '; ')
$recent = @($processes | Where-Object RecentlyChanged | Sort-Object Path -Unique)
if ($recent) { "Executables created or changed in the last $Days days: " + (($recent | ForEach-Object { $_.Path }) -join '; ') }
$stopped = @($services | Where-Object { $_.StartMode -eq 'Auto' -and $_.State -ne 'Running' -and -not $_.DelayedAutoStart })
if ($stopped) { 'Automatic services not running: ' + (($stopped | Select-Object -First 15 | ForEach-Object { $_.DisplayName }) -join '; ') }
if ($standalone) { Start-Process explorer.exe $OutputRoot }
