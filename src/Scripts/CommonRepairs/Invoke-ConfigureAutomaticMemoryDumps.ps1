<#
.SYNOPSIS
    Sets Windows crash dumps to "Automatic memory dump" (CrashDumpEnabled = 7) writing %SystemRoot%\MEMORY.DMP.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$key = 'HKLM:\SYSTEM\CurrentControlSet\Control\CrashControl'
$names = @{ 0 = 'None'; 1 = 'Complete memory dump'; 2 = 'Kernel memory dump'; 3 = 'Small memory dump'; 7 = 'Automatic memory dump' }

$current = Get-ItemProperty -LiteralPath $key
$old = [int]$current.CrashDumpEnabled
$oldName = $names[$old]
if (-not $oldName) { $oldName = 'unknown' }
Write-Output "Current setting: CrashDumpEnabled = $old ($oldName)"

Set-ItemProperty -LiteralPath $key -Name CrashDumpEnabled -Value 7 -Type DWord
Write-Output 'Changed: CrashDumpEnabled = 7 (Automatic memory dump)'
if (-not $current.DumpFile) {
    New-ItemProperty -LiteralPath $key -Name DumpFile -Value '%SystemRoot%\MEMORY.DMP' -PropertyType ExpandString -Force | Out-Null
    Write-Output 'Changed: DumpFile = %SystemRoot%\MEMORY.DMP'
}
else { Write-Output "Dump file: $($current.DumpFile)" }

# An automatic memory dump needs a paging file on the system drive; report it, change nothing.
$pageFiles = @(Get-CimInstance -ClassName Win32_PageFileUsage -ErrorAction SilentlyContinue)
if ($pageFiles.Count -eq 0) { Write-Output 'Warning: no paging file is in use; Windows cannot write a memory dump until one exists on the system drive.' }
else { foreach ($file in $pageFiles) { Write-Output "Paging file: $($file.Name) ($($file.AllocatedBaseSize) MB)" } }
Write-Output 'A restart may be required before the new setting is fully effective.'
