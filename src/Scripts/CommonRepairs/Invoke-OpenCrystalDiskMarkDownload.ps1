<#
.SYNOPSIS
Opens the official CrystalDiskMark download page in the default browser for full read/write disk benchmarking.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$url = 'https://crystalmark.info/en/software/crystaldiskmark/'
Start-Process $url
Write-Output "Opened $url"
Write-Output 'Download and run CrystalDiskMark from that page to benchmark the drive. Nothing was installed or changed.'
