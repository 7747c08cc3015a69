<#
.SYNOPSIS
Opens the Get Help app and the Windows Troubleshoot settings page, which replace the removed legacy troubleshooters.
#>
[CmdletBinding()]
param()

$opened = 0
foreach ($target in @(@{ Name = 'Get Help'; Uri = 'ms-contact-support:' }, @{ Name = 'Troubleshoot settings'; Uri = 'ms-settings:troubleshoot' })) {
    try {
        Start-Process -FilePath $target.Uri -ErrorAction Stop
        Write-Output "Opened $($target.Name)."
        $opened++
    }
    catch {
        Write-Output "Could not open $($target.Name) ($($target.Uri)): $($_.Exception.Message)"
    }
}
if ($opened -eq 0) { exit 1 }
