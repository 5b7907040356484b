# Stops and removes the tallatro-service Windows service; -RemoveProgramData also deletes its data
# folder. Started elevated by the app (TallaTroWindowsServiceManager.TryElevatedUninstall).
param([switch]$RemoveProgramData)
$ErrorActionPreference = 'Stop'
# The window closes when the script ends; on an error it stays open until a key is pressed, so
# the message the app points to can be read. ASCII only: Windows PowerShell reads a file without
# BOM in the ANSI code page.
trap {
    Write-Host "Fehler: $_" -ForegroundColor Red
    Write-Host 'Eine Taste druecken, um das Fenster zu schliessen.'
    [void][Console]::ReadKey($true)
    exit 1
}

$name = 'tallatro-service'
if (Get-Service -Name $name -ErrorAction SilentlyContinue) {
    Stop-Service -Name $name -Force -ErrorAction SilentlyContinue
    & sc.exe delete $name | Out-Null
}
if ($RemoveProgramData) {
    # Same folder as ServiceDataPaths.BaseDir.
    $data = Join-Path $env:ProgramData 'dorvoRo\tallatro-service'
    if (Test-Path $data) { Remove-Item -Path $data -Recurse -Force }
}
