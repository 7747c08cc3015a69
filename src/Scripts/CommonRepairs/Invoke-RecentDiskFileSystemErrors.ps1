<#
.SYNOPSIS
Lists critical, error and warning events of the last 30 days from the Disk, NTFS, storage, volume manager and partition manager sources of the System log. Changes nothing.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$days = 30
$max = 100
$sources = '^(disk|Ntfs|Microsoft-Windows-Ntfs|volmgr|volsnap|partmgr|Microsoft-Windows-Partition.*|Microsoft-Windows-Disk.*|stor.*|Microsoft-Windows-Stor.*|iaStor.*|nvme.*|UASPStor|USBSTOR)$'

$filter = @{ LogName = 'System'; Level = 1, 2, 3; StartTime = (Get-Date).AddDays(-$days) }
$events = @(Get-WinEvent -FilterHashtable $filter -ErrorAction SilentlyContinue | Where-Object { $_.ProviderName -match $sources })

if ($events.Count -eq 0) {
    Write-Output "No disk, file system or storage warnings or errors in the System log in the last $days days."
    return
}
Write-Output "$($events.Count) disk, file system or storage event(s) in the last $days days (newest first, up to $max shown):"
$events | Group-Object ProviderName | Sort-Object Count -Descending | ForEach-Object {
    Write-Output ('  {0}: {1}' -f $_.Name, $_.Count)
}
Write-Output ''
foreach ($e in ($events | Select-Object -First $max)) {
    $message = ([string]$e.Message -replace '\s+', ' ').Trim()
    if (-not $message) { $message = '(no message text)' }
    if ($message.Length -gt 300) { $message = $message.Substring(0, 300) + '...' }
    Write-Output ('{0:yyyy-MM-dd HH:mm:ss} {1,-11} {2} {3}: {4}' -f $e.TimeCreated, $e.LevelDisplayName, $e.ProviderName, $e.Id, $message)
}
