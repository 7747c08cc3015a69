<#
.SYNOPSIS
Checks whether hiberfil.sys is present on the system drive and reports its size when accessible. Changes nothing.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$root = "$env:SystemDrive\"
$path = Join-Path $root 'hiberfil.sys'

$item = Get-ChildItem -LiteralPath $root -Filter 'hiberfil.sys' -Force -ErrorAction SilentlyContinue
if ($item) {
    Write-Output "Hibernation file: $path is present."
    Write-Output ('Size: {0:N2} GB ({1:N0} bytes)' -f ($item.Length / 1GB), $item.Length)
    Write-Output "Last written: $($item.LastWriteTime)"
} elseif (Test-Path -LiteralPath $path) {
    Write-Output "Hibernation file: $path is present, but its size could not be read."
} else {
    Write-Output "Hibernation file: $path is not present."
}

$setting = Get-ItemProperty -LiteralPath 'HKLM:\SYSTEM\CurrentControlSet\Control\Power' -ErrorAction SilentlyContinue
if ($setting -and $null -ne $setting.HibernateEnabled) {
    if ($setting.HibernateEnabled -eq 1) { Write-Output 'Hibernation setting: on' } else { Write-Output 'Hibernation setting: off' }
}
if ($setting -and $null -ne $setting.HiberFileType) {
    # 1 is the reduced file used only for Fast Startup, 2 the full file.
    if ($setting.HiberFileType -eq 1) { Write-Output 'Hibernation file type: reduced' } elseif ($setting.HiberFileType -eq 2) { Write-Output 'Hibernation file type: full' }
}
