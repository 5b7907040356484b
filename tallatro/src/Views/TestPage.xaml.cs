/*
 * Runs a diagnostic page for card readers that a background service controls over named pipes. On
 * load it asks the service for the configuration and the live device list. It merges each live
 * entry's status and parameters into the matching config entry, then fills the combo box and
 * restores the last chosen device from window settings. Which test buttons appear depends on the
 * device type, and whether they are enabled depends on whether the device is active. Choosing a
 * device starts a ServiceEventListener whose raw JSON lines go through HandleEventLine. A card.uid
 * event from any device shows its UID for three seconds, while debug lines and card.removed
 * handling apply only to the selected device. Test buttons send controlLedBuzzer or
 * executeDeviceCommand calls and write the outcome into CardStatusText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using tallatro.Controls;
using tallatro.Core.Live;
using tallatro.Helpers;
using tallatro.Models;
using tallatro.Services;
using Microsoft.UI; using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace tallatro.Views;

public sealed partial class TestPage : Page
{
    /// <summary>
    /// Upper bound on kept debug entries. AddEventDebugLine first prunes by age, then drops the
    /// oldest entries until at most this many remain.
    /// </summary>
    private const int MaxEventDebugLines = 80;
    /// <summary>
    /// Duration in milliseconds sent with both the LED-only test and the LED-plus-buzzer feedback
    /// tests.
    /// </summary>
    private const int DiagnosticFeedbackDurationMs = 1000;
    /// <summary>
    /// Duration in milliseconds sent with every openDoor switch command, for the single output and
    /// for each relay.
    /// </summary>
    private const int DiagnosticSwitchDurationMs = 1500;

    /// <summary>
    /// Which test panels the page shows. GetDiagnosticCapabilities decides this from the device
    /// type and one Gantner parameter only, independent of DeviceCapabilities.
    /// </summary>
    private sealed record DiagnosticCapabilities(
        bool ShowGreenLed,
        bool ShowRedLed,
        bool ShowPositiveFeedback,
        bool ShowNegativeFeedback,
        bool ShowSwitch)
    {
        /// <summary>
        /// The LED panel is shown as soon as either colour button is shown.
        /// </summary>
        public bool ShowLedControl => ShowGreenLed || ShowRedLed;
    }

    /// <summary>
    /// Reply shape read from controlLedBuzzer and executeDeviceCommand. A null result or a false
    /// Success is treated as a failure by every caller.
    /// </summary>
    private sealed class ControlCommandResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Request/response client for all commands. Events arrive on a separate pipe that
    /// StartNotificationListener opens.
    /// </summary>
    private readonly NamedPipesClient _client = new("tallatro-service");
    private readonly WindowSettingsService _settingsService = new();
    /// <summary>
    /// At most one listener exists at a time. StartNotificationListener replaces it and
    /// StopNotificationListener disposes it and sets it to null.
    /// </summary>
    private ServiceEventListener? _eventListener;
    /// <summary>
    /// Recomputed by UpdateCapabilitiesForDevice each time a device becomes selected.
    /// </summary>
    private DeviceCapabilities? _currentCapabilities;
    /// <summary>
    /// Only touched inside DispatcherQueue callbacks, so all reads and writes happen on the UI
    /// thread in enqueue order.
    /// </summary>
    private readonly List<EventDebugLine> _eventDebugLines = new();
    /// <summary>
    /// A line is pruned when it is older than this, measured against the timestamp of the newest
    /// line being added.
    /// </summary>
    private static readonly TimeSpan EventDebugRetention = TimeSpan.FromHours(1);

    // UID anzeigen, danach automatisch ausblenden
    private DispatcherQueueTimer? _uidHideTimer;

    /// <summary>
    /// The timestamp is stored apart from the formatted text so retention can compare times without
    /// parsing the text.
    /// </summary>
    private sealed record EventDebugLine(DateTimeOffset Timestamp, string Text);

    /// <summary>
    /// UID and device label for one card.uid event, handed from HandleEventLine to
    /// ShowReadFor3Seconds.
    /// </summary>
    private sealed record CardReadDisplay(string Uid, string DeviceDisplay);

    /// <summary>
    /// Loading runs in the Loaded handler because it awaits pipe calls. The hide timer is created
    /// here so the first card read can already restart it.
    /// </summary>
    public TestPage()
    {
        InitializeComponent();
        Loaded += TestPage_Loaded;
        InitUidHideTimer();
    }

    /// <summary>
    /// Falls back to SupportPage when the frame has no back entry, for example when this page was
    /// the first one navigated to.
    /// </summary>
    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        if (Frame.CanGoBack)
        {
            Frame.GoBack();
        }
        else
        {
            Frame.Navigate(typeof(SupportPage));
        }
    }

    /// <summary>
    /// Creates a one-shot three-second timer whose tick clears the card display. If creation fails,
    /// _uidHideTimer stays null and every later use goes through a null-conditional or null check.
    /// </summary>
    private void InitUidHideTimer()
    {
        try
        {
            _uidHideTimer = DispatcherQueue.CreateTimer();
            _uidHideTimer.Interval = TimeSpan.FromSeconds(3);
            _uidHideTimer.IsRepeating = false;
            _uidHideTimer.Tick += (_, __) => ClearUidDisplay();
        }
        catch
        {
            // ignore (ohne Timer bleibt nur card.removed zum Ausblenden)
        }
    }

    /// <summary>
    /// async void handler, so the outer catch is the last stop for any failure. The steps run in
    /// this order: config, live devices, merge, combo fill, initial selection, listener start, and
    /// finally SelectionChanged is hooked.
    /// </summary>
    private async void TestPage_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            ServiceConfigView? config;
            try
            {
                // If getConfig fails, the method returns here. No device list is shown, no
                // listener starts and the selection handler is never hooked.
                config = await _client.CallAsync<ServiceConfigView>("getConfig");
            }
            catch (Exception ex)
            {
                CardStatusText.Text = "Hintergrunddienst nicht erreichbar: " + ex.Message;
                return;
            }

            // A null config or a null device list both become an empty list.
            var configDevices = config?.Devices ?? new List<DeviceConfig>();
            // Of two devices with the same Id (case-sensitive) the first is kept, so a duplicate
            // does not fail the whole load.
            var configById = configDevices.Where(d => !string.IsNullOrWhiteSpace(d.Id)).DistinctBy(d => d.Id).ToDictionary(d => d.Id!, d => d);

            // The devices to show, built from the service list. Config objects are reused when
            // their IDs match, so the service's data wins over the config file.
            var devices = new List<DeviceConfig>();
            try
            {
                // Each property is looked up in camelCase first, then in PascalCase, so either
                // spelling from the service is accepted.
                var items = await _client.CallAsync<JsonElement>("getDevices");
                if (items.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in items.EnumerateArray())
                    {
                        // Service-Metadaten setzen, falls vorhanden; sonst mit Config mergen
                        var id = item.TryGetProperty("deviceId", out var idProp)
                            ? idProp.GetString()
                            : item.TryGetProperty("DeviceId", out var idProp2) ? idProp2.GetString() : "";
                        // A missing type becomes an empty string; it only matters for devices the
                        // config does not know.
                        var type = item.TryGetProperty("deviceType", out var typeProp)
                            ? typeProp.GetString()
                            : item.TryGetProperty("DeviceType", out var typeProp2) ? typeProp2.GetString() : "";
                        // The name stays null when missing, so a config entry keeps its own name
                        // at the merge below.
                        var name = item.TryGetProperty("name", out var nameProp)
                            ? nameProp.GetString()
                            : item.TryGetProperty("Name", out var nameProp2) ? nameProp2.GetString() : null;
                        // A missing status becomes "unknown". A JSON null status makes GetString
                        // return null, which the ?? "unknown" below also catches.
                        var status = item.TryGetProperty("status", out var statusProp)
                            ? statusProp.GetString()
                            : item.TryGetProperty("Status", out var statusProp2) ? statusProp2.GetString() : "unknown";
                        // The reason code and text are taken only when they are JSON strings; any
                        // other kind becomes null.
                        var statusCode = item.TryGetProperty("statusReasonCode", out var codeProp) && codeProp.ValueKind == JsonValueKind.String ? codeProp.GetString() : null;
                        var statusReason = item.TryGetProperty("statusReason", out var reasonProp) && reasonProp.ValueKind == JsonValueKind.String ? reasonProp.GetString() : null;

                        // Entries without an ID are dropped and never shown.
                        if (!string.IsNullOrWhiteSpace(id))
                        {
                            // The dictionary uses the default case-sensitive comparer. An ID that
                            // differs from the config only in letter case therefore takes the
                            // fallback branch and becomes a new entry.
                            if (configById.TryGetValue(id!, out var configDevice))
                            {
                                // Writes straight into the config object, so the same instance
                                // inside configDevices is changed too. Reason fields are
                                // overwritten even when they are null.
                                configDevice.Name = name ?? configDevice.Name;
                                configDevice.Status = status ?? "unknown";
                                configDevice.StatusReasonCode = statusCode;
                                configDevice.StatusReason = statusReason;
                                // Service parameters overwrite config parameters with the same
                                // name; blank service values leave the config values in place.
                                MergeServiceParameters(configDevice, item);
                                devices.Add(configDevice);
                            }
                            else
                            {
                                // Fallback, falls Service neue Geräte hat, die die lokale Config noch nicht kennt
                                var d = new DeviceConfig { Id = id!, Type = type ?? "", Name = name, Status = status ?? "unknown", StatusReasonCode = statusCode, StatusReason = statusReason };
                                // A device only the service knows still gets its parameters, so
                                // GetDiagnosticCapabilities can read its Gantner type.
                                MergeServiceParameters(d, item);
                                devices.Add(d);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Service-Aufruf fehlgeschlagen — mit Config arbeiten
                CardStatusText.Text = "Gerätestatus konnte nicht geladen werden: " + ex.Message;
            }

            // Fallback: wenn devices leer ist, zumindest die Geräte aus der Konfiguration anzeigen
            if (devices.Count == 0)
            {
                // Reached when the call failed or returned no entry with an ID. The config entries
                // are then shown with whatever Status they already carry.
                devices = configDevices;
            }

            // ItemsSource is set before SelectionChanged is hooked. Setting SelectedIndex during
            // the initial selection therefore does not fire the handler, and the steps below do
            // its work once.
            DeviceCombo.ItemsSource = devices;
            if (devices.Count > 0)
            {
                // Only reached with at least one device, which SelectInitialDeviceAsync needs for
                // its index lookup.
                var activeDevice = await SelectInitialDeviceAsync(devices);
                UpdateCapabilitiesForDevice(activeDevice);
                CardStatusText.Text = BuildMonitoringStatusText(activeDevice);
                ClearEventDebug();
                // Left during the awaits, OnNavigatedFrom has run already and would never stop a
                // listener started now.
                if (IsLoaded)
                    StartNotificationListener(activeDevice);
            }

            // Hooked only after a successful load path, so the initial selection never triggers a
            // second listener start.
            DeviceCombo.SelectionChanged += DeviceCombo_SelectionChanged;
        }
        catch (Exception)
        {
            // Dienst nicht erreichbar, stilles Fallback anzeigen
            CardStatusText.Text = "Der Hintergrunddienst läuft nicht. In den Einstellungen lässt er sich starten.";
        }
    }

    /// <summary>
    /// Disposes the listener and stops the hide timer so no events or ticks reach the page after it
    /// is left.
    /// </summary>
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        StopNotificationListener();
        try { _uidHideTimer?.Stop(); } catch { }
    }

    /// <summary>
    /// Repeats the initial-selection steps for the new device: save the choice without awaiting it,
    /// refresh buttons and status text, clear the log, and restart the listener for the new ID.
    /// </summary>
    private void DeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DeviceCombo.SelectedItem is DeviceConfig device)
        {
            _ = SaveLastSelectedDeviceAsync(device.Id);
            UpdateCapabilitiesForDevice(device);
            CardStatusText.Text = BuildMonitoringStatusText(device);
            ClearEventDebug();
            StartNotificationListener(device);
        }
    }

    /// <summary>
    /// Visibility comes from the type-based diagnostic capabilities, while IsEnabled depends only
    /// on whether the status is active. An inactive device therefore still shows its buttons but
    /// greyed out. The null checks guard named XAML elements.
    /// </summary>
    private void UpdateCapabilitiesForDevice(DeviceConfig device)
    {
        _currentCapabilities = GetCapabilitiesForDevice(device);
        // Computed once and applied to every test button below.
        var isDeviceActive = IsDeviceActive(device);

        if (CardMonitoringBorder != null)
        {
            // Card monitoring stays visible for every device type.
            CardMonitoringBorder.Visibility = Visibility.Visible;
        }

        var diagnosticCapabilities = GetDiagnosticCapabilities(device);

        if (LedControlBorder != null)
        {
            LedControlBorder.Visibility = diagnosticCapabilities.ShowLedControl
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (GreenLedButton != null)
        {
            GreenLedButton.Visibility = diagnosticCapabilities.ShowGreenLed
                ? Visibility.Visible
                : Visibility.Collapsed;
            GreenLedButton.IsEnabled = isDeviceActive;
        }

        if (RedLedButton != null)
        {
            RedLedButton.Visibility = diagnosticCapabilities.ShowRedLed
                ? Visibility.Visible
                : Visibility.Collapsed;
            RedLedButton.IsEnabled = isDeviceActive;
        }

        // The buzzer panel appears when either feedback button is shown.
        var showFeedbackButtons =
            diagnosticCapabilities.ShowPositiveFeedback ||
            diagnosticCapabilities.ShowNegativeFeedback;

        if (BuzzerControlBorder != null)
        {
            BuzzerControlBorder.Visibility = showFeedbackButtons
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (PositiveFeedbackButton != null)
        {
            PositiveFeedbackButton.Visibility = diagnosticCapabilities.ShowPositiveFeedback
                ? Visibility.Visible
                : Visibility.Collapsed;
            PositiveFeedbackButton.IsEnabled = isDeviceActive;
        }

        if (NegativeFeedbackButton != null)
        {
            NegativeFeedbackButton.Visibility = diagnosticCapabilities.ShowNegativeFeedback
                ? Visibility.Visible
                : Visibility.Collapsed;
            NegativeFeedbackButton.IsEnabled = isDeviceActive;
        }

        if (SwitchControlBorder != null)
        {
            // The switch panel is hidden only by the ShowSwitch flag; the buttons inside it are
            // switched per type below.
            SwitchControlBorder.Visibility = diagnosticCapabilities.ShowSwitch
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        // FEIG_CDI devices get two relay buttons instead of the single open-door button. The other
        // way round, any other type shows the open-door button.
        var isFeigCdi = string.Equals(device.Type, "FEIG_CDI", StringComparison.OrdinalIgnoreCase);

        if (OpenDoorButton != null)
        {
            OpenDoorButton.Visibility = isFeigCdi
                ? Visibility.Collapsed
                : Visibility.Visible;
            OpenDoorButton.IsEnabled = isDeviceActive;
        }

        // Each relay button carries its output name in Tag, which SwitchRelay_Click reads.
        foreach (var button in new[] { Relay1Button, Relay2Button })
        {
            if (button != null)
            {
                button.Visibility = isFeigCdi
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                button.IsEnabled = isDeviceActive;
            }
        }

        // The hint appears when no LED, feedback or switch panel is shown.
        var showDeviceTests =
            diagnosticCapabilities.ShowLedControl ||
            showFeedbackButtons ||
            diagnosticCapabilities.ShowSwitch;

        if (NoDeviceTestsHint != null)
        {
            NoDeviceTestsHint.Visibility = showDeviceTests
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }

    /// <summary>
    /// Picks the saved device ID by a case-insensitive match, or else the first device; the caller
    /// guarantees the list is not empty. For example, a saved "reader-2" matches an entry
    /// "READER-2" at index 1, so index 1 is selected.
    /// </summary>
    private async Task<DeviceConfig> SelectInitialDeviceAsync(IReadOnlyList<DeviceConfig> devices)
    {
        var lastDeviceId = await LoadLastSelectedDeviceIdAsync();

        var selectedIndex = 0;

        if (!string.IsNullOrWhiteSpace(lastDeviceId))
        {
            var match = devices
                .Select((device, index) => new { device, index })
                .FirstOrDefault(x =>
                    string.Equals(
                        x.device.Id,
                        lastDeviceId,
                        StringComparison.OrdinalIgnoreCase));

            if (match != null)
            {
                selectedIndex = match.index;
            }
        }

        // Set before SelectionChanged is hooked, so the handler does not run for this assignment.
        DeviceCombo.SelectedIndex = selectedIndex;

        // Saved even when it was already stored, so a stale saved ID that no longer matches is
        // replaced by the first device's ID. The save is not awaited.
        _ = SaveLastSelectedDeviceAsync(devices[selectedIndex].Id);

        return devices[selectedIndex];
    }

    /// <summary>
    /// Any settings failure yields null, which makes the caller fall back to the first device.
    /// </summary>
    private async Task<string?> LoadLastSelectedDeviceIdAsync()
    {
        try
        {
            var settings = await _settingsService.LoadAsync();
            return settings.LastDiagnosticDeviceId;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Loads the whole settings object, sets one field and saves it back. Blank IDs are ignored. A
    /// selection change triggers two such saves, one from the handler and one from
    /// StartNotificationListener.
    /// </summary>
    private async Task SaveLastSelectedDeviceAsync(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        try
        {
            var settings = await _settingsService.LoadAsync();
            settings.LastDiagnosticDeviceId = deviceId;
            await _settingsService.SaveAsync(settings);
        }
        catch
        {
            // Der Test darf nicht wegen fehlender Einstellungen scheitern.
            // Beim nächsten Öffnen wird dann wieder das erste Gerät gewählt.
        }
    }

    /// <summary>
    /// The type is upper-cased first, so the comparisons below are case-insensitive. A Gantner
    /// device whose GantnerDeviceType starts with "GATWriter" gets both LEDs and both feedback
    /// tests but no switch. Any other Gantner device, including one without the parameter, gets
    /// positive feedback and switching only. Unknown types get no tests.
    /// </summary>
    private static DiagnosticCapabilities GetDiagnosticCapabilities(DeviceConfig device)
    {
        var type = device.Type?.ToUpperInvariant() ?? "";

        if (type == "GANTNER_DIRECT_CONNECT")
        {
            var deviceType = GetParameter(device, "GantnerDeviceType") ?? "";

            // GATWriter: LED- und Signaltontest werden angeboten, Schaltbefehle nicht.
            if (deviceType.StartsWith("GATWriter", StringComparison.OrdinalIgnoreCase))
            {
                return new DiagnosticCapabilities(
                    ShowGreenLed: true,
                    ShowRedLed: true,
                    ShowPositiveFeedback: true,
                    ShowNegativeFeedback: true,
                    ShowSwitch: false);
            }

            // SmartController: kein LED-Test, nur positives Feedback und Schaltbefehle.
            return new DiagnosticCapabilities(
                ShowGreenLed: false,
                ShowRedLed: false,
                ShowPositiveFeedback: true,
                ShowNegativeFeedback: false,
                ShowSwitch: true);
        }

        // FEIG_CDI is the only type that gets every test.
        if (type == "FEIG_CDI")
        {
            return new DiagnosticCapabilities(
                ShowGreenLed: true,
                ShowRedLed: true,
                ShowPositiveFeedback: true,
                ShowNegativeFeedback: true,
                ShowSwitch: true);
        }

        return new DiagnosticCapabilities(
            ShowGreenLed: false,
            ShowRedLed: false,
            ShowPositiveFeedback: false,
            ShowNegativeFeedback: false,
            ShowSwitch: false);
    }

    /// <summary>
    /// A known-device match is tried first, but only when a ReaderName parameter exists. A missing
    /// VendorName or IfdType is passed as null. Without a match, the capabilities come from the
    /// device type alone, and unknown types get a default DeviceCapabilities.
    /// </summary>
    private DeviceCapabilities GetCapabilitiesForDevice(DeviceConfig device)
    {
        if (device.Parameters != null && device.Parameters.TryGetValue("ReaderName", out var readerName))
        {
            device.Parameters.TryGetValue("VendorName", out var vendorName);
            device.Parameters.TryGetValue("IfdType", out var ifdType);

            var knownDevice = KnownDevices.FindMatchingDevice(readerName, device.Type, vendorName, ifdType);
            if (knownDevice != null)
            {
                return knownDevice.Capabilities;
            }
        }

        return device.Type.ToUpperInvariant() switch
        {
            "PCSC" => new DeviceCapabilities
            {
                SupportsCardMonitoring = true,
                SupportsLedControl = false,
                SupportsBuzzerControl = false,
                SupportsUidReading = true
            },
            "HID" => new DeviceCapabilities
            {
                SupportsCardMonitoring = true,
                SupportsLedControl = false,
                SupportsBuzzerControl = false,
                SupportsUidReading = true
            },
            "SERIAL" => new DeviceCapabilities
            {
                SupportsCardMonitoring = true,
                SupportsLedControl = false,
                SupportsBuzzerControl = false,
                SupportsUidReading = true
            },
            "GANTNER_DIRECT_CONNECT" => new DeviceCapabilities
            {
                SupportsCardMonitoring = true,
                SupportsLedControl = IsGantnerWriter(device),
                SupportsBuzzerControl = true,
                SupportsUidReading = true
            },
            "FEIG_CDI" => new DeviceCapabilities
            {
                SupportsCardMonitoring = true,
                SupportsLedControl = true,
                SupportsBuzzerControl = true,
                SupportsUidReading = true
            },
            _ => new DeviceCapabilities()
        };
    }

    /// <summary>
    /// Accepts the English and the German status word in any letter case. Anything else, including
    /// "unknown", disables the test buttons.
    /// </summary>
    private static bool IsDeviceActive(DeviceConfig device)
    {
        return
            string.Equals(device.Status, "active", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(device.Status, "aktiv", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true only for the Gantner type with a GantnerDeviceType that starts with
    /// "GATWriter"; blank or missing parameters count as not a writer.
    /// </summary>
    private static bool IsGantnerWriter(DeviceConfig device)
    {
        if (!string.Equals(device.Type, "GANTNER_DIRECT_CONNECT", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var deviceType = GetParameter(device, "GantnerDeviceType") ?? "";
        return deviceType.StartsWith("GATWriter", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the text from the presenter's health value. Unavailable devices also get the
    /// presenter's hint, and any other health value asks the user to test anyway.
    /// </summary>
    private static string BuildMonitoringStatusText(DeviceConfig device)
    {
        var health = DeviceStatusPresenter.GetHealth(device);

        return health switch
        {
            DeviceHealth.Ready =>
                "Bereit. Transponder an einen Leser halten.",

            DeviceHealth.Unavailable =>
                $"Leser '{device.DisplayName}' nicht erreichbar. {DeviceStatusPresenter.GetHint(device)}",

            _ =>
                $"Status von '{device.DisplayName}' noch unbekannt. Transponder trotzdem testen."
        };
    }

    /// <summary>
    /// Copies the service's "parameters" object into device.Parameters, overwriting keys with the
    /// same name. String values are stored as they are; other kinds are stored as their ToString
    /// text. A missing or non-object "parameters" value changes nothing.
    /// </summary>
    private static void MergeServiceParameters(DeviceConfig device, JsonElement deviceElement)
    {
        if (!deviceElement.TryGetProperty("parameters", out var parameters))
        {
            return;
        }

        if (parameters.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (var parameter in parameters.EnumerateObject())
        {
            var value = parameter.Value.ValueKind == JsonValueKind.String
                ? parameter.Value.GetString()
                : parameter.Value.ToString();

            // Blank values are skipped, so they never erase a value the config already holds.
            if (!string.IsNullOrWhiteSpace(value))
            {
                device.Parameters[parameter.Name] = value!;
            }
        }
    }

    /// <summary>
    /// Stops any previous listener first so only one stays active. The device ID is captured in a
    /// local, so this listener keeps filtering by the ID it started with. The first argument
    /// accepts every message; the device filtering happens in HandleEventLine. Each callback puts
    /// its UI work on the DispatcherQueue.
    /// </summary>
    private void StartNotificationListener(DeviceConfig device)
    {
        StopNotificationListener();
        _ = SaveLastSelectedDeviceAsync(device.Id);

        var currentDeviceId = device.Id;
        _eventListener = new ServiceEventListener(
            _ => true,
            msg => HandleEventLine(
                msg.RawJson,
                currentDeviceId,
                read => ShowReadFor3Seconds(read),
                () => HandleCardRemoved(),
                line => AddEventDebugLine(line)),
            null,
            "tallatro-service-events");
        _eventListener.Start();
    }

    // UID, Gerät und Uhrzeit anzeigen; nach 3 Sekunden automatisch ausblenden.
    private void ShowReadFor3Seconds(CardReadDisplay read)
    {
        // Copies are taken for the queued lambda so it does not read through the record later.
        var uidCopy = read.Uid;
        var deviceCopy = read.DeviceDisplay;
        // The time is taken when the event is handled, not when the queued UI update runs.
        var timestamp = DateTime.Now.ToString("HH:mm:ss");

        DispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                if (CardStatusText != null)
                {
                    CardStatusText.Text =
                        $"Transponder erkannt: {uidCopy}\n" +
                        $"Gerät: {deviceCopy}";
                }
                // Uhrzeit gleichzeitig mit Transponder und Gerät anzeigen
                if (LastCardTimeText != null)
                {
                    LastCardTimeText.Text = timestamp;
                }
            }
            catch (Exception) { }
        });

        // Timer neu starten, damit die Anzeige später automatisch gelöscht wird
        try
        {
            // Stop then Start restarts the countdown. A second card within three seconds therefore
            // keeps its UID visible for a full three seconds from its own read.
            if (_uidHideTimer != null)
            {
                _uidHideTimer.Stop();
                _uidHideTimer.Start();
            }
        }
        catch { }
    }

    /// <summary>
    /// Always resets to the ready text, whatever the device's health is. This differs from
    /// BuildMonitoringStatusText.
    /// </summary>
    private void ClearUidDisplay()
    {
        try { _uidHideTimer?.Stop(); } catch { }
        DispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                if (CardStatusText != null)
                {
                    CardStatusText.Text = "Bereit. Transponder an einen Leser halten.";
                }
                if (LastCardTimeText != null)
                {
                    LastCardTimeText.Text = "";
                }
            }
            catch (Exception) { }
        });
    }

    // Transponder vom ausgewählten Gerät entfernt: UID-Anzeige löschen
    private void HandleCardRemoved()
    {
        // Läuft der Timer noch, übernimmt er das Ausblenden nach Ablauf.
        var timerAlreadyPending = false;
        // While the timer runs, the UID stays visible for its full three seconds even if the card
        // is lifted at once. Without a timer, IsRunning reads as false and the display is cleared
        // right away.
        try { timerAlreadyPending = _uidHideTimer?.IsRunning ?? false; } catch { }
        if (!timerAlreadyPending)
        {
            ClearUidDisplay();
        }
    }

    /// <summary>
    /// Unchecking hides the box and also empties the stored lines, so re-enabling starts with a
    /// blank log.
    /// </summary>
    private void EventDebugEnabled_Changed(object sender, RoutedEventArgs e)
    {
        var enabled = EventDebugEnabledCheckBox?.IsChecked == true;

        if (EventDebugTextBox != null)
        {
            EventDebugTextBox.Visibility = enabled
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (!enabled)
        {
            ClearEventDebug();
        }
    }

    /// <summary>
    /// Enqueued so the clear runs in order with AddEventDebugLine callbacks that are already
    /// queued.
    /// </summary>
    private void ClearEventDebug()
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            _eventDebugLines.Clear();

            if (EventDebugTextBox != null)
            {
                EventDebugTextBox.Text = "";
            }
        });
    }

    /// <summary>
    /// The timestamp is taken when the line arrives. Lines are dropped while the checkbox is off,
    /// so nothing is collected while the log is hidden.
    /// </summary>
    private void AddEventDebugLine(string line)
    {
        var timestamp = DateTimeOffset.Now;

        DispatcherQueue.TryEnqueue(() =>
        {
            if (EventDebugEnabledCheckBox?.IsChecked != true)
            {
                return;
            }

            // Erst abgelaufene Einträge entfernen
            _eventDebugLines.RemoveAll(x => timestamp - x.Timestamp > EventDebugRetention);

            // Formatted as, for example, "[14:03:07.125] card.removed {}".
            _eventDebugLines.Add(new EventDebugLine(timestamp, $"[{timestamp:HH:mm:ss.fff}] {line}"));

            // Caps the list after the age pruning. With 81 lines present, only the oldest one is
            // removed.
            while (_eventDebugLines.Count > MaxEventDebugLines)
            {
                _eventDebugLines.RemoveAt(0);
            }

            if (EventDebugTextBox != null)
            {
                // The whole text is rebuilt on every line, which is bounded by the 80-line cap.
                EventDebugTextBox.Text = string.Join(Environment.NewLine, _eventDebugLines.Select(x => x.Text));
                // Moves the caret to the end so the box shows the newest line.
                EventDebugTextBox.SelectionStart = EventDebugTextBox.Text.Length;
            }
        });
    }

    /// <summary>
    /// Parses one raw event line. A card.uid event is shown for any device. Debug logging and
    /// card.removed handling apply only when the event's deviceId matches the selected one.
    /// Malformed JSON is swallowed.
    /// </summary>
    private static void HandleEventLine(string line, string deviceId, Action<CardReadDisplay> onRead, Action onCardRemoved, Action<string> onDebugLine)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;

            var eventType = root.TryGetProperty("eventType", out var et) ? et.GetString() : null;
            // A missing or non-object payload becomes a default JsonElement. Its ValueKind is
            // Undefined, so the object checks below fail without throwing.
            var payload = root.TryGetProperty("payload", out var p) && p.ValueKind == JsonValueKind.Object
                ? p
                : default;
            var eventDeviceId = root.TryGetProperty("deviceId", out var d) ? d.GetString() : null;

            // The event ID is trimmed and compared case-insensitively; the selected ID is not
            // trimmed. For example, " R1 " matches "r1". A blank event ID never matches.
            var sameDevice =
                !string.IsNullOrWhiteSpace(eventDeviceId) &&
                string.Equals(eventDeviceId!.Trim(), deviceId, StringComparison.OrdinalIgnoreCase);

            // UID wird für jedes Gerät angezeigt, unabhängig von der Auswahl
            if (string.Equals(eventType, "card.uid", StringComparison.Ordinal) &&
                payload.ValueKind == JsonValueKind.Object &&
                payload.TryGetProperty("uid", out var uidEl) &&
                uidEl.ValueKind == JsonValueKind.String)
            {
                var uid = uidEl.GetString();

                if (!string.IsNullOrWhiteSpace(uid))
                {
                    onRead(new CardReadDisplay(uid!, BuildEventDeviceDisplay(root, eventDeviceId)));
                }
            }

            // Events from other devices stop here, after a possible UID display.
            if (!sameDevice)
            {
                return;
            }

            // The log shows the raw payload text even when it is not an object, and "{}" when
            // there is no payload.
            var payloadText = root.TryGetProperty("payload", out var payloadValue)
                ? payloadValue.GetRawText()
                : "{}";

            onDebugLine($"{eventType ?? "(ohne Typ)"} {payloadText}");

            // Removal is handled only for the selected device. HandleCardRemoved may still defer
            // the clear to the running timer.
            if (string.Equals(eventType, "card.removed", StringComparison.Ordinal))
            {
                onCardRemoved();
            }
        }
        catch (JsonException)
        {
            // Event-Logging darf die Testseite nicht blockieren.
        }
    }

    /// <summary>
    /// A missing property returns null. Non-string values come back as their ToString text, so a
    /// numeric serial number is still shown.
    /// </summary>
    private static string? ReadPayloadString(JsonElement payload, string propertyName)
    {
        if (!payload.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        return value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : value.ToString();
    }

    /// <summary>
    /// Builds a label from the event ID and any non-blank details from the payload. For example, ID
    /// "gd-1" with a device type "X" and a serial number "123" gives "gd-1 (X, 123)". A blank ID
    /// becomes "unbekannt", and no details means the ID alone.
    /// </summary>
    private static string BuildEventDeviceDisplay(JsonElement root, string? eventDeviceId)
    {
        if (!root.TryGetProperty("payload", out var payload) ||
            payload.ValueKind != JsonValueKind.Object)
        {
            return string.IsNullOrWhiteSpace(eventDeviceId)
                ? "unbekannt"
                : eventDeviceId!;
        }

        var deviceType = ReadPayloadString(payload, "directConnectDeviceType");
        var remoteLocation = ReadPayloadString(payload, "remoteLocation");
        var serialNumber = ReadPayloadString(payload, "serialNumber");

        var details = new List<string>();

        if (!string.IsNullOrWhiteSpace(deviceType))
        {
            details.Add(deviceType!);
        }

        if (!string.IsNullOrWhiteSpace(remoteLocation))
        {
            details.Add(remoteLocation!);
        }

        if (!string.IsNullOrWhiteSpace(serialNumber))
        {
            details.Add(serialNumber!);
        }

        var displayId = string.IsNullOrWhiteSpace(eventDeviceId)
            ? "unbekannt"
            : eventDeviceId!;

        if (details.Count == 0)
        {
            return displayId;
        }

        return $"{displayId} ({string.Join(", ", details)})";
    }

    /// <summary>
    /// Blank values count as missing and return null, so callers only ever see a real value or
    /// null.
    /// </summary>
    private static string? GetParameter(DeviceConfig device, string name)
    {
        if (!device.Parameters.TryGetValue(name, out var value))
        {
            return null;
        }

        return string.IsNullOrWhiteSpace(value)
            ? null
            : value;
    }

    /// <summary>
    /// Also stops the hide timer, so a pending clear from the previous device cannot overwrite the
    /// status text that callers set right after.
    /// </summary>
    private void StopNotificationListener()
    {
        try { _uidHideTimer?.Stop(); } catch { }

        _eventListener?.Dispose();
        _eventListener = null;
    }

    // === LED-Steuerung ===
    private async void GreenLed_Click(object sender, RoutedEventArgs e) { await ControlLedAsync("Green"); }
    private async void RedLed_Click(object sender, RoutedEventArgs e) { await ControlLedAsync("Red"); }

    // === Signalton mit kombinierter LED-Anzeige ===
    private async void PositiveFeedback_Click(object sender, RoutedEventArgs e)
    {
        // Positive feedback is a green LED with the buzzer on; negative feedback uses red.
        await ControlFeedbackAsync("Green", DiagnosticFeedbackDurationMs);
    }

    private async void NegativeFeedback_Click(object sender, RoutedEventArgs e)
    {
        await ControlFeedbackAsync("Red", DiagnosticFeedbackDurationMs);
    }

    // === Türöffnung / Schaltausgänge ===
    private async void OpenDoor_Click(object sender, RoutedEventArgs e)
    {
        // Passes no output, so the request leaves out the "output" key; "Ausgang" is used only in
        // the success message.
        await SwitchOutputAsync(null, "Ausgang");
    }

    private async void SwitchRelay_Click(object sender, RoutedEventArgs e)
    {
        // The Tag supplies the output name and the Content supplies the label. A button lacking
        // either does nothing.
        if (sender is Button button &&
            button.Tag is string output &&
            button.Content is string label)
        {
            await SwitchOutputAsync(output, label);
        }
    }

    /// <summary>
    /// Does nothing without a selected device. The success text uses the label, and failures show
    /// the service's error or a generic pointer to the service log.
    /// </summary>
    private async Task SwitchOutputAsync(string? output, string label)
    {
        if (DeviceCombo.SelectedItem is not DeviceConfig device) return;
        try
        {
            var args = new Dictionary<string, object?>
            {
                ["deviceId"] = device.Id,
                ["commandType"] = "openDoor",
                ["durationMs"] = DiagnosticSwitchDurationMs
            };

            if (output != null)
            {
                args["output"] = output;
            }

            var result = await _client.CallAsync<ControlCommandResult>("executeDeviceCommand", args);
            CardStatusText.Text = result?.Success == true
                ? $"{label} geschaltet."
                : "Schaltvorgang fehlgeschlagen. " + (result?.Error ?? "Details im Dienstprotokoll.");
        }
        catch (Exception ex)
        {
            CardStatusText.Text = "Fehler: " + ex.Message;
        }
    }

    /// <summary>
    /// Sends an LED-only command with the buzzer off. Success changes nothing on screen; failure
    /// shows a generic message.
    /// </summary>
    private async Task ControlLedAsync(string ledColor)
    {
        if (DeviceCombo.SelectedItem is DeviceConfig device)
        {
            try
            {
                var result = await _client.CallAsync<ControlCommandResult>("controlLedBuzzer",
                    new Dictionary<string, object?> {
                        ["deviceId"] = device.Id,
                        ["ledOn"] = true,
                        ["buzzerOn"] = false,
                        ["ledColor"] = ledColor,
                        ["durationMs"] = DiagnosticFeedbackDurationMs
                    });
                if (result?.Success != true)
                {
                    CardStatusText.Text = "Testbefehl konnte nicht ausgeführt werden.";
                }
            }
            catch (Exception ex) { CardStatusText.Text = "Fehler: " + ex.Message; }
        }
    }

    /// <summary>
    /// Like ControlLedAsync but with the buzzer on and the caller's duration.
    /// </summary>
    private async Task ControlFeedbackAsync(string ledColor, int durationMs)
    {
        if (DeviceCombo.SelectedItem is DeviceConfig device)
        {
            try
            {
                var result = await _client.CallAsync<ControlCommandResult>("controlLedBuzzer",
                    new Dictionary<string, object?> {
                        ["deviceId"] = device.Id,
                        ["ledOn"] = true,
                        ["buzzerOn"] = true,
                        ["ledColor"] = ledColor,
                        ["durationMs"] = durationMs
                    });
                if (result?.Success != true)
                {
                    CardStatusText.Text = "Testbefehl konnte nicht ausgeführt werden.";
                }
            }
            catch (Exception ex) { CardStatusText.Text = "Fehler: " + ex.Message; }
        }
    }
}
