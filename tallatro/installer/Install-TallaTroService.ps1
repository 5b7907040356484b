# Registers tallatro-service as a Windows service from a published folder and starts it.
# Started elevated by the app (TallaTroWindowsServiceManager.TryElevatedInstall).
param([Parameter(Mandatory = $true)][string]$ServiceDirectory)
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

# Must match TallaTroWindowsServiceManager.WindowsServiceName.
$name = 'tallatro-service'
$exe = Join-Path $ServiceDirectory 'tallatro-service.exe'
if (-not (Test-Path $exe)) { throw "tallatro-service.exe fehlt in $ServiceDirectory" }

if (Get-Service -Name $name -ErrorAction SilentlyContinue) {
    # Reinstall from another folder: stop it and point it at the new executable.
    Stop-Service -Name $name -Force -ErrorAction SilentlyContinue
    & sc.exe config $name binPath= "`"$exe`"" start= auto | Out-Null
} else {
    New-Service -Name $name -BinaryPathName "`"$exe`"" -DisplayName 'tallatro-service' `
        -Description 'tallatro: Kartenleser und m1member' -StartupType Automatic | Out-Null
}
# ServiceStarter may have started the same exe as a plain process; it holds the pipes the service needs.
Get-Process -Name $name -ErrorAction SilentlyContinue | Where-Object { $_.Path -eq $exe } | Stop-Process -Force
Start-Service -Name $name
