<#
.SYNOPSIS
Grants the local Administrators group full control over the selected user profile folder and everything below it (icacls /grant /T).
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

$icacls = Join-Path $env:SystemRoot 'System32\icacls.exe'
# *S-1-5-32-544 is the local Administrators group in any Windows language. /L leaves link targets alone, /C continues past errors, /Q hides per-file success lines.
$grant = '*S-1-5-32-544:(OI)(CI)F'
Write-Output "Running: icacls `"$ProfilePath`" /grant $grant /T /C /L /Q"
& $icacls $ProfilePath /grant $grant /T /C /L /Q | ForEach-Object { if ($_.Trim()) { Write-Output $_.Trim() } }
$code = $LASTEXITCODE
if ($code -ne 0) { Write-Output "icacls finished with exit code $code; some items were not changed (see above)."; exit $code }
Write-Output "Changed: the local Administrators group has full control over $ProfilePath and everything below it."
