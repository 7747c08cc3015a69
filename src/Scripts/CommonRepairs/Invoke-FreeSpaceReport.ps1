<#
.SYNOPSIS
Reports free space and volume details (label, file system, type, health) for every volume. Changes nothing.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'

$volumes = @(Get-Volume | Where-Object { $_.Size -gt 0 } | Sort-Object DriveLetter, FileSystemLabel)
if ($volumes.Count -eq 0) { throw 'No volumes were reported by Windows.' }

Write-Output ('{0,-6} {1,-20} {2,-6} {3,-10} {4,10} {5,10} {6,6}  {7}' -f 'Drive', 'Label', 'FS', 'Type', 'Size GB', 'Free GB', 'Free%', 'Health')
foreach ($v in $volumes) {
    if ($v.DriveLetter) { $drive = "$($v.DriveLetter):" } else { $drive = '-' }
    $label = [string]$v.FileSystemLabel
    if ($label.Length -gt 20) { $label = $label.Substring(0, 20) }
    $percent = 100 * $v.SizeRemaining / $v.Size
    Write-Output ('{0,-6} {1,-20} {2,-6} {3,-10} {4,10:N1} {5,10:N1} {6,5:N0}%  {7}' -f $drive, $label, $v.FileSystem, $v.DriveType, ($v.Size / 1GB), ($v.SizeRemaining / 1GB), $percent, $v.HealthStatus)
}

$low = @($volumes | Where-Object { $_.DriveLetter -and $_.DriveType -eq 'Fixed' -and ($_.SizeRemaining / $_.Size) -lt 0.1 })
foreach ($v in $low) {
    Write-Output "Warning: $($v.DriveLetter): has less than 10% free space."
}
