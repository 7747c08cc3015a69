<#
.SYNOPSIS
Starts the core Windows Update services that are stopped.
#>
[CmdletBinding()]
param()

$failed = 0
foreach ($name in 'cryptsvc', 'bits', 'wuauserv', 'UsoSvc') {
    $service = Get-Service -Name $name -ErrorAction SilentlyContinue
    if (-not $service) { Write-Output "$name was not found."; $failed++; continue }
    if ($service.Status -eq 'Running') { Write-Output "Unchanged: $name is already running."; continue }
    if ($service.StartType -eq 'Disabled') {
        Write-Output "$name is disabled and cannot start. Use 'Repair Windows Update service startup'."
        $failed++
        continue
    }
    try {
        Start-Service -Name $name -ErrorAction Stop
        Write-Output "Changed: started $name."
    }
    catch {
        Write-Output "Could not start $name : $($_.Exception.Message)"
        $failed++
    }
}
if ($failed -gt 0) { exit 1 }
