<#
.SYNOPSIS
Lists user profiles (account, last use, loaded, temporary or corrupt state, Desktop, Downloads and
Temp sizes) to user-profiles.csv, and reports ProfileList .bak entries and redirected shell folders.
With -UsersPath it lists the profile folders of an offline Windows and reads nothing else.
.EXAMPLE
powershell.exe -NoProfile -ExecutionPolicy Bypass -File .\Collect-UserProfileEvidence.ps1 -SkipSizes
#>
[CmdletBinding()]
param(
    [string]$OutputRoot,
    [string]$UsersPath,
    [switch]$SkipSizes
)

$ErrorActionPreference = 'Stop'
$standalone = -not $OutputRoot
if ($standalone) { $OutputRoot = Join-Path ([Environment]::GetFolderPath('Desktop')) ('TechKit-Profiles-' + (Get-Date -Format 'yyyyMMdd-HHmmss')) }
New-Item -ItemType Directory -Force -Path $OutputRoot | Out-Null

function Size-MB([string]$Path) {
    if ($SkipSizes -or -not (Test-Path -LiteralPath $Path)) { return $null }
    $sum = (Get-ChildItem -LiteralPath $Path -Recurse -Force -File -ErrorAction SilentlyContinue | Measure-Object Length -Sum).Sum
    [math]::Round($sum / 1MB)
}
function Sizes([string]$Root, $Row) {
    $Row['DesktopMB'] = Size-MB "$Root\Desktop"; $Row['DownloadsMB'] = Size-MB "$Root\Downloads"; $Row['TempMB'] = Size-MB "$Root\AppData\Local\Temp"
    [pscustomobject]$Row
}
function Account([string]$Sid) {
    try { (New-Object Security.Principal.SecurityIdentifier $Sid).Translate([Security.Principal.NTAccount]).Value } catch { 'Unresolved' }
}

if ($UsersPath) {
    $rows = @(Get-ChildItem -LiteralPath $UsersPath -Directory -Force | Where-Object { Test-Path -LiteralPath (Join-Path $_.FullName 'NTUSER.DAT') } | ForEach-Object {
            Sizes $_.FullName ([ordered]@{ LocalPath = $_.FullName; LastUsed = (Get-Item -LiteralPath (Join-Path $_.FullName 'NTUSER.DAT') -Force).LastWriteTime }) })
    $rows | Export-Csv -LiteralPath (Join-Path $OutputRoot 'user-profiles.csv') -NoTypeInformation -Encoding UTF8
    "$($rows.Count) offline profile folders in $UsersPath."
    foreach ($r in $rows) { "$($r.LocalPath): last used $($r.LastUsed)$(if ($null -ne $r.DesktopMB) { ", Desktop $($r.DesktopMB) MB, Downloads $($r.DownloadsMB) MB, Temp $($r.TempMB) MB" })" }
} else {
    $rows = @(Get-CimInstance Win32_UserProfile | Where-Object { -not $_.Special } | ForEach-Object {
            Sizes $_.LocalPath ([ordered]@{ Account = (Account $_.SID); Sid = $_.SID; LocalPath = $_.LocalPath; LastUsed = $_.LastUseTime; Loaded = $_.Loaded
                    Temporary = [bool]($_.Status -band 1); Corrupt = [bool]($_.Status -band 8); Roaming = [bool]($_.Status -band 2) }) })
    $rows | Export-Csv -LiteralPath (Join-Path $OutputRoot 'user-profiles.csv') -NoTypeInformation -Encoding UTF8
    "$($rows.Count) user profiles."
    foreach ($r in $rows) {
        "$($r.Account) ($($r.LocalPath)): last used $($r.LastUsed)$(if ($r.Loaded) { ', loaded' })$(if ($null -ne $r.DesktopMB) { ", Desktop $($r.DesktopMB) MB, Downloads $($r.DownloadsMB) MB, Temp $($r.TempMB) MB" })"
        if ($r.Temporary -or $r.Corrupt) { "Warning: $($r.Account) has a temporary or corrupt profile." }
    }
    foreach ($key in Get-ChildItem 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList' | Where-Object { $_.PSChildName -like '*.bak' }) {
        "Warning: ProfileList has $($key.PSChildName), a common cause of temporary profiles."
    }
    $folders = Get-ItemProperty 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders'
    $shell = foreach ($name in 'Desktop', 'Personal', 'My Pictures', '{374DE290-123F-4565-9164-39C4925E467B}') { "$name = $($folders.$name)" }
    [IO.File]::WriteAllText((Join-Path $OutputRoot 'shell-folders.txt'), ($shell -join "`r`n"))
    if ($shell -match 'OneDrive') { "Current user's folders redirected to OneDrive: " + (($shell -match 'OneDrive') -join '; ') }
}
if ($standalone) { Start-Process explorer.exe $OutputRoot }
