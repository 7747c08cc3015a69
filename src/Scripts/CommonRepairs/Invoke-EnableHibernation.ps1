<#
.SYNOPSIS
Turns hibernation back on with powercfg; Windows may recreate hiberfil.sys on the system drive.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$powercfg = Join-Path $env:SystemRoot 'System32\powercfg.exe'
$hiberfil = Join-Path "$env:SystemDrive\" 'hiberfil.sys'

Write-Output 'Running: powercfg /hibernate on'
& $powercfg /hibernate on
if ($LASTEXITCODE -ne 0) {
    Write-Output "powercfg failed with exit code $LASTEXITCODE. The firmware or a policy may not support hibernation."
    exit $LASTEXITCODE
}
Write-Output 'Changed: hibernation is now on.'
if (Test-Path -LiteralPath $hiberfil) {
    Write-Output "$hiberfil is present."
} else {
    Write-Output "$hiberfil is not present yet; Windows creates it when needed."
}
