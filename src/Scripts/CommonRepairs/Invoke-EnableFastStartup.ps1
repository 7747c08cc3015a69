<#
.SYNOPSIS
Enables Fast Startup (hybrid boot) by setting HiberbootEnabled to 1, when hibernation support is available.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$key = 'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager\Power'

$power = Get-ItemProperty -LiteralPath 'HKLM:\SYSTEM\CurrentControlSet\Control\Power' -ErrorAction SilentlyContinue
$hibernate = $null
if ($power) { $hibernate = $power.HibernateEnabled; if ($null -eq $hibernate) { $hibernate = $power.HibernateEnabledDefault } }
if ($hibernate -eq 0) {
    throw 'Hibernation is off, so Fast Startup is unavailable. Run "Enable hibernation" first, then enable Fast Startup.'
}

$current = (Get-ItemProperty -LiteralPath $key -Name 'HiberbootEnabled' -ErrorAction SilentlyContinue).HiberbootEnabled
if ($current -eq 1) {
    Write-Output 'Fast Startup is already enabled. Nothing changed.'
    return
}
New-ItemProperty -LiteralPath $key -Name 'HiberbootEnabled' -PropertyType DWord -Value 1 -Force | Out-Null
Write-Output "Changed: $key\HiberbootEnabled = 1. Fast Startup is enabled and applies from the next shutdown."
