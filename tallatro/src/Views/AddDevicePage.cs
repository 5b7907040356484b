/*
 * Lets the user create a new card-reader device configuration or edit an existing one, of three
 * kinds (PC/SC, FEIG, Gantner), and talks to a background service over a named pipe. When the page
 * is opened with a DeviceConfig it enters edit mode: SetDevice fills the controls while
 * _isApplyingDevice is set, so selection handlers skip their defaulting, and a signature of the
 * loaded form is stored. After that, control changes call RequestAutoSave, which rebuilds Result
 * through ValidateAndCreateResult and sends "updateDevice" only when the signature has changed.
 * With no parameter, the page asks the service for its config to pick a default type, and the Save
 * button sends "addDevice". Scans and the FEIG test post control updates through the dispatcher
 * queue captured in the constructor.
 */
using tallatro.Models;
using tallatro.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace tallatro.Views;

public sealed partial class AddDevicePage : Page
{
    /// <summary>
    /// Type tags. They are matched against the Tag of DeviceTypeCombo items, switched on through
    /// _selectedDeviceType, and stored as DeviceConfig.Type.
    /// </summary>
    private const string PcscType = "PCSC";
    private const string FeigType = "FEIG_CDI";
    private const string GantnerType = "GANTNER_DIRECT_CONNECT";
    private const string DefaultGantnerDeviceType = "GATAccess";
    /// <summary>
    /// Gantner TCP ports by device type, chosen by DefaultPortForGantnerDeviceType.
    /// IsKnownGantnerDefaultPort treats any of these four values as replaceable when the type of a
    /// new device changes.
    /// </summary>
    private const string DefaultGantnerAccessPort = "8193";
    private const string DefaultGantnerFunlinePort = "8000";
    private const string DefaultGantnerEcoTimePort = "8226";
    private const string DefaultGantnerAutoPort = "0";
    private const string DefaultFeigPort = "10001";
    private const string DefaultFeigNetworkReaderType = "CPR50_XX";
    private const string DefaultFeigUsbReaderType = "CPR30pro";
    private const string FeigSwitchOutputParameter = "FeigSwitchOutput";
    private const string DefaultFeigSwitchOutput = "Relay1";
    /// <summary>
    /// UidFormat parameter values. ApplyUidFormat and CurrentUidFormat map them to and from the two
    /// UID checkboxes; MsbFirst means both boxes are unchecked.
    /// </summary>
    private const string UidFormatParameter = "UidFormat";
    private const string DefaultUidFormat = "MsbFirst";
    /// <summary>
    /// FEIG defaults depend on the transport. ApplyDefaultUidFormatForCurrentSelection picks
    /// LsbFirst for USB and MsbFirst for network.
    /// </summary>
    private const string FeigNetworkDefaultUidFormat = "MsbFirst";
    private const string FeigUsbDefaultUidFormat = "LsbFirst";
    private const string UidFormatLsbFirst = "LsbFirst";
    private const string UidFormatWordSwap16 = "WordSwap16";
    private const string UidFormatWordSwap16AndLsbFirst = "WordSwap16AndLsbFirst";
    /// <summary>
    /// Each Label is shown as ComboBoxItem content and each Value becomes its Tag, which is saved
    /// as FeigReaderType. Both FEIG reader-type combos are filled from this one list.
    /// </summary>
    private static readonly (string Label, string Value)[] FeigReaderTypes =
    {
        ("CPR50.10-E / CPR50.xx", "CPR50_XX"),
        ("CPR30pro", "CPR30pro"),
        ("CPR30.xx", "CPR30_XX"),
        ("CPR40.xx", "CPR40_XX"),
        ("CPR40.xx USB", "CPR40_XX_U"),
        ("CPR44.xx", "CPR44_XX"),
        ("CPR46.xx", "CPR46_XX"),
        ("CPR47.xx", "CPR47_XX"),
        ("CPR60.xx", "CPR60_XX"),
        ("CPR70", "CPR70"),
        ("CPR71", "CPR71"),
        ("CPR74", "CPR74"),
        ("ANT_HFMUX_M5", "ANT_HFMUX_M5"),
        ("ANTU_500_270_DM", "ANTU_500_270_DM"),
        ("ANTU_500_270_GA", "ANTU_500_270_GA"),
        ("ECCO_Plus", "ECCO_Plus"),
        ("ECCO_Smart_2D_HF_BLE", "ECCO_Smart_2D_HF_BLE"),
        ("ECCO_Smart_Family", "ECCO_Smart_Family"),
        ("ECCO_Smart_HF_BLE", "ECCO_Smart_HF_BLE"),
        ("HyWEAR_Compact", "HyWEAR_Compact"),
        ("HyWEAR_Compact_Family", "HyWEAR_Compact_Family"),
        ("HyWEAR_Compact_sR", "HyWEAR_Compact_sR"),
        ("HyWEAR_Compact_xT", "HyWEAR_Compact_xT"),
        ("LR1002", "LR1002"),
        ("LR2500_A", "LR2500_A"),
        ("LR2500_B", "LR2500_B"),
        ("LR5400", "LR5400"),
        ("LR5400_Family", "LR5400_Family"),
        ("LRU1002", "LRU1002"),
        ("LRU3000", "LRU3000"),
        ("LRU4000", "LRU4000"),
        ("LRU4000_Family", "LRU4000_Family"),
        ("LRU500i_BD", "LRU500i_BD"),
        ("LRU500i_Family", "LRU500i_Family"),
        ("LRU500i_PoE", "LRU500i_PoE"),
        ("M02_M8", "M02_M8"),
        ("MAX50.xx", "MAX50_XX"),
        ("MAXU1002", "MAXU1002"),
        ("MAXU500i", "MAXU500i"),
        ("MR101", "MR101"),
        ("MR101 USB", "MR101_U"),
        ("MR102", "MR102"),
        ("MR103", "MR103"),
        ("MRU102", "MRU102"),
        ("MRU400", "MRU400"),
        ("MU02", "MU02"),
        ("MU92", "MU92"),
        ("MU95", "MU95"),
        ("PRH101", "PRH101"),
        ("PRH101 USB", "PRH101_U"),
        ("PRH102", "PRH102"),
        ("PRH200", "PRH200"),
        ("PRH200_BW", "PRH200_BW"),
        ("PRHD102", "PRHD102")
    };

    /// <summary>
    /// Every service call on this page goes through this one pipe client.
    /// </summary>
    private readonly NamedPipesClient _client = new("tallatro-service");
    /// <summary>
    /// Its token is passed to getConfig, the discovery scans and the FEIG test. It is not passed to
    /// updateDevice or addDevice. OnNavigatingFrom cancels it.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    /// <summary>
    /// Captured in the constructor on the UI thread. Async continuations post control updates
    /// through it.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueue _dispatcherQueue;
    /// <summary>
    /// Tag of the selected DeviceTypeCombo item, empty until a type is chosen.
    /// ValidateAndCreateResult switches on it and returns false while it is blank.
    /// </summary>
    private string _selectedDeviceType = "";
    /// <summary>
    /// The last name SuggestName wrote into NameTextBox. Later suggestions may replace the name
    /// only while it still equals this value, so a name the user typed is kept.
    /// </summary>
    private string _lastSuggestedName = "";
    /// <summary>
    /// Non-null means edit mode; only OnNavigatedTo sets it. In edit mode the type and ID are
    /// locked, auto-save is active and the actions panel stays hidden.
    /// </summary>
    private DeviceConfig? _editingDevice;
    /// <summary>
    /// True only while SetDevice loads controls. Handlers fired by those programmatic selections
    /// check it to skip defaults, name suggestions and auto-save.
    /// </summary>
    private bool _isApplyingDevice;
    /// <summary>
    /// Signature of the form as last loaded or saved. It is null if the loaded device did not
    /// validate, and then the first valid change always differs and is saved.
    /// </summary>
    private string? _savedSignature;
    /// <summary>
    /// Together with _autoSavePending this lets only one auto-save run at a time. A request that
    /// arrives during a save sets the pending flag, and the running save loops once more.
    /// </summary>
    private bool _isAutoSaving;
    private bool _autoSavePending;
    /// <summary>
    /// Set only by BuildSignatureSilently, so validation warnings stay hidden while the initial
    /// signature is computed.
    /// </summary>
    private bool _suppressInfo;

    /// <summary>
    /// DeviceConfig built by the last successful ValidateAndCreateResult. A failed validation
    /// leaves the previous value in place, so callers check the returned bool first.
    /// </summary>
    public DeviceConfig? Result { get; private set; }

    public AddDevicePage()
    {
        // Defaults are set before any device type is chosen. PopulateFeigReaderTypeCombo selects
        // index 0 first, and the SelectComboByTag calls below replace that with the
        // transport-specific default.
        InitializeComponent();
        _dispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        GantnerTcpPortTextBox.Text = DefaultGantnerAccessPort;
        FeigPortTextBox.Text = DefaultFeigPort;
        PopulateFeigReaderTypeCombo(FeigReaderTypeCombo);
        PopulateFeigReaderTypeCombo(FeigUsbReaderTypeCombo);
        // The details panel and the actions stay hidden until DeviceTypeCombo_SelectionChanged
        // sees a type.
        SetDeviceDetailsVisible(false);
        DeviceActionsPanel.Visibility = Visibility.Collapsed;
        // If this fires GantnerDeviceTypeCombo_SelectionChanged, the handler returns at once,
        // because _selectedDeviceType is still empty.
        SelectComboByTag(GantnerDeviceTypeCombo, DefaultGantnerDeviceType);
        SelectComboByTag(FeigTransportCombo, "Network");
        SelectComboByTag(FeigReaderTypeCombo, DefaultFeigNetworkReaderType);
        SelectComboByTag(FeigUsbReaderTypeCombo, DefaultFeigUsbReaderType);
        SelectComboByTag(FeigSwitchOutputCombo, DefaultFeigSwitchOutput);
        // Leaves both UID checkboxes unchecked.
        ApplyUidFormat(DefaultUidFormat);
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Edit mode: SetDevice must run before the signature is built, so the signature describes
        // the loaded state. Only then is a first-time change detected.
        if (e.Parameter is DeviceConfig editDevice)
        {
            _editingDevice = editDevice;
            SetDevice(editDevice);
            ShowStoredDeviceStatus(editDevice);
            // This runs a full validation. For a FEIG device with no stored name, it writes a
            // generated name into NameTextBox, and that name becomes part of the saved signature.
            _savedSignature = BuildSignatureSilently();
            if (editDevice.Type == PcscType)
            {
                // Replaces the single saved-reader entry that SetDevice placed in DeviceCombo with
                // the live reader list, keeping the configured reader selected.
                _ = ScanPcscDevicesAsync();
            }
        }
        else
        {
            // Fire-and-forget call. ApplyDefaultDeviceTypeSelectionAsync catches its own
            // exceptions.
            _ = ApplyDefaultDeviceTypeSelectionAsync();
        }
    }

    protected override void OnNavigatingFrom(Microsoft.UI.Xaml.Navigation.NavigatingCancelEventArgs e)
    {
        base.OnNavigatingFrom(e);
        // Auto-save is requested before the token is cancelled. Its updateDevice call takes no
        // token, so the cancellation does not stop it.
        RequestAutoSave();
        _cancellationTokenSource.Cancel();
    }

    /// <summary>
    /// Runs both for user choices and for SelectComboByTag calls from SetDevice and the default
    /// selection. The action panel appears only for a new device with a type.
    /// </summary>
    private void DeviceTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DeviceTypeCombo.SelectedItem is not ComboBoxItem selectedItem)
        {
            return;
        }

        _selectedDeviceType = selectedItem.Tag?.ToString() ?? "";
        var hasDeviceType = !string.IsNullOrWhiteSpace(_selectedDeviceType);
        DeviceActionsPanel.Visibility = hasDeviceType && _editingDevice is null
            ? Visibility.Visible
            : Visibility.Collapsed;
        SetDeviceDetailsVisible(hasDeviceType);
        // For a new device, a type switch clears the ID, and clears the name only if it is still
        // the automatic suggestion. Both belong to the previously chosen type.
        if (_editingDevice is null && !_isApplyingDevice)
        {
            DeviceIdTextBox.Text = "";
            // Example: if the name still reads "FEIG CPR30pro" from a suggestion, it is cleared. A
            // name the user changed is kept.
            if (NameTextBox.Text == _lastSuggestedName)
            {
                NameTextBox.Text = "";
            }
            _lastSuggestedName = "";
        }

        // All type panels are hidden first, and then only those of the chosen type are shown. An
        // empty or unknown tag matches no case and leaves just the scan panel.
        HideDevicePanels();
        ScanPanel.Visibility = Visibility.Visible;

        switch (_selectedDeviceType)
        {
            case PcscType:
                DeviceCombo.Visibility = Visibility.Visible;
                RefreshButton.Visibility = Visibility.Visible;
                if (!_isApplyingDevice)
                {
                    ApplyUidFormat(DefaultUidFormat);
                }
                if (!_isApplyingDevice)
                {
                    // PC/SC starts a reader scan as soon as the type is chosen. During SetDevice,
                    // OnNavigatedTo starts the scan instead.
                    _ = ScanPcscDevicesAsync();
                }
                break;
            case FeigType:
                FeigPanel.Visibility = Visibility.Visible;
                if (!_isApplyingDevice)
                {
                    // Reads the transport combo's current value, so a FEIG device on USB starts
                    // with LsbFirst.
                    ApplyDefaultUidFormatForCurrentSelection();
                }
                if (!_isApplyingDevice)
                {
                    ApplyFeigTransportSelection();
                }
                break;
            case GantnerType:
                GantnerPanel.Visibility = Visibility.Visible;
                if (!_isApplyingDevice)
                {
                    ApplyUidFormat(DefaultUidFormat);
                }
                if (!_isApplyingDevice)
                {
                    // Sets the TCP port and the field visibility for the selected Gantner device
                    // type.
                    ApplyGantnerDeviceTypeDefaults();
                }
                break;
        }
    }

    /// <summary>
    /// Runs only for a new device and does nothing once a type is selected. The UI-thread callback
    /// checks again, so a type the user chose during the call is not overwritten.
    /// </summary>
    private async Task ApplyDefaultDeviceTypeSelectionAsync()
    {
        if (DeviceTypeCombo.SelectedItem is not null)
        {
            return;
        }

        try
        {
            var config = await _client.CallAsync<ServiceConfigView>(
                "getConfig",
                cancellationToken: _cancellationTokenSource.Token);
            // A null config, or DirectConnect not enabled, gives PC/SC.
            var defaultType = config?.DirectConnect.Enabled == true ? GantnerType : PcscType;
            _dispatcherQueue.TryEnqueue(() =>
            {
                if (_editingDevice is null && DeviceTypeCombo.SelectedItem is null)
                {
                    SelectComboByTag(DeviceTypeCombo, defaultType);
                }
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Any failure other than cancellation falls back to PC/SC. A cancellation leaves the
            // type unselected.
            _dispatcherQueue.TryEnqueue(() =>
            {
                if (_editingDevice is null && DeviceTypeCombo.SelectedItem is null)
                {
                    SelectComboByTag(DeviceTypeCombo, PcscType);
                }
            });
        }
    }

    private void FeigTransportCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The UID default is reset only on user changes, because SetDevice has already applied the
        // stored format. Panel switching always happens.
        if (!_isApplyingDevice)
        {
            ApplyDefaultUidFormatForCurrentSelection();
        }
        ApplyFeigTransportSelection();
        RequestAutoSave();
    }

    /// <summary>
    /// There is no _isApplyingDevice check here. ApplyDeviceInfo never touches the ID in edit mode,
    /// and RequestAutoSave ignores calls made while the device is being applied.
    /// </summary>
    private void DeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DeviceCombo.SelectedItem is DeviceInfo device)
        {
            ApplyDeviceInfo(device);
            RequestAutoSave();
        }
    }

    private void FeigUsbDeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isApplyingDevice)
        {
            return;
        }

        // Copies the scanned index and reader type into the manual USB fields. The suggested name
        // is "FEIG <type>", or the display name when the device reports no type.
        if (FeigUsbDeviceCombo.SelectedItem is FeigUsbDeviceInfo device)
        {
            FeigUsbScanIndexTextBox.Text = device.ScanIndex;
            SelectComboByTag(FeigUsbReaderTypeCombo, device.ReaderType);
            SuggestName(string.IsNullOrWhiteSpace(device.ReaderType) ? device.DisplayName : $"FEIG {device.ReaderType}");
            RequestAutoSave();
        }
    }

    private void GantnerDeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isApplyingDevice)
        {
            return;
        }

        if (GantnerDeviceCombo.SelectedItem is not GantnerDeviceInfo device)
        {
            return;
        }

        // In edit mode the locked ID is kept. Only a new device takes the discovered ID.
        if (_editingDevice is null)
        {
            DeviceIdTextBox.Text = device.Id;
        }
        GantnerRemoteLocationTextBox.Text = device.IpAddress;
        GantnerSerialNumberTextBox.Text = device.SerialNumber;
        GantnerTcpPortTextBox.Text = device.ServerPort;
        if (!string.IsNullOrWhiteSpace(device.DeviceType))
        {
            // If this changes the selection, the type handler runs ApplyGantnerDeviceTypeDefaults.
            // That can replace the port just copied above: always for writer types, and for new
            // devices when the port equals one of the four known defaults.
            SelectComboByTag(GantnerDeviceTypeCombo, NormalizeGantnerDeviceType(device.DeviceType));
        }
        // Suggested after the type, whose handler suggests the type's label, so the discovered
        // device's name stays.
        SuggestName(device.DisplayName);

        // A discovered device that reports no server port gets the default port for its type.
        if (string.IsNullOrWhiteSpace(GantnerTcpPortTextBox.Text))
        {
            ApplyGantnerDeviceTypeDefaults();
        }
    }

    private void GantnerDeviceTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The combo is ignored unless Gantner is the active type. This covers the default
        // selection made in the constructor.
        if (_selectedDeviceType != GantnerType)
        {
            return;
        }

        // During SetDevice the name suggestion is skipped, but defaults still run, so a blank
        // stored port is filled and field visibility matches the stored type.
        if (!_isApplyingDevice)
        {
            SuggestName(SelectedGantnerDeviceTypeLabel());
        }
        ApplyGantnerDeviceTypeDefaults();
        RequestAutoSave();
    }

    /// <summary>
    /// Text edits only close the info bar. Saving waits for AnyField_LostFocus, so typing does not
    /// send an update per keystroke.
    /// </summary>
    private void AnyTextBox_TextChanged(object sender, TextChangedEventArgs e)
        => DeviceInfoBar.IsOpen = false;

    private void AnyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        DeviceInfoBar.IsOpen = false;
        RequestAutoSave();
    }

    private void AnyCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        DeviceInfoBar.IsOpen = false;
        RequestAutoSave();
    }

    private void AnyField_LostFocus(object sender, RoutedEventArgs e)
        => RequestAutoSave();

    private void RequestAutoSave()
    {
        // Auto-save runs only for an existing device that is not being loaded. New devices are
        // saved only through the Save button.
        if (_editingDevice is null || _isApplyingDevice)
        {
            return;
        }
        _ = AutoSaveAsync();
    }

    private async Task AutoSaveAsync()
    {
        // If a save is already running, this marks another pass as needed and returns. The running
        // loop picks the request up.
        if (_isAutoSaving)
        {
            _autoSavePending = true;
            return;
        }
        _isAutoSaving = true;
        try
        {
            do
            {
                // Cleared at the start of each pass. A request that arrives during the awaited
                // call below sets it again and causes one more pass.
                _autoSavePending = false;
                if (!ValidateAndCreateResult() || Result is null)
                {
                    // Inside a do-while, continue jumps to the while test. An invalid form ends
                    // the loop unless another request is pending.
                    continue;
                }
                var signature = BuildSignature(Result);
                // An unchanged form sends nothing. Example: ticking a checkbox and unticking it
                // again before focus leaves restores the saved signature.
                if (signature == _savedSignature)
                {
                    continue;
                }
                ShowSaveStatus("wird gespeichert …", "\uE895", Helpers.StatusBrushes.Neutral);
                await _client.CallAsync<object?>(
                    "updateDevice",
                    new Dictionary<string, object?>
                    {
                        ["deviceId"] = _editingDevice!.Id,
                        ["device"] = Result
                    });
                // Recorded only after the call succeeds. After a failure the next trigger still
                // sees a different signature and retries.
                _savedSignature = signature;
                ShowSaveStatus("gespeichert", Helpers.DeviceStatusPresenter.ReadyGlyph, Helpers.StatusBrushes.Success);
            }
            while (_autoSavePending);
        }
        catch (Exception exception)
        {
            // An exception ends the loop. A pending request is dropped until the next control
            // change calls RequestAutoSave.
            ShowSaveStatus("nicht gespeichert", Helpers.DeviceStatusPresenter.WarningGlyph, Helpers.StatusBrushes.Caution);
            ShowInfo(InfoBarSeverity.Error, "Änderung nicht gespeichert", exception.Message);
        }
        finally
        {
            _isAutoSaving = false;
        }
    }

    /// <summary>
    /// Validates with warnings suppressed and returns null when the form is invalid. Validation's
    /// side effects, such as setting Result or filling a FEIG name, still happen.
    /// </summary>
    private string? BuildSignatureSilently()
    {
        _suppressInfo = true;
        try
        {
            return ValidateAndCreateResult() && Result is not null ? BuildSignature(Result) : null;
        }
        finally
        {
            _suppressInfo = false;
        }
    }

    /// <summary>
    /// The ID is not part of the signature; in edit mode it cannot change. Parameters are sorted by
    /// key, ignoring case, so dictionary order does not matter. Example: Type FEIG_CDI, Name
    /// "Entrance", no site, with Port and ConnectionType, gives
    /// "FEIG_CDI|Entrance||ConnectionType=Network;Port=10001".
    /// </summary>
    private static string BuildSignature(DeviceConfig device)
    {
        var parameters = string.Join(";",
            device.Parameters.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                .Select(p => $"{p.Key}={p.Value}"));
        return $"{device.Type}|{device.Name}|{device.SiteId}|{parameters}";
    }

    private void ShowSaveStatus(string text, string glyph, Microsoft.UI.Xaml.Media.Brush brush)
    {
        SaveStatusText.Text = text;
        SaveStatusIcon.Glyph = glyph;
        SaveStatusIcon.Foreground = brush;
        // Makes the save status panel fully opaque whenever a status is shown.
        SaveStatusPanel.Opacity = 1;
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Only PC/SC uses the refresh button. Other types use their own scan or test buttons.
        if (_selectedDeviceType == PcscType)
        {
            await ScanPcscDevicesAsync();
        }
    }

    private async void ScanFeigUsbButton_Click(object sender, RoutedEventArgs e)
        => await ScanFeigUsbDevicesAsync();

    private async void TestFeigConnectionButton_Click(object sender, RoutedEventArgs e)
        => await TestFeigConnectionAsync();

    private void BackButton_Click(object sender, RoutedEventArgs e)
        => NavigateBack();

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
        => await SaveDeviceAsync();

    /// <summary>
    /// The UI updates are queued through the dispatcher queue. SetScanState in the finally block is
    /// queued after them, so the result text written here stays visible.
    /// </summary>
    private async Task ScanPcscDevicesAsync()
    {
        SetScanState(isScanning: true, message: "Angeschlossene Kartenleser werden gesucht …");

        try
        {
            var json = await _client.CallAsync<JsonElement>("discoverPcscReaders", cancellationToken: _cancellationTokenSource.Token);
            var devices = ParsePcscDevices(json).ToList();
            // Only when editing a PC/SC device is there a configured reader name to keep selected.
            var configuredReaderName = _editingDevice?.Type == PcscType
                ? Parameter(_editingDevice, "ReaderName")
                : null;
            var configuredReader = string.IsNullOrWhiteSpace(configuredReaderName)
                ? null
                : devices.FirstOrDefault(d => string.Equals(d.ReaderName, configuredReaderName, StringComparison.Ordinal));
            var configuredReaderMissing = false;
            // The configured reader is missing from the live list. A placeholder marked IsMissing
            // is put at index 0, so the saved choice stays selectable, and its DisplayName carries
            // the "not connected" suffix.
            if (!string.IsNullOrWhiteSpace(configuredReaderName) && configuredReader is null)
            {
                configuredReaderMissing = true;
                devices.Insert(0, new DeviceInfo
                {
                    Id = _editingDevice?.Id ?? $"PCSC-{CleanIdPart(configuredReaderName)}",
                    Name = _editingDevice?.Name ?? configuredReaderName,
                    IsMissing = true,
                    Type = PcscType,
                    ReaderName = configuredReaderName,
                    VendorName = _editingDevice is null ? null : Parameter(_editingDevice, "VendorName"),
                    IfdType = _editingDevice is null ? null : Parameter(_editingDevice, "IfdType")
                });
            }

            _dispatcherQueue.TryEnqueue(() =>
            {
                DeviceCombo.ItemsSource = devices;
                DeviceCombo.Visibility = Visibility.Visible;
                RefreshButton.Visibility = Visibility.Visible;
                // The placeholder is left out of the count. Example: two live readers and a
                // missing configured one give connectedCount 2 and the first of the two "stored
                // reader not connected" texts.
                var connectedCount = devices.Count(d => !d.IsMissing);
                ScanStatus.Text = !configuredReaderMissing
                    ? connectedCount switch
                    {
                        1 => "1 Kartenleser angeschlossen",
                        0 => "Kein Kartenleser gefunden. Leser einstecken und erneut suchen.",
                        _ => $"{connectedCount} Kartenleser angeschlossen"
                    }
                    : connectedCount > 0
                        ? "Der gespeicherte Leser ist nicht angeschlossen. Er bleibt ausgewählt, bis ein anderer gewählt wird."
                        : "Der gespeicherte Leser ist nicht angeschlossen, und kein anderer Kartenleser ist zu sehen.";
                // The configured reader is reselected by exact, case-sensitive name. A new device
                // with no configured name gets the first reader selected, which through
                // DeviceCombo_SelectionChanged fills the ID and suggests a name.
                if (!string.IsNullOrWhiteSpace(configuredReaderName))
                {
                    var index = devices.FindIndex(d =>
                        string.Equals(d.ReaderName, configuredReaderName, StringComparison.Ordinal));
                    if (index >= 0)
                    {
                        DeviceCombo.SelectedIndex = index;
                    }
                }
                else if (_editingDevice is null && devices.Count > 0)
                {
                    DeviceCombo.SelectedIndex = 0;
                }
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation is silent. The finally block still ends the scan state.
            return;
        }
        catch (Exception exception)
        {
            ShowInfo(
                InfoBarSeverity.Error,
                "USB-Kartenleser nicht gefunden",
                exception.Message);
        }
        finally
        {
            SetScanState(isScanning: false);
        }
    }

    /// <summary>
    /// The first found reader is selected automatically, which through
    /// FeigUsbDeviceCombo_SelectionChanged fills the index, the type and a suggested name.
    /// </summary>
    private async Task ScanFeigUsbDevicesAsync()
    {
        SetScanState(isScanning: true, message: "Angeschlossene FEIG-Leser werden gesucht …");

        try
        {
            var json = await _client.CallAsync<JsonElement>("discoverFeigUsbReaders", cancellationToken: _cancellationTokenSource.Token);
            var devices = ParseFeigUsbDevices(json).ToList();
            _dispatcherQueue.TryEnqueue(() =>
            {
                FeigUsbDeviceCombo.ItemsSource = devices;
                FeigUsbDeviceCombo.Visibility = Visibility.Visible;
                ScanStatus.Text = devices.Count == 0
                    ? "Kein FEIG-Leser am USB gefunden."
                    : devices.Count == 1
                        ? "1 FEIG-Leser gefunden"
                        : $"{devices.Count} FEIG-Leser gefunden";
                if (devices.Count > 0)
                {
                    FeigUsbDeviceCombo.SelectedIndex = 0;
                }
            });
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception exception)
        {
            ShowInfo(
                InfoBarSeverity.Error,
                "FEIG-USB-Scan fehlgeschlagen",
                exception.Message);
        }
        finally
        {
            SetScanState(isScanning: false);
        }
    }

    private async Task TestFeigConnectionAsync()
    {
        var ipAddress = FeigIpTextBox.Text.Trim();
        // A blank port falls back to the FEIG default, the same rule ValidateAndCreateResult
        // applies when saving.
        var port = string.IsNullOrWhiteSpace(FeigPortTextBox.Text) ? DefaultFeigPort : FeigPortTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(ipAddress))
        {
            ShowInfo(
                InfoBarSeverity.Warning,
                "IP-Adresse fehlt",
                "Bitte geben Sie die FEIG-IP-Adresse ein.");
            return;
        }

        // The button stays disabled until the finally block, so two tests for the same page never
        // overlap.
        SetScanState(isScanning: true, message: "Verbindung zum FEIG-Leser wird geprüft …");
        TestFeigConnectionButton.IsEnabled = false;
        try
        {
            // This check sits inside the try, so the early return still re-enables the button and
            // ends the scan state.
            var readerType = SelectedTag(FeigReaderTypeCombo);
            if (string.IsNullOrWhiteSpace(readerType))
            {
                ShowInfo(
                    InfoBarSeverity.Warning,
                    "Lesertyp fehlt",
                    "Bitte wählen Sie den FEIG-Lesertyp aus.");
                return;
            }

            var json = await _client.CallAsync<JsonElement>(
                "testFeigConnection",
                new Dictionary<string, object?>
                {
                    ["connectionType"] = "Network",
                    ["ipAddress"] = ipAddress,
                    ["port"] = port,
                    ["readerType"] = readerType
                },
                _cancellationTokenSource.Token);

            // A missing or unreadable "success" field counts as failure. The service's message is
            // shown if present, otherwise a generic text.
            var success = ReadBool(json, "success");
            var message = ReadString(json, "message")
                ?? (success
                    ? "FEIG-Leser erreichbar."
                    : "FEIG-Leser nicht erreichbar.");
            ShowInfo(
                success
                    ? InfoBarSeverity.Success
                    : InfoBarSeverity.Warning,
                success ? "Verbindung erfolgreich" : "Verbindung fehlgeschlagen",
                message);
            if (success)
            {
                // A name is suggested only after a successful test, and SuggestName does not
                // overwrite a name the user typed.
                SuggestName($"FEIG {ipAddress}");
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception exception)
        {
            ShowInfo(
                InfoBarSeverity.Error,
                "FEIG-Verbindung fehlgeschlagen",
                exception.Message);
        }
        finally
        {
            TestFeigConnectionButton.IsEnabled = true;
            SetScanState(isScanning: false);
        }
    }

    /// <summary>
    /// Validates, locks Save and Back, sends updateDevice for an existing device or addDevice for a
    /// new one, and returns to the list. A failure shows the error and re-enables the buttons.
    /// </summary>
    private async Task SaveDeviceAsync()
    {
        try
        {
            // Validation failures have already shown their warning, so this returns quietly. The
            // finally block still calls SetSaveState(false), which is harmless here.
            if (!ValidateAndCreateResult() || Result is null)
            {
                return;
            }

            SetSaveState(isSaving: true);
            var device = Result;
            var editingDeviceId = _editingDevice?.Id;
            if (!string.IsNullOrWhiteSpace(editingDeviceId))
            {
                await _client.CallAsync<object?>(
                    "updateDevice",
                    new Dictionary<string, object?>
                    {
                        ["deviceId"] = editingDeviceId,
                        ["device"] = device
                    });
            }
            else
            {
                await _client.CallAsync<object?>(
                    "addDevice",
                    new Dictionary<string, object?>
                    {
                        ["device"] = device
                    });
            }

            // Leaving the page triggers OnNavigatingFrom, which in edit mode requests one more
            // auto-save.
            NavigateBack();
        }
        catch (Exception exception)
        {
            ShowInfo(
                InfoBarSeverity.Error,
                "Gerät nicht gespeichert",
                exception.Message);
        }
        finally
        {
            SetSaveState(isSaving: false);
        }
    }

    /// <summary>
    /// Builds Result from the controls. On the first missing input it shows a warning and returns
    /// false. UidFormat is always written, whatever the type.
    /// </summary>
    private bool ValidateAndCreateResult()
    {
        if (string.IsNullOrWhiteSpace(_selectedDeviceType))
        {
            return false;
        }

        // The ID is required only for PC/SC. FEIG and Gantner devices may have a blank ID.
        var deviceId = DeviceIdTextBox.Text.Trim();
        var parameters = new Dictionary<string, string>();
        parameters[UidFormatParameter] = CurrentUidFormat();
        switch (_selectedDeviceType)
        {
            case PcscType:
                // A placeholder for a missing reader still has a ReaderName, so a device whose
                // reader is unplugged can still be saved.
                if (DeviceCombo.SelectedItem is not DeviceInfo selectedPcscDevice ||
                    string.IsNullOrWhiteSpace(selectedPcscDevice.ReaderName))
                {
                    ShowInfo(
                        InfoBarSeverity.Warning,
                        "Kartenleser fehlt",
                        "Bitte einen gefundenen USB-Kartenleser auswählen.");
                    return false;
                }

                if (string.IsNullOrWhiteSpace(deviceId))
                {
                    ShowInfo(
                        InfoBarSeverity.Warning,
                        "Geräte-ID fehlt",
                        "Bitte wählen Sie ein Gerät aus oder tragen Sie eine Geräte-ID ein.");
                    return false;
                }

                parameters["ReaderName"] = selectedPcscDevice.ReaderName;
                AddIfNotEmpty(parameters, "VendorName", selectedPcscDevice.VendorName);
                AddIfNotEmpty(parameters, "IfdType", selectedPcscDevice.IfdType);
                break;

            case FeigType:
                // With no output selected, the switch output falls back to Relay1.
                parameters[FeigSwitchOutputParameter] = SelectedTag(FeigSwitchOutputCombo)
                    ?? DefaultFeigSwitchOutput;
                var transport = SelectedTag(FeigTransportCombo) ?? "Network";

                if (transport == "Usb")
                {
                    // The selected scanned device's index wins over the text box. Example:
                    // selected ScanIndex "2" with "5" typed gives 2. Non-numeric or negative text
                    // fails uint.TryParse.
                    var selectedUsbDevice = FeigUsbDeviceCombo.SelectedItem as FeigUsbDeviceInfo;
                    if (!uint.TryParse(
                        selectedUsbDevice?.ScanIndex ?? FeigUsbScanIndexTextBox.Text.Trim(),
                        out var scanIndex))
                    {
                        ShowInfo(
                            InfoBarSeverity.Warning,
                            "USB-Geräte-ID ungültig",
                            "Bitte geben Sie eine gültige FEIG-USB-Geräte-ID ein.");
                        return false;
                    }

                    // This writes into the control as a side effect of validation, so the
                    // generated name also reaches Result and the signature.
                    if (string.IsNullOrWhiteSpace(NameTextBox.Text))
                    {
                        NameTextBox.Text = $"FEIG USB {scanIndex}";
                    }

                    // The scanned device's type wins over the combo; a scanned device that reports
                    // no type leaves the choice to the combo.
                    var usbReaderType = string.IsNullOrWhiteSpace(selectedUsbDevice?.ReaderType)
                        ? SelectedTag(FeigUsbReaderTypeCombo)
                        : selectedUsbDevice.ReaderType;
                    if (string.IsNullOrWhiteSpace(usbReaderType))
                    {
                        ShowInfo(
                            InfoBarSeverity.Warning,
                            "Lesertyp fehlt",
                            "Bitte wählen Sie den FEIG-USB-Lesertyp aus.");
                        return false;
                    }

                    parameters["ConnectionType"] = "Usb";
                    // Stored as re-formatted by uint, so typed text "007" is saved as "7".
                    parameters["FeigUsbScanIndex"] = scanIndex.ToString();
                    parameters["FeigReaderType"] = usbReaderType.Trim();
                }
                else
                {
                    var ipAddress = FeigIpTextBox.Text.Trim();
                    if (string.IsNullOrWhiteSpace(ipAddress))
                    {
                        ShowInfo(
                            InfoBarSeverity.Warning,
                            "IP-Adresse fehlt",
                            "Bitte geben Sie die FEIG-IP-Adresse ein.");
                        return false;
                    }

                    if (string.IsNullOrWhiteSpace(NameTextBox.Text))
                    {
                        NameTextBox.Text = $"FEIG {ipAddress}";
                    }

                    var readerType = SelectedTag(FeigReaderTypeCombo);
                    if (string.IsNullOrWhiteSpace(readerType))
                    {
                        ShowInfo(
                            InfoBarSeverity.Warning,
                            "Lesertyp fehlt",
                            "Bitte wählen Sie den FEIG-Lesertyp aus.");
                        return false;
                    }

                    parameters["ConnectionType"] = "Network";
                    parameters["IpAddress"] = ipAddress;
                    // The port is saved as typed, or as the FEIG default when blank.
                    parameters["Port"] = string.IsNullOrWhiteSpace(FeigPortTextBox.Text) ? DefaultFeigPort : FeigPortTextBox.Text.Trim();
                    parameters["FeigReaderType"] = readerType.Trim();
                }
                break;

            case GantnerType:
                // With no type selected, GATAccess is assumed.
                var gantnerDeviceType = SelectedTag(GantnerDeviceTypeCombo) ?? DefaultGantnerDeviceType;
                var remoteLocation = GantnerRemoteLocationTextBox.Text.Trim();
                // Every type except the GATWriter family needs an address. Writers are the only
                // types that may leave it blank.
                var requiresRemoteLocation = GantnerRequiresRemoteLocation(gantnerDeviceType);
                if (requiresRemoteLocation && string.IsNullOrWhiteSpace(remoteLocation))
                {
                    ShowInfo(
                        InfoBarSeverity.Warning,
                        "Geräteadresse fehlt",
                        "Bitte geben Sie die IP-Adresse des Gantner-Geräts ein.");
                    return false;
                }

                // The ID is stored as a parameter too, but only when it is not blank.
                AddIfNotEmpty(parameters, "DirectConnectDeviceId", deviceId);
                parameters["GantnerDeviceType"] = gantnerDeviceType;
                if (requiresRemoteLocation)
                {
                    // Written under two keys each. SetDevice reads RemoteLocation before
                    // IpAddress, and TcpPort before Port.
                    parameters["RemoteLocation"] = remoteLocation;
                    parameters["IpAddress"] = remoteLocation;
                }
                AddIfNotEmpty(parameters, "TcpPort", GantnerTcpPortTextBox.Text);
                AddIfNotEmpty(parameters, "Port", GantnerTcpPortTextBox.Text);
                // The serial number is saved only for writer types, and the door ID only for
                // GATDC7200, matching the fields ApplyGantnerFieldVisibility shows.
                if (IsGantnerUsbWriter(gantnerDeviceType))
                {
                    AddIfNotEmpty(parameters, "SerialNumber", GantnerSerialNumberTextBox.Text);
                }
                if (string.Equals(gantnerDeviceType, "GATDC7200", StringComparison.OrdinalIgnoreCase))
                {
                    AddIfNotEmpty(parameters, "DoorId", GantnerDoorIdTextBox.Text);
                }
                break;
        }

        // A blank site or name becomes null rather than an empty string.
        Result = new DeviceConfig
        {
            Id = deviceId,
            Type = _selectedDeviceType,
            SiteId = string.IsNullOrWhiteSpace(SiteIdTextBox.Text) ? null : SiteIdTextBox.Text.Trim(),
            Name = string.IsNullOrWhiteSpace(NameTextBox.Text) ? null : NameTextBox.Text.Trim(),
            Parameters = parameters
        };

        return true;
    }

    private void SetDevice(DeviceConfig device)
    {
        // Every selection made below fires handlers while this flag is set. The finally block
        // clears it even if loading throws.
        _isApplyingDevice = true;
        try
        {
            PageTitle.Text = "Gerät bearbeiten";
            // Set directly, so the type still holds if no combo item matches and the type handler
            // never runs.
            _selectedDeviceType = device.Type;
            SelectComboByTag(DeviceTypeCombo, device.Type);
            DeviceTypeCombo.IsEnabled = false;
            DeviceIdTextBox.Text = device.Id;
            // The type and the ID are locked, because updateDevice addresses the device by its
            // existing ID.
            DeviceIdTextBox.IsEnabled = false;
            NameTextBox.Text = device.Name ?? "";
            SiteIdTextBox.Text = device.SiteId ?? "";
            // The type handler skips UID defaulting while the device is being applied, so this
            // stored format is what the checkboxes show.
            ApplyUidFormat(Parameter(device, UidFormatParameter) ?? DefaultUidFormat);

            if (device.Type == PcscType)
            {
                var readerName = Parameter(device, "ReaderName");
                if (!string.IsNullOrWhiteSpace(readerName))
                {
                    // Shown as a one-item list before any scan. IsMissing comes from the stored
                    // health, so an unavailable reader shows the "not connected" suffix.
                    var savedReader = new DeviceInfo
                    {
                        Id = device.Id,
                        Name = device.Name ?? readerName,
                        IsMissing = Helpers.DeviceStatusPresenter.GetHealth(device) == Helpers.DeviceHealth.Unavailable,
                        Type = PcscType,
                        ReaderName = readerName,
                        VendorName = Parameter(device, "VendorName"),
                        IfdType = Parameter(device, "IfdType")
                    };
                    DeviceCombo.ItemsSource = new[] { savedReader };
                    DeviceCombo.Visibility = Visibility.Visible;
                    DeviceCombo.SelectedIndex = 0;
                }
            }
            else if (device.Type == FeigType)
            {
                // Any value other than "Usb" loads as a network reader.
                SelectComboByTag(FeigTransportCombo, Parameter(device, "ConnectionType") == "Usb" ? "Usb" : "Network");
                // Called explicitly because the transport handler runs only when the selection
                // actually changes, and for a network reader it may not.
                ApplyFeigTransportSelection();
                SelectComboByTag(FeigSwitchOutputCombo, Parameter(device, FeigSwitchOutputParameter) ?? DefaultFeigSwitchOutput);
                if (SelectedTag(FeigTransportCombo) == "Usb")
                {
                    var scanIndex = Parameter(device, "FeigUsbScanIndex") ?? "0";
                    var savedReader = new FeigUsbDeviceInfo
                    {
                        ScanIndex = scanIndex,
                        ReaderType = Parameter(device, "FeigReaderType") ?? "",
                        DisplayName = $"FEIG USB (Geräte-ID {scanIndex})"
                    };
                    FeigUsbDeviceCombo.ItemsSource = new[] { savedReader };
                    FeigUsbDeviceCombo.Visibility = Visibility.Visible;
                    FeigUsbDeviceCombo.SelectedIndex = 0;
                    FeigUsbScanIndexTextBox.Text = scanIndex;
                    SelectComboByTag(FeigUsbReaderTypeCombo, savedReader.ReaderType);
                }
                else
                {
                    // Falls back to a parameter named "Ip" when "IpAddress" is absent.
                    FeigIpTextBox.Text = Parameter(device, "IpAddress") ?? Parameter(device, "Ip") ?? "";
                    FeigPortTextBox.Text = Parameter(device, "Port") ?? DefaultFeigPort;
                    SelectComboByTag(FeigReaderTypeCombo, Parameter(device, "FeigReaderType") ?? "");
                }
            }
            else if (device.Type == GantnerType)
            {
                SelectComboByTag(GantnerDeviceTypeCombo, Parameter(device, "GantnerDeviceType") ?? DefaultGantnerDeviceType);
                GantnerRemoteLocationTextBox.Text = Parameter(device, "RemoteLocation")
                    ?? Parameter(device, "IpAddress")
                    ?? "";
                GantnerTcpPortTextBox.Text = Parameter(device, "TcpPort") ?? Parameter(device, "Port") ?? "";
                // A device stored without a port gets the default for its type.
                if (string.IsNullOrWhiteSpace(GantnerTcpPortTextBox.Text))
                {
                    ApplyGantnerDeviceTypeDefaults();
                }
                GantnerSerialNumberTextBox.Text = Parameter(device, "SerialNumber") ?? "";
                GantnerDoorIdTextBox.Text = Parameter(device, "DoorId") ?? "";
            }

            // Applied again at the end, because a selection handler fired above can write a
            // suggested name into the box. For example, the PC/SC combo does this when the stored
            // name is empty.
            NameTextBox.Text = device.Name ?? "";
            SetDeviceDetailsVisible(true);
        }
        finally
        {
            _isApplyingDevice = false;
        }
    }

    /// <summary>
    /// Resets every type-specific control, including the scan status and progress, before
    /// DeviceTypeCombo_SelectionChanged shows the panels for the new type.
    /// </summary>
    private void HideDevicePanels()
    {
        DeviceCombo.Visibility = Visibility.Collapsed;
        RefreshButton.Visibility = Visibility.Collapsed;
        FeigPanel.Visibility = Visibility.Collapsed;
        FeigNetworkPanel.Visibility = Visibility.Collapsed;
        FeigUsbPanel.Visibility = Visibility.Collapsed;
        FeigUsbDeviceCombo.Visibility = Visibility.Collapsed;
        GantnerPanel.Visibility = Visibility.Collapsed;
        GantnerDeviceCombo.Visibility = Visibility.Collapsed;
        ScanStatus.Visibility = Visibility.Collapsed;
        ScanProgress.Opacity = 0;
    }

    private void ApplyFeigTransportSelection()
    {
        // Called from the transport handler for any type, so it acts only when FEIG is active.
        // Exactly one of the two FEIG subpanels ends up visible.
        if (_selectedDeviceType != FeigType)
        {
            return;
        }

        FeigNetworkPanel.Visibility = Visibility.Collapsed;
        FeigUsbPanel.Visibility = Visibility.Collapsed;
        if (SelectedTag(FeigTransportCombo) == "Usb")
        {
            FeigUsbPanel.Visibility = Visibility.Visible;
            SetDeviceDetailsVisible(true);
        }
        else
        {
            FeigNetworkPanel.Visibility = Visibility.Visible;
            SetDeviceDetailsVisible(true);
        }
    }

    private void ApplyDefaultUidFormatForCurrentSelection()
    {
        if (_selectedDeviceType == FeigType)
        {
            // The transport tag is compared ignoring case here. ApplyFeigTransportSelection
            // compares it exactly.
            var isUsb = string.Equals(SelectedTag(FeigTransportCombo), "Usb", StringComparison.OrdinalIgnoreCase);
            var format = isUsb ? FeigUsbDefaultUidFormat : FeigNetworkDefaultUidFormat;
            ApplyUidFormat(format);
            return;
        }

        ApplyUidFormat(DefaultUidFormat);
    }

    private string CurrentUidFormat()
    {
        // Maps the checkboxes to a format: both checked gives WordSwap16AndLsbFirst, reverse only
        // gives LsbFirst, swap only gives WordSwap16, neither gives MsbFirst.
        var reverse = UidReverseBytesCheckBox.IsChecked == true;
        var swapWords = UidSwapWordsCheckBox.IsChecked == true;

        if (reverse && swapWords)
        {
            return UidFormatWordSwap16AndLsbFirst;
        }

        if (reverse)
        {
            return UidFormatLsbFirst;
        }

        if (swapWords)
        {
            return UidFormatWordSwap16;
        }

        return DefaultUidFormat;
    }

    private void ApplyUidFormat(string format)
    {
        // The inverse of CurrentUidFormat, ignoring case. A blank or unknown value leaves both
        // boxes unchecked. Example: "wordswap16" checks only the swap box.
        var normalized = string.IsNullOrWhiteSpace(format) ? DefaultUidFormat : format.Trim();
        var reverse = string.Equals(normalized, UidFormatLsbFirst, StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, UidFormatWordSwap16AndLsbFirst, StringComparison.OrdinalIgnoreCase);
        var swapWords = string.Equals(normalized, UidFormatWordSwap16, StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, UidFormatWordSwap16AndLsbFirst, StringComparison.OrdinalIgnoreCase);

        UidReverseBytesCheckBox.IsChecked = reverse;
        UidSwapWordsCheckBox.IsChecked = swapWords;
    }

    private void ApplyDeviceInfo(DeviceInfo device)
    {
        // In edit mode the locked ID is kept.
        if (_editingDevice is null)
        {
            DeviceIdTextBox.Text = device.Id;
        }

        // A missing reader's stored name is not offered as a suggestion.
        if (!device.IsMissing)
        {
            SuggestName(device.Name);
        }
    }

    private void SuggestName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        // Only an empty name or the previous suggestion is replaced. Example: after "FEIG
        // CPR30pro" was suggested, a new suggestion replaces it, but "Front desk" typed by the
        // user stays.
        var current = NameTextBox.Text.Trim();
        if (current.Length > 0 && current != _lastSuggestedName)
        {
            return;
        }

        NameTextBox.Text = name;
        _lastSuggestedName = name;
    }

    private void ShowStoredDeviceStatus(DeviceConfig device)
    {
        // Shows the stored status only when the device's health is Unavailable; otherwise the
        // status bar is closed.
        if (Helpers.DeviceStatusPresenter.GetHealth(device) != Helpers.DeviceHealth.Unavailable)
        {
            DeviceStatusInfoBar.IsOpen = false;
            return;
        }

        DeviceStatusInfoBar.Title = "Gerät nicht erreichbar";
        Helpers.InfoBarMessageHelper.SetSelectableMessage(
            DeviceStatusInfoBar,
            Helpers.DeviceStatusPresenter.GetHint(device));
        DeviceStatusInfoBar.IsOpen = true;
    }

    private void SetDeviceDetailsVisible(bool isVisible)
    {
        var visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        DeviceInfoPanel.Visibility = visibility;
    }

    private void ApplyGantnerDeviceTypeDefaults()
    {
        // Writer types always get their default port, which is the "0" value from
        // DefaultPortForGantnerDeviceType. Other types get one only when the port is blank, or,
        // for a new device, when it still holds a known default.
        var gantnerDeviceType = SelectedTag(GantnerDeviceTypeCombo) ?? DefaultGantnerDeviceType;
        var port = DefaultPortForGantnerDeviceType(gantnerDeviceType);
        var currentPort = GantnerTcpPortTextBox.Text.Trim();
        if (IsGantnerUsbWriter(gantnerDeviceType))
        {
            GantnerTcpPortTextBox.Text = port;
        }
        else if (string.IsNullOrWhiteSpace(currentPort) ||
                 (_editingDevice is null && IsKnownGantnerDefaultPort(currentPort)))
        {
            GantnerTcpPortTextBox.Text = port;
        }
        ApplyGantnerFieldVisibility(gantnerDeviceType);
    }

    private void ApplyGantnerFieldVisibility(string deviceType)
    {
        // Writer types hide the address and port and show the serial number instead. The door ID
        // is shown only for GATDC7200.
        var isUsbWriter = IsGantnerUsbWriter(deviceType);
        var isDoorController = string.Equals(deviceType, "GATDC7200", StringComparison.OrdinalIgnoreCase);
        GantnerRemoteLocationTextBox.Visibility = isUsbWriter ? Visibility.Collapsed : Visibility.Visible;
        GantnerTcpPortTextBox.Visibility = isUsbWriter ? Visibility.Collapsed : Visibility.Visible;
        GantnerDoorIdTextBox.Visibility = isDoorController ? Visibility.Visible : Visibility.Collapsed;
        GantnerSerialNumberTextBox.Visibility = isUsbWriter ? Visibility.Visible : Visibility.Collapsed;
        if (isUsbWriter)
        {
            GantnerDeviceCombo.Visibility = Visibility.Collapsed;
        }
    }

    private string SelectedGantnerDeviceTypeLabel()
        => (GantnerDeviceTypeCombo.SelectedItem as ComboBoxItem)?.Content as string ?? "Gantner-Terminal";

    private void SetScanState(bool isScanning, string? message = null)
    {
        // Goes through the dispatcher queue, so callers on any thread may use it. A null message
        // keeps the current status text, for example the scan result.
        _dispatcherQueue.TryEnqueue(() =>
        {
            ScanProgress.Opacity = isScanning ? 1 : 0;
            ScanStatus.Visibility = Visibility.Visible;
            if (!string.IsNullOrWhiteSpace(message))
            {
                ScanStatus.Text = message;
            }
        });
    }

    private void ShowInfo(InfoBarSeverity severity, string title, string message)
    {
        // Suppressed only while BuildSignatureSilently runs.
        if (_suppressInfo)
        {
            return;
        }
        DeviceInfoBar.Severity = severity;
        DeviceInfoBar.Title = title;
        Helpers.InfoBarMessageHelper.SetSelectableMessage(DeviceInfoBar, message);
        DeviceInfoBar.IsOpen = true;
    }

    private void SetSaveState(bool isSaving)
    {
        SaveButton.IsEnabled = !isSaving;
        BackButton.IsEnabled = !isSaving;
    }

    private void NavigateBack()
    {
        // Falls back to DevicesPage when the frame has no back history.
        if (Frame.CanGoBack)
        {
            Frame.GoBack();
        }
        else
        {
            Frame.Navigate(typeof(DevicesPage));
        }
    }

    private static IEnumerable<DeviceInfo> ParsePcscDevices(JsonElement json)
    {
        // Anything other than a JSON array gives an empty list.
        if (json.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        foreach (var element in json.EnumerateArray())
        {
            // Each entry may be a plain reader-name string or an object with a "name" field.
            // Entries without a name are skipped.
            var readerName = element.ValueKind == JsonValueKind.String
                ? element.GetString() ?? ""
                : ReadString(element, "name") ?? "";

            if (string.IsNullOrWhiteSpace(readerName))
            {
                continue;
            }

            // Vendor and model come only from object entries, with "manufacturer" and "model" used
            // as fallback keys.
            var vendorName = element.ValueKind == JsonValueKind.Object
                ? ReadString(element, "vendorName") ?? ReadString(element, "manufacturer")
                : null;
            var ifdType = element.ValueKind == JsonValueKind.Object
                ? ReadString(element, "ifdType") ?? ReadString(element, "model")
                : null;
            var knownDevice = KnownDevices.FindMatchingDevice(readerName, PcscType, vendorName, ifdType);
            // The name comes from a known-device match, then from vendor plus model, then from the
            // reader name with a trailing number removed. Example: "Reader A 01" becomes "Reader
            // A".
            var displayName = knownDevice?.DisplayName
                ?? (!string.IsNullOrWhiteSpace(vendorName) && !string.IsNullOrWhiteSpace(ifdType)
                    ? $"{vendorName} {ifdType}"
                    : System.Text.RegularExpressions.Regex.Replace(readerName.Trim(), @"\s+\d+$", ""));

            // ReadString returns null for plain string entries, so those always get an ID derived
            // from the reader name.
            var id = ReadString(element, "id");
            if (string.IsNullOrWhiteSpace(id))
            {
                id = $"PCSC-{CleanIdPart(readerName)}";
            }

            yield return new DeviceInfo
            {
                Id = id,
                Name = displayName,
                Type = PcscType,
                ReaderName = readerName,
                VendorName = vendorName,
                IfdType = ifdType
            };
        }
    }

    private static IEnumerable<FeigUsbDeviceInfo> ParseFeigUsbDevices(JsonElement json)
    {
        if (json.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        foreach (var element in json.EnumerateArray())
        {
            // The index is read from "scanIndex", then "index", then defaults to "0". ReadString
            // turns a JSON number 3 into "3".
            var scanIndex = ReadString(element, "scanIndex")
                ?? ReadString(element, "index")
                ?? "0";
            var readerType = ReadString(element, "readerType") ?? "";
            var displayName = ReadString(element, "displayName")
                ?? (string.IsNullOrWhiteSpace(readerType)
                    ? $"FEIG USB (Geräte-ID {scanIndex})"
                    : $"FEIG {readerType} (Geräte-ID {scanIndex})");

            yield return new FeigUsbDeviceInfo
            {
                ScanIndex = scanIndex,
                ReaderType = readerType,
                DisplayName = displayName
            };
        }
    }

    private static IEnumerable<GantnerDeviceInfo> ParseGantnerDevices(JsonElement json)
    {
        if (json.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        foreach (var element in json.EnumerateArray())
        {
            // Missing fields become empty strings, so the fallbacks below can test them.
            var id = ReadString(element, "id") ?? "";
            var ipAddress = ReadString(element, "ipAddress") ?? "";
            var serialNumber = ReadString(element, "serialNumber") ?? "";
            var macAddress = ReadString(element, "macAddress") ?? "";
            var deviceModel = ReadString(element, "deviceModel") ?? "";
            var deviceType = ReadString(element, "deviceType") ?? "";
            var displayName = ReadString(element, "displayName");
            if (string.IsNullOrWhiteSpace(id))
            {
                // Without an ID, one is derived from the serial number, else the MAC address, else
                // the IP address, in that order of preference.
                id = $"GANTNER-{CleanIdPart(!string.IsNullOrWhiteSpace(serialNumber) ? serialNumber : !string.IsNullOrWhiteSpace(macAddress) ? macAddress : ipAddress)}";
            }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                // Without a display name, the non-blank values of model, type and IP address are
                // joined with spaces.
                displayName = string.Join(" ", new[]
                {
                    deviceModel,
                    deviceType,
                    ipAddress
                }.Where(x => !string.IsNullOrWhiteSpace(x)));
            }

            // If every one of those is blank, the ID is shown.
            if (string.IsNullOrWhiteSpace(displayName))
            {
                displayName = id;
            }

            yield return new GantnerDeviceInfo
            {
                Id = id,
                IpAddress = ipAddress,
                SerialNumber = serialNumber,
                MacAddress = macAddress,
                DeviceType = deviceType,
                DeviceModel = deviceModel,
                ArticleNumber = ReadString(element, "articleNumber") ?? "",
                FirmwareVersion = ReadString(element, "firmwareVersion") ?? "",
                ServerPort = ReadString(element, "serverPort") ?? "",
                DisplayName = displayName
            };
        }
    }

    private static string NormalizeGantnerDeviceType(string value)
    {
        // Spaces, dots and hyphens are removed, then keywords are searched in order, ignoring
        // case. Example: "GAT Eco.Time 1100" becomes "GATEcoTime1100", which contains "ecotime"
        // and maps to GATecoTime. Anything unrecognised maps to GATAccess.
        var normalized = value.Replace(" ", "", StringComparison.OrdinalIgnoreCase)
            .Replace(".", "", StringComparison.OrdinalIgnoreCase)
            .Replace("-", "", StringComparison.OrdinalIgnoreCase);
        if (normalized.Contains("ecotime", StringComparison.OrdinalIgnoreCase))
        {
            return "GATecoTime";
        }
        if (normalized.Contains("writer6000", StringComparison.OrdinalIgnoreCase))
        {
            return "GATWriter6000F";
        }
        if (normalized.Contains("netwriter", StringComparison.OrdinalIgnoreCase))
        {
            return "GATNetWriter";
        }
        if (normalized.Contains("dc7200", StringComparison.OrdinalIgnoreCase))
        {
            return "GATDC7200";
        }
        if (normalized.Contains("io055", StringComparison.OrdinalIgnoreCase))
        {
            return "GATIO055";
        }
        return DefaultGantnerDeviceType;
    }

    private static string DefaultPortForGantnerDeviceType(string deviceType)
    {
        // GATAccess gets 8193 and GATecoTime 8226. NetWriter, DC7200, IO055 and every GATWriter
        // type get "0". Any other type gets 8000.
        if (string.Equals(deviceType, DefaultGantnerDeviceType, StringComparison.OrdinalIgnoreCase))
        {
            return DefaultGantnerAccessPort;
        }
        if (string.Equals(deviceType, "GATecoTime", StringComparison.OrdinalIgnoreCase))
        {
            return DefaultGantnerEcoTimePort;
        }
        if (string.Equals(deviceType, "GATNetWriter", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(deviceType, "GATDC7200", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(deviceType, "GATIO055", StringComparison.OrdinalIgnoreCase) ||
            deviceType.StartsWith("GATWriter", StringComparison.OrdinalIgnoreCase))
        {
            return DefaultGantnerAutoPort;
        }
        return DefaultGantnerFunlinePort;
    }

    private static bool GantnerRequiresRemoteLocation(string deviceType)
        => !IsGantnerUsbWriter(deviceType);

    private static bool IsGantnerUsbWriter(string deviceType)
        => deviceType.StartsWith("GATWriter", StringComparison.OrdinalIgnoreCase);

    private static bool IsKnownGantnerDefaultPort(string value)
        => string.Equals(value, DefaultGantnerAccessPort, StringComparison.OrdinalIgnoreCase) ||
           string.Equals(value, DefaultGantnerFunlinePort, StringComparison.OrdinalIgnoreCase) ||
           string.Equals(value, DefaultGantnerEcoTimePort, StringComparison.OrdinalIgnoreCase) ||
           string.Equals(value, DefaultGantnerAutoPort, StringComparison.OrdinalIgnoreCase);

    private static string? ReadString(JsonElement element, string name)
    {
        // Returns null when the element is not an object or the property is missing. A non-string
        // value comes back as its raw JSON text.
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(name, out var property))
        {
            return null;
        }

        return property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : property.ToString();
    }

    private static int? ReadInt(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(name, out var property))
        {
            return null;
        }

        // Accepts a JSON number that fits in an int, or text that parses as one. Example: "42" as
        // a string gives 42. Anything else gives null.
        if (property.ValueKind == JsonValueKind.Number &&
            property.TryGetInt32(out var value))
        {
            return value;
        }

        return int.TryParse(property.ToString(), out value)
            ? value
            : null;
    }

    private static bool ReadBool(JsonElement element, string name)
    {
        // A missing property counts as false. Besides JSON true and false, text that bool.TryParse
        // reads as true, such as "True", also counts as true.
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(name, out var property))
        {
            return false;
        }

        if (property.ValueKind == JsonValueKind.True)
        {
            return true;
        }

        if (property.ValueKind == JsonValueKind.False)
        {
            return false;
        }

        return bool.TryParse(property.ToString(), out var value) && value;
    }

    private static string CleanIdPart(string value)
    {
        // Letters and digits are kept and every other character becomes '-', with leading and
        // trailing dashes trimmed. Example: "Reader A 01" gives "Reader-A-01". Input with no
        // letters or digits gets a new random GUID each call.
        var clean = new string(value.Trim().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        return string.IsNullOrWhiteSpace(clean) ? Guid.NewGuid().ToString("N") : clean;
    }

    private static string? SelectedTag(ComboBox comboBox)
        => (comboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString();

    private static void SelectComboByTag(ComboBox comboBox, string? tag)
    {
        // A blank tag clears the selection. A tag with no matching item leaves the current
        // selection unchanged. Matching ignores case.
        if (string.IsNullOrWhiteSpace(tag))
        {
            comboBox.SelectedItem = null;
            return;
        }

        foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
                return;
            }
        }
    }

    private static void PopulateFeigReaderTypeCombo(ComboBox comboBox)
    {
        // Clears the items first, then selects the first entry, so the combo is never left without
        // a selection.
        comboBox.Items.Clear();
        foreach (var (label, tag) in FeigReaderTypes)
        {
            comboBox.Items.Add(new ComboBoxItem
            {
                Content = label,
                Tag = tag
            });
        }

        comboBox.SelectedIndex = 0;
    }

    private static void AddIfNotEmpty(Dictionary<string, string> parameters, string key, string? value)
    {
        // Blank values are skipped entirely, and stored values are trimmed.
        if (!string.IsNullOrWhiteSpace(value))
        {
            parameters[key] = value.Trim();
        }
    }

    private static string? Parameter(DeviceConfig device, string key)
        => device.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;

    private sealed class DeviceInfo
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
        public string? ReaderName { get; set; }
        public string? VendorName { get; set; }
        public string? IfdType { get; set; }
        public bool IsMissing { get; set; }
        /// <summary>
        /// The combo shows DisplayName. Missing readers get the "nicht angeschlossen" (not
        /// connected) suffix.
        /// </summary>
        public string DisplayName => IsMissing ? $"{Name} – nicht angeschlossen" : Name;
    }

    private sealed class FeigUsbDeviceInfo
    {
        /// <summary>
        /// Scan index and reader type as strings read from the FEIG USB scan.
        /// ValidateAndCreateResult parses the index as uint only when saving.
        /// </summary>
        public string ScanIndex { get; set; } = "";
        public string ReaderType { get; set; } = "";
        public string DisplayName { get; set; } = "";
    }

    private sealed class GantnerDeviceInfo
    {
        /// <summary>
        /// Fields read from a Gantner discovery entry. GantnerDeviceCombo_SelectionChanged copies
        /// the ID, address, serial number, port and type into the form.
        /// </summary>
        public string Id { get; set; } = "";
        public string IpAddress { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public string MacAddress { get; set; } = "";
        public string DeviceType { get; set; } = "";
        public string DeviceModel { get; set; } = "";
        public string ArticleNumber { get; set; } = "";
        public string FirmwareVersion { get; set; } = "";
        public string ServerPort { get; set; } = "";
        public string DisplayName { get; set; } = "";
    }

}
