<#
.SYNOPSIS
Takes ownership of the selected user profile folder and everything below it for the local Administrators group (takeown /R /A).
#>
[CmdletBinding()]
param([string]$ProfileName = '', [string]$ProfilePath = '', [string]$WindowsDrive = '')

$ErrorActionPreference = 'Stop'
if ([string]::IsNullOrWhiteSpace($ProfilePath)) { throw 'No user profile was selected.' }
$ProfilePath = $ProfilePath.TrimEnd('\')
if (-not (Test-Path -LiteralPath $ProfilePath -PathType Container)) { throw "The profile folder $ProfilePath was not found." }
$profileItem = Get-Item -LiteralPath $ProfilePath -Force
if (-not $profileItem.Parent) { throw "$ProfilePath is a drive root, not a user profile folder." }
if ($profileItem.Attributes -band [IO.FileAttributes]::ReparsePoint) { throw "$ProfilePath is a link, not a user profile folder." }
Write-Output "Profile: $ProfileName ($ProfilePath) on Windows drive $WindowsDrive"

$takeown = Join-Path $env:SystemRoot 'System32\takeown.exe'
$owned = 0
$messages = @()
Write-Output "Running: takeown /F `"$ProfilePath`" /R /A /D Y"
# Error lines are collected instead of stopping the run. One SUCCESS line per item would flood
# the log, so those are counted and only the other lines are shown.
$ErrorActionPreference = 'Continue'
& $takeown /F $ProfilePath /R /A /D Y 2>&1 | ForEach-Object {
    $line = "$_".Trim()
    if ($_ -isnot [System.Management.Automation.ErrorRecord] -and $line -match '^SUCCESS') { $owned++ } elseif ($line) { $messages += $line }
}
$code = $LASTEXITCODE
$messages | Select-Object -First 200 | ForEach-Object { Write-Output $_ }
if ($messages.Count -gt 200) { Write-Output "... $($messages.Count - 200) more message(s) not shown." }
if ($owned -gt 0) {
    Write-Output "Changed: $owned file(s) and folder(s) under $ProfilePath are now owned by the local Administrators group."
} elseif ($code -eq 0) {
    Write-Output "Changed: $ProfilePath and everything below it are now owned by the local Administrators group."
}
if ($code -ne 0) { Write-Output "takeown finished with exit code $code; some items were not changed."; exit $code }
