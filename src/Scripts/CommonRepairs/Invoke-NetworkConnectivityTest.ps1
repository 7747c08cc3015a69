<#
.SYNOPSIS
Checks network connectivity step by step: adapter, default gateway, DNS, TCP 443 and HTTPS. Changes nothing.
#>
[CmdletBinding()]
param()

$testHost = 'www.microsoft.com'
$result = @{ Failures = 0 }
function Write-Check([string]$Name, [bool]$Passed, [string]$Detail) {
    $state = if ($Passed) { 'PASS' } else { 'FAIL' }
    Write-Output ('{0,-5} {1,-9} {2}' -f $state, $Name, $Detail)
    if (-not $Passed) { $result.Failures++ }
}

$configs = @(Get-NetIPConfiguration -ErrorAction SilentlyContinue |
    Where-Object { $_.NetAdapter -and $_.NetAdapter.Status -eq 'Up' })
Write-Check 'Adapter' ($configs.Count -gt 0) (($configs | ForEach-Object {
    "$($_.InterfaceAlias) ($($_.IPv4Address.IPAddress -join ', '))" }) -join '; ')

$gateways = @($configs | ForEach-Object { $_.IPv4DefaultGateway } | Where-Object { $_ } |
    ForEach-Object { $_.NextHop } | Select-Object -Unique)
if ($gateways.Count -eq 0) {
    Write-Check 'Gateway' $false 'No IPv4 default gateway is configured.'
}
foreach ($gateway in $gateways) {
    Write-Check 'Gateway' (Test-Connection -ComputerName $gateway -Count 2 -Quiet) "ping $gateway"
}

try {
    $addresses = @(Resolve-DnsName -Name $testHost -Type A -ErrorAction Stop |
        Where-Object { $_.IPAddress } | ForEach-Object { $_.IPAddress })
    Write-Check 'DNS' ($addresses.Count -gt 0) "$testHost -> $($addresses -join ', ')"
}
catch { Write-Check 'DNS' $false "$testHost : $($_.Exception.Message)" }

$client = New-Object System.Net.Sockets.TcpClient
try {
    $connected = $client.BeginConnect($testHost, 443, $null, $null).AsyncWaitHandle.WaitOne(5000) -and $client.Connected
    Write-Check 'TCP' $connected "$testHost port 443"
}
catch { Write-Check 'TCP' $false "$testHost port 443 : $($_.Exception.Message)" }
finally { $client.Close() }

try {
    [Net.ServicePointManager]::SecurityProtocol = [Net.ServicePointManager]::SecurityProtocol -bor [Net.SecurityProtocolType]::Tls12
    $response = Invoke-WebRequest -Uri "https://$testHost/" -Method Head -UseBasicParsing -TimeoutSec 15 -ErrorAction Stop
    Write-Check 'HTTPS' $true "https://$testHost/ returned HTTP $($response.StatusCode)"
}
catch { Write-Check 'HTTPS' $false "https://$testHost/ : $($_.Exception.Message)" }

if ($result.Failures -eq 0) { Write-Output 'All connectivity checks passed.' }
else { Write-Output "$($result.Failures) check(s) failed. The first failing step is the most likely place of the fault." }
