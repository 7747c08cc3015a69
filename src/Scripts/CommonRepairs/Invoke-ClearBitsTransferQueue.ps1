<#
.SYNOPSIS
Cancels all BITS transfer jobs of all users, which can unblock stuck update downloads.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
Import-Module BitsTransfer
$jobs = @(Get-BitsTransfer -AllUsers)
if ($jobs.Count -eq 0) {
    Write-Output 'The BITS transfer queue is empty. Nothing was changed.'
    exit 0
}
$failed = 0
foreach ($job in $jobs) {
    $label = "'$($job.DisplayName)' owned by $($job.OwnerAccount) ($($job.JobState))"
    try {
        Remove-BitsTransfer -BitsJob $job
        Write-Output "Changed: cancelled $label."
    }
    catch {
        Write-Output "Could not cancel $label : $($_.Exception.Message)"
        $failed++
    }
}
Write-Output "$($jobs.Count - $failed) of $($jobs.Count) BITS job(s) cancelled."
if ($failed -gt 0) { exit 1 }
