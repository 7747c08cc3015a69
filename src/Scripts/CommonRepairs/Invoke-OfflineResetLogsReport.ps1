<#
.SYNOPSIS
Summarises the reset, setup, rollback, CBS and DISM logs of the selected offline Windows target: size, date, error count and the latest error lines. Changes nothing.
#>
[CmdletBinding()]
param([string]$WindowsDrive = 'D:', [string]$BootDrive = '', [string]$WindowsFolder = 'Windows')

$ErrorActionPreference = 'Stop'
if ($WindowsDrive -notmatch '^[A-Za-z]:$') { throw "Invalid offline Windows drive '$WindowsDrive'. Expected a letter and colon, e.g. D:." }
$WindowsDrive = $WindowsDrive.ToUpperInvariant()
$WindowsFolder = ([string]$WindowsFolder).Trim().Trim('\')
if (-not $WindowsFolder) { $WindowsFolder = 'Windows' }
$windowsPath = "$WindowsDrive\$WindowsFolder"
if (-not (Test-Path -LiteralPath "$windowsPath\System32\config\SYSTEM")) {
    throw "No Windows installation was found at $windowsPath (System32\config\SYSTEM is missing). Check the offline Windows drive and folder."
}
$isRunningWindows = $windowsPath -ieq ([string]$env:SystemRoot).TrimEnd('\')

$root = "$WindowsDrive\"
$tail = 5000
$pattern = '(?i)\berror\b|\bfailed\b|\bfailure\b|0x8[0-9a-f]{7}'
Write-Output "Offline Windows: $windowsPath"
if ($isRunningWindows) { Write-Output 'Note: this is the running technician Windows.' }
$logs = @(
    @('Reset', (Join-Path $root '$SysReset\Logs\setupact.log')),
    @('Reset errors', (Join-Path $root '$SysReset\Logs\setuperr.log')),
    @('Setup', (Join-Path $windowsPath 'Panther\setupact.log')),
    @('Setup errors', (Join-Path $windowsPath 'Panther\setuperr.log')),
    @('Upgrade', (Join-Path $root '$WINDOWS.~BT\Sources\Panther\setupact.log')),
    @('Upgrade errors', (Join-Path $root '$WINDOWS.~BT\Sources\Panther\setuperr.log')),
    @('Rollback', (Join-Path $root '$WINDOWS.~BT\Sources\Rollback\setupact.log')),
    @('Rollback errors', (Join-Path $root '$WINDOWS.~BT\Sources\Rollback\setuperr.log')),
    @('CBS', (Join-Path $windowsPath 'Logs\CBS\CBS.log')),
    @('DISM', (Join-Path $windowsPath 'Logs\DISM\dism.log'))
)
foreach ($log in $logs) {
    Write-Output ''
    $item = Get-Item -LiteralPath $log[1] -Force -ErrorAction SilentlyContinue
    if (-not $item) { Write-Output "$($log[0]) log: not present ($($log[1]))"; continue }
    Write-Output ('{0} log: {1} ({2:N0} KB, last written {3:yyyy-MM-dd HH:mm})' -f $log[0], $item.FullName, ($item.Length / 1KB), $item.LastWriteTime)
    try {
        $lines = @(Get-Content -LiteralPath $item.FullName -Tail $tail -ErrorAction Stop)
    } catch {
        Write-Output "  Could not be read: $($_.Exception.Message)"
        continue
    }
    if ($item.Name -ieq 'setuperr.log') { $hits = @($lines | Where-Object { $_.Trim() }) } else { $hits = @($lines | Where-Object { $_ -match $pattern }) }
    Write-Output "  $($hits.Count) error line(s) in the last $($lines.Count) lines."
    foreach ($line in ($hits | Select-Object -Last 5)) {
        $text = $line.Trim()
        if ($text.Length -gt 250) { $text = $text.Substring(0, 250) + '...' }
        Write-Output "  $text"
    }
}
