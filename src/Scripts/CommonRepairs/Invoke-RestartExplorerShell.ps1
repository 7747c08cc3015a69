<#
.SYNOPSIS
    Restarts Windows Explorer in the current session to recover the taskbar, desktop and Start shell.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$session = (Get-Process -Id $PID).SessionId
$explorers = @(Get-Process -Name explorer -ErrorAction SilentlyContinue | Where-Object { $_.SessionId -eq $session })
if ($explorers.Count -gt 0) {
    Write-Output "Stopping Explorer (process id $(($explorers | ForEach-Object { $_.Id }) -join ', '))."
    $explorers | Stop-Process -Force
    $explorers | ForEach-Object { $_.WaitForExit(10000) | Out-Null }
}
else { Write-Output 'Explorer was not running in this session.' }

# Windows often restarts the shell by itself; start it only if it has not come back.
Start-Sleep -Seconds 3
if (-not (Get-Process -Name explorer -ErrorAction SilentlyContinue | Where-Object { $_.SessionId -eq $session })) {
    Start-Process -FilePath "$env:SystemRoot\explorer.exe"
    Start-Sleep -Seconds 2
}
$running = @(Get-Process -Name explorer -ErrorAction SilentlyContinue | Where-Object { $_.SessionId -eq $session })
if ($running.Count -eq 0) { throw 'Explorer did not start again. Start it from Task Manager (File > Run new task > explorer.exe).' }
Write-Output "Explorer restarted (process id $(($running | ForEach-Object { $_.Id }) -join ', '))."
