/*
 * Shows the devices reported by the background service over a named pipe and keeps that list
 * current while the page is loaded. Every reload goes through RequestDevicesAsync into a
 * RefreshCoordinator that runs LoadDevicesAsync. The shared _showProgressOnNextRun flag tells the
 * next load whether to hide the list behind the progress ring. Loads are triggered by the page
 * loading, navigation to it, window activation, removing a device, and service events. The event
 * listener runs between Loaded and Unloaded and is started only after the first load is requested.
 * A signature of the loaded list lets quiet refreshes skip rebinding when nothing relevant
 * changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using tallatro.Core.Live;
using tallatro.Helpers;
using tallatro.Models;
using tallatro.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace tallatro.Views;

public sealed partial class DevicesPage : Page, IRefreshOnWindowActivated
{
    private const string DeviceChangedEventType = "device.changed";
    private const string DeviceStatusChangedEventType = "device.status.changed";

    private readonly NamedPipesClient _client = new("tallatro-service");
    private readonly RefreshCoordinator _devicesRefresh;
    /// <summary>
    /// Set by RequestDevicesAsync and consumed by the next LoadDevicesAsync run, so any request
    /// asking for progress makes that run show it.
    /// </summary>
    private bool _showProgressOnNextRun;
    /// <summary>
    /// Signature of the list currently bound to DevicesList; it is compared with each new load to
    /// decide whether to rebind.
    /// </summary>
    private string _deviceListSignature = "";
    private ServiceEventListener? _eventListener;

    public DevicesPage()
    {
        InitializeComponent();

        _devicesRefresh = new RefreshCoordinator(LoadDevicesAsync);
        Loaded += DevicesPage_Loaded;
        Unloaded += DevicesPage_Unloaded;
    }

    private async void DevicesPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Progress is shown only when nothing is bound yet, as on a first visit or after a failed
        // load cleared the list.
        await RequestDevicesAsync(showProgress: DevicesList.ItemsSource == null);
        // Unloaded may have run during the await; a listener started now would never be stopped.
        if (IsLoaded)
            StartEventListener();
    }

    private void DevicesPage_Unloaded(object sender, RoutedEventArgs e)
    {
        StopEventListener();
    }

    private Task RequestDevicesAsync(bool showProgress)
    {
        if (showProgress)
        {
            _showProgressOnNextRun = true;
        }

        return _devicesRefresh.RequestAsync();
    }

    private async Task LoadDevicesAsync()
    {
        // The flag is read and cleared before the await, so a progress request arriving during
        // this load sets it again for a later run.
        var showProgress = _showProgressOnNextRun;
        _showProgressOnNextRun = false;

        try
        {
            if (showProgress)
            {
                SetLoading(true);
            }

            var devices = await DeviceListLoader.LoadAsync(_client);
            var deviceListSignature = BuildDeviceListSignature(devices);
            // A quiet refresh with an unchanged signature leaves the bound list untouched. A
            // progress run always rebinds because the list was hidden during it.
            if (showProgress || !string.Equals(deviceListSignature, _deviceListSignature, StringComparison.Ordinal))
            {
                _deviceListSignature = deviceListSignature;
                DevicesList.ItemsSource = devices;
                DevicesEmptyText.Visibility = devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            // A successful load closes any error bar left over from an earlier failure.
            DevicesInfoBar.IsOpen = false;
        }
        catch (Exception ex)
        {
            // On failure the list and its empty text are cleared so only the error is shown.
            // Clearing the signature makes a non-empty list loaded later bind again.
            _deviceListSignature = "";
            DevicesList.ItemsSource = null;
            DevicesEmptyText.Visibility = Visibility.Collapsed;
            ShowInfo(
                InfoBarSeverity.Error,
                "Hintergrunddienst nicht erreichbar",
                "Die Geräteliste kommt vom Hintergrunddienst. In den Einstellungen lässt er sich starten.\n\nDetails: " + ex.Message);
        }
        finally
        {
            // The loading state is turned off only by the run that turned it on.
            if (showProgress)
            {
                SetLoading(false);
            }
        }
    }

    public Task RefreshAfterWindowActivatedAsync()
    {
        return RequestDevicesAsync(showProgress: false);
    }

    private void StartEventListener()
    {
        // Repeated Loaded events do not create a second listener.
        if (_eventListener != null)
        {
            return;
        }

        // The dispatcher queue is captured here so that listener callbacks run their reload on
        // this page's UI thread. If TryEnqueue fails, that refresh is dropped.
        var dispatcher = DispatcherQueue;
        // The event type must match one of the two device events, ignoring case. A lost connection
        // also triggers a quiet refresh.
        _eventListener = new ServiceEventListener(
            shouldRefresh: eventType => string.Equals(eventType, DeviceChangedEventType, StringComparison.OrdinalIgnoreCase)
                || string.Equals(eventType, DeviceStatusChangedEventType, StringComparison.OrdinalIgnoreCase),
            onRefresh: _ => RequestRefresh(),
            onDisconnected: RequestRefresh,
            "tallatro-service-events");
        _eventListener.Start();

        void RequestRefresh()
        {
            dispatcher.TryEnqueue(() => _ = RequestDevicesAsync(showProgress: false));
        }
    }

    private void StopEventListener()
    {
        _eventListener?.Dispose();
        // Clearing the field lets the next Loaded start a new listener.
        _eventListener = null;
    }

    private void AddDevice_Click(object sender, RoutedEventArgs e)
    {
        Frame.Navigate(typeof(AddDevicePage));
    }

    private void EditDevice_Click(object sender, RoutedEventArgs e)
    {
        // Buttons whose Tag is not a DeviceConfig are ignored.
        if (sender is Button button && button.Tag is DeviceConfig device)
        {
            Frame.Navigate(typeof(AddDevicePage), device);
        }
    }

    private void DevicesList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is DeviceConfig device)
        {
            Frame.Navigate(typeof(AddDevicePage), device);
        }
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _ = RequestDevicesAsync(showProgress: DevicesList.ItemsSource == null);
    }

    private async void DeleteDevice_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not DeviceConfig device)
        {
            return;
        }

        var confirm = new ContentDialog
        {
            Title = "Gerät entfernen",
            Content = $"Das Gerät '{device.DisplayName}' wird aus tallatro entfernt.",
            PrimaryButtonText = "entfernen",
            SecondaryButtonText = "abbrechen",
            DefaultButton = ContentDialogButton.Secondary,
            XamlRoot = XamlRoot
        };

        // Anything other than the primary button aborts, including closing the dialog; the cancel
        // button is the default.
        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        try
        {
            // The service removes the device by id. The reload afterwards shows progress, so the
            // list is hidden until the new data arrives.
            await _client.CallAsync<object>(
                "removeDevice",
                new Dictionary<string, object?>
                {
                    ["deviceId"] = device.Id
                });
            await RequestDevicesAsync(showProgress: true);
        }
        catch (Exception ex)
        {
            ShowInfo(InfoBarSeverity.Error, "Gerät konnte nicht entfernt werden", ex.Message);
        }
    }

    private void SetLoading(bool isLoading)
    {
        DevicesLoading.IsActive = isLoading;
        DevicesLoading.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        // Hide the list entirely during a reload; the small InfoBar at the bottom
        // is not visible enough to explain why the list looks empty.
        DevicesList.Visibility = isLoading ? Visibility.Collapsed : Visibility.Visible;
        DevicesList.IsEnabled = !isLoading;
    }

    private void ShowInfo(InfoBarSeverity severity, string title, string message)
    {
        DevicesInfoBar.Severity = severity;
        DevicesInfoBar.Title = title;
        InfoBarMessageHelper.SetSelectableMessage(DevicesInfoBar, message);
        DevicesInfoBar.IsOpen = true;
    }

    private static string BuildDeviceListSignature(IEnumerable<DeviceConfig> devices)
    {
        var signature = new StringBuilder();
        // Devices are sorted by Id, ignoring case, so a change in order alone does not count as a
        // change. Each device contributes
        // "Id|Type|Name|SiteId|Status|StatusReasonCode|StatusReason;". A status change in one
        // device therefore alters the signature, while changes to other fields do not.
        foreach (var device in devices.OrderBy(d => d.Id, StringComparer.OrdinalIgnoreCase))
        {
            signature.Append(device.Id).Append('|')
                .Append(device.Type).Append('|')
                .Append(device.Name).Append('|')
                .Append(device.SiteId).Append('|')
                .Append(device.Status).Append('|')
                .Append(device.StatusReasonCode).Append('|')
                .Append(device.StatusReason).Append(';');
        }

        return signature.ToString();
    }
}
