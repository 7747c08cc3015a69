<#
.SYNOPSIS
Highlights printer queues on WSD ports, missing ports, hostnames that do not resolve, unusual port numbers and likely stale printer paths. Changes nothing.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$ports = @{}
Get-PrinterPort | ForEach-Object { $ports[$_.Name] = $_ }
$issues = 0
foreach ($printer in (Get-Printer | Sort-Object Name)) {
    $notes = New-Object System.Collections.Generic.List[string]
    $port = $ports[$printer.PortName]
    if ($printer.Type -eq 'Connection') {
        $server = ($printer.Name -replace '^\\\\', '') -replace '\\.*$', ''
        try { [void][Net.Dns]::GetHostAddresses($server) }
        catch { $notes.Add("Shared printer path: server '$server' does not resolve; the connection is likely stale.") }
    }
    elseif (-not $port) {
        $notes.Add("Port '$($printer.PortName)' does not exist; the queue cannot print.")
    }
    elseif ($printer.PortName -like 'WSD*' -or $port.Description -like '*WSD*') {
        $notes.Add('WSD port: the printer is found by discovery and can be lost when its address changes. A Standard TCP/IP port to a reserved address is more reliable.')
    }
    elseif ($port.PrinterHostAddress) {
        $hostName = $port.PrinterHostAddress
        $address = $null
        try { $address = [Net.Dns]::GetHostAddresses($hostName) | Where-Object { $_.AddressFamily -eq 'InterNetwork' } | Select-Object -First 1 }
        catch { }
        if (-not $address) { $notes.Add("Host '$hostName' does not resolve to an IPv4 address.") }
        $expected = if ($port.Protocol -eq 2) { @(515) } else { @(9100, 9101, 9102, 9103, 631) }
        if ($port.Protocol -ne 2 -and $port.PortNumber -and $expected -notcontains [int]$port.PortNumber) {
            $notes.Add("Unusual print port $($port.PortNumber) (RAW printing normally uses 9100).")
        }
        $nameIp = [regex]::Match($port.Name, '\d{1,3}(\.\d{1,3}){3}').Value
        if ($nameIp -and $nameIp -ne $hostName -and $address -and $nameIp -ne $address.IPAddressToString) {
            $notes.Add("Port name says $nameIp but the port points to $hostName; the queue may be using a stale address.")
        }
        if ($address -and -not (Test-Connection -ComputerName $address.IPAddressToString -Count 1 -Quiet -ErrorAction SilentlyContinue)) {
            $client = New-Object Net.Sockets.TcpClient
            try { $open = $client.BeginConnect($address, [int]$(if ($port.Protocol -eq 2) { 515 } else { $port.PortNumber }), $null, $null).AsyncWaitHandle.WaitOne(3000) -and $client.Connected }
            catch { $open = $false }
            finally { $client.Close() }
            if (-not $open) { $notes.Add("$hostName answers neither ping nor the print port; the printer is off or the path is stale.") }
        }
    }
    $target = if ($port.PrinterHostAddress) { "$($port.PrinterHostAddress):$($port.PortNumber)" } else { $printer.PortName }
    if ($notes.Count -eq 0) { Write-Output "OK     $($printer.Name) -> $target"; continue }
    $issues++
    Write-Output "CHECK  $($printer.Name) -> $target"
    $notes | ForEach-Object { "       $_" }
}
Write-Output "$issues printer queue(s) need checking."
