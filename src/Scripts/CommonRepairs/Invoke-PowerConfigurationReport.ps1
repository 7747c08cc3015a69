<#
.SYNOPSIS
Reports the available sleep states, hibernation file status, Fast Startup state and active power plan. Changes nothing.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$powercfg = Join-Path $env:SystemRoot 'System32\powercfg.exe'

function Get-RegistryValue([string]$Path, [string]$Name) {
    $item = Get-ItemProperty -LiteralPath $Path -Name $Name -ErrorAction SilentlyContinue
    if ($item) { return $item.$Name }
    return $null
}

Write-Output 'Available sleep states (powercfg /a):'
& $powercfg /a | ForEach-Object { if ($_.Trim()) { Write-Output ('  ' + $_.TrimEnd()) } }

$hibernate = Get-RegistryValue 'HKLM:\SYSTEM\CurrentControlSet\Control\Power' 'HibernateEnabled'
if ($null -eq $hibernate) { $hibernateText = 'not set' } elseif ($hibernate -eq 1) { $hibernateText = 'on' } else { $hibernateText = 'off' }
Write-Output ''
Write-Output "Hibernation (HibernateEnabled): $hibernateText"

$hiberfil = Get-ChildItem -LiteralPath "$env:SystemDrive\" -Filter 'hiberfil.sys' -Force -ErrorAction SilentlyContinue
if ($hiberfil) {
    Write-Output ('Hibernation file: {0} present, {1:N2} GB' -f $hiberfil.FullName, ($hiberfil.Length / 1GB))
} else {
    Write-Output "Hibernation file: not found on $env:SystemDrive\"
}

$hiberboot = Get-RegistryValue 'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager\Power' 'HiberbootEnabled'
if ($null -eq $hiberboot) { $fastText = 'not set (Windows default)' } elseif ($hiberboot -eq 1) { $fastText = 'enabled' } else { $fastText = 'disabled' }
if ($hiberboot -eq 1 -and $hibernate -eq 0) { $fastText += ', but unavailable while hibernation is off' }
Write-Output "Fast Startup (HiberbootEnabled): $fastText"

Write-Output ''
Write-Output 'Active power plan:'
& $powercfg /getactivescheme | ForEach-Object { if ($_.Trim()) { Write-Output ('  ' + $_.Trim()) } }
if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }
