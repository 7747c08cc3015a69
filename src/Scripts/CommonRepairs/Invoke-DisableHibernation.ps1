<#
.SYNOPSIS
Turns hibernation off with powercfg, which also removes hiberfil.sys; Hibernate and Fast Startup stay unavailable until it is re-enabled.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$powercfg = Join-Path $env:SystemRoot 'System32\powercfg.exe'
$hiberfil = Join-Path "$env:SystemDrive\" 'hiberfil.sys'

Write-Output 'Running: powercfg /hibernate off'
& $powercfg /hibernate off
if ($LASTEXITCODE -ne 0) {
    Write-Output "powercfg failed with exit code $LASTEXITCODE."
    exit $LASTEXITCODE
}
Write-Output 'Changed: hibernation is now off. Hibernate and Fast Startup are unavailable until hibernation is re-enabled.'
if (Test-Path -LiteralPath $hiberfil) {
    Write-Output "$hiberfil is still present; Windows removes it when the hibernation setting is applied (a restart may be needed)."
} else {
    Write-Output "$hiberfil has been removed."
}
