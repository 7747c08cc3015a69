<#
.SYNOPSIS
Stops the Windows Update services, renames the SoftwareDistribution and catroot2 cache folders, and starts the services again.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$names = 'wuauserv', 'UsoSvc', 'bits', 'cryptsvc'
$stopped = New-Object System.Collections.Generic.List[string]
$failed = 0
try {
    foreach ($name in $names) {
        $service = Get-Service -Name $name -ErrorAction SilentlyContinue
        if ($service -and $service.Status -ne 'Stopped') {
            Stop-Service -Name $name -Force
            $stopped.Add($name)
            Write-Output "Stopped $name."
        }
    }
    $stamp = Get-Date -Format 'yyyyMMdd-HHmmss'
    foreach ($folder in (Join-Path $env:SystemRoot 'SoftwareDistribution'), (Join-Path $env:SystemRoot 'System32\catroot2')) {
        if (-not (Test-Path -LiteralPath $folder)) { Write-Output "Not found, skipped: $folder"; continue }
        $newName = (Split-Path -Leaf $folder) + ".bak-$stamp"
        try {
            Rename-Item -LiteralPath $folder -NewName $newName
            Write-Output "Changed: renamed $folder to $newName."
        }
        catch {
            Write-Output "Could not rename $folder : $($_.Exception.Message)"
            $failed++
        }
    }
}
finally {
    foreach ($name in 'cryptsvc', 'bits', 'wuauserv', 'UsoSvc') {
        if ($stopped.Contains($name)) {
            try { Start-Service -Name $name; Write-Output "Started $name." }
            catch { Write-Output "Could not start $name : $($_.Exception.Message)"; $failed++ }
        }
    }
}
if ($failed -gt 0) { exit 1 }
Write-Output 'Windows Update components were reset. Windows recreates the cache folders on the next update scan; the .bak folders can be deleted once updates work.'
