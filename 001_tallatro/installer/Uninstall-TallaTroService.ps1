# Stops and removes the tallatro-service Windows service; -RemoveProgramData also deletes its data
# folder. Started elevated by the app (TallaTroWindowsServiceManager.TryElevatedUninstall).
param([switch]$RemoveProgramData)
$ErrorActionPreference = 'Stop'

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
