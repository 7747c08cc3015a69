<#
.SYNOPSIS
Restores the default startup modes of the common Windows Update services and starts the update services.
#>
[CmdletBinding()]
param()

$defaults = [ordered]@{ cryptsvc = 'auto'; bits = 'demand'; wuauserv = 'demand'; UsoSvc = 'delayed-auto'; TrustedInstaller = 'demand' }
$failed = 0
foreach ($name in $defaults.Keys) {
    if (-not (Get-Service -Name $name -ErrorAction SilentlyContinue)) { Write-Output "$name was not found, skipped."; continue }
    $output = & sc.exe config $name start= $defaults[$name]
    if ($LASTEXITCODE -ne 0) {
        Write-Output "Could not set $name startup to $($defaults[$name]) (exit code $LASTEXITCODE): $(($output | Where-Object { $_.Trim() }) -join ' ')"
        $failed++
    }
    else { Write-Output "Changed: $name startup set to $($defaults[$name])." }
}
foreach ($name in 'cryptsvc', 'bits', 'wuauserv', 'UsoSvc') {
    $service = Get-Service -Name $name -ErrorAction SilentlyContinue
    if (-not $service -or $service.Status -eq 'Running') { continue }
    try {
        Start-Service -Name $name -ErrorAction Stop
        Write-Output "Started $name."
    }
    catch {
        Write-Output "Could not start $name : $($_.Exception.Message)"
        $failed++
    }
}
if ($failed -gt 0) { exit 1 }
