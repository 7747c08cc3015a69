<#
.SYNOPSIS
Finds Norton, Symantec, NortonLifeLock and GenDigital remnants (active install signs, folders, task files, registry keys) without changing anything.
#>
[CmdletBinding()]
param()

$active = 'Norton|Symantec'
$folderName = '^(Norton|Symantec|Gen ?Digital)'
$signs = New-Object System.Collections.Generic.List[string]

foreach ($key in 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*', 'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*', 'HKCU:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*') {
    Get-ItemProperty -Path $key -ErrorAction SilentlyContinue | Where-Object { $_.DisplayName -match $active -or $_.Publisher -match $active } |
        ForEach-Object { $signs.Add("Installed: $($_.DisplayName) ($($_.Publisher))") }
}
foreach ($class in 'AntiVirusProduct', 'FirewallProduct') {
    Get-CimInstance -Namespace root/SecurityCenter2 -ClassName $class -ErrorAction SilentlyContinue | Where-Object { $_.displayName -match $active } |
        ForEach-Object { $signs.Add("Registered with Security Center: $($_.displayName)") }
}
Get-Process -ErrorAction SilentlyContinue | Where-Object { $_.Name -match $active -or $_.Path -match $active -or $_.Company -match $active } |
    ForEach-Object { $signs.Add("Running: $($_.Name) $($_.Path)") }
Get-CimInstance -ClassName Win32_Service -ErrorAction SilentlyContinue | Where-Object { "$($_.Name) $($_.DisplayName) $($_.PathName)" -match $active } |
    ForEach-Object { $signs.Add("Service: $($_.Name) ($($_.State)) $($_.PathName)") }
Get-CimInstance -ClassName Win32_SystemDriver -ErrorAction SilentlyContinue | Where-Object { "$($_.DisplayName) $($_.PathName)" -match $active -or $_.Name -match '^(SymEvnt|SymEvent|SymIRON|SymEFA|SymELAM|SymNet|SRTSP|BHDrv|ccSet|IDSvi|eeCtrl|EraserUtil)' } |
    ForEach-Object { $signs.Add("Driver: $($_.Name) ($($_.State)) $($_.PathName)") }
Get-ScheduledTask -ErrorAction SilentlyContinue | Where-Object { "$($_.TaskPath)$($_.TaskName) $($_.Actions.Execute)" -match $active } |
    ForEach-Object { $signs.Add("Scheduled task: $($_.TaskPath)$($_.TaskName)") }

$roots = @($env:ProgramFiles, ${env:ProgramFiles(x86)}, $env:ProgramData, $env:CommonProgramFiles, ${env:CommonProgramFiles(x86)})
foreach ($user in (Get-ChildItem -LiteralPath (Split-Path $env:PUBLIC) -Directory -ErrorAction SilentlyContinue | Where-Object { -not ($_.Attributes -band [IO.FileAttributes]::ReparsePoint) })) {
    foreach ($sub in 'AppData\Local', 'AppData\LocalLow', 'AppData\Roaming') { $roots += Join-Path $user.FullName $sub }
}
$folders = @($roots | Where-Object { $_ -and (Test-Path -LiteralPath $_) } | Select-Object -Unique |
    ForEach-Object { Get-ChildItem -LiteralPath $_ -Directory -Force -ErrorAction SilentlyContinue } | Where-Object { $_.Name -match $folderName -and -not ($_.Attributes -band [IO.FileAttributes]::ReparsePoint) })
$taskRoot = Join-Path $env:SystemRoot 'System32\Tasks'
$tasks = @(Get-ChildItem -LiteralPath $taskRoot -Recurse -Force -ErrorAction SilentlyContinue | Where-Object { $_.Name -match $active })
$tasks = @($tasks | Where-Object { $item = $_; -not ($tasks | Where-Object { $item.FullName.StartsWith($_.FullName + '\') }) })
$keys = @('HKLM:\SOFTWARE', 'HKLM:\SOFTWARE\WOW6432Node', 'HKCU:\SOFTWARE' | ForEach-Object { Get-ChildItem -LiteralPath $_ -ErrorAction SilentlyContinue } | Where-Object { $_.PSChildName -match $folderName })

Write-Output "--- Active install signs ($($signs.Count)) ---"
$signs | Select-Object -Unique
Write-Output "--- Remnant folders ($($folders.Count)) ---"
$folders | ForEach-Object { $_.FullName }
Write-Output "--- Task files ($($tasks.Count)) ---"
$tasks | ForEach-Object { $_.FullName }
Write-Output "--- Registry keys ($($keys.Count), reported only) ---"
$keys | ForEach-Object { $_.Name }

if ($signs.Count -gt 0) { Write-Output 'Result: Norton still appears active. Uninstall it (or use its removal tool) and restart before deleting remnants.' }
elseif ($folders.Count + $tasks.Count -gt 0) { Write-Output 'Result: no active Norton install detected. "Delete Norton remnants" can remove the folders and task files listed.' }
else { Write-Output 'Result: no Norton remnants found.' }
