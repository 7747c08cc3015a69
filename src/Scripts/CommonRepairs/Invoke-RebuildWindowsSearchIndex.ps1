<#
.SYNOPSIS
    Stops Windows Search, deletes its index database (Applications\Windows under the search data folder),
    and starts the service again so Windows rebuilds the index.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$service = Get-Service -Name WSearch -ErrorAction SilentlyContinue
if (-not $service) { throw 'The Windows Search service (WSearch) is not installed.' }
if ($service.StartType -eq 'Disabled') { throw "Windows Search is disabled. Use 'Repair Windows Search service startup' first." }

$searchKey = 'HKLM:\SOFTWARE\Microsoft\Windows Search'
$dataDirectory = (Get-ItemProperty -LiteralPath $searchKey -Name DataDirectory -ErrorAction SilentlyContinue).DataDirectory
if (-not $dataDirectory) { $dataDirectory = "$env:ProgramData\Microsoft\Search\Data\" }
$indexFolder = Join-Path ([Environment]::ExpandEnvironmentVariables($dataDirectory)) 'Applications\Windows'
Write-Output "Index folder: $indexFolder"

if ($service.Status -ne 'Stopped') {
    Write-Output 'Stopping Windows Search.'
    Stop-Service -Name WSearch -Force
    $service.WaitForStatus('Stopped', [TimeSpan]::FromSeconds(60))
}

try {
    # Also tells the service to reinitialise the index when it starts.
    Set-ItemProperty -LiteralPath $searchKey -Name SetupCompletedSuccessfully -Value 0 -Type DWord
    if (Test-Path -LiteralPath $indexFolder) {
        $items = @(Get-ChildItem -LiteralPath $indexFolder -Force)
        $items | Remove-Item -Recurse -Force
        Write-Output "Deleted the index database: $($items.Count) item(s) removed from $indexFolder."
    }
    else { Write-Output 'The index folder did not exist; the index is created when the service starts.' }
}
finally {
    # The service is started again even when the deletion failed, so search is not left stopped.
    Start-Service -Name WSearch
}
$service.Refresh()
Write-Output "Windows Search is $($service.Status). Windows is re-indexing; search results stay incomplete until it finishes."
