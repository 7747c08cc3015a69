<#
.SYNOPSIS
    Reports the common Windows pending-reboot indicators (servicing, Windows Update, file renames,
    computer rename, domain join). Read-only.
#>
[CmdletBinding()]
param()

$cbs = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing'
$sessionManager = 'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager'

function Get-RegValue([string]$Path, [string]$Name) {
    $item = Get-ItemProperty -LiteralPath $Path -Name $Name -ErrorAction SilentlyContinue
    if ($item) { return $item.$Name }
    return $null
}

$activeName = Get-RegValue 'HKLM:\SYSTEM\CurrentControlSet\Control\ComputerName\ActiveComputerName' 'ComputerName'
$pendingName = Get-RegValue 'HKLM:\SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName' 'ComputerName'
$updateExe = Get-RegValue 'HKLM:\SOFTWARE\Microsoft\Updates' 'UpdateExeVolatile'

$checks = [ordered]@{
    'Component Based Servicing: RebootPending'       = Test-Path "$cbs\RebootPending"
    'Component Based Servicing: RebootInProgress'    = Test-Path "$cbs\RebootInProgress"
    'Component Based Servicing: PackagesPending'     = Test-Path "$cbs\PackagesPending"
    'Windows Update: RebootRequired'                 = Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired'
    'Session Manager: PendingFileRenameOperations'   = [bool](@(Get-RegValue $sessionManager 'PendingFileRenameOperations') | Where-Object { $_ })
    'Session Manager: PendingFileRenameOperations2'  = [bool](@(Get-RegValue $sessionManager 'PendingFileRenameOperations2') | Where-Object { $_ })
    'Updates: UpdateExeVolatile'                     = [bool]($updateExe -and $updateExe -ne 0)
    'Computer rename pending'                        = [bool]($activeName -and $pendingName -and $activeName -ne $pendingName)
    'Domain join pending (Netlogon JoinDomain)'      = Test-Path 'HKLM:\SYSTEM\CurrentControlSet\Services\Netlogon\JoinDomain'
    'Domain join pending (Netlogon AvoidSpnSet)'     = Test-Path 'HKLM:\SYSTEM\CurrentControlSet\Services\Netlogon\AvoidSpnSet'
}

$found = 0
foreach ($name in $checks.Keys) {
    if ($checks[$name]) { $found++; $state = 'YES' } else { $state = 'no' }
    Write-Output ('{0,-50} {1}' -f $name, $state)
}
if ($activeName -and $pendingName -and $activeName -ne $pendingName) { Write-Output "Computer name will change from '$activeName' to '$pendingName'." }
if ($found -gt 0) { Write-Output "Pending reboot: YES ($found indicator(s) set). Restart Windows before further repairs." }
else { Write-Output 'Pending reboot: no indicators set.' }
