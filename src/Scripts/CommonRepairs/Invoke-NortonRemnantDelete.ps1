<#
.SYNOPSIS
Deletes orphaned Norton, Symantec, NortonLifeLock and GenDigital remnant folders and task files, only when no active Norton install is detected.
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

if ($signs.Count -gt 0) {
    Write-Output 'Stopped: Norton still appears installed, registered, running, serviced, driver-backed or scheduled:'
    $signs | Select-Object -Unique | ForEach-Object { "  $_" }
    Write-Output 'Nothing was deleted. Uninstall Norton (or use its removal tool), restart, and run this again.'
    exit 1
}

# GenDigital folders can belong to the maker's other products; keep them while one of those is installed.
$otherProducts = @('HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*', 'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*' |
    ForEach-Object { Get-ItemProperty -Path $_ -ErrorAction SilentlyContinue } | Where-Object { $_.Publisher -match 'Gen ?Digital' })
$targets = New-Object System.Collections.Generic.List[object]
foreach ($folder in $folders) {
    if ($folder.Name -match '^Gen ?Digital' -and $otherProducts.Count -gt 0) {
        Write-Output "Kept: $($folder.FullName) (installed: $(($otherProducts | ForEach-Object { $_.DisplayName }) -join ', '))"
    }
    else { $targets.Add($folder) }
}
foreach ($task in $tasks) { $targets.Add($task) }
if ($targets.Count -eq 0) {
    Write-Output 'No Norton remnant folders or task files were found. Nothing was deleted.'
    exit 0
}

$failed = 0
foreach ($target in $targets) {
    try {
        Remove-Item -LiteralPath $target.FullName -Recurse -Force -ErrorAction Stop
        Write-Output "Deleted: $($target.FullName)"
    }
    catch {
        Write-Output "Could not delete $($target.FullName): $($_.Exception.Message)"
        $failed++
    }
}
Write-Output "$($targets.Count - $failed) of $($targets.Count) remnant item(s) deleted. Registry keys were left in place."
if ($failed -gt 0) { exit 1 }
