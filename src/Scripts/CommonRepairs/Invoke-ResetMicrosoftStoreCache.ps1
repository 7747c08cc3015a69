<#
.SYNOPSIS
Runs wsreset to clear the Microsoft Store cache for the current user.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$wsreset = Join-Path $env:SystemRoot 'System32\wsreset.exe'
if (-not (Test-Path -LiteralPath $wsreset)) { throw "wsreset.exe was not found at $wsreset; the Microsoft Store may not be installed." }

Write-Output 'Running: wsreset.exe (the Microsoft Store may open when it finishes)'
$process = Start-Process -FilePath $wsreset -Wait -PassThru
if ($process.ExitCode -ne 0) { Write-Output "wsreset failed with exit code $($process.ExitCode)."; exit $process.ExitCode }
Write-Output 'Changed: the Microsoft Store cache was cleared.'
