<#
.SYNOPSIS
Shows the BitLocker status of every available volume with manage-bde. Changes nothing.
#>
[CmdletBinding()]
param()

if (-not (Get-Command manage-bde.exe -ErrorAction SilentlyContinue)) {
    Write-Output 'manage-bde.exe is not available; this edition of Windows has no BitLocker management tools.'
    exit 1
}
& manage-bde.exe -status
if ($LASTEXITCODE -ne 0) {
    Write-Output "manage-bde -status failed with exit code $LASTEXITCODE."
    exit $LASTEXITCODE
}
