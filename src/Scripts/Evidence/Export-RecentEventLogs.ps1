<#
.SYNOPSIS
Exports recent critical, error and warning events: one CSV per log, provider-status.csv,
TargetedEvents\groups.csv (shutdowns, bugchecks, WHEA, disk, display, crashes, services, updates),
recurring-failures.csv, and native .evtx copies. With -LogPath it reads the .evtx files of an
offline Windows (System32\winevt\Logs) and only copies them.
.EXAMPLE
powershell.exe -NoProfile -ExecutionPolicy Bypass -File .\Export-RecentEventLogs.ps1 -Days 7
#>
[CmdletBinding()]
param(
    [string]$OutputRoot,
    [ValidateRange(1, 365)][int]$Days = 7,
    [datetime]$Since,
    [string[]]$Logs = @('System', 'Application', 'Setup'),
    [string]$LogPath,
    [ValidateRange(100, 100000)][int]$MaxEvents = 5000,
    [switch]$NoNative
)

$ErrorActionPreference = 'Stop'
$standalone = -not $OutputRoot
if ($standalone) { $OutputRoot = Join-Path ([Environment]::GetFolderPath('Desktop')) ('TechKit-EventLogs-' + (Get-Date -Format 'yyyyMMdd-HHmmss')) }
if (-not $PSBoundParameters.ContainsKey('Since')) { $Since = (Get-Date).AddDays(-$Days) }
New-Item -ItemType Directory -Force -Path (Join-Path $OutputRoot 'TargetedEvents'), (Join-Path $OutputRoot 'native') | Out-Null

$groups = @(
    @{ Group = 'Unexpected shutdown'; Provider = 'Microsoft-Windows-Kernel-Power'; Ids = @(41) }
    @{ Group = 'Unexpected shutdown'; Provider = 'EventLog'; Ids = @(6008) }
    @{ Group = 'Bugcheck (blue screen)'; Provider = 'Microsoft-Windows-WER-SystemErrorReporting'; Ids = @(1001) }
    @{ Group = 'Bugcheck (blue screen)'; Provider = 'BugCheck'; Ids = @(1001) }
    @{ Group = 'WHEA hardware error'; Provider = 'Microsoft-Windows-WHEA-Logger'; Ids = @() }
    @{ Group = 'Disk or controller error'; Provider = 'disk'; Ids = @() }
    @{ Group = 'Disk or controller error'; Provider = 'stornvme'; Ids = @() }
    @{ Group = 'Disk or controller error'; Provider = 'storahci'; Ids = @() }
    @{ Group = 'Disk or controller error'; Provider = 'Microsoft-Windows-StorPort'; Ids = @() }
    @{ Group = 'File system error'; Provider = 'Microsoft-Windows-Ntfs'; Ids = @() }
    @{ Group = 'File system error'; Provider = 'Ntfs'; Ids = @() }
    @{ Group = 'Display driver reset'; Provider = 'Display'; Ids = @(4101) }
    @{ Group = 'Application crash'; Provider = 'Application Error'; Ids = @(1000) }
    @{ Group = 'Application hang'; Provider = 'Application Hang'; Ids = @(1002) }
    @{ Group = 'Service failure'; Provider = 'Service Control Manager'; Ids = @(7000, 7001, 7009, 7011, 7022, 7023, 7024, 7031, 7034) }
    @{ Group = 'Windows Update failure'; Provider = 'Microsoft-Windows-WindowsUpdateClient'; Ids = @(20, 31) }
    @{ Group = 'Shadow copy error'; Provider = 'volsnap'; Ids = @() }
    @{ Group = 'Shadow copy error'; Provider = 'VSS'; Ids = @() }
    @{ Group = 'Memory diagnostic'; Provider = 'Microsoft-Windows-MemoryDiagnostics-Results'; Ids = @() }
)

function Short([string]$Text, [int]$Length) {
    $flat = ($Text -replace '\s+', ' ').Trim()
    if ($flat.Length -gt $Length) { $flat.Substring(0, $Length) } else { $flat }
}

$all = New-Object System.Collections.ArrayList
$status = @()
foreach ($log in $Logs) {
    $fileName = $log -replace '[\\/:]', '-'
    $filter = @{ Level = 1, 2, 3; StartTime = $Since }
    if ($LogPath) {
        $source = Join-Path $LogPath (($log -replace '/', '%4') + '.evtx')
        if (-not (Test-Path -LiteralPath $source)) { $status += [pscustomobject]@{ Log = $log; Source = $source; Status = 'Missing'; Events = 0; Detail = 'No .evtx file' }; continue }
        $filter.Path = $source
    } else { $source = $log; $filter.LogName = $log }
    try { $events = @(Get-WinEvent -FilterHashtable $filter -MaxEvents $MaxEvents -ErrorAction Stop) }
    catch {
        if ($_.FullyQualifiedErrorId -notlike 'NoMatchingEventsFound*') { $status += [pscustomobject]@{ Log = $log; Source = $source; Status = 'Failed'; Events = 0; Detail = $_.Exception.Message }; continue }
        $events = @()
    }
    $rows = @($events | ForEach-Object {
            $message = $_.Message
            if (-not $message) { $message = 'No message text; data: ' + (($_.Properties | ForEach-Object { $_.Value }) -join ', ') }
            [pscustomobject]@{ Log = $log; TimeCreated = $_.TimeCreated; Level = $_.Level; LevelName = $_.LevelDisplayName; Provider = $_.ProviderName; Id = $_.Id; Message = (Short $message 500) } })
    if ($rows) { $rows | Export-Csv -LiteralPath (Join-Path $OutputRoot "$fileName.csv") -NoTypeInformation -Encoding UTF8 }
    foreach ($row in $rows) { [void]$all.Add($row) }
    $state = 'Completed'; $detail = ''
    if ($events.Count -ge $MaxEvents) { $state = 'Capped'; $detail = "Only the newest $MaxEvents events were read." }
    if (-not $NoNative) {
        $copy = Join-Path $OutputRoot "native\$fileName.evtx"
        if ($LogPath) { Copy-Item -LiteralPath $source -Destination $copy }
        else {
            $ms = [long]((Get-Date) - $Since).TotalMilliseconds
            $ErrorActionPreference = 'Continue'
            $out = & "$env:SystemRoot\System32\wevtutil.exe" epl $log $copy "/q:*[System[TimeCreated[timediff(@SystemTime) <= $ms]]]" 2>&1
            if ($LASTEXITCODE -ne 0) { $detail = ("$detail Native export failed: $out").Trim() }
            $ErrorActionPreference = 'Stop'
        }
    }
    $status += [pscustomobject]@{ Log = $log; Source = $source; Status = $state; Events = $rows.Count; Detail = $detail }
    Write-Host "$log`: $($rows.Count) critical, error and warning events."
}
$status | Export-Csv -LiteralPath (Join-Path $OutputRoot 'provider-status.csv') -NoTypeInformation -Encoding UTF8

$grouped = foreach ($g in $groups) {
    $match = @($all | Where-Object { $_.Provider -eq $g.Provider -and ($g.Ids.Count -eq 0 -or $g.Ids -contains $_.Id) } | Sort-Object TimeCreated)
    if ($match) { [pscustomobject]@{ Group = $g.Group; Provider = $g.Provider; Count = $match.Count; First = $match[0].TimeCreated; Last = $match[-1].TimeCreated; Sample = (Short $match[-1].Message 250) } }
}
@($grouped) | Export-Csv -LiteralPath (Join-Path $OutputRoot 'TargetedEvents\groups.csv') -NoTypeInformation -Encoding UTF8
$recurring = @($all | Where-Object { $_.Level -le 2 } | Group-Object Log, Provider, Id | Where-Object { $_.Count -ge 3 } | Sort-Object Count -Descending | ForEach-Object {
        $items = @($_.Group | Sort-Object TimeCreated)
        [pscustomobject]@{ Log = $items[0].Log; Provider = $items[0].Provider; Id = $items[0].Id; Count = $_.Count; First = $items[0].TimeCreated; Last = $items[-1].TimeCreated; Message = (Short $items[-1].Message 250) } })
@($recurring) | Export-Csv -LiteralPath (Join-Path $OutputRoot 'recurring-failures.csv') -NoTypeInformation -Encoding UTF8

foreach ($s in $status) { "$($s.Log): $($s.Status), $($s.Events) events since $($Since.ToString('yyyy-MM-dd HH:mm'))$(if ($s.Detail) { ' - ' + $s.Detail })"; if ($s.Status -eq 'Failed') { "Warning: $($s.Log) could not be read." } }
foreach ($g in @($grouped) | Sort-Object Count -Descending) { "$($g.Group): $($g.Count) ($($g.Provider)), last $($g.Last)" }
foreach ($r in $recurring | Select-Object -First 5) { "Recurring: $($r.Provider) $($r.Id) x$($r.Count) - $($r.Message)" }
if ($standalone) { Start-Process explorer.exe $OutputRoot }
