<#
.SYNOPSIS
    Exports every .pub file on all ready fixed drives, or on one selected drive, to a PDF beside it
    through Publisher COM. Existing PDFs are skipped. Exit 1 = some paths need review, 2 = cancelled.
#>
[CmdletBinding()]
param(
    [string]$CancelFile = '',
    [string]$DriveLetter = ''
)

$converted = 0; $existing = 0; $failed = 0; $skippedPaths = 0

function Test-CancelRequested {
    return ($CancelFile -and (Test-Path -LiteralPath $CancelFile))
}

function Write-Summary {
    Write-Output "Converted: $converted. Skipped (PDF already exists): $existing. Failed: $failed. Skipped folders/files: $skippedPaths."
}

if ($DriveLetter) {
    if ($DriveLetter -notmatch '^[A-Za-z]:$') { Write-Output "Invalid drive letter '$DriveLetter'."; exit 3 }
    $drive = New-Object System.IO.DriveInfo($DriveLetter)
    if (-not $drive.IsReady) { Write-Output "Drive $DriveLetter is not ready."; exit 3 }
    $roots = @($drive.RootDirectory.FullName)
}
else {
    $roots = @([System.IO.DriveInfo]::GetDrives() | Where-Object { $_.DriveType -eq 'Fixed' -and $_.IsReady } | ForEach-Object { $_.RootDirectory.FullName })
}
if ($roots.Count -eq 0) { Write-Output 'No ready fixed drives were found.'; exit 3 }

if (Get-Process -Name MSPUB -ErrorAction SilentlyContinue) {
    Write-Output 'Publisher is open. Close Publisher (save your work first), then run this action again.'
    exit 3
}

try { $publisher = New-Object -ComObject Publisher.Application }
catch { Write-Output "Publisher could not be started through COM: $($_.Exception.Message)"; exit 3 }

$cancelled = $false
# Cloud placeholders (Offline, RecallOnOpen, RecallOnDataAccess) are not opened: they would need a download.
$cloudAttributes = 0x1000 -bor 0x40000 -bor 0x400000
$skipNames = @('$Recycle.Bin', 'System Volume Information')
try {
    foreach ($root in $roots) {
        Write-Output "Scanning $root"
        $folders = New-Object System.Collections.Generic.Stack[string]
        $folders.Push($root)
        while ($folders.Count -gt 0) {
            if (Test-CancelRequested) { $cancelled = $true; break }
            $folder = $folders.Pop()
            try {
                $files = @([System.IO.Directory]::GetFiles($folder, '*.pub') | Where-Object { [System.IO.Path]::GetExtension($_) -eq '.pub' })
                foreach ($sub in [System.IO.Directory]::GetDirectories($folder)) {
                    $info = New-Object System.IO.DirectoryInfo($sub)
                    if ($skipNames -contains $info.Name -or ($info.Attributes -band [System.IO.FileAttributes]::ReparsePoint)) { continue }
                    $folders.Push($sub)
                }
            }
            catch {
                $skippedPaths++
                Write-Output "Skipped folder (not accessible): $folder - $($_.Exception.GetBaseException().Message)"
                continue
            }
            foreach ($file in $files) {
                if (Test-CancelRequested) { $cancelled = $true; break }
                $pdf = [System.IO.Path]::ChangeExtension($file, '.pdf')
                if (Test-Path -LiteralPath $pdf) { $existing++; Write-Output "Skipped (PDF exists): $file"; continue }
                if ([int][System.IO.File]::GetAttributes($file) -band $cloudAttributes) {
                    $skippedPaths++; Write-Output "Skipped (cloud file not available locally): $file"; continue
                }
                $document = $null
                try {
                    $document = $publisher.Open($file, $true, $false)
                    $document.ExportAsFixedFormat(2, $pdf)   # 2 = pbFixedFormatTypePDF
                    if (-not (Test-Path -LiteralPath $pdf)) { throw 'Publisher reported no error but no PDF was written.' }
                    $converted++
                    Write-Output "Converted: $file -> $pdf"
                }
                catch {
                    $failed++
                    Write-Output "FAILED: $file - $($_.Exception.GetBaseException().Message)"
                    # The PDF did not exist before this export, so a partial one is ours to remove.
                    if (Test-Path -LiteralPath $pdf) { Remove-Item -LiteralPath $pdf -Force -ErrorAction SilentlyContinue }
                }
                finally {
                    if ($document) {
                        try { $document.Close() } catch { }
                        [void][System.Runtime.InteropServices.Marshal]::ReleaseComObject($document)
                    }
                }
            }
            if ($cancelled) { break }
        }
        if ($cancelled) { break }
    }
}
finally {
    # Close only the Publisher instance this script started; it is never killed.
    try { $publisher.Quit() } catch { Write-Output "Publisher did not close cleanly: $($_.Exception.Message)" }
    [void][System.Runtime.InteropServices.Marshal]::ReleaseComObject($publisher)
}

Write-Summary
if ($cancelled) { Write-Output 'Cancelled by the technician. The scan and conversion are incomplete.'; exit 2 }
if ($failed -gt 0 -or $skippedPaths -gt 0) { Write-Output 'Some files or folders need review (see the lines above).'; exit 1 }
Write-Output 'Conversion finished.'
exit 0
