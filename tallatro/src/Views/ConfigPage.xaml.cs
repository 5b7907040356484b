/*
 * Settings page that talks to the background service over the named pipe "tallatro-service" and
 * drives three sections: the RFID UID debounce time, the Direct.Connect connection settings, and
 * the m1member coupling, plus management of the Windows service itself. Values are read with
 * "getConfig" on load and written back through separate pipe calls. The coupling state is kept in
 * the private flags and redrawn by UpdateRegistrationUI. The Windows-service section combines two
 * probes: whether the pipe answers "getStatus", and what the service control manager reports.
 * Install, uninstall, start and stop launch elevated actions and then poll until the manager shows
 * the expected state or a timeout passes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Globalization;
using System.ServiceProcess;
using System.Threading.Tasks;
using tallatro.Controls;
using tallatro.Helpers;
using tallatro.Services;
using Windows.System;
using tallatro.Models;

namespace tallatro.Views;

public sealed partial class ConfigPage : Page, IRefreshOnWindowActivated
{
    /// <summary>
    /// True from SetRegistering(true) until the finally block of Register_Click; while set,
    /// window-activation refreshes are skipped and the register button stays disabled.
    /// </summary>
    private bool _isRegistering;
    /// <summary>
    /// Set around programmatic writes to UidDebounceSecondsBox so the ValueChanged handler returns
    /// early instead of saving the value it just received.
    /// </summary>
    private bool _isLoadingValues;
    /// <summary>
    /// Coupled and online: credentials are present and the service reports the m1member connection
    /// as online. Both conditions must hold.
    /// </summary>
    private bool _isRegistered;
    private bool _hasM1MemberCredentials;
    private bool _m1MemberConnectionOnline;
    private string? _lastHeartbeatSentUtc;
    /// <summary>
    /// Null means the manager reported no registered service; any value means the service is
    /// installed in some state.
    /// </summary>
    private ServiceControllerStatus? _windowsServiceStatus;
    private string? _windowsServicePublishDir;
    private bool _windowsServiceInstallScriptOk;
    /// <summary>
    /// Set by the start and stop handlers for their whole run, so each UpdateWindowsServiceUi call
    /// made while polling keeps both buttons disabled.
    /// </summary>
    private bool _windowsServiceActionRunning;
    /// <summary>
    /// True when the last "getStatus" pipe call returned a non-null result; this counts as "the
    /// service is actually answering", independent of what the manager reports.
    /// </summary>
    private bool _pipeReachable;

    /// <summary>
    /// Only tested for null to decide whether the start and stop buttons may be shown.
    /// </summary>
    private ServiceStarter? _serviceStarter => App.CurrentApp?.ServiceStarter;
    private readonly NamedPipesClient _namedPipesClient = new NamedPipesClient("tallatro-service");
    private string _registeredClientId = "";
    /// <summary>
    /// Last debounce value loaded from or saved to the service; 3.0 is used when the config has
    /// none. A new value is sent only if it differs from this.
    /// </summary>
    private double _currentUidDebounceSeconds = 3.0;

    public ConfigPage()
    {
        InitializeComponent();
        Loaded += ConfigPage_Loaded;
    }

    /// <summary>
    /// Skipped during a registration so the refresh cannot overwrite state that Register_Click is
    /// setting. A failed config read is ignored here, but the service section is still refreshed.
    /// </summary>
    public async Task RefreshAfterWindowActivatedAsync()
    {
        if (_isRegistering)
            return;
        try
        {
            await RefreshM1MemberConnectionStateAsync();
        }
        catch
        {
            // Nicht aufdrängen — Nutzer kann Einstellungsseite neu öffnen.
        }

        await RefreshWindowsServiceSectionAsync();
    }

    /// <summary>
    /// async void event handler, so everything that can fail is caught here. Any error while
    /// reading or applying the config appears in the info bar, and the Windows-service section is
    /// refreshed in either case.
    /// </summary>
    private async void ConfigPage_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var config = await _namedPipesClient.CallAsync<ServiceConfigView>("getConfig");
            // When the config is null, every coupling flag ends up false or empty, so the page
            // shows "nicht gekoppelt".
            _registeredClientId = config?.M1Member.ClientId ?? "";
            _hasM1MemberCredentials = config != null
                && !string.IsNullOrWhiteSpace(config.M1Member.ClientId)
                && config.M1Member.ClientSecretSet;
            _m1MemberConnectionOnline = config?.M1Member.ConnectionOnline ?? false;
            _lastHeartbeatSentUtc = config?.M1Member.LastHeartbeatSentUtc;
            _isRegistered = _hasM1MemberCredentials && _m1MemberConnectionOnline;
            _currentUidDebounceSeconds = config?.Rfid.UidDebounceSeconds ?? 3.0;
            // The flag is set around the assignment so UidDebounceSeconds_ValueChanged does not
            // send the value just loaded straight back to the service.
            _isLoadingValues = true;
            UidDebounceSecondsBox.Value = _currentUidDebounceSeconds;
            _isLoadingValues = false;

            // Defaults used when no config arrives: enabled, host "localhost", port 8238 and a
            // client name built from the machine name, for example "tallatro-PC01".
            DirectConnectEnabledCheckBox.IsChecked = config?.DirectConnect.Enabled ?? true;
            DirectConnectHostTextBox.Text = config?.DirectConnect.Host ?? "localhost";
            DirectConnectPortTextBox.Text = (config?.DirectConnect.Port ?? 8238).ToString(CultureInfo.InvariantCulture);
            DirectConnectClientNameTextBox.Text = config?.DirectConnect.ClientName ?? $"tallatro-{Environment.MachineName}";
            // The stored password is never sent to the page; only the PasswordSet flag chooses
            // which hint text is shown.
            DirectConnectPasswordStatusText.Text = config?.DirectConnect.PasswordSet == true
                ? "Passwort ist gespeichert. Zum Ändern ein neues Passwort eintragen."
                : "Kein Passwort gespeichert. Ohne Eingabe wird der Standard „GAT“ verwendet.";
            UpdateRegistrationUI(_isRegistered);
        }
        catch (Exception ex)
        {
            ShowInfo(InfoBarSeverity.Error, "Einstellungen konnten nicht geladen werden", ex.Message);
        }

        await RefreshWindowsServiceSectionAsync();
    }

    /// <summary>
    /// Fires for user edits and programmatic changes alike; the loading flag tells the two apart.
    /// </summary>
    private async void UidDebounceSeconds_ValueChanged(
        NumberBox sender,
        NumberBoxValueChangedEventArgs args)
    {
        if (_isLoadingValues)
        {
            return;
        }

        await SaveUidDebounceSecondsIfChangedAsync();
    }

    private async void DirectConnectSave_Click(object sender, RoutedEventArgs e)
    {
        await SaveDirectConnectSettingsAsync();
    }

    /// <summary>
    /// Normalises the box value and then saves it. An empty box (NaN) falls back to the last saved
    /// value, and anything else is clamped to 0.5–30 seconds. For example, 45 becomes 30 and 0.2
    /// becomes 0.5, and the box is rewritten to show the clamped value.
    /// </summary>
    private async Task SaveUidDebounceSecondsIfChangedAsync()
    {
        var value = UidDebounceSecondsBox.Value;
        var normalized = double.IsNaN(value)
            ? _currentUidDebounceSeconds
            : Math.Clamp(value, 0.5, 30.0);

        // Writing the box back raises ValueChanged again, so the loading flag suppresses that
        // second save.
        if (double.IsNaN(value) || Math.Abs(normalized - value) > 0.0001)
        {
            _isLoadingValues = true;
            UidDebounceSecondsBox.Value = normalized;
            _isLoadingValues = false;
        }

        // No call is made when the value matches the current one within 0.001. For example, typing
        // 3 when 3.0 is stored does nothing.
        if (Math.Abs(normalized - _currentUidDebounceSeconds) < 0.001)
        {
            return;
        }

        try
        {
            await _namedPipesClient.CallAsync<object>("setRfidSettings", new Dictionary<string, object>
            {
                ["uidDebounceSeconds"] = normalized
            });
            // Updated only after the call succeeds, so a failed save keeps the old baseline and
            // the next change is compared against it.
            _currentUidDebounceSeconds = normalized;
        }
        catch (Exception ex)
        {
            ShowInfo(InfoBarSeverity.Error, "Sperrzeit nicht gespeichert", ex.Message);
        }
    }

    /// <summary>
    /// Validates and sends the Direct.Connect form. An empty host falls back to "localhost" and an
    /// empty client name to the machine-based default. A port that is not an integer in 1–65535
    /// stops the save with an error, so "0", "70000" and "abc" are all rejected.
    /// </summary>
    private async Task SaveDirectConnectSettingsAsync()
    {
        var host = (DirectConnectHostTextBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(host))
        {
            host = "localhost";
        }

        if (!int.TryParse((DirectConnectPortTextBox.Text ?? "").Trim(), out var port) || port <= 0 || port > 65535)
        {
            ShowInfo(InfoBarSeverity.Error, "Direct.Connect", "Bitte geben Sie einen gültigen Port ein.");
            return;
        }

        var clientName = (DirectConnectClientNameTextBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(clientName))
        {
            clientName = $"tallatro-{Environment.MachineName}";
        }

        var payload = new Dictionary<string, object?>
        {
            ["enabled"] = DirectConnectEnabledCheckBox.IsChecked == true,
            ["host"] = host,
            ["port"] = port,
            ["clientName"] = clientName
        };

        // The password key is added only when something was typed, so saving other fields leaves
        // the stored password as it is.
        if (!string.IsNullOrWhiteSpace(DirectConnectPasswordBox.Password))
        {
            payload["password"] = DirectConnectPasswordBox.Password;
        }

        try
        {
            await _namedPipesClient.CallAsync<object>("setDirectConnectSettings", payload);
            // The box is cleared after a successful save so the entered password does not stay on
            // the page.
            DirectConnectPasswordBox.Password = "";
            DirectConnectPasswordStatusText.Text = "Direct.Connect-Einstellungen gespeichert.";
            ShowInfo(InfoBarSeverity.Success, "Direct.Connect", "Einstellungen gespeichert.");
        }
        catch (Exception ex)
        {
            ShowInfo(InfoBarSeverity.Error, "Direct.Connect", ex.Message);
        }
    }

    /// <summary>
    /// Gathers the pipe status and the manager status, then redraws the section. Any exception from
    /// the pipe call counts as "not reachable".
    /// </summary>
    private async Task RefreshWindowsServiceSectionAsync()
    {
        ServicePipeStatusDto? pipeDto = null;
        try
        {
            pipeDto = await _namedPipesClient.CallAsync<ServicePipeStatusDto>("getStatus");
        }
        catch
        {
            pipeDto = null;
        }

        ServiceControllerStatus? st = null;
        string? pub = null;
        bool scriptOk = false;
        // The manager query and the file-system lookups run on a worker thread. Results are kept
        // in locals and copied to the fields after the await, back on the UI context that
        // UpdateWindowsServiceUi needs.
        await Task.Run(() =>
        {
            st = TallaTroWindowsServiceManager.TryGetRegisteredStatus();
            pub = TallaTroWindowsServiceManager.FindServicePublishDirectory();
            scriptOk = TallaTroWindowsServiceManager.ResolveInstallScriptPath() != null;
        });

        _pipeReachable = pipeDto is not null;
        _windowsServiceStatus = st;
        _windowsServicePublishDir = pub;
        _windowsServiceInstallScriptOk = scriptOk;
        UpdateWindowsServiceUi();
    }

    /// <summary>SCM-Abfragen ohne Administrator-Rechte funktionieren; ohne Polling bemerkt die UI
    /// einen erfolgreichen Start/Stop-Vorgang im zweiten Verwaltungsfenster nicht.</summary>
    private async Task PollWindowsServiceScmAsync(
        Func<ServiceControllerStatus?, bool> satisfied,
        TimeSpan timeout,
        TimeSpan interval)
    {
        // Each pass refreshes the fields first and then tests the predicate against the fresh
        // _windowsServiceStatus. With a 120 s timeout and a 1 s interval, this means about 120
        // passes at most, plus the time each refresh takes.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.Elapsed < timeout)
        {
            await RefreshWindowsServiceSectionAsync();
            if (satisfied(_windowsServiceStatus))
            {
                return;
            }

            await Task.Delay(interval);
        }

        // One last refresh after the timeout so callers checking _windowsServiceStatus see the
        // current state, not the one from the last pass.
        await RefreshWindowsServiceSectionAsync();
    }

    /// <summary>
    /// Recomputes the status text, the icon and which of the four buttons are shown and enabled,
    /// using only the cached fields.
    /// </summary>
    private void UpdateWindowsServiceUi()
    {
        var status = _windowsServiceStatus;
        var publishDir = _windowsServicePublishDir;
        var scriptResolved = _windowsServiceInstallScriptOk;

        WindowsServiceStatusText.Text = TallaTroServiceStatusFormatter.FormatSettingsWindowsServiceStatus(
            _pipeReachable,
            status);

        // Shows the green state when the pipe answers and the manager reports either Running or no
        // registered service. A running service whose pipe is silent shows the warning state.
        var ok = _pipeReachable && (!status.HasValue || status.Value == ServiceControllerStatus.Running);
        WindowsServiceStatusIcon.Glyph = ok ? DeviceStatusPresenter.ReadyGlyph : DeviceStatusPresenter.WarningGlyph;
        WindowsServiceStatusIcon.Foreground = ok ? StatusBrushes.Success : StatusBrushes.Caution;

        var installed = status.HasValue;
        var starter = _serviceStarter;

        // The install button needs three things: no service registered, a publish folder
        // containing the service executable, and a resolvable install script.
        ShowWhen(WindowsServiceInstallButton, !installed && !string.IsNullOrEmpty(publishDir) && scriptResolved);
        ShowWhen(WindowsServiceStartButton, installed && starter != null && IsWindowsServiceStartAllowed(status, _pipeReachable));
        ShowWhen(WindowsServiceStopButton, starter != null && IsWindowsServiceStopAllowed(status, _pipeReachable));
        // While a start or stop is polling, each refresh keeps both buttons disabled.
        WindowsServiceStartButton.IsEnabled &= !_windowsServiceActionRunning;
        WindowsServiceStopButton.IsEnabled &= !_windowsServiceActionRunning;
        // Uninstall is offered only when the service is registered but the pipe does not answer,
        // meaning it is not running.
        ShowWhen(WindowsServiceUninstallButton, installed && !_pipeReachable);
    }

    /// <summary>
    /// A hidden button is also disabled, so it cannot be triggered while collapsed.
    /// </summary>
    private static void ShowWhen(Button button, bool visible)
    {
        button.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        button.IsEnabled = visible;
    }

    /// <summary>
    /// Start is allowed only when the pipe is silent. Running and Paused are included too, so a
    /// registered service that does not answer the pipe can still be started. A null status returns
    /// true here, but the caller also requires the service to be installed.
    /// </summary>
    private static bool IsWindowsServiceStartAllowed(ServiceControllerStatus? status, bool pipeReachable)
    {
        if (pipeReachable)
        {
            return false;
        }

        if (!status.HasValue)
        {
            return true;
        }

        return status.Value == ServiceControllerStatus.Stopped ||
               status.Value == ServiceControllerStatus.Running ||
               status.Value == ServiceControllerStatus.Paused;
    }

    /// <summary>
    /// Stop is allowed only when the pipe answers, and not while the manager already reports
    /// Stopped or StopPending. When there is no manager entry, a reachable pipe is enough.
    /// </summary>
    private static bool IsWindowsServiceStopAllowed(ServiceControllerStatus? status, bool pipeReachable)
    {
        if (!pipeReachable)
        {
            return false;
        }

        if (!status.HasValue)
        {
            return true;
        }

        return status.Value != ServiceControllerStatus.Stopped &&
               status.Value != ServiceControllerStatus.StopPending;
    }

    private async void WindowsServiceInstall_Click(object sender, RoutedEventArgs e)
    {
        // The publish folder is looked up again at click time rather than taken from the cached
        // field, so files changed since the last refresh are taken into account.
        var publishDir = TallaTroWindowsServiceManager.FindServicePublishDirectory();
        if (string.IsNullOrEmpty(publishDir))
        {
            ShowInfo(
                InfoBarSeverity.Warning,
                "Installation",
                "tallatro-service.exe fehlt im Bundle-Ordner „Service“.");
            return;
        }

        // Returns false when the elevated launch fails, for example when the UAC prompt is
        // declined. A null error text falls back to the generic sign-in message.
        if (!TallaTroWindowsServiceManager.TryElevatedInstall(publishDir, out var launchErr))
        {
            ShowInfo(InfoBarSeverity.Error, "Installation", launchErr ?? "Administrator-Anmeldung fehlgeschlagen.");
            return;
        }

        ShowInfo(
            InfoBarSeverity.Informational,
            "Installation",
            "Bitte die UAC-Abfrage bestätigen und das Skript im neuen Fenster zu Ende laufen lassen. Der Status wird hier automatisch aktualisiert …");

        // Polls until the manager reports any state at all, which is when the service becomes
        // registered.
        await PollWindowsServiceScmAsync(
            st => st.HasValue,
            timeout: TimeSpan.FromSeconds(120),
            interval: TimeSpan.FromSeconds(1));

        // Polling has refreshed the fields, so this reads the final state after either success or
        // timeout.
        if (_windowsServiceStatus.HasValue)
        {
            ShowInfo(InfoBarSeverity.Success, "Installation", "Der Dienst ist installiert.");
        }
        else
        {
            ShowInfo(
                InfoBarSeverity.Warning,
                "Installation",
                "Der Dienst wurde nicht installiert. Die Fehlermeldung steht im Fenster des Installationsskripts.");
        }
    }

    /// <summary>
    /// Uninstall needs confirmation, and the default button is Cancel so pressing Enter does not
    /// remove the service.
    /// </summary>
    private async void WindowsServiceUninstall_Click(object sender, RoutedEventArgs e)
    {
        var confirm = new ContentDialog
        {
            Title = "Dienst deinstallieren",
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        Text =
                            "Der Dienst wird aus dem Dienst-Manager entfernt. App-Dateien, Geräte und tallatro-Kopplung bleiben erhalten.",
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            },
            PrimaryButtonText = "deinstallieren",
            SecondaryButtonText = "abbrechen",
            DefaultButton = ContentDialogButton.Secondary,
            XamlRoot = XamlRoot
        };

        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        if (!TallaTroWindowsServiceManager.TryElevatedUninstall(false, out var launchErr))
        {
            ShowInfo(InfoBarSeverity.Error, "Deinstallation", launchErr ?? "Administrator-Anmeldung fehlgeschlagen.");
            return;
        }

        ShowInfo(
            InfoBarSeverity.Informational,
            "Deinstallation",
            "UAC bestätigen, Skript ausführen …");

        // Done when the manager no longer reports the service at all.
        await PollWindowsServiceScmAsync(
            st => !st.HasValue,
            timeout: TimeSpan.FromSeconds(120),
            interval: TimeSpan.FromSeconds(1));

        if (!_windowsServiceStatus.HasValue)
        {
            ShowInfo(
                InfoBarSeverity.Success,
                "Deinstallation",
                "Dienst entfernt.");
        }
        else
        {
            ShowInfo(
                InfoBarSeverity.Warning,
                "Deinstallation",
                "Der Dienst ist noch installiert. Die Fehlermeldung steht im Fenster des Skripts.");
        }
    }

    /// <summary>
    /// The flag is set before anything else so the refreshes made while polling keep both buttons
    /// disabled. The finally block always restores the label, clears the flag and redraws, even on
    /// early return or error.
    /// </summary>
    private async void WindowsServiceStart_Click(object sender, RoutedEventArgs e)
    {
        _windowsServiceActionRunning = true;
        if (WindowsServiceStartButton != null)
        {
            WindowsServiceStartButton.IsEnabled = false;
            WindowsServiceStartButton.Content = "wird gestartet …";
        }

        try
        {
            if (!TallaTroWindowsServiceManager.TryElevatedStartService(out var err))
            {
                ShowInfo(
                    InfoBarSeverity.Error,
                    "Dienst starten",
                    err ?? "Administrator-Anmeldung fehlgeschlagen.");
                return;
            }

            ShowInfo(
                InfoBarSeverity.Informational,
                "Dienst starten",
                "UAC bestätigen. Der Status wird automatisch aktualisiert.");

            // Waits up to 60 seconds, checking every second, for the manager to report Running.
            await PollWindowsServiceScmAsync(
                st => st == ServiceControllerStatus.Running,
                timeout: TimeSpan.FromSeconds(60),
                interval: TimeSpan.FromSeconds(1));

            if (_windowsServiceStatus == ServiceControllerStatus.Running)
            {
                ShowInfo(InfoBarSeverity.Success, "Dienst starten", "Dienst läuft.");
                return;
            }

            ShowInfo(
                InfoBarSeverity.Warning,
                "Dienst starten",
                "Dienst wurde nicht gestartet.");
        }
        catch (Exception ex)
        {
            ShowInfo(InfoBarSeverity.Error, "Dienst starten", ex.Message);
        }
        finally
        {
            if (WindowsServiceStartButton != null)
            {
                WindowsServiceStartButton.Content = "starten";
            }

            _windowsServiceActionRunning = false;
            UpdateWindowsServiceUi();
        }
    }

    /// <summary>
    /// Works like the start handler, but both buttons are disabled right away because only the stop
    /// path touches the start button here.
    /// </summary>
    private async void WindowsServiceStop_Click(object sender, RoutedEventArgs e)
    {
        _windowsServiceActionRunning = true;
        if (WindowsServiceStopButton != null)
        {
            WindowsServiceStopButton.IsEnabled = false;
            WindowsServiceStopButton.Content = "wird gestoppt …";
        }

        if (WindowsServiceStartButton != null)
        {
            WindowsServiceStartButton.IsEnabled = false;
        }

        try
        {
            if (!TallaTroWindowsServiceManager.TryElevatedStopService(out var err))
            {
                ShowInfo(
                    InfoBarSeverity.Error,
                    "Dienst stoppen",
                    err ?? "Administrator-Anmeldung fehlgeschlagen.");
                return;
            }

            ShowInfo(
                InfoBarSeverity.Informational,
                "Dienst stoppen",
                "UAC bestätigen. Der Status wird automatisch aktualisiert.");

            await PollWindowsServiceScmAsync(
                st => st == ServiceControllerStatus.Stopped,
                timeout: TimeSpan.FromSeconds(60),
                interval: TimeSpan.FromSeconds(1));

            if (_windowsServiceStatus == ServiceControllerStatus.Stopped)
            {
                ShowInfo(InfoBarSeverity.Success, "Dienst stoppen", "Dienst gestoppt.");
                return;
            }

            ShowInfo(
                InfoBarSeverity.Warning,
                "Dienst stoppen",
                "Dienst wurde nicht gestoppt.");
        }
        catch (Exception ex)
        {
            ShowInfo(InfoBarSeverity.Error, "Dienst stoppen", ex.Message);
        }
        finally
        {
            if (WindowsServiceStopButton != null)
            {
                WindowsServiceStopButton.Content = "stoppen";
            }

            _windowsServiceActionRunning = false;
            UpdateWindowsServiceUi();
        }
    }

    /// <summary>
    /// Chooses the coupling view from the flags. The input panel is hidden only when fully
    /// registered, while the disconnect button follows stored credentials alone, so a coupled but
    /// offline workstation sees both at once.
    /// </summary>
    private void UpdateRegistrationUI(bool isRegistered)
    {
        if (RegisterInputPanel != null)
        {
            RegisterInputPanel.Visibility = isRegistered ? Visibility.Collapsed : Visibility.Visible;
        }

        if (DisconnectButton != null)
        {
            DisconnectButton.Visibility = _hasM1MemberCredentials
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        // Bei erfolgreicher Registrierung Code-Feld leeren (Sicherheit)
        if (isRegistered && RegistrationCodeTextBox != null)
        {
            RegistrationCodeTextBox.Text = "";
        }

        UpdateRegisterState();

        if (CouplingStatusText != null && CouplingStatusIcon != null)
        {
            if (isRegistered)
            {
                CouplingStatusText.Text = "gekoppelt und verbunden";
                CouplingStatusIcon.Glyph = DeviceStatusPresenter.ReadyGlyph;
                CouplingStatusIcon.Foreground = StatusBrushes.Success;
            }
            else if (_hasM1MemberCredentials)
            {
                // Reached only when credentials exist but the connection is not online, so the
                // summary shows the offline wording.
                CouplingStatusText.Text = $"gekoppelt, aber {FormatConnectionSummary()}";
                CouplingStatusIcon.Glyph = DeviceStatusPresenter.WarningGlyph;
                CouplingStatusIcon.Foreground = StatusBrushes.Caution;
            }
            else
            {
                CouplingStatusText.Text = "nicht gekoppelt";
                CouplingStatusIcon.Glyph = DeviceStatusPresenter.WarningGlyph;
                CouplingStatusIcon.Foreground = StatusBrushes.Caution;
            }
        }
    }

    /// <summary>
    /// Same field mapping as the load and registration paths: re-reads the config from the service
    /// and redraws the coupling section. Pipe errors propagate to the caller.
    /// </summary>
    private async Task RefreshM1MemberConnectionStateAsync()
    {
        var config = await _namedPipesClient.CallAsync<ServiceConfigView>("getConfig");
        _registeredClientId = config?.M1Member.ClientId ?? "";
        _hasM1MemberCredentials = config != null
            && !string.IsNullOrWhiteSpace(config.M1Member.ClientId)
            && config.M1Member.ClientSecretSet;
        _m1MemberConnectionOnline = config?.M1Member.ConnectionOnline ?? false;
        _lastHeartbeatSentUtc = config?.M1Member.LastHeartbeatSentUtc;
        _isRegistered = _hasM1MemberCredentials && _m1MemberConnectionOnline;
        UpdateRegistrationUI(_isRegistered);
    }

    /// <summary>
    /// An unparsable or null heartbeat timestamp gives "not yet reached". Otherwise the time is
    /// converted to local time and formatted as dd.MM.yyyy HH:mm, for example "zuletzt verbunden
    /// 03.02.2025 14:07".
    /// </summary>
    private string FormatConnectionSummary()
    {
        if (_m1MemberConnectionOnline)
        {
            return "verbunden";
        }

        if (DateTimeOffset.TryParse(_lastHeartbeatSentUtc, out var lastSent))
        {
            var local = lastSent.ToLocalTime();
            return $"m1member nicht erreichbar (zuletzt verbunden {local:dd.MM.yyyy HH:mm})";
        }

        return "m1member noch nicht erreicht";
    }

    private void RegistrationCode_Changed(object sender, RoutedEventArgs e)
    {
        // Info-Leiste ausblenden wenn Code geändert wird
        ConfigInfoBar.IsOpen = false;
        UpdateRegisterState();
    }

    /// <summary>
    /// Registrieren-Button nur aktiv bei gültiger Eingabe (min. 6 Zeichen) und keiner gerade laufenden Operation.
    /// </summary>
    private void UpdateRegisterState()
    {
        if (_isRegistering || _isRegistered)
        {
            if (RegisterButton != null)
            {
                RegisterButton.IsEnabled = false;
            }
            return;
        }

        var code = RegistrationCodeTextBox?.Text?.Trim() ?? "";
        if (RegisterButton != null)
        {
            RegisterButton.IsEnabled = !string.IsNullOrWhiteSpace(code) && code.Length >= 6;
        }
    }

    /// <summary>
    /// The message is set through the helper so the user can select and copy it.
    /// </summary>
    private void ShowInfo(InfoBarSeverity severity, string title, string message)
    {
        ConfigInfoBar.Severity = severity;
        ConfigInfoBar.Title = title;
        InfoBarMessageHelper.SetSelectableMessage(ConfigInfoBar, message);
        ConfigInfoBar.IsOpen = true;
    }

    /// <summary>
    /// async void handler. The early return on _isRegistering blocks a second click while one
    /// registration is still awaiting the service.
    /// </summary>
    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        if (_isRegistering) return;
        
        var registrationCode = RegistrationCodeTextBox?.Text?.Trim() ?? "";
        
        if (string.IsNullOrWhiteSpace(registrationCode))
        {
            ShowInfo(InfoBarSeverity.Error, "Fehler", "Bitte geben Sie einen Registrierungscode ein.");
            return;
        }

        try
        {
            SetRegistering(true);
            ShowInfo(InfoBarSeverity.Informational, "Kopplung", "Registrierungscode und Verbindung werden geprüft …");

            var payload = new Dictionary<string, object>
            {
                { "registrationCode", registrationCode.Trim() }
            };

            // After registering, the config is read again because only the service knows whether
            // m1member has confirmed the coupling and brought the connection online.
            await _namedPipesClient.CallAsync<object>("registerM1Member", payload);
            var serviceConfig = await _namedPipesClient.CallAsync<ServiceConfigView>("getConfig");
            _registeredClientId = serviceConfig?.M1Member.ClientId ?? "";
            _hasM1MemberCredentials = serviceConfig != null
                && !string.IsNullOrWhiteSpace(serviceConfig.M1Member.ClientId)
                && serviceConfig.M1Member.ClientSecretSet;
            _m1MemberConnectionOnline = serviceConfig?.M1Member.ConnectionOnline ?? false;
            _lastHeartbeatSentUtc = serviceConfig?.M1Member.LastHeartbeatSentUtc;
            _isRegistered = _hasM1MemberCredentials && _m1MemberConnectionOnline;
            UpdateRegistrationUI(_isRegistered);

            // Credentials without an online connection count as failure. The exception sends
            // control to the catch block, which shows this message in the info bar.
            if (!_isRegistered)
            {
                throw new InvalidOperationException(
                    "m1member hat die Kopplung noch nicht bestätigt. Bitte in einer Minute erneut versuchen.");
            }

            var dialog = new ContentDialog
            {
                Title = "Kopplung erfolgreich",
                Content = "m1member hat die Kopplung bestätigt.",
                CloseButtonText = "OK",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = this.XamlRoot
            };

            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            // Refreshes the coupling view after a failure. A second error here is ignored so the
            // info bar shows the original failure.
            try
            {
                await RefreshM1MemberConnectionStateAsync();
            }
            catch
            {
                // Vorheriger Fehler bleibt die Hauptmeldung.
            }

            ShowInfo(InfoBarSeverity.Error, "Kopplung fehlgeschlagen", ex.Message);
        }
        finally
        {
            SetRegistering(false);
        }
    }

    /// <summary>
    /// Toggles the progress ring and locks the code box while a call runs. The register button here
    /// depends only on the flag and a non-empty code.
    /// </summary>
    private void SetRegistering(bool isRegistering)
    {
        _isRegistering = isRegistering;
        if (RegisterProgress != null)
        {
            RegisterProgress.IsActive = isRegistering;
            RegisterProgress.Visibility = isRegistering ? Visibility.Visible : Visibility.Collapsed;
        }

        var code = RegistrationCodeTextBox?.Text?.Trim() ?? "";
        if (RegisterButton != null)
        {
            RegisterButton.IsEnabled = !isRegistering && !string.IsNullOrWhiteSpace(code);
        }

        if (RegistrationCodeTextBox != null)
        {
            RegistrationCodeTextBox.IsEnabled = !isRegistering;
        }
    }

    private async void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        var confirm = new ContentDialog
        {
            Title = "Kopplung entfernen",
            Content = "Dieser Arbeitsplatz überträgt danach keine Lesungen mehr an m1member. Für eine neue Kopplung wird ein Registrierungscode benötigt.",
            PrimaryButtonText = "Kopplung entfernen",
            SecondaryButtonText = "abbrechen",
            DefaultButton = ContentDialogButton.Secondary,
            XamlRoot = this.XamlRoot
        };

        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        try
        {
            // On success the local coupling state is reset directly, without reading the config
            // again. On failure the fields stay unchanged and only the error is shown.
            await _namedPipesClient.CallAsync<object>("disconnectM1Member");
            _hasM1MemberCredentials = false;
            _m1MemberConnectionOnline = false;
            _lastHeartbeatSentUtc = null;
            _registeredClientId = "";
            _isRegistered = false;
            UpdateRegistrationUI(false);
            ShowInfo(
                InfoBarSeverity.Success,
                "Kopplung entfernt",
                "Für eine neue Kopplung den Registrierungscode aus m1member eintragen.");
        }
        catch (Exception ex)
        {
            ShowInfo(InfoBarSeverity.Error, "Kopplung nicht entfernt", ex.Message);
        }
    }
}
