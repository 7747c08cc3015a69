<#
.SYNOPSIS
Shows the state and start type of the core Windows Update services. Changes nothing.
#>
[CmdletBinding()]
param()

foreach ($name in 'wuauserv', 'UsoSvc', 'bits', 'cryptsvc', 'TrustedInstaller', 'DoSvc', 'WaaSMedicSvc') {
    $service = Get-Service -Name $name -ErrorAction SilentlyContinue
    if (-not $service) { Write-Output ('{0,-17} not found' -f $name); continue }
    $startType = $service.StartType
    $delayed = (Get-ItemProperty -LiteralPath "HKLM:\SYSTEM\CurrentControlSet\Services\$name" -Name DelayedAutostart -ErrorAction SilentlyContinue).DelayedAutostart
    if ($startType -eq 'Automatic' -and $delayed -eq 1) { $startType = 'Automatic (delayed)' }
    Write-Output ('{0,-17} {1,-8} {2,-20} {3}' -f $name, $service.Status, $startType, $service.DisplayName)
}
