<#
.SYNOPSIS
Lists the installed printer queues and printer ports. Changes nothing.
#>
[CmdletBinding()]
param()

$ErrorActionPreference = 'Stop'
$printers = @(Get-Printer | Sort-Object Name)
$ports = @(Get-PrinterPort | Sort-Object Name)

Write-Output "--- Printer queues ($($printers.Count)) ---"
foreach ($printer in $printers) {
    $flags = @()
    if ($printer.Shared) { $flags += "shared as $($printer.ShareName)" }
    if ($printer.Type -eq 'Connection') { $flags += 'connection' }
    Write-Output $printer.Name
    Write-Output "    Driver: $($printer.DriverName); Port: $($printer.PortName); Status: $($printer.PrinterStatus) $($flags -join ', ')"
}

Write-Output "--- Printer ports ($($ports.Count)) ---"
foreach ($port in $ports) {
    $detail = if ($port.PrinterHostAddress) { "$($port.PrinterHostAddress) port $($port.PortNumber)" } else { $port.Description }
    Write-Output ('{0,-40} {1}' -f $port.Name, $detail)
}
