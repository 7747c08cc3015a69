<#
.SYNOPSIS
Lists the queued print jobs of every installed printer. Changes nothing.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$total = 0
foreach ($printer in (Get-Printer | Sort-Object Name)) {
    $jobs = @(Get-PrintJob -PrinterName $printer.Name -ErrorAction SilentlyContinue)
    if ($jobs.Count -eq 0) { continue }
    $total += $jobs.Count
    Write-Output "$($printer.Name) ($($jobs.Count) job(s))"
    foreach ($job in $jobs) {
        Write-Output ('    #{0,-5} {1,-20} {2,-16} {3:yyyy-MM-dd HH:mm} {4} page(s), {5:N0} KB  {6}' -f $job.Id, $job.JobStatus, $job.UserName, $job.SubmittedTime, $job.TotalPages, ($job.Size / 1KB), $job.DocumentName)
    }
}
if ($total -eq 0) { Write-Output 'No print jobs are queued.' }
else { Write-Output "$total print job(s) queued." }
