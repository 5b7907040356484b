/*
 * Shows the service's read history in a list that can be filtered by device and by result, talking
 * to the service over a named-pipe client. On load, the device filter is rebuilt from the service
 * config, a first load is requested, and an event listener is started; the listener is disposed
 * again on unload. Every load request, whether from a filter change, window activation, clearing,
 * or a listener callback, goes through RequestReadsAsync into the RefreshCoordinator that wraps
 * LoadReadsAsync. A shared progress flag and a signature of the shown list let silent refreshes
 * leave the UI alone when nothing changed.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using tallatro.Core.Live;
using tallatro.Helpers;
using tallatro.Models;
using tallatro.Services;
using System.Text;

namespace tallatro.Views;

public sealed partial class ReadsPage : Page, IRefreshOnWindowActivated
{
    /// <summary>
    /// Sent as the "limit" parameter on every getReadHistory call.
    /// </summary>
    private const int ReadLimit = 200;
    private const string ReadChangedEventType = "read.changed";
    private readonly NamedPipesClient _client = new("tallatro-service");
    private readonly RefreshCoordinator _readsRefresh;
    /// <summary>
    /// Guards Filter_Changed while the device combo is rebuilt, because clearing items and setting
    /// the selection raise SelectionChanged and would otherwise start extra loads.
    /// </summary>
    private bool _filtersReady;
    /// <summary>
    /// Set by RequestReadsAsync and cleared at the start of LoadReadsAsync, so a request for
    /// progress is kept until the next run consumes it, even if later requests pass false.
    /// </summary>
    private bool _showProgressOnNextRun;
    /// <summary>
    /// Signature of the list currently bound to ReadsList, compared by LoadReadsAsync to skip
    /// silent reloads that return the same reads.
    /// </summary>
    private string _readListSignature = "";
    /// <summary>
    /// Device id to display name, case-insensitive, filled from the config and copied onto each
    /// read's DeviceName.
    /// </summary>
    private readonly Dictionary<string, string> _deviceNames = new(StringComparer.OrdinalIgnoreCase);
    private ServiceEventListener? _eventListener;

    public ReadsPage()
    {
        InitializeComponent();
        _readsRefresh = new RefreshCoordinator(LoadReadsAsync);
        Loaded += ReadsPage_Loaded;
        Unloaded += ReadsPage_Unloaded;
    }

    private async void ReadsPage_Loaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        _filtersReady = false;
        await PopulateDeviceFilterAsync();
        _filtersReady = true;
        // Progress is shown only on the first load, when nothing is bound yet; a reload after
        // navigating back runs silently.
        await RequestReadsAsync(ReadsList.ItemsSource is null);
        // Unloaded may have run during the awaits; a listener started now would never be stopped.
        if (IsLoaded)
            StartEventListener();
    }

    private void ReadsPage_Unloaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        StopEventListener();
    }

    private async Task PopulateDeviceFilterAsync()
    {
        // Captured before clearing so the same device can be reselected after the rebuild.
        var selectedDeviceId = SelectedTag(DeviceFilterCombo);
        DeviceFilterCombo.Items.Clear();
        _deviceNames.Clear();

        // The blank Tag makes SelectedTag return null, so this entry sends no deviceId filter.
        DeviceFilterCombo.Items.Add(new ComboBoxItem { Content = "alle Geräte", Tag = "" });

        try
        {
            var config = await _client.CallAsync<ServiceConfigView>("getConfig");
            var devices = config?.Devices ?? [];
            foreach (var device in devices)
            {
                // A device with a blank name is shown and mapped under its id.
                var name = string.IsNullOrWhiteSpace(device.Name) ? device.Id : device.Name;
                _deviceNames[device.Id] = name;
                DeviceFilterCombo.Items.Add(new ComboBoxItem { Content = name, Tag = device.Id });
            }
        }
        catch
        {
            // Der Geräte-Filter ist optional.
        }

        // Restores the earlier device if it is still in the config; otherwise, or when nothing was
        // selected, index 0 ("alle Geräte") is chosen.
        var selected = DeviceFilterCombo.Items
            .OfType<ComboBoxItem>()
            .FirstOrDefault(i => selectedDeviceId is not null && string.Equals(i.Tag?.ToString(), selectedDeviceId, StringComparison.OrdinalIgnoreCase));
        if (selected is not null)
            DeviceFilterCombo.SelectedItem = selected;
        else
            DeviceFilterCombo.SelectedIndex = 0;
    }

    private async void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_filtersReady)
            return;

        await RequestReadsAsync(showProgress: true);
    }

    /// <summary>
    /// Returns null for no selection or a blank tag, so callers leave that filter parameter out.
    /// </summary>
    private static string? SelectedTag(ComboBox combo) =>
        combo.SelectedItem is ComboBoxItem item && !string.IsNullOrWhiteSpace(item.Tag?.ToString())
            ? item.Tag!.ToString()
            : null;

    private Task RequestReadsAsync(bool showProgress = false)
    {
        if (showProgress)
            _showProgressOnNextRun = true;

        return _readsRefresh.RequestAsync();
    }

    private async Task LoadReadsAsync()
    {
        // Read and reset first, so requests arriving during this run set the flag again for the
        // next run.
        var showProgress = _showProgressOnNextRun;
        _showProgressOnNextRun = false;

        try
        {
            if (showProgress)
                SetLoading(true);
            ReadsInfoBar.IsOpen = false;

            var parameters = new Dictionary<string, object?> { ["limit"] = ReadLimit };
            var deviceId = SelectedTag(DeviceFilterCombo);
            if (deviceId is not null)
                parameters["deviceId"] = deviceId;

            var result = SelectedTag(ResultFilterCombo);
            if (result is not null)
                parameters["result"] = result;

            var response = await _client.CallAsync<ReadHistoryResponse>("getReadHistory", parameters);
            var reads = response?.Reads ?? [];
            foreach (var read in reads)
            {
                if (_deviceNames.TryGetValue(read.DeviceId, out var name))
                    read.DeviceName = name;
            }

            // Because the signature includes DeviceName, a renamed device also counts as a change.
            var signature = BuildReadListSignature(reads);
            // Example: a listener-triggered refresh returning the same reads in the same order
            // yields an equal signature and returns before touching the list; a progress run
            // always rebinds.
            if (!showProgress && string.Equals(signature, _readListSignature, StringComparison.Ordinal))
                return;

            _readListSignature = signature;
            ReadsList.ItemsSource = reads;
            // The wording depends on whether any filter is active, so an empty filtered list is
            // not shown as an empty history.
            ReadsEmptyText.Text = deviceId is not null || result is not null
                ? "Keine Leseereignisse für diese Auswahl."
                : "Noch keine Leseereignisse. Jeder erkannte Transponder erscheint hier.";
            ReadsEmptyText.Visibility = reads.Count == 0
                ? Microsoft.UI.Xaml.Visibility.Visible
                : Microsoft.UI.Xaml.Visibility.Collapsed;
            ReadsTableHeader.Visibility = reads.Count == 0
                ? Microsoft.UI.Xaml.Visibility.Collapsed
                : Microsoft.UI.Xaml.Visibility.Visible;
        }
        catch (Exception ex)
        {
            // On failure the list and empty text are hidden so only the error bar shows; the
            // signature is cleared with them, so the next successful load shows its reads again.
            _readListSignature = "";
            ReadsList.ItemsSource = null;
            ReadsEmptyText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            ShowInfo(InfoBarSeverity.Error, "Leseereignisse konnten nicht geladen werden", ex.Message);
        }
        finally
        {
            if (showProgress)
                SetLoading(false);
        }
    }

    /// <summary>
    /// Window activation refreshes silently, relying on the signature check to avoid redrawing.
    /// </summary>
    public Task RefreshAfterWindowActivatedAsync() => RequestReadsAsync();

    private void StartEventListener()
    {
        // Returns early when a listener already exists, so a repeated Loaded does not start a
        // second one.
        if (_eventListener is not null)
            return;

        // Captured here so both listener callbacks queue their refresh on this page's dispatcher,
        // where LoadReadsAsync can touch controls.
        var dispatcher = DispatcherQueue;
        _eventListener = new ServiceEventListener(
            eventType => string.Equals(eventType, ReadChangedEventType, StringComparison.OrdinalIgnoreCase),
            _ => dispatcher.TryEnqueue(() => RequestReadsAsync()),
            () => dispatcher.TryEnqueue(() => RequestReadsAsync()),
            pipeName: "tallatro-service-events");
        _eventListener.Start();
    }

    private void StopEventListener()
    {
        _eventListener?.Dispose();
        // Cleared so a later Loaded can start a fresh listener.
        _eventListener = null;
    }

    private void SetLoading(bool isLoading)
    {
        ReadsLoading.IsActive = isLoading;
        ReadsLoading.Visibility = isLoading ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        // The list is hidden while the spinner shows and made visible again when loading ends.
        ReadsList.Visibility = isLoading ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
    }

    private async void ClearReads_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var confirm = new ContentDialog
        {
            Title = "Leseereignisse löschen",
            Content = "Alle Leseereignisse dieses Arbeitsplatzes werden gelöscht. Das lässt sich nicht rückgängig machen.",
            PrimaryButtonText = "löschen",
            CloseButtonText = "abbrechen",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
            return;

        try
        {
            // Disabled during the call to block a second clear; the finally block re-enables it
            // even when the call fails.
            ClearReadsButton.IsEnabled = false;
            await _client.CallAsync<object>("clearReadHistory");
            // Reloads with progress, so the list is rebound after clearing.
            await RequestReadsAsync(showProgress: true);
        }
        catch (Exception ex)
        {
            ShowInfo(InfoBarSeverity.Error, "Löschen fehlgeschlagen", ex.Message);
        }
        finally
        {
            ClearReadsButton.IsEnabled = true;
        }
    }

    private void ShowInfo(InfoBarSeverity severity, string title, string message)
    {
        ReadsInfoBar.Severity = severity;
        ReadsInfoBar.Title = title;
        // The message goes through the helper rather than being set directly on the bar.
        InfoBarMessageHelper.SetSelectableMessage(ReadsInfoBar, message);
        ReadsInfoBar.IsOpen = true;
    }

    /// <summary>
    /// Joins every displayed field per read, e.g. "7|dev1|Theke|04A1|…|ok|12;", so any change to a
    /// visible value or to order yields a different string.
    /// </summary>
    private static string BuildReadListSignature(IEnumerable<ReadHistoryItem> reads)
    {
        // Fields are appended in a fixed order with separators, so reordering the reads also
        // changes the result.
        var signature = new StringBuilder();
        foreach (var read in reads)
        {
            signature.Append(read.EventId).Append('|')
                 .Append(read.DeviceId).Append('|')
                 .Append(read.DeviceName).Append('|')
                 .Append(read.Uid).Append('|')
                 .Append(read.ReadAtUtc).Append('|')
                 .Append(read.Result).Append('|')
                 .Append(read.DurationMs).Append(';');
        }

        return signature.ToString();
    }
}
