<#
.SYNOPSIS
Samples CPU, memory, disk and network counters and per-process CPU every -IntervalSeconds for
-DurationSeconds (0 = until the stop file appears or Q is pressed), into PerformanceSamples\system.csv,
performance-counters.csv, process-cpu-delta.csv, top-*-processes.csv, power-plan.txt and
collection-summary.txt. Markers (Time,Marker rows in -MarkerFile) are listed next to the nearest sample.
.EXAMPLE
powershell.exe -NoProfile -ExecutionPolicy Bypass -File .\Collect-PerformanceEvidence.ps1 -DurationSeconds 300 -IntervalSeconds 5
#>
[CmdletBinding()]
param(
    [string]$OutputRoot,
    [ValidateRange(0, 86400)][int]$DurationSeconds = 60,
    [ValidateRange(1, 3600)][int]$IntervalSeconds = 2,
    [string]$StopFile,
    [string]$MarkerFile
)

$ErrorActionPreference = 'Stop'
$standalone = -not $OutputRoot
if ($standalone) { $OutputRoot = Join-Path ([Environment]::GetFolderPath('Desktop')) ('TechKit-Performance-' + (Get-Date -Format 'yyyyMMdd-HHmmss')) }
$dir = Join-Path $OutputRoot 'PerformanceSamples'
New-Item -ItemType Directory -Force -Path $dir | Out-Null

# Get-Counter wants counter paths in the display language, so the English names are translated
# through the Perflib name tables (index, name pairs).
$english = @{}; $local = @{}
try {
    $e = (Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Perflib\009' -Name Counter).Counter
    $l = (Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Perflib\CurrentLanguage' -Name Counter).Counter
    for ($i = 0; $i -lt $e.Count - 1; $i += 2) { if (-not $english.ContainsKey($e[$i + 1])) { $english[$e[$i + 1]] = $e[$i] } }
    for ($i = 0; $i -lt $l.Count - 1; $i += 2) { $local[$l[$i]] = $l[$i + 1] }
} catch { Write-Host "Counter names are not translated: $($_.Exception.Message)" }
function Local([string]$Name) { if ($english.ContainsKey($Name) -and $local.ContainsKey($english[$Name])) { $local[$english[$Name]] } else { $Name } }
$wanted = [ordered]@{
    CpuPercent = 'Processor', '_Total', '% Processor Time'; AvailableMB = 'Memory', '', 'Available MBytes'
    CommitPercent = 'Memory', '', '% Committed Bytes In Use'; PagesInputPerSec = 'Memory', '', 'Pages Input/sec'
    DiskIdlePercent = 'PhysicalDisk', '_Total', '% Idle Time'; DiskReadBytesPerSec = 'PhysicalDisk', '_Total', 'Disk Read Bytes/sec'
    DiskWriteBytesPerSec = 'PhysicalDisk', '_Total', 'Disk Write Bytes/sec'; ReadLatencySec = 'PhysicalDisk', '_Total', 'Avg. Disk sec/Read'
    WriteLatencySec = 'PhysicalDisk', '_Total', 'Avg. Disk sec/Write'; DiskQueue = 'PhysicalDisk', '_Total', 'Current Disk Queue Length'
    ProcessorQueue = 'System', '', 'Processor Queue Length'; NetworkBytesPerSec = 'Network Interface', '*', 'Bytes Total/sec'
}
$paths = [ordered]@{}
foreach ($key in $wanted.Keys) {
    $object, $instance, $counter = $wanted[$key]
    $paths[$key] = '\' + (Local $object) + $(if ($instance) { "($instance)" }) + '\' + (Local $counter)
}

function Snapshot { $h = @{}; foreach ($p in Get-Process) { $h[$p.Id] = @{ Name = $p.ProcessName; Cpu = [double]$p.CPU } }; $h }
$logical = [Environment]::ProcessorCount
$rows = New-Object System.Collections.ArrayList
$counterRows = New-Object System.Collections.ArrayList
$cpuTotal = @{}; $cpuPeak = @{}; $names = @{}
$previous = Snapshot; $previousTime = Get-Date
$start = $previousTime; $stopped = $false; $counterErrors = 0
$limit = if ($DurationSeconds) { "$DurationSeconds s" } else { 'until stopped' }
Write-Host "Capturing performance every $IntervalSeconds s ($limit)$(if ($standalone) { '; press Q to stop early' })..."
while ($true) {
    if ($DurationSeconds -gt 0 -and ((Get-Date) - $start).TotalSeconds -ge $DurationSeconds) { break }
    if ($StopFile -and (Test-Path -LiteralPath $StopFile)) { $stopped = $true; break }
    if (-not [Console]::IsInputRedirected -and [Console]::KeyAvailable -and [Console]::ReadKey($true).Key -eq 'Q') { $stopped = $true; break }
    $set = Get-Counter -Counter @($paths.Values) -SampleInterval $IntervalSeconds -MaxSamples 1 -ErrorAction SilentlyContinue -ErrorVariable problems
    if ($problems) { $counterErrors++ }
    if (-not $set) { Start-Sleep -Seconds $IntervalSeconds }
    $now = Get-Date; $current = Snapshot
    $elapsed = [math]::Max(0.001, ($now - $previousTime).TotalSeconds)
    $topName = ''; $topCpu = 0
    foreach ($id in $current.Keys) {
        if (-not $previous.ContainsKey($id) -or $current[$id].Name -ne $previous[$id].Name) { continue }
        $delta = [math]::Max(0.0, $current[$id].Cpu - $previous[$id].Cpu)
        $percent = 100 * $delta / $elapsed / $logical
        $cpuTotal[$id] = $cpuTotal[$id] + $delta; $names[$id] = $current[$id].Name
        if ($percent -gt $cpuPeak[$id]) { $cpuPeak[$id] = $percent }
        if ($percent -gt $topCpu) { $topCpu = $percent; $topName = $current[$id].Name }
    }
    $row = [ordered]@{ Time = $now.ToString('yyyy-MM-dd HH:mm:ss') }
    foreach ($key in $paths.Keys) {
        $pattern = $paths[$key]
        $samples = @($set.CounterSamples | Where-Object { ($_.Path -replace '^\\\\[^\\]+', '') -like $pattern })
        $row[$key] = if ($samples) { ($samples | Measure-Object CookedValue -Sum).Sum } else { $null }
        foreach ($s in $samples) { [void]$counterRows.Add([pscustomobject]@{ Time = $row.Time; Counter = $key; Instance = $s.InstanceName; Value = [math]::Round($s.CookedValue, 3) }) }
    }
    $sample = [pscustomobject]@{
        Time = $row.Time; CpuPercent = [math]::Round([double]$row.CpuPercent, 1); AvailableMB = $row.AvailableMB; CommitPercent = [math]::Round([double]$row.CommitPercent, 1)
        PagesInputPerSec = [math]::Round([double]$row.PagesInputPerSec); DiskActivePercent = $(if ($null -ne $row.DiskIdlePercent) { [math]::Round([math]::Max(0.0, 100 - $row.DiskIdlePercent), 1) })
        DiskReadMBps = [math]::Round($row.DiskReadBytesPerSec / 1MB, 2); DiskWriteMBps = [math]::Round($row.DiskWriteBytesPerSec / 1MB, 2)
        ReadLatencyMs = [math]::Round(1000 * $row.ReadLatencySec, 1); WriteLatencyMs = [math]::Round(1000 * $row.WriteLatencySec, 1); DiskQueue = $row.DiskQueue
        ProcessorQueue = $row.ProcessorQueue; NetworkMbps = [math]::Round(8 * $row.NetworkBytesPerSec / 1e6, 2); TopCpuProcess = $topName; TopCpuProcessPercent = [math]::Round($topCpu, 1)
    }
    [void]$rows.Add($sample)
    Write-Host ("Sample {0} at {1}: CPU {2}%, {3} MB available, disk {4}% active, top {5} {6}%" -f $rows.Count, $now.ToString('HH:mm:ss'), $sample.CpuPercent, $sample.AvailableMB, $sample.DiskActivePercent, $topName, $sample.TopCpuProcessPercent)
    $previous = $current; $previousTime = $now
}
$end = Get-Date
$seconds = [math]::Max(1.0, ($end - $start).TotalSeconds)

$rows | Export-Csv -LiteralPath (Join-Path $dir 'system.csv') -NoTypeInformation -Encoding UTF8
$counterRows | Export-Csv -LiteralPath (Join-Path $dir 'performance-counters.csv') -NoTypeInformation -Encoding UTF8
$delta = @($cpuTotal.Keys | ForEach-Object { [pscustomobject]@{ Name = $names[$_]; Id = $_; CpuSeconds = [math]::Round($cpuTotal[$_], 2)
            AverageCpuPercent = [math]::Round(100 * $cpuTotal[$_] / $seconds / $logical, 2); PeakCpuPercent = [math]::Round($cpuPeak[$_], 1) } } |
    Where-Object CpuSeconds -gt 0 | Sort-Object CpuSeconds -Descending | Select-Object -First 60)
$delta | Export-Csv -LiteralPath (Join-Path $dir 'process-cpu-delta.csv') -NoTypeInformation -Encoding UTF8
$processes = @(Get-Process)
$processes | Sort-Object CPU -Descending | Select-Object -First 25 Name, Id, @{ n = 'CpuSeconds'; e = { [math]::Round($_.CPU, 1) } }, StartTime, Path |
    Export-Csv -LiteralPath (Join-Path $dir 'top-cpu-processes.csv') -NoTypeInformation -Encoding UTF8
$processes | Sort-Object WorkingSet64 -Descending | Select-Object -First 25 Name, Id, @{ n = 'WorkingSetMB'; e = { [math]::Round($_.WorkingSet64 / 1MB) } },
    @{ n = 'PeakWorkingSetMB'; e = { [math]::Round($_.PeakWorkingSet64 / 1MB) } }, @{ n = 'PrivateMB'; e = { [math]::Round($_.PrivateMemorySize64 / 1MB) } } |
    Export-Csv -LiteralPath (Join-Path $dir 'top-memory-processes.csv') -NoTypeInformation -Encoding UTF8
$processes | Sort-Object PrivateMemorySize64 -Descending | Select-Object -First 25 Name, Id, @{ n = 'PrivateMB'; e = { [math]::Round($_.PrivateMemorySize64 / 1MB) } },
    @{ n = 'WorkingSetMB'; e = { [math]::Round($_.WorkingSet64 / 1MB) } }, HandleCount |
    Export-Csv -LiteralPath (Join-Path $dir 'top-private-memory-processes.csv') -NoTypeInformation -Encoding UTF8
[IO.File]::WriteAllText((Join-Path $dir 'process-memory-guide.txt'), @'
WorkingSetMB: memory the process currently holds in RAM, including shared pages; Windows trims it under pressure.
PrivateMB: memory committed to the process alone (private bytes). Steady growth across captures suggests a leak.
PeakWorkingSetMB: the largest working set since the process started.
Commit near 100% (system.csv CommitPercent) or low AvailableMB with high PagesInputPerSec means memory pressure and paging.
'@)
$ErrorActionPreference = 'Continue'
$power = @((& "$env:SystemRoot\System32\powercfg.exe" /getactivescheme 2>&1) | ForEach-Object { "$_" })
$ErrorActionPreference = 'Stop'
foreach ($b in @(Get-CimInstance Win32_Battery)) { $power += "Battery: $($b.EstimatedChargeRemaining)% charge, status $($b.BatteryStatus) (2 = on AC power)" }
[IO.File]::WriteAllText((Join-Path $dir 'power-plan.txt'), ($power -join "`r`n"))

function Stat([string]$Name, [string]$Label, [string]$Unit) {
    $values = @($rows | ForEach-Object { $_.$Name } | Where-Object { $null -ne $_ })
    if (-not $values) { return "${Label}: no samples" }
    $m = $values | Measure-Object -Average -Maximum -Minimum
    '{0}: average {1:N1}{3}, peak {2:N1}{3}, lowest {4:N1}{3}' -f $Label, $m.Average, $m.Maximum, $Unit, $m.Minimum
}
$summary = @(
    "Capture: $($start.ToString('yyyy-MM-dd HH:mm:ss')) to $($end.ToString('HH:mm:ss')), $($rows.Count) samples every $IntervalSeconds s ($limit)$(if ($stopped) { '; stopped by the technician' })."
    "Logical processors: $logical. Counter read problems: $counterErrors."
    (Stat 'CpuPercent' 'CPU' '%'); (Stat 'AvailableMB' 'Available memory' ' MB'); (Stat 'CommitPercent' 'Commit' '%'); (Stat 'PagesInputPerSec' 'Pages input' '/s')
    (Stat 'DiskActivePercent' 'Disk active' '%'); (Stat 'ReadLatencyMs' 'Read latency' ' ms'); (Stat 'WriteLatencyMs' 'Write latency' ' ms'); (Stat 'DiskQueue' 'Disk queue' '')
    (Stat 'NetworkMbps' 'Network' ' Mbps')
    'Most CPU during the capture: ' + (($delta | Select-Object -First 5 | ForEach-Object { "$($_.Name) avg $($_.AverageCpuPercent)% peak $($_.PeakCpuPercent)%" }) -join '; ')
    $power[0]
)
if ($MarkerFile -and (Test-Path -LiteralPath $MarkerFile)) {
    foreach ($m in Import-Csv -LiteralPath $MarkerFile) {
        $at = [DateTimeOffset]::Parse($m.Time, [Globalization.CultureInfo]::InvariantCulture).LocalDateTime
        $near = $rows | Sort-Object { [math]::Abs(([datetime]::ParseExact($_.Time, 'yyyy-MM-dd HH:mm:ss', $null) - $at).TotalSeconds) } | Select-Object -First 1
        $summary += "Marker $($at.ToString('HH:mm:ss')) '$($m.Marker)'$(if ($near) { ": nearest sample $($near.Time) CPU $($near.CpuPercent)%, $($near.AvailableMB) MB available, disk $($near.DiskActivePercent)% active, top $($near.TopCpuProcess)" })"
    }
}
[IO.File]::WriteAllText((Join-Path $dir 'collection-summary.txt'), ($summary -join "`r`n"))
$summary
if ($stopped -and $DurationSeconds -gt 0) { 'Warning: the capture was stopped before the requested duration.' }
if ($standalone) { Start-Process explorer.exe $OutputRoot }
