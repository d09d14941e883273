# Puts a downloaded version in place. ApplicationUpdater extracts it to "<InstallDirectory>_new",
# copies this script to the app-data folder, starts it and exits. What the script does is written
# as JSON lines to LogFile, which the next start replays into the program's log.
param(
    [Parameter(Mandatory = $true)][string]$ExecutableName,
    [Parameter(Mandatory = $true)][string]$InstallDirectory,
    [Parameter(Mandatory = $true)][string]$LogFile
)

$ErrorActionPreference = "Stop"
$InstallDirectory = $InstallDirectory.TrimEnd('\', '/')
$newDirectory = "$($InstallDirectory)_new"
$oldDirectory = "$($InstallDirectory)_old"
$executablePath = Join-Path $InstallDirectory "$ExecutableName.exe"

function Write-Log([string]$Level, [string]$Message) {
    $line = @{ Level = $Level; Message = "update.ps1: $Message" } | ConvertTo-Json -Compress
    Add-Content -Path $LogFile -Value $line
}

function Get-RunningApplication {
    # On Windows the process is named after the executable; under Mono it is mono running the exe.
    Get-Process | Where-Object {
        $_.ProcessName -eq $ExecutableName -or ($_.CommandLine -and $_.CommandLine.Contains($executablePath))
    }
}

try {
    Write-Log "Information" "waiting for $ExecutableName to exit"
    $deadline = (Get-Date).AddSeconds(60)
    while ((Get-RunningApplication) -and (Get-Date) -lt $deadline) {
        Start-Sleep -Milliseconds 500
    }
    Get-RunningApplication | Stop-Process -Force -ErrorAction SilentlyContinue

    if (Test-Path $oldDirectory) {
        Remove-Item $oldDirectory -Recurse -Force
    }
    Move-Item $InstallDirectory $oldDirectory
    Move-Item $newDirectory $InstallDirectory
    Write-Log "Information" "new version moved into $InstallDirectory, previous one kept in $oldDirectory"
}
catch {
    Write-Log "Error" "update failed: $($_.Exception.Message)"
    if (-not (Test-Path $InstallDirectory) -and (Test-Path $oldDirectory)) {
        Move-Item $oldDirectory $InstallDirectory
        Write-Log "Information" "previous version restored"
    }
}

if ($IsLinux -or $IsMacOS) {
    Start-Process -FilePath "mono" -ArgumentList "`"$executablePath`"" -WorkingDirectory $InstallDirectory
}
else {
    Start-Process -FilePath $executablePath -WorkingDirectory $InstallDirectory
}
Write-Log "Information" "started $executablePath"
