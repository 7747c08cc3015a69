<#
.SYNOPSIS
Tests each network printer port in use for DNS resolution, ping reachability and a TCP connection to its print port. Changes nothing.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$ports = @{}
Get-PrinterPort | ForEach-Object { $ports[$_.Name] = $_ }
$printers = @(Get-Printer | Sort-Object Name)
$tested = 0
foreach ($printer in $printers) {
    $port = $ports[$printer.PortName]
    if (-not $port -or -not $port.PrinterHostAddress) {
        if ($printer.PortName -like 'WSD*') { Write-Output "$($printer.Name): WSD port, no fixed address to test." }
        continue
    }
    $tested++
    $hostName = $port.PrinterHostAddress
    $number = if ($port.Protocol -eq 2) { 515 } elseif ($port.PortNumber) { $port.PortNumber } else { 9100 }
    Write-Output "$($printer.Name) -> $hostName port $number ($($port.Name))"

    $address = $null
    $reason = 'no IPv4 address'
    try { $address = [Net.Dns]::GetHostAddresses($hostName) | Where-Object { $_.AddressFamily -eq 'InterNetwork' } | Select-Object -First 1 }
    catch { $reason = $_.Exception.GetBaseException().Message }
    if (-not $address) { Write-Output "    DNS:  FAIL $reason"; continue }
    Write-Output "    DNS:  PASS $address"

    $ping = Test-Connection -ComputerName $address.IPAddressToString -Count 2 -Quiet -ErrorAction SilentlyContinue
    Write-Output ('    Ping: {0}' -f $(if ($ping) { 'PASS' } else { 'FAIL (the printer may block ping)' }))

    $client = New-Object Net.Sockets.TcpClient
    try {
        $open = $client.BeginConnect($address, $number, $null, $null).AsyncWaitHandle.WaitOne(3000) -and $client.Connected
        Write-Output ('    TCP {0}: {1}' -f $number, $(if ($open) { 'PASS' } else { 'FAIL' }))
    }
    catch { Write-Output "    TCP $number : FAIL $($_.Exception.Message)" }
    finally { $client.Close() }
}
if ($tested -eq 0) { Write-Output 'No printer uses a TCP/IP printer port.' }
