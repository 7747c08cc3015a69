<#
.SYNOPSIS
Runs a foreground refresh of computer and user Group Policy (gpupdate /force) without logging off or restarting.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$gpupdate = Join-Path $env:SystemRoot 'System32\gpupdate.exe'
Write-Output 'Running: gpupdate /force /wait:600'
# gpupdate may ask to log off or restart for some policies; those prompts are answered No.
'N', 'N' | & $gpupdate /force /wait:600 | ForEach-Object { if ($_.Trim()) { Write-Output $_.Trim() } }
$code = $LASTEXITCODE
if ($code -ne 0) { Write-Output "gpupdate failed with exit code $code. See the Group Policy events in Event Viewer."; exit $code }
Write-Output 'Computer and user policy were refreshed.'
