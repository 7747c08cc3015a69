<#
.SYNOPSIS
Reports Volume Shadow Copy evidence: shadow copies per volume (shadow-copies.csv), shadow storage
and VSS writer state (vssadmin), System Restore settings and restore points. Changes nothing.
Needs administrator rights.
.EXAMPLE
powershell.exe -NoProfile -ExecutionPolicy Bypass -File .\Collect-ShadowCopyEvidence.ps1
#>
[CmdletBinding()]
param([string]$OutputRoot)

$ErrorActionPreference = 'Stop'
$standalone = -not $OutputRoot
if ($standalone) { $OutputRoot = Join-Path ([Environment]::GetFolderPath('Desktop')) ('TechKit-ShadowCopies-' + (Get-Date -Format 'yyyyMMdd-HHmmss')) }
New-Item -ItemType Directory -Force -Path $OutputRoot | Out-Null

function Vssadmin([string[]]$Arguments) {
    $ErrorActionPreference = 'Continue'
    $text = ((& "$env:SystemRoot\System32\vssadmin.exe" @Arguments 2>&1) | ForEach-Object { "$_" }) -join "`r`n"
    [IO.File]::WriteAllText((Join-Path $OutputRoot ('vss-' + $Arguments[1] + '.txt')), $text)
    $text
}

$volumes = @{}
Get-CimInstance Win32_Volume | ForEach-Object { $volumes[$_.DeviceID] = $(if ($_.DriveLetter) { $_.DriveLetter } elseif ($_.Label) { $_.Label } else { $_.DeviceID }) }
$shadows = @(Get-CimInstance Win32_ShadowCopy | ForEach-Object {
        [pscustomobject]@{ Volume = $volumes[$_.VolumeName]; Created = $_.InstallDate; Id = $_.ID; Persistent = $_.Persistent; ClientAccessible = $_.ClientAccessible; Provider = $_.ProviderID }
    } | Sort-Object Volume, Created)
$shadows | Export-Csv -LiteralPath (Join-Path $OutputRoot 'shadow-copies.csv') -NoTypeInformation -Encoding UTF8
[void](Vssadmin @('list', 'shadowstorage'))
$writers = Vssadmin @('list', 'writers')

"$($shadows.Count) shadow copies."
foreach ($g in $shadows | Group-Object Volume) { "$($g.Name): $($g.Count) shadow copies, newest $(($g.Group | Select-Object -Last 1).Created)" }
# Writer blocks read "Writer name: 'X'" then "State: [n] ..."; the state number does not depend on the display language.
$writer = $null
foreach ($line in $writers -split "`r?`n") {
    if ($line -match "'(.+)'" -and $line -notmatch '\{') { $writer = $Matches[1] }
    elseif ($line -match '\[(\d+)\]\s*(.*)$' -and $writer) { if ($Matches[1] -ne '1') { "Warning: VSS writer $writer is in state [$($Matches[1])] $($Matches[2])" }; $writer = $null }
}
$restore = Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore' -ErrorAction SilentlyContinue
if ($restore.DisableSR -eq 1) { 'Warning: System Restore is turned off by policy or setting (DisableSR = 1).' }
try {
    $points = @(Get-ComputerRestorePoint | ForEach-Object {
            [pscustomobject]@{ Sequence = $_.SequenceNumber; Created = [Management.ManagementDateTimeConverter]::ToDateTime($_.CreationTime); Description = $_.Description; Type = $_.RestorePointType } })
    $points | Export-Csv -LiteralPath (Join-Path $OutputRoot 'restore-points.csv') -NoTypeInformation -Encoding UTF8
    "$($points.Count) restore points$(if ($points) { ", newest $($points[-1].Created): $($points[-1].Description)" })."
} catch { "Warning: restore points could not be read: $($_.Exception.Message)" }
if ($standalone) { Start-Process explorer.exe $OutputRoot }
