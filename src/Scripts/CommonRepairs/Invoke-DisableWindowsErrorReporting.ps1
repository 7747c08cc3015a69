<#
.SYNOPSIS
Disables Windows Error Reporting by policy and stops and disables the reporting service (WerSvc) when it exists.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$policyKey = 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\Windows Error Reporting'
if (-not (Test-Path -LiteralPath $policyKey)) { New-Item -Path $policyKey -Force | Out-Null }
New-ItemProperty -LiteralPath $policyKey -Name 'Disabled' -PropertyType DWord -Value 1 -Force | Out-Null
Write-Output "Changed: policy $policyKey\Disabled = 1."

$service = Get-Service -Name WerSvc -ErrorAction SilentlyContinue
if (-not $service) {
    Write-Output 'The Windows Error Reporting service (WerSvc) is not present; only the policy was set.'
    return
}
Write-Output "Before: WerSvc is $($service.Status), start type $($service.StartType)."
if ($service.Status -ne 'Stopped') {
    Stop-Service -Name WerSvc -Force
    Write-Output 'Changed: WerSvc stopped.'
}
if ($service.StartType -ne 'Disabled') {
    Set-Service -Name WerSvc -StartupType Disabled
    Write-Output "Changed: WerSvc start type set from $($service.StartType) to Disabled."
}
Write-Output 'Windows Error Reporting is disabled. Use "Enable Windows Error Reporting" to restore it.'
