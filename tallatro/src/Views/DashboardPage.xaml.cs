using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using tallatro.Core.Live;
using tallatro.Models;
using tallatro.Services;
using tallatro.Helpers;

namespace tallatro.Views;

/// <summary>
/// Start-Screen: den kompletten Betriebszustand auf einen Blick.
///
/// Lädt den Zustand des Hintergrunddienstes über die Named Pipe: Dienst,
/// Kopplung, Übertragungsstau und die eingerichteten Geräte.
///
/// Die Seite wird für jede Navigation zur Startseite neu erstellt (kein
/// Seiten-Caching), der Zustand kommt daher frisch vom Dienst. Aktualisiert
/// wird bei jedem Seitenbesuch, bei Ereignissen des Dienstes und beim
/// Zurückkehren ins Fenster – nicht auf Zeitbasis.
/// </summary>
public sealed partial class DashboardPage : Page, IRefreshOnWindowActivated
{
    /// <summary>
    /// Vom Hauptfenster beim Zurückkehren ins Fenster aufgerufen: aktualisiert
    /// Karten und Gesamtzustand.
    /// </summary>
    public Task RefreshAfterWindowActivatedAsync() => _statusRefresh.RequestAsync();

    private readonly RefreshCoordinator _statusRefresh;
    private ServiceEventListener? _eventListener;
    private bool _hasLoadedOnce;
    private Action? _overallAction;

    private readonly NamedPipesClient _client = new NamedPipesClient("tallatro-service");

    // Kartenereignisse ändern den angezeigten Zustand nicht und lösen daher
    // keine Aktualisierung aus.
    private const string CardReadEventType = "card.uid";
    private const string CardRemovedEventType = "card.removed";

    public DashboardPage()
    {
        InitializeComponent();
        _statusRefresh = new RefreshCoordinator(RefreshStatusAsync);
        Loaded += DashboardPage_Loaded;
        Unloaded += DashboardPage_Unloaded;
    }

    private async void DashboardPage_Loaded(object sender, RoutedEventArgs e)
    {
        await _statusRefresh.RequestAsync();
        // The listener starts only after the first refresh completes, so events during the initial
        // load do not trigger a parallel first refresh through the coordinator; and only while the
        // page is still loaded, since a listener started after Unloaded would never be stopped.
        if (IsLoaded)
            StartEventListener();
    }

    private void DashboardPage_Unloaded(object sender, RoutedEventArgs e)
    {
        StopEventListener();
    }

    /// <summary>
    /// Hört auf Ereignisse des Dienstes und stößt bei jedem relevanten Ereignis
    /// sowie bei Verbindungsverlust eine Aktualisierung auf dem UI-Thread an.
    /// </summary>
    private void StartEventListener()
    {
        // This guard keeps repeated Loaded events without an Unloaded in between from starting a
        // second listener.
        if (_eventListener is not null)
            return;

        var dispatcher = DispatcherQueue;
        // Event callbacks arrive off the UI thread, so both the event handler and the disconnect
        // handler enqueue the refresh on the page's dispatcher before touching controls.
        _eventListener = new ServiceEventListener(
            IsRelevantStatusChange,
            _ => dispatcher.TryEnqueue(() => _statusRefresh.RequestAsync()),
            () => dispatcher.TryEnqueue(() => _statusRefresh.RequestAsync()),
            "tallatro-service-events");
        _eventListener.Start();
    }

    private void StopEventListener()
    {
        // Dispose and reset allow a later Loaded to start a fresh listener.
        _eventListener?.Dispose();
        _eventListener = null;
    }

    /// <summary>
    /// Alle Ereignisse außer dem Lesen und Entfernen einer Karte gelten als
    /// relevante Zustandsänderung.
    /// </summary>
    private static bool IsRelevantStatusChange(string eventType) =>
        !string.Equals(eventType, CardReadEventType, StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(eventType, CardRemovedEventType, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "Dienst offline" wird nicht als Fehler in den technischen Details angezeigt.
    /// </summary>
    private static bool IsBenignServiceOffline(Exception ex)
    {
        // The message is matched as text in English and German, so offline detection depends on
        // the wording of the client's exceptions.
        var msg = ex.Message ?? "";
        // Timeouts, Verbindungsfehler, Prozess nicht gefunden, Pipe nicht erreichbar – alles „Dienst offline"
        return msg.Contains("Timeout", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("nicht erreichbar", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("No process", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("not found", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("nicht gestartet", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("Verbindungsfehler zum Service", StringComparison.OrdinalIgnoreCase);
    }

    // --- Zustandsabfrage ------------------------------------------------------

    private async Task RefreshStatusAsync()
    {
        // The spinner replaces the status dot only on the first load. Later refreshes keep the old
        // state visible until new data arrives.
        SetLoading(!_hasLoadedOnce);

        try
        {
            // Nur der Hintergrunddienst hält die Kopplung mit m1member; die
            // Anzeige liest seinen Zustand, statt selbst zu prüfen.
            if (!await IsServiceReachableAsync())
                return;

            // Alle drei Abfragen einzeln getrennt behandeln – ein Fehler bei der
            // Config-Abfrage darf die Queue- und Gerätekarten nicht mitreißen.
            ServiceConfigView? config = null;
            try
            {
                config = await _client.CallAsync<ServiceConfigView>("getConfig");
            }
            catch (Exception)
            {
            }

            List<DeviceConfig>? devices = null;
            try
            {
                devices = await DeviceListLoader.LoadAsync(_client);
            }
            catch (Exception)
            {
            }

            // Die Warteschlange enthält die Lesungen, die an m1member übertragen werden.
            long pending = 0;
            long failed = 0;
            bool queueKnown = false;
            try
            {
                var stats = await _client.CallAsync<Dictionary<string, object>>("getQueueStats");
                if (stats is not null)
                {
                    // Values arrive as untyped objects, so they are parsed through their string
                    // form. A missing key or unparsable value counts as 0, while queueKnown still
                    // becomes true.
                    pending = ReadCount(stats, "size");
                    failed = ReadCount(stats, "failed");
                    queueKnown = true;
                }
            }
            catch (Exception)
            {
            }

            // Coupled needs a config, a non-blank ClientId and a set secret. When getConfig
            // failed, config is null and coupled is false, but the Kopplung screen below is still
            // skipped because configKnown is false.
            bool coupled = config is not null
                && !string.IsNullOrWhiteSpace(config.M1Member.ClientId)
                && config.M1Member.ClientSecretSet;
            // The null-forgiving operator is sound here because coupled already implies config is
            // not null.
            bool online = coupled && config!.M1Member.ConnectionOnline;

            // --- Kärtchen -------------------------------------------------

            SetIndicator(ServiceStatusIcon, ServiceStatusText, Tone.Success, "läuft");

            if (config is null)
                SetIndicator(ConnectStatusIcon, ConnectStatusText, null, "unbekannt");
            else if (!coupled)
                SetIndicator(ConnectStatusIcon, ConnectStatusText, Tone.Caution, "nicht gekoppelt");
            else if (online)
                SetIndicator(ConnectStatusIcon, ConnectStatusText, Tone.Success, "verbunden");
            else
                SetIndicator(ConnectStatusIcon, ConnectStatusText, Tone.Caution, "nicht erreichbar");

            // Failed readings outrank pending ones. With failed 2 and pending 5, the card shows "2
            // fehlgeschlagen".
            if (!queueKnown)
            {
                SetIndicator(QueueStatusIcon, QueueStatusText, null, "unbekannt");
            }
            else if (failed > 0)
            {
                SetIndicator(QueueStatusIcon, QueueStatusText, Tone.Critical, $"{failed} fehlgeschlagen");
            }
            else if (pending > 0)
            {
                SetIndicator(QueueStatusIcon, QueueStatusText, Tone.Caution, $"{pending} ausstehend");
            }
            else
            {
                SetIndicator(QueueStatusIcon, QueueStatusText, Tone.Success, "alles übertragen");
            }

            // --- Geräteliste ----------------------------------------------
            ShowDevices(devices);

            // --- Gesamtzustand: eine klare Aussage + eine Handlung -------
            ApplyOverallState(config is not null, coupled, online, devices, pending, failed);
            // Details from an earlier failed refresh are cleared once a full refresh succeeds.
            HideErrorDetails();
        }
        catch (Exception ex)
        {
            // Only unexpected errors reach here, because the three queries swallow their own
            // exceptions. The null action hides the button.
            ShowOverall(Tone.Critical, "Status nicht abrufbar",
                "Der Zustand konnte nicht ermittelt werden. Die technischen Details stehen unten.",
                null, null);
            ShowErrorDetails($"{ex.GetType().Name}: {ex.Message}\n\nStackTrace:\n{ex.StackTrace}");
        }
        finally
        {
            // This is set in finally so that even a failed first load stops later refreshes from
            // showing the spinner.
            _hasLoadedOnce = true;
            SetLoading(false);
        }
    }

    /// <summary>
    /// Prüft, ob der Dienst antwortet. Die Pipe braucht eine Weile, bis sie nach
    /// dem Start stabil ist; deshalb wird die Start-up-Lücke abgewartet, bevor von
    /// einem Fehler ausgegangen wird.
    /// </summary>
    private async Task<bool> IsServiceReachableAsync()
    {
        Exception? lastException = null;
        // Up to three getStatus attempts with waits of 1 s and then 2 s between them, so an
        // unreachable service costs about 3 s plus the call timeouts before the offline state
        // shows. No wait follows the last attempt.
        for (int retry = 0; retry < 3; retry++)
        {
            try
            {
                // A null reply counts as a failed attempt just like an exception. Only a non-null
                // status proves the service answers.
                if (await _client.CallAsync<ServicePipeStatusDto>("getStatus") is not null)
                    return true;
            }
            catch (Exception ex)
            {
                lastException = ex;
            }

            if (retry < 2)
                await Task.Delay(1000 * (retry + 1));
        }

        SetIndicator(ServiceStatusIcon, ServiceStatusText, Tone.Critical, "läuft nicht");
        SetIndicator(ConnectStatusIcon, ConnectStatusText, null, "—");
        SetIndicator(QueueStatusIcon, QueueStatusText, null, "—");
        ShowDevices(null);
        ShowOverall(Tone.Critical, "Hintergrunddienst läuft nicht",
            "Ohne den Dienst sind die Geräte nicht mit m1member verbunden. In den Einstellungen lässt er sich starten.",
            "Einstellungen öffnen", () => MainWindow.Current?.NavigateToSection("Settings"));

        // Ein schlicht nicht laufender Dienst braucht keine technischen Details;
        // nur unerwartete Fehler werden auf dem Dashboard angezeigt.
        if (lastException is not null && !IsBenignServiceOffline(lastException))
        {
            ShowErrorDetails(
                $"Typ: {lastException.GetType().Name}\nNachricht: {lastException.Message}\n" +
                "Log-Dateien: %ProgramData%\\dorvoRo\\tallatro-service\\logs\\\n\nStackTrace:\n" +
                lastException.StackTrace);
        }
        else
        {
            HideErrorDetails();
        }

        return false;
    }

    /// <summary>
    /// Leitet aus Kopplung, Erreichbarkeit und Geräten den Gesamtzustand ab – eine
    /// Aussage, bei Handlungsbedarf mit passender Schaltfläche.
    /// </summary>
    private void ApplyOverallState(bool configKnown, bool coupled, bool online,
        List<DeviceConfig>? devices, long pending, long failed)
    {
        // An unknown config must not be reported as missing coupling. A failed getConfig would
        // otherwise send the user to pair again for no reason.
        if (configKnown && !coupled)
        {
            ShowOverall(Tone.Caution, "Kopplung mit m1member fehlt",
                "Für die Kopplung wird ein Registrierungscode aus m1member benötigt.",
                "Kopplung einrichten", () => MainWindow.Current?.NavigateToSection("Settings"));
            return;
        }

        // A null list means the device query failed, not that there are no devices. Only an empty
        // list asks the user to add one.
        if (devices is not null && devices.Count == 0)
        {
            ShowOverall(Tone.Caution, "Noch kein Gerät eingerichtet",
                "tallatro verbindet erst Geräte mit m1member, wenn mindestens eines eingerichtet ist.",
                "Gerät hinzufügen", OpenAddDevice);
            return;
        }

        // The order of checks sets priority: coupling, then no devices, then offline devices, then
        // m1member offline, then failed readings, and only then ready. Each branch returns so
        // exactly one statement is shown.
        var offline = devices?.Where(d => DeviceStatusPresenter.GetHealth(d) == DeviceHealth.Unavailable).ToList()
                      ?? new List<DeviceConfig>();
        if (offline.Count == 1)
        {
            ShowOverall(Tone.Caution, $"Gerät '{offline[0].DisplayName}' nicht erreichbar",
                DeviceStatusPresenter.GetHint(offline[0]),
                "Geräte öffnen", () => MainWindow.Current?.NavigateToSection("Devices"));
            return;
        }
        if (offline.Count > 1)
        {
            ShowOverall(Tone.Caution, $"{offline.Count} Geräte nicht erreichbar",
                "Die Hinweise je Gerät stehen in der Liste darunter.",
                "Geräte öffnen", () => MainWindow.Current?.NavigateToSection("Devices"));
            return;
        }

        // An unknown config says nothing about the connection, so it is not reported as ready.
        if (!configKnown)
        {
            ShowOverall(Tone.Caution, "Kopplung nicht abrufbar",
                "Der Zustand der Kopplung mit m1member konnte nicht ermittelt werden.", null, null);
            return;
        }

        if (coupled && !online)
        {
            // The leading space joins the count onto the preceding sentence. With pending 0
            // nothing is appended.
            var queued = pending > 0 ? $" {pending} Lesungen warten auf Übertragung." : "";
            ShowOverall(Tone.Caution, "m1member nicht erreichbar",
                "Lesungen werden zwischengespeichert und automatisch übertragen, sobald die Verbindung wieder steht." + queued,
                null, null);
            return;
        }

        if (failed > 0)
        {
            ShowOverall(Tone.Caution, $"{failed} Lesungen nicht übertragen",
                "Diese Lesungen konnten nicht an m1member übertragen werden. Die Ursache steht in den Logs.",
                "Support öffnen", () => MainWindow.Current?.NavigateToSection("Support"));
            return;
        }

        // When the device list is unknown, ready is 0, so the success text reads "0 Geräte
        // bereit". With 1 ready device the singular "1 Gerät bereit" is used.
        int ready = devices?.Count(d => DeviceStatusPresenter.GetHealth(d) == DeviceHealth.Ready) ?? 0;
        var summary = ready == 1 ? "1 Gerät bereit" : $"{ready} Geräte bereit";
        ShowOverall(Tone.Success, "Check-in bereit", $"{summary}, Verbindung zu m1member steht.", null, null);
    }

    private void OpenAddDevice()
    {
        // Frame is captured before NavigateToSection, which may replace this page and change or
        // detach it. AddDevicePage is then pushed onto the frame that held the dashboard.
        var frame = Frame;
        MainWindow.Current?.NavigateToSection("Devices");
        frame?.Navigate(typeof(AddDevicePage));
    }

    // --- Darstellung ---------------------------------------------------------

    private void ShowDevices(List<DeviceConfig>? devices)
    {
        // The ItemsSource is a plain list, so the view is rebuilt only by assigning a new list on
        // each refresh.
        DevicesItems.ItemsSource = devices;
        DevicesEmptyText.Text = devices is null
            ? "Geräteliste erst verfügbar, wenn der Hintergrunddienst läuft."
            : "Noch kein Gerät eingerichtet.";
        // The hint appears both when the service is unavailable (null) and when no devices are
        // configured (empty), with different text.
        DevicesEmptyText.Visibility = devices is null || devices.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowOverall(Tone tone, string title, string text, string? actionLabel, Action? action)
    {
        OverallStatusTitle.Text = title;
        OverallStatusText.Text = text;
        // An empty text collapses the second line so the title stands alone.
        OverallStatusText.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        OverallStatusDot.Fill = BrushFor(tone);
        OverallStatusIcon.Glyph = GlyphFor(tone);

        // The action is kept in a field so the one button in the XAML can serve whatever statement
        // is currently shown.
        _overallAction = action;
        OverallActionButton.Content = actionLabel;
        // The button appears only if both a label and an action are given. Passing just one hides
        // it.
        OverallActionButton.Visibility = action is not null && actionLabel is not null
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OverallAction_Click(object sender, RoutedEventArgs e)
    {
        _overallAction?.Invoke();
    }

    private enum Tone { Success, Caution, Critical }

    private const string QuestionGlyph = "\xE9CE";
    private const string CheckGlyph = "\xE73E";
    private const string WarningGlyph = "\xE7BA";
    private const string ErrorGlyph = "\xE711";

    private static void SetIndicator(FontIcon icon, TextBlock text, Tone? tone, string label)
    {
        text.Text = label;
        // A null tone means the state is unknown and shows a question mark in the neutral color.
        // Critical is the fallback for any other tone.
        icon.Glyph = tone.HasValue ? GlyphFor(tone.Value) : QuestionGlyph;
        icon.Foreground = tone.HasValue ? BrushFor(tone.Value) : StatusBrushes.Neutral;
    }

    private static string GlyphFor(Tone tone) => tone switch
    {
        Tone.Success => CheckGlyph,
        Tone.Caution => WarningGlyph,
        _ => ErrorGlyph,
    };

    private static Brush BrushFor(Tone tone) => tone switch
    {
        Tone.Success => StatusBrushes.Success,
        Tone.Caution => StatusBrushes.Caution,
        _ => StatusBrushes.Critical,
    };

    private static long ReadCount(Dictionary<string, object> stats, string key)
    {
        if (!stats.TryGetValue(key, out var raw))
            return 0;
        // The empty-string fallback makes TryParse fail, so a null value yields 0.
        return long.TryParse(raw?.ToString() ?? "", out var n) ? n : 0;
    }

    // --- Ladeanzeige und Diagnose-Expander ------------------------------------

    private void SetLoading(bool isLoading)
    {
        DashboardLoading.IsActive = isLoading;
        DashboardLoading.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        OverallStatusDot.Visibility = isLoading ? Visibility.Collapsed : Visibility.Visible;
        OverallStatusIcon.Visibility = isLoading ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowErrorDetails(string errorText)
    {
        ErrorDetailsTextBox.Text = errorText;
        ErrorDetailsExpander.Visibility = Visibility.Visible;
    }

    private void HideErrorDetails()
    {
        ErrorDetailsExpander.Visibility = Visibility.Collapsed;
        ErrorDetailsTextBox.Text = "";
    }
}
