<#
.SYNOPSIS
Runs the Windows System Assessment Tool (WinSAT) formal assessment for one test or all of them,
one at a time, printing "<Test> assessment: <Status> - <explanation>" after each. Writes
test-results.json (TestName, Status, Explanation), winsat-formal.log, the new DataStore XML files
and winsat-scores.txt. Needs administrator rights; run on AC power with other programs closed.
.EXAMPLE
powershell.exe -NoProfile -ExecutionPolicy Bypass -File .\Invoke-WinSatAssessment.ps1 -Test Disk
#>
[CmdletBinding()]
param(
    [string]$OutputRoot,
    [ValidateSet('All', 'CPU', 'Memory', 'Disk', 'Graphics', 'Desktop')][string]$Test = 'All',
    [string]$StopFile
)

$ErrorActionPreference = 'Stop'
$standalone = -not $OutputRoot
if ($standalone) { $OutputRoot = Join-Path ([Environment]::GetFolderPath('Desktop')) ('TechKit-WinSAT-' + (Get-Date -Format 'yyyyMMdd-HHmmss')) }
$store = Join-Path $OutputRoot 'DataStore'
New-Item -ItemType Directory -Force -Path $store | Out-Null
$log = Join-Path $OutputRoot 'winsat-formal.log'
$winsat = Join-Path $env:SystemRoot 'System32\WinSAT.exe'
# Test name, WinSAT command, and the WinSPR score element its DataStore XML carries.
$tests = [ordered]@{ CPU = 'cpuformal', 'CpuScore'; Memory = 'memformal', 'MemoryScore'; Disk = 'diskformal', 'DiskScore'; Graphics = 'graphicsformal', 'GamingScore'; Desktop = 'dwmformal', 'GraphicsScore' }
$reasons = @{ 1 = 'WinSAT reported that the assessment failed; see winsat-formal.log.'; 2 = 'Interference was detected (other activity or battery power); rerun on AC power with programs closed.'
    3 = 'WinSAT cancelled the assessment.'; 4 = 'WinSAT rejected the command line.'; 5 = 'Administrator rights are required.'; 6 = 'Another WinSAT run is already in progress.' }
$results = New-Object System.Collections.ArrayList
$stopped = $false

foreach ($name in $tests.Keys) {
    if ($Test -ne 'All' -and $Test -ne $name) { continue }
    $command, $scoreName = $tests[$name]
    if ($StopFile -and (Test-Path -LiteralPath $StopFile)) { $stopped = $true }
    if ($stopped) { [void]$results.Add([pscustomobject]@{ TestName = $name; Status = 'Not run'; Explanation = 'The assessment was stopped before this test.' }); continue }
    Write-Host "Running the $name test (winsat $command)..."
    $began = Get-Date
    $out = Join-Path $OutputRoot 'winsat-output.tmp'
    $process = Start-Process -FilePath $winsat -ArgumentList $command -NoNewWindow -PassThru -RedirectStandardOutput $out -RedirectStandardError "$out.err"
    $null = $process.Handle
    while (-not $process.WaitForExit(500)) {
        if ($StopFile -and (Test-Path -LiteralPath $StopFile)) { $stopped = $true; try { $process.Kill() } catch { }; break }
    }
    $process.WaitForExit()
    $seconds = [math]::Round(((Get-Date) - $began).TotalSeconds)
    $text = (@(Get-Content -LiteralPath $out, "$out.err" -ErrorAction SilentlyContinue) -join "`r`n")
    [IO.File]::AppendAllText($log, "=== winsat $command, $($began.ToString('yyyy-MM-dd HH:mm:ss')), exit code $($process.ExitCode) ===`r`n$text`r`n`r`n")
    Remove-Item -LiteralPath $out, "$out.err" -ErrorAction SilentlyContinue
    $xml = Get-ChildItem -LiteralPath "$env:SystemRoot\Performance\WinSAT\DataStore" -Filter *.xml -ErrorAction SilentlyContinue |
        Where-Object { $_.LastWriteTime -ge $began } | Sort-Object LastWriteTime -Descending | Select-Object -First 1
    $score = $null
    if ($xml) {
        Copy-Item -LiteralPath $xml.FullName -Destination $store -Force
        if ((Get-Content -LiteralPath $xml.FullName -Raw) -match "<$scoreName>([\d.]+)</$scoreName>") { $score = $Matches[1] }
    }
    if ($stopped) { $status = 'Cancelled'; $explanation = "Stopped by the technician after $seconds s." }
    elseif ($process.ExitCode -eq 0) {
        $status = 'Passed'
        $explanation = "Completed in $seconds s; " + $(if ($score) { "$scoreName $score (of 9.9)." } else { 'no score was recorded in the DataStore.' })
    } else {
        $status = 'Failed'
        $explanation = $reasons[[int]$process.ExitCode]
        if (-not $explanation) { $explanation = "WinSAT exit code $($process.ExitCode); see winsat-formal.log." }
    }
    [void]$results.Add([pscustomobject]@{ TestName = $name; Status = $status; Explanation = $explanation })
    Write-Host "$name assessment: $status - $explanation"
}

[IO.File]::WriteAllText((Join-Path $OutputRoot 'test-results.json'), (ConvertTo-Json -InputObject @($results) -Depth 2))
$scores = Get-CimInstance Win32_WinSAT -ErrorAction SilentlyContinue
if ($scores) {
    [IO.File]::WriteAllText((Join-Path $OutputRoot 'winsat-scores.txt'), ($scores | Format-List CPUScore, MemoryScore, DiskScore, GraphicsScore, D3DScore, WinSPRLevel, WinSATAssessmentState | Out-String).Trim())
}
foreach ($r in $results) { $line = "$($r.TestName) assessment: $($r.Status) - $($r.Explanation)"; if ($r.Status -eq 'Passed') { $line } else { "Warning: $line" } }
if ($standalone) { Start-Process explorer.exe $OutputRoot }
