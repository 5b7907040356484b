/*
 * Shows the background service's connection settings and queue counts, fetched over a named pipe,
 * and builds a zipped support package. Page load, window activation and "queue.changed" service
 * events all hand their refresh to one RefreshCoordinator, which runs LoadQueueStatsAsync. The
 * event listener exists only while the page is loaded. Export stages a support-info text, up to
 * ten recent logs and a redacted copy of the config in a timestamped folder. It then zips that
 * folder, deletes the folder and reveals the zip in Explorer.
 */
using tallatro.Core.Live;
using tallatro.Helpers;
using tallatro.Models;
using tallatro.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace tallatro.Views;

public sealed partial class SupportPage : Page, IRefreshOnWindowActivated
{
    /// <summary>
    /// Compared case-insensitively against each incoming event type; other events are ignored.
    /// </summary>
    private const string QueueChangedEventType = "queue.changed";

    private readonly NamedPipesClient _client = new("tallatro-service");
    private readonly RefreshCoordinator _statsRefresh;
    /// <summary>
    /// Null while not listening; StartEventListener checks it so only one listener is started, and
    /// StopEventListener resets it.
    /// </summary>
    private ServiceEventListener? _eventListener;

    public SupportPage()
    {
        this.InitializeComponent();
        DataFolderText.Text = ServiceDataPaths.BaseDir;
        // Every refresh request, whatever its source, goes through this coordinator with
        // LoadQueueStatsAsync as the work.
        _statsRefresh = new RefreshCoordinator(LoadQueueStatsAsync);
        Loaded += SupportPage_Loaded;
        Unloaded += SupportPage_Unloaded;
    }

    private async void SupportPage_Loaded(object sender, RoutedEventArgs e)
    {
        await _statsRefresh.RequestAsync();
        // Unloaded may have run during the await; a listener started now would never be stopped.
        if (IsLoaded)
            StartEventListener();
    }

    private void SupportPage_Unloaded(object sender, RoutedEventArgs e)
    {
        StopEventListener();
    }

    /// <summary>
    /// Makes two pipe calls in order. If either throws, all five fields are reset to "—", including
    /// config values already shown.
    /// </summary>
    private async Task LoadQueueStatsAsync()
    {
        try
        {
            SetLoading(true);
            var config = await _client.CallAsync<ServiceConfigView>("getConfig");
            // A null config or empty value shows a placeholder; the non-null branch dereferences
            // config only after the check has proved it non-null.
            ServerText.Text = string.IsNullOrWhiteSpace(config?.M1Member.BaseUrl) ? "—" : config.M1Member.BaseUrl;
            ClientIdText.Text = string.IsNullOrWhiteSpace(config?.M1Member.ClientId) ? "nicht gekoppelt" : config.M1Member.ClientId;
            // A missing or unparseable timestamp shows "noch keiner"; a parsed UTC value is shown
            // in local time.
            HeartbeatText.Text = DateTimeOffset.TryParse(config?.M1Member.LastHeartbeatSentUtc, out var heartbeat)
                ? heartbeat.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")
                : "noch keiner";
            var stats = await _client.CallAsync<Dictionary<string, object?>>("getQueueStats");
            // No stats at all shows "—", while a key present with a null value shows "0".
            QueuePendingText.Text = stats != null && stats.TryGetValue("size", out var pending) ? pending?.ToString() ?? "0" : "—";
            QueueFailedText.Text = stats != null && stats.TryGetValue("failed", out var failed) ? failed?.ToString() ?? "0" : "—";
        }
        catch (Exception)
        {
            ServerText.Text = ClientIdText.Text = HeartbeatText.Text = QueuePendingText.Text = QueueFailedText.Text = "—";
        }
        finally { SetLoading(false); }
    }

    public Task RefreshAfterWindowActivatedAsync() => _statsRefresh.RequestAsync();

    private void StartEventListener()
    {
        if (_eventListener != null)
            return;

        // Captured on the UI thread so the listener's callbacks can queue the refresh there, since
        // the refresh writes to controls.
        var dispatcher = DispatcherQueue;
        // Both callbacks, the one receiving an event and the one without arguments, request a
        // refresh; the last argument is the pipe name listened on.
        _eventListener = new ServiceEventListener(
            eventType => string.Equals(eventType, QueueChangedEventType, StringComparison.OrdinalIgnoreCase),
            _ => RequestRefreshOnUiThread(),
            () => RequestRefreshOnUiThread(),
            "tallatro-service-events");
        _eventListener.Start();

        void RequestRefreshOnUiThread()
        {
            dispatcher.TryEnqueue(() =>
            {
                // The returned task and TryEnqueue's result are discarded; a refresh simply does
                // not happen if the queue rejects it.
                _ = _statsRefresh.RequestAsync();
            });
        }
    }

    private void StopEventListener()
    {
        _eventListener?.Dispose();
        _eventListener = null;
    }

    private async void ExportSupport_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SetLoading(true);
            // File copying and zipping run on a worker thread so the UI stays responsive.
            var zip = await Task.Run(CreateSupportPackage);
            ShowInfo(InfoBarSeverity.Success, "Support-Paket gespeichert", zip);
            // "/select," opens Explorer with the file highlighted; the quotes keep paths with
            // spaces intact.
            Process.Start("explorer.exe", $"/select,\"{zip}\"");
        }
        catch (Exception ex)
        {
            ShowInfo(InfoBarSeverity.Error, "Support-Paket nicht gespeichert", ex.Message);
        }
        finally { SetLoading(false); }
    }

    private string CreateSupportPackage()
    {
        // Second resolution, so two exports in the same second reuse the staging folder and the
        // zip name.
        var timestamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss");
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "tallatro", "support-packages");
        Directory.CreateDirectory(root);
        var staging = Path.Combine(root, $"tallatro-support-{timestamp}");
        Directory.CreateDirectory(staging);
        try
        {
            WriteSupportInfo(staging);
            CopyServiceLogs(staging);
            WriteRedactedConfig(staging);
            var zip = Path.Combine(root, $"tallatro-support-{timestamp}.zip");
            // ZipFile.CreateFromDirectory throws if the target exists, so an earlier zip with the
            // same name is replaced.
            if (File.Exists(zip)) File.Delete(zip);
            // With includeBaseDirectory false the staged files sit at the zip root.
            ZipFile.CreateFromDirectory(staging, zip, CompressionLevel.Optimal, false);
            return zip;
        }
        finally
        {
            // Cleanup errors are swallowed so they neither hide the zip path nor replace an
            // exception from the steps above.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
        }
    }

    private static void WriteSupportInfo(string stagingDir)
    {
        // A missing assembly version is written as 0.0.0.
        var version = typeof(SupportPage).Assembly.GetName().Version;
        // Null means the service is not registered; that drives both the yes/no line and the
        // status text.
        var serviceStatus = TallaTroWindowsServiceManager.TryGetRegisteredStatus();
        var info = new[]
        {
            "tallatro Support-Paket",
            $"Erstellt: {DateTimeOffset.Now:O}",
            $"App-Version: {version?.Major ?? 0}.{version?.Minor ?? 0}.{version?.Build ?? 0}",
            $"Windows-Dienst registriert: {serviceStatus.HasValue}",
            $"Windows-Dienst Status: {serviceStatus?.ToString() ?? "Nicht registriert"}",
            $"Benutzer: {Environment.UserName}",
            $"Maschine: {Environment.MachineName}",
            $"OS: {Environment.OSVersion}",
            $".NET: {Environment.Version}",
        };
        File.WriteAllLines(Path.Combine(stagingDir, "support-info.txt"), info, Encoding.UTF8);
    }

    private static void CopyServiceLogs(string stagingDir)
    {
        var logSourceDir = ServiceDataPaths.LogDir;
        if (!Directory.Exists(logSourceDir))
        {
            // A marker file holding the path that was looked for replaces the logs folder.
            File.WriteAllText(Path.Combine(stagingDir, "logs-not-found.txt"), logSourceDir, Encoding.UTF8);
            return;
        }
        var logDir = Path.Combine(stagingDir, "logs");
        Directory.CreateDirectory(logDir);
        // The pattern also matches rotated names such as "x.log.1"; only the ten most recently
        // written files are copied.
        foreach (var source in Directory.EnumerateFiles(logSourceDir, "*.log*").OrderByDescending(File.GetLastWriteTimeUtc).Take(10))
        {
            var target = Path.Combine(logDir, Path.GetFileName(source));
            // Sharing ReadWrite and Delete lets the copy open logs the service still has open or
            // may rotate.
            using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var output = File.Create(target);
            input.CopyTo(output);
        }
    }

    private static void WriteRedactedConfig(string stagingDir)
    {
        var configPath = ServiceDataPaths.ConfigFile;
        if (!File.Exists(configPath))
        {
            File.WriteAllText(Path.Combine(stagingDir, "config-not-found.txt"), configPath, Encoding.UTF8);
            return;
        }
        // Invalid JSON throws here and surfaces as the export error message.
        using var doc = JsonDocument.Parse(File.ReadAllText(configPath));
        using var ms = new MemoryStream();
        // The writer is disposed before ToArray so its buffered output is flushed into the stream.
        using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
            WriteRedactedElement(writer, doc.RootElement);
        File.WriteAllBytes(Path.Combine(stagingDir, "config.redacted.json"), ms.ToArray());
    }

    /// <summary>
    /// Rebuilds the JSON recursively; a sensitive property's whole value, even an object or array,
    /// becomes the string "***", and other values are copied unchanged.
    /// </summary>
    private static void WriteRedactedElement(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var prop in element.EnumerateObject())
                {
                    writer.WritePropertyName(prop.Name);
                    if (IsSensitiveProperty(prop.Name)) writer.WriteStringValue("***");
                    else WriteRedactedElement(writer, prop.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray()) WriteRedactedElement(writer, item);
                writer.WriteEndArray();
                break;
            default:
                element.WriteTo(writer);
                break;
        }
    }

    /// <summary>
    /// Case-insensitive substring match: "ClientSecret", "AccessToken" and "ApiKey" are redacted,
    /// "ClientId" is not.
    /// </summary>
    private static bool IsSensitiveProperty(string propertyName) =>
        propertyName.Contains("secret", StringComparison.OrdinalIgnoreCase) ||
        propertyName.Contains("token", StringComparison.OrdinalIgnoreCase) ||
        propertyName.Contains("password", StringComparison.OrdinalIgnoreCase) ||
        propertyName.Contains("key", StringComparison.OrdinalIgnoreCase);

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        var logDir = ServiceDataPaths.LogDir;
        // Without a log folder an info bar shows the expected path instead of opening Explorer.
        if (Directory.Exists(logDir)) Process.Start("explorer.exe", logDir);
        else ShowInfo(InfoBarSeverity.Informational, "Log-Ordner fehlt", $"Der Hintergrunddienst hat noch keine Protokolle geschrieben ({logDir}).");
    }

    private void OpenDiagnostics_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(TestPage));

    /// <summary>
    /// Used by both the stats refresh and the export to toggle the progress indicator.
    /// </summary>
    private void SetLoading(bool isLoading) { SupportLoading.IsActive = isLoading; SupportLoading.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed; }
    /// <summary>
    /// Sets severity and title, then passes the message through InfoBarMessageHelper before opening
    /// the bar.
    /// </summary>
    private void ShowInfo(InfoBarSeverity severity, string title, string message) { SupportInfoBar.Severity = severity; SupportInfoBar.Title = title; InfoBarMessageHelper.SetSelectableMessage(SupportInfoBar, message); SupportInfoBar.IsOpen = true; }
}
