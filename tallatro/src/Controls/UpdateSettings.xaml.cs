/*
 * A WinUI settings panel that shows the state of an updater service reached over a named pipe and
 * edits its update policy. On load it fetches "info" once with the policy fields applied, then
 * polls every three seconds and refreshes only the status, buttons and progress ring. Mode or time
 * changes go through the saver, which sends a "save" call and redraws from the reply. Check and
 * install first save any pending policy change and only then send their action call.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using tallatro.Services;

namespace tallatro.Controls;

public sealed partial class UpdateSettings : UserControl
{
    readonly NamedPipesClient client = new("tallatro-updater");
    readonly DispatcherQueueTimer timer;
    readonly AsyncSettingSaver<Policy> saver;
    /// <summary>
    /// busy keeps Refresh and Action from overlapping on the pipe, policyLoaded blocks saves until
    /// the service's policy has been shown once, and applying is set while Display writes the
    /// fields.
    /// </summary>
    bool busy, policyLoaded, applying;
    /// <summary>
    /// Release version of an update the service reports as ready, otherwise null; install refuses
    /// to run without it.
    /// </summary>
    string? readyVersion;

    public UpdateSettings()
    {
        saver = new(SavePolicyAsync);
        InitializeComponent();
        InstallTime.TimeChanged += async (_, _) => await SaveChangedPolicyAsync();
        timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(3);
        timer.Tick += async (_, _) => await Refresh(false);
        // The timer starts only after the first refresh, which is the one that loads the fields.
        Loaded += async (_, _) => { await Refresh(true); timer.Start(); };
        Unloaded += (_, _) => timer.Stop();
    }

    async Task Refresh(bool fields)
    {
        // A skipped tick is simply dropped; the next one comes three seconds later.
        if (busy || saver.IsSaving) return;
        busy = true;
        try
        {
            var info = await client.CallAsync<Info>("info");
            if (info is not null) Display(info, fields);
        }
        catch
        {
            // Any failure disables policy editing but leaves Check enabled; a null reply changes
            // nothing.
            StatusRow.Description = "Update-Dienst nicht erreichbar.";
            ModeBox.IsEnabled = InstallTime.IsEnabled = false;
            CheckButton.IsEnabled = true;
            InstallButton.Visibility = Visibility.Collapsed;
            SetProgress(false);
        }
        finally { busy = false; }
    }

    void Display(Info info, bool fields)
    {
        StatusRow.Header = info.State.Release is { } release
            ? $"Update-Status · neueste Version {release.Version}"
            : "Update-Status";
        // Both spellings of the up-to-date status map to the same text.
        StatusRow.Description = info.State.Status is "aktuell" or "Aktuell."
            ? "Auf dem neuesten Stand"
            : info.State.Status;
        readyVersion = info.State.Ready ? info.State.Release?.Version : null;
        InstallButton.IsEnabled = info.State.Ready && !info.IsBusy;
        InstallButton.Visibility = info.State.Ready ? Visibility.Visible : Visibility.Collapsed;
        ModeBox.IsEnabled = InstallTime.IsEnabled = CheckButton.IsEnabled = !info.IsBusy;
        SetProgress(info.IsBusy);
        // Polls pass fields=false so they do not overwrite the user's edits; until a policy has
        // loaded, even polls apply the fields.
        if (!fields && policyLoaded) return;
        applying = true;
        try
        {
            // A paused policy shows as "manual" whatever its Mode is.
            ModeBox.SelectedItem = ModeBox.Items.Cast<ComboBoxItem>()
                .First(x => (string?)x.Tag == (info.Policy.Paused ? "manual" : info.Policy.Mode));
            // For example, "03:30" parses to 3 h 30 min, the same format that CurrentPolicy writes
            // back.
            InstallTime.Time = TimeSpan.Parse(info.Policy.Time, System.Globalization.CultureInfo.InvariantCulture);
            // Records the loaded policy as the saver's saved value.
            saver.SetSavedValue(CurrentPolicy());
            policyLoaded = true;
        }
        finally { applying = false; }
    }

    async void ModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // TimeRow is checked for null because the event can fire before it is assigned.
        if (TimeRow is not null)
            TimeRow.Visibility = (ModeBox.SelectedItem as ComboBoxItem)?.Tag as string == "time"
                ? Visibility.Visible : Visibility.Collapsed;
        await SaveChangedPolicyAsync();
    }

    /// <summary>
    /// Only mode and time come from the UI; checks and download are always automatic, on a 6-hour
    /// interval and never paused.
    /// </summary>
    Policy CurrentPolicy() => new(
        true,
        6,
        true,
        false,
        (string)((ComboBoxItem)ModeBox.SelectedItem).Tag,
        InstallTime.Time.ToString(@"hh\:mm"));

    async Task SavePolicyAsync(Policy policy)
    {
        // A null reply counts as a failed save, and the caller turns the exception into the
        // SaveError banner.
        var state = await client.CallAsync<Info>("save",
            new() { ["policy"] = policy }) ?? throw new InvalidOperationException("Einstellung nicht gespeichert.");
        Display(state, false);
        SaveError.IsOpen = false;
    }

    async Task<bool> SaveChangedPolicyAsync()
    {
        // Returns true when there is nothing to save, so callers go on; false only after a failed
        // save, which stops check and install.
        if (applying || !policyLoaded) return true;
        try
        {
            await saver.SaveAsync(CurrentPolicy());
            return true;
        }
        catch
        {
            SaveError.IsOpen = true;
            return false;
        }
    }

    async void RetrySaveClicked(object sender, RoutedEventArgs e)
    {
        await SaveChangedPolicyAsync();
    }

    async void CheckClicked(object sender, RoutedEventArgs e)
    {
        if (await SaveChangedPolicyAsync()) await Action("check");
    }

    async void InstallClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Update jetzt installieren?",
            PrimaryButtonText = "Installieren",
            CloseButtonText = "Abbrechen",
            DefaultButton = ContentDialogButton.Close
        };
        // Close is the default, so pressing Enter cancels.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        if (await SaveChangedPolicyAsync()) await Action("install");
    }

    async Task Action(string method, Dictionary<string, object?>? parameters = null)
    {
        // An action that arrives during a refresh is dropped without notice.
        if (busy) return;
        busy = true;
        CheckButton.IsEnabled = InstallButton.IsEnabled = false;
        StatusRow.Description = method == "check" ? "Neue Version wird gesucht …" : "Wird installiert …";
        SetProgress(true);
        ManualUpdateRestart? manualRestart = null;
        try
        {
            if (method == "install")
            {
                if (readyVersion is null)
                    throw new InvalidOperationException("Bitte zuerst nach Updates suchen.");
                // The restart is prepared before the service call, cancelled if the service
                // reports an error, and always disposed.
                manualRestart = await ManualUpdateRestart.PrepareAsync(readyVersion);
            }
            var info = await client.CallAsync<Info>(method, parameters);
            if (info is not null)
            {
                if (info.State.Error) manualRestart?.Cancel();
                Display(info, false);
            }
        }
        catch (InvalidOperationException ex)
        {
            // These messages are shown as they are, including the "check first" one raised above.
            StatusRow.Description = ex.Message;
            SetProgress(false); CheckButton.IsEnabled = true;
        }
        catch
        {
            StatusRow.Description = "Update-Aktion fehlgeschlagen. Bitte erneut nach Updates suchen.";
            SetProgress(false); CheckButton.IsEnabled = true;
        }
        finally
        {
            manualRestart?.Dispose();
            busy = false;
        }
    }

    void SetProgress(bool active)
    {
        UpdateProgress.IsActive = active;
        UpdateProgress.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Records exchanged with the service through CallAsync.
    /// </summary>
    public sealed record Policy(
        bool AutomaticChecks,
        int IntervalHours,
        bool AutomaticDownload,
        bool Paused,
        string Mode,
        string Time);
    public sealed record Release(string Version);
    public sealed record State(
        string Status,
        bool Ready,
        Release? Release,
        DateTimeOffset? LastCheck,
        bool Error);
    public sealed record Info(
        string InstalledVersion,
        Policy Policy,
        State State,
        bool IsBusy);
}
