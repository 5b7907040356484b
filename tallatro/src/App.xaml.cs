using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using tallatro.Core.Abstractions;
using tallatro.Helpers;
using tallatro.Infrastructure.Logging;
using tallatro.Infrastructure.SingleInstance;
using tallatro.Services;
using tallatro.Views;
namespace tallatro;

/// <summary>
/// Application root. It enforces the single instance, starts the background service without waiting
/// for it, and opens the main window. Exceptions from three sources go to the log. XAML type
/// lookups are delegated to one shared provider.
/// </summary>
public partial class App : Application, Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
{
    public static App? CurrentApp => Current as App;

    private ServiceStarter? _serviceStarter;
    public ServiceStarter? ServiceStarter => _serviceStarter;

    private DispatcherQueue? _uiQueue;
    private Window? m_window;

    // GDI MessageBoxW als letzter Fallback, wenn WinUI-Controls nicht verfügbar sind.
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);
    private const uint MB_OK = 0x00000000;
    private const uint MB_ICONERROR = 0x00000010;

    /// <summary>
    /// Read and written only inside the UI-queue callback, so it needs no lock. It keeps a second
    /// ContentDialog from opening while one is shown, which WinUI rejects.
    /// </summary>
    private bool _errorDialogOpen;

    public App()
    {
        this.InitializeComponent();

        this.UnhandledException += App_UnhandledException;

        // This handler cannot prevent termination, so it only logs. Exception objects that are not
        // an Exception are dropped.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                AppLogger.Write(ex);
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppLogger.Write(args.Exception);
            // Marked observed so a faulted, never-awaited task is logged once and does not
            // escalate to a process crash.
            args.SetObserved();
        };
    }

    private void App_UnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        AppLogger.Write(e.Exception);
        // Set before classification, so every UI-thread exception keeps the app alive, benign or
        // not.
        e.Handled = true;

        if (IsBenignServiceOfflineException(e.Exception))
        {
            // Bewusst server-/dienst-offline: App am Leben lassen, sichtbares Feedback
            // kommt bereits vom global awaiteten Caller. Kein Rekursiv-Dialog.
            AppLogger.WriteMessage("Unhandled-Exception als Dienst-offline eingestuft — UI bleibt am Leben.");
            return;
        }

        var ex = e.Exception;
        // Built here rather than taken from the logger. Keep it in step with the folder the log is
        // actually written to.
        var logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "tallatro", "logs", "tallatro.log");
        // Null-safe because the event may carry no exception. The text then starts with ": ".
        var message = $"{ex?.GetType().FullName}: {ex?.Message}\n\n{ex?.StackTrace}\n\n"
                    + $"Protokoll: {logPath}";

        ShowErrorToUser("tallatro — unerwarteter Fehler", message);
    }

    // UI-Thread-sichere Fehleranzeige: WinUI-Dialog bevorzugt, Queue-Unerreichbarkeit
    // oder Laufzeitfehler in WinUI fallen auf GDI MessageBox zurück.
    private void ShowErrorToUser(string title, string details)
    {
        // Before OnLaunched has run and the window has content, either value is null and the
        // MessageBox path is used.
        var queue = _uiQueue;
        var xamlRoot = m_window?.Content?.XamlRoot;

        if (queue != null && xamlRoot != null)
        {
            queue.TryEnqueue(async () =>
            {
                // Errors arriving while a dialog is open are only logged, not shown.
                if (_errorDialogOpen) return;
                _errorDialogOpen = true;
                try
                {
                    var dialog = new ContentDialog
                    {
                        Title = title,
                        Content = ErrorDialogContent.CreateSelectableContent(details),
                        CloseButtonText = "OK",
                        XamlRoot = xamlRoot
                    };
                    await dialog.ShowAsync();
                }
                catch (Exception dialogEx)
                {
                    AppLogger.Write(dialogEx);
                    // Runs on the UI thread and blocks it until the user closes the box.
                    ShowMessageBoxFallback(title, details);
                }
                finally
                {
                    // Reset in finally so a failed dialog does not suppress all later ones.
                    _errorDialogOpen = false;
                }
            });
        }
        else
        {
            ShowMessageBoxFallback(title, details);
        }
    }

    private static void ShowMessageBoxFallback(string title, string details)
    {
        try
        {
            // MB_OK is zero, so MB_ICONERROR alone gives an OK button with an error icon. Owner
            // zero leaves the box unowned by the main window.
            MessageBoxW(nint.Zero, details, title, MB_ICONERROR);
        }
        catch (Exception ex)
        {
            // Letzter Fallback kaputt: wenigstens ins Protokoll schreiben.
            AppLogger.Write(ex);
        }
    }

    // Markiert absichtlich-serverseitig offline Ausnahmen, die nicht zu visiblem
    // Fehlerfeedback unterhalb der Dienst-Statuszeile führen sollen (der Caller zeigt sie
    // bereits). Stellt sicher, dass der Handler für typische Kommunikationsfehler nicht
    // einen rekursiven Dialog oder einen App-Crash auslöst.
    private static bool IsBenignServiceOfflineException(Exception? ex)
    {
        // Walks only the InnerException chain, so for an AggregateException just the first inner
        // exception is followed. One match anywhere in the chain makes the whole exception benign.
        for (var current = ex; current != null; current = current.InnerException)
        {
            // Subclasses match too, so any TaskCanceledException counts as service offline. File and
            // access errors don't: the pipe clients map their own into the messages below.
            if (current is TimeoutException or OperationCanceledException)
                return true;

            var message = current.Message ?? "";
            // Plain case-insensitive substring tests: "Pipeline stopped" matches "pipe". Changing
            // the service's error texts changes this classification.
            if (message.Contains("Timeout", StringComparison.OrdinalIgnoreCase)
                || message.Contains("timed out", StringComparison.OrdinalIgnoreCase)
                || message.Contains("nicht erreichbar", StringComparison.OrdinalIgnoreCase)
                || message.Contains("nicht gestartet", StringComparison.OrdinalIgnoreCase)
                || message.Contains("keine Antwort gesendet", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Verbindungsfehler zum Service", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Hintergrunddienst", StringComparison.OrdinalIgnoreCase)
                || message.Contains("pipe", StringComparison.OrdinalIgnoreCase)
                || message.Contains("No process", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// async void: anything thrown after the first await reaches App_UnhandledException. Listening
    /// is set up before the window opens.
    /// </summary>
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        AppLogger.WriteMessage("OnLaunched: start");

        // Captured on the UI thread so pipe commands and error dialogs can be posted back to it.
        _uiQueue = DispatcherQueue.GetForCurrentThread();
        var single = Program.SingleInstance;
        if (single != null)
        {
            // StartListening MUSS awaited werden, sonst lauscht der erste Thread noch nicht,
            // wenn die zweite Instanz direkt "show-window" schickt → "kein Handler".
            await single.StartListeningAsync().ConfigureAwait(true);

            // Window.Activate must run on the UI thread, so the command is posted to the queue.
            // The command name is compared ignoring case.
            single.CommandReceived += (_, cmd) =>
            {
                if (string.Equals(cmd, "show-window", StringComparison.OrdinalIgnoreCase))
                {
                    _uiQueue?.TryEnqueue(() =>
                    {
                        try
                        {
                            // Null until the window is created further down, so an earlier
                            // show-window request is ignored.
                            if (m_window != null)
                                m_window.Activate();
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Write(ex);
                        }
                    });
                }
            };
        }

        // Assigned before the window exists so ServiceStarter is non-null for window code.
        _serviceStarter = new ServiceStarter();

        // Hintergrunddienst automatisch starten (im Pool-Thread, um UI nicht zu blockieren).
        _ = Task.Run(async () =>
        {
            // Fire-and-forget: the window opens without waiting, and a failed start is only
            // logged, never shown.
            try
            {
                AppLogger.WriteMessage("Auto-Start: Versuche Service zu starten");
                var started = await _serviceStarter.EnsureServiceRunningAsync();
                AppLogger.WriteMessage(started ? "Service läuft (Auto-Start)" : "Service konnte nicht gestartet werden");
            }
            catch (Exception ex)
            {
                AppLogger.Write(ex);
            }
        });

        m_window = new MainWindow();
        // Sized before Activate so the window first appears at its final size.
        await ((MainWindow)m_window).InitializeWindowSizeAsync();
        m_window.Activate();
        AppLogger.WriteMessage("OnLaunched: window activated");
    }

    // The XAML compiler generates these members; only its compile-only stand-in (stubs/winui) does not.
#if XAML_COMPILE_CHECK
    private tallatro_XamlTypeInfo.XamlMetaDataProvider? __appProvider = null;

    /// <summary>
    /// Automatically generated from XAML files.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2609")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    internal static void XamlGeneratedCreateApplicationInstance() => _XamlGeneratedCreateApplicationInstance();

    /// <summary>
    /// Automatically generated from XAML files.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2609")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    private static void _XamlGeneratedCreateApplicationInstance()
    {
        new App();
    }
    /// <summary>
    /// Makes InitializeComponent a no-op after the first call.
    /// </summary>
    private bool _contentLoaded;

    /// <summary>
    /// Automatically generated from XAML files.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2609")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;
        _contentLoaded = true;
        Uri resourceLocator = new Uri("ms-appx:///App.xaml");
        global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator);
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2609")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    private tallatro_XamlTypeInfo.XamlMetaDataProvider _AppProvider
    {
        get
        {
            // Created on the first lookup and reused for all later ones.
            if(__appProvider == null)
            {
                __appProvider = new tallatro_XamlTypeInfo.XamlMetaDataProvider();
            }
            return __appProvider;
        }
    }

    /// <summary>
    /// GetXamlType(Type)
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2609")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
    {
        return _AppProvider.GetXamlType(type);
    }

    /// <summary>
    /// GetXamlType(String)
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2609")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
    {
        return _AppProvider.GetXamlType(fullName);
    }

    /// <summary>
    /// GetXmlnsDefinitions()
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2609")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
    {
        return _AppProvider.GetXmlnsDefinitions();
    }
#endif
}
