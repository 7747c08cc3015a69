<#
.SYNOPSIS
Checks the local, policy and MDM settings that decide whether Windows Update offers driver updates. Changes nothing.
#>
[CmdletBinding()]
param()

$checks = @(
    @{ Key = 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate'; Name = 'ExcludeWUDriversInQualityUpdate'; Blocks = { $args[0] -eq 1 }; Text = 'Group Policy excludes drivers from Windows Update' },
    @{ Key = 'HKLM:\SOFTWARE\Microsoft\PolicyManager\current\device\Update'; Name = 'ExcludeWUDriversInQualityUpdate'; Blocks = { $args[0] -eq 1 }; Text = 'MDM policy excludes drivers from Windows Update' },
    @{ Key = 'HKLM:\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings'; Name = 'ExcludeWUDriversInQualityUpdate'; Blocks = { $args[0] -eq 1 }; Text = 'Windows Update settings exclude drivers' },
    @{ Key = 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\DriverSearching'; Name = 'DontSearchWindowsUpdate'; Blocks = { $args[0] -eq 1 }; Text = 'Group Policy stops driver searches on Windows Update' },
    @{ Key = 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\DriverSearching'; Name = 'SearchOrderConfig'; Blocks = { $args[0] -eq 0 }; Text = 'Group Policy sets driver search to never use Windows Update' },
    @{ Key = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching'; Name = 'SearchOrderConfig'; Blocks = { $args[0] -eq 0 }; Text = 'Device installation settings say never download drivers' },
    @{ Key = 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\Device Metadata'; Name = 'PreventDeviceMetadataFromNetwork'; Blocks = { $args[0] -eq 1 }; Text = 'Group Policy blocks device metadata and icons from the internet' },
    @{ Key = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Device Metadata'; Name = 'PreventDeviceMetadataFromNetwork'; Blocks = { $args[0] -eq 1 }; Text = 'Device installation settings block device metadata and icons' },
    @{ Key = 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU'; Name = 'UseWUServer'; Blocks = { $args[0] -eq 1 }; Text = 'Updates come from an internal update server, which usually offers no drivers' }
)

$blocking = 0
foreach ($check in $checks) {
    $value = (Get-ItemProperty -LiteralPath $check.Key -Name $check.Name -ErrorAction SilentlyContinue).($check.Name)
    $shown = if ($null -eq $value) { '(not set)' } else { $value }
    $state = 'OK'
    if ($null -ne $value -and (& $check.Blocks $value)) { $state = 'BLOCKS'; $blocking++ }
    Write-Output ('{0,-7} {1}\{2} = {3}' -f $state, $check.Key, $check.Name, $shown)
    if ($state -eq 'BLOCKS') { Write-Output "        $($check.Text)." }
}

$service = Get-Service -Name wuauserv -ErrorAction SilentlyContinue
if (-not $service) { Write-Output 'BLOCKS  The Windows Update service (wuauserv) was not found.'; $blocking++ }
elseif ($service.StartType -eq 'Disabled') { Write-Output 'BLOCKS  The Windows Update service (wuauserv) is disabled.'; $blocking++ }
else { Write-Output "OK      Windows Update service (wuauserv): $($service.Status), start type $($service.StartType)." }

if ($blocking -eq 0) { Write-Output 'Result: Windows is configured to receive driver updates.' }
else { Write-Output "Result: $blocking setting(s) stop or limit driver updates from Windows Update." }
