<#
.SYNOPSIS
    Creates a system restore point named "TechKit repair restore point" and confirms that it exists.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'

function Get-LatestSequence {
    $points = @(Get-ComputerRestorePoint -ErrorAction SilentlyContinue)
    if ($points.Count -eq 0) { return 0 }
    return [int](($points | Measure-Object -Property SequenceNumber -Maximum).Maximum)
}

$before = Get-LatestSequence
$description = "TechKit repair restore point $(Get-Date -Format 'yyyy-MM-dd HH:mm')"
try {
    Checkpoint-Computer -Description $description -RestorePointType MODIFY_SETTINGS
}
catch {
    throw "Restore point creation failed: $($_.Exception.Message) Check that System Protection is enabled for the system drive."
}

$latest = @(Get-ComputerRestorePoint -ErrorAction SilentlyContinue | Where-Object { $_.SequenceNumber -gt $before })
if ($latest.Count -eq 0) {
    # Windows skips the request when another restore point was created in the last 24 hours
    # (SystemRestorePointCreationFrequency), which Checkpoint-Computer reports only as a warning.
    Write-Output 'No new restore point was created. Windows allows one per 24 hours by default, or System Protection may be off for the system drive.'
    exit 1
}
foreach ($point in $latest) {
    Write-Output "Created restore point #$($point.SequenceNumber): $($point.Description) ($($point.ConvertToDateTime($point.CreationTime)))"
}
