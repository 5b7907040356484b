# Restarts the app after a manual update (ManualUpdateRestart.PrepareAsync): signals ready, waits
# for the app to exit, waits for the updated tallatro.exe and starts it again. The app cancels
# through the "<ReadyEventName>-cancel" event when the updater reports an error.
param(
    [Parameter(Mandatory = $true)][int]$AppProcessId,
    [Parameter(Mandatory = $true)][string]$TargetVersion,
    [Parameter(Mandatory = $true)][string]$ReadyEventName)
$ErrorActionPreference = 'Stop'

$cancel = [System.Threading.EventWaitHandle]::OpenExisting("$ReadyEventName-cancel")
$ready = [System.Threading.EventWaitHandle]::OpenExisting($ReadyEventName)
$app = Get-Process -Id $AppProcessId -ErrorAction SilentlyContinue
$exe = Join-Path (Split-Path $PSScriptRoot -Parent) 'tallatro.exe'
[void]$ready.Set()
$ready.Dispose()

# The updater closes the app to replace its files.
while ($app -and -not $app.HasExited) {
    if ($cancel.WaitOne(500)) { exit 0 }
    $app.Refresh()
}

# Restart once the new version is in place; give up after 30 minutes.
$deadline = (Get-Date).AddMinutes(30)
while ((Get-Date) -lt $deadline) {
    if ($cancel.WaitOne(0)) { exit 0 }
    $version = (Get-Item $exe -ErrorAction SilentlyContinue).VersionInfo.FileVersion
    if ($version -and ([version]$version).ToString(3) -eq $TargetVersion) {
        Start-Process -FilePath $exe
        exit 0
    }
    Start-Sleep -Seconds 2
}
exit 1
