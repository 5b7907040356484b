/*
 * Watches one PC/SC reader on a long-running background loop and turns what it sees into
 * DeviceEvents on a Subject: card.uid when a new card is read, card.removed when it leaves or is
 * replaced, and device.status.changed when the reader's status code changes. InitializeAsync must
 * run before StartAsync so the loop watches the configured reader name, and StopAsync or Dispose
 * cancel the loop through the shared token. The loop owns its own PC/SC context and the fields
 * _cardUid and _statusCode. DiscoverReaders and ReadUidAsync each open and release a short-lived
 * context of their own.
 */
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using tallatro_service.Interfaces;
using tallatro_service.Models;
using static tallatro_service.Providers.WinSCard;

namespace tallatro_service.Providers;

/// <summary>
/// A USB card reader through PC/SC (parameter ReaderName): watches the reader, reads the UID of
/// each card put on it and reports its removal and the reader's state.
/// </summary>
public sealed class PcscDeviceProvider : IDeviceProvider
{
    /// <summary>
    /// Used both as DeviceType and as the type in every published event, whatever config.Type says.
    /// </summary>
    public const string Type = "PCSC";

    // Windows' own text for SCARD_E_NO_SERVICE; the app recognises it and shows its Smartcard hint.
    private const string NoServiceText = "The Smart Card Resource Manager is not running.";
    /// <summary>
    /// PollMs is the SCardGetStatusChange timeout, so a cancel is noticed within about half a
    /// second; RetryMs is the pause after an error before asking again.
    /// </summary>
    private const uint PollMs = 500;
    private const int RetryMs = 1000;
    private static readonly byte[] GetUidApdu = { 0xFF, 0xCA, 0x00, 0x00, 0x00 };

    private readonly ILogger _logger;
    private readonly Subject<DeviceEvent> _events = new();
    private DeviceConfig _config = new();
    private string _readerName = "";
    private CancellationTokenSource? _stop;
    /// <summary>
    /// The loop task, which StopAsync awaits and Dispose waits up to two seconds for.
    /// </summary>
    private Task? _watch;
    // "?" until the first state is known, so that the first one is always reported.
    private string? _statusCode = "?";
    /// <summary>
    /// UID of the card last reported present, or null; CardGone publishes card.removed only while
    /// it is set, so each card's removal is reported once.
    /// </summary>
    private string? _cardUid;

    public PcscDeviceProvider(ILogger logger)
    {
        _logger = logger;
    }

    public string DeviceId => _config.Id;
    public string DeviceType => Type;
    public bool IsConnected { get; private set; }
    public IObservable<DeviceEvent> Events => _events;

    /// <summary>
    /// The readers attached now, by their PC/SC names. A stopped Smart Card service is an error
    /// whose message the app turns into its Smartcard hint.
    /// </summary>
    public static IReadOnlyList<string> DiscoverReaders()
    {
        // This method gets its own context, released in finally even when it throws.
        var rc = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out var context);
        if (rc != SCARD_S_SUCCESS)
            throw Failure(rc, "SCardEstablishContext");
        try
        {
            // The first call with no buffer returns the needed length in chars, and the second
            // fills the buffer. The result is a multi-string: names separated by NUL and ended by
            // an extra NUL. So "A\0B\0\0" splits to ["A","B"], and RemoveEmptyEntries drops the
            // trailing empties.
            uint length = 0;
            rc = SCardListReaders(context, null, null, ref length);
            if (rc == SCARD_S_SUCCESS)
            {
                var buffer = new char[length];
                rc = SCardListReaders(context, null, buffer, ref length);
                if (rc == SCARD_S_SUCCESS)
                    return new string(buffer, 0, (int)length).Split('\0', StringSplitOptions.RemoveEmptyEntries);
            }
            // No reader attached is an empty list, not an error, whichever of the two calls
            // returned it.
            if (rc == SCARD_E_NO_READERS_AVAILABLE)
                return Array.Empty<string>();
            throw Failure(rc, "SCardListReaders");
        }
        finally
        {
            SCardReleaseContext(context);
        }
    }

    /// <summary>
    /// A missing or stopped service gives text ending in NoServiceText; any other code appears as
    /// eight hex digits with the failing call's name.
    /// </summary>
    private static InvalidOperationException Failure(int rc, string call) => new(
        rc is SCARD_E_NO_SERVICE or SCARD_E_SERVICE_STOPPED
            ? $"Der Smartcard-Dienst (PC/SC) ist nicht verfügbar: {NoServiceText}"
            : $"PC/SC-Aufruf {call} fehlgeschlagen (Fehler 0x{rc:X8}).");

    public Task InitializeAsync(DeviceConfig config, CancellationToken cancellationToken = default)
    {
        _config = config;
        // Trimmed, so spaces around the configured name do not reach PC/SC.
        _readerName = config.Parameters.TryGetValue("ReaderName", out var name) ? name.Trim() : "";
        return Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        _stop = new CancellationTokenSource();
        var token = _stop.Token;
        // LongRunning because Watch blocks in SCardGetStatusChange and WaitOne, which suits a
        // dedicated thread rather than a pool thread.
        _watch = Task.Factory.StartNew(() => Watch(token), TaskCreationOptions.LongRunning);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        _stop?.Cancel();
        if (_watch != null)
            await _watch.WaitAsync(cancellationToken);
        IsConnected = false;
    }

    /// <summary>
    /// Waits for state changes of the reader with a short timeout, so that a stop is seen soon
    /// without SCardCancel.
    /// </summary>
    private void Watch(CancellationToken token)
    {
        var context = IntPtr.Zero;
        // CurrentState starts at its default, UNAWARE in PC/SC, so the first call returns the
        // reader's present state at once; Atr gives the structure its 36-byte ATR buffer.
        var states = new[] { new ReaderState { Reader = _readerName, Atr = new byte[36] } };
        // Whether the reader was ever found, which tells "disconnected" apart from
        // "reader_not_found".
        var seen = false;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // The context is created lazily, and again after a service error released it.
                var rc = context == IntPtr.Zero
                    ? SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out context)
                    : SCARD_S_SUCCESS;
                if (rc == SCARD_S_SUCCESS)
                    rc = SCardGetStatusChange(context, PollMs, states, 1);
                // A timeout means nothing changed within PollMs; looping rechecks the token.
                if (rc == SCARD_E_TIMEOUT)
                    continue;

                var state = states[0].EventState;
                // The reader counts as missing by return code or by its state flags.
                var missing = rc is SCARD_E_UNKNOWN_READER or SCARD_E_READER_UNAVAILABLE
                    || (rc == SCARD_S_SUCCESS && (state & (SCARD_STATE_UNKNOWN | SCARD_STATE_UNAVAILABLE)) != 0);
                if (rc != SCARD_S_SUCCESS || missing)
                {
                    CardGone();
                    if (missing)
                        Report(seen ? "disconnected" : "reader_not_found");
                    else if (rc is SCARD_E_NO_SERVICE or SCARD_E_SERVICE_STOPPED)
                        Report("pcsc_service_unavailable");
                    else
                        _logger.LogWarning("PC/SC: SCardGetStatusChange für {Reader} fehlgeschlagen (0x{Code:X8})", _readerName, rc);
                    // A dead service also killed the context; a missing reader is asked for afresh
                    // (UNAWARE), because not every resource manager waits for an unknown reader.
                    if (!missing)
                    {
                        SCardReleaseContext(context);
                        context = IntPtr.Zero;
                    }
                    // UNAWARE makes the next call report the current state immediately instead of
                    // waiting for a change.
                    states[0].CurrentState = SCARD_STATE_UNAWARE;
                    // Returns early when the token is cancelled.
                    token.WaitHandle.WaitOne(RetryMs);
                    continue;
                }

                // The next call then waits for a change from this state; CHANGED and IGNORE are
                // event flags, not part of the state to compare against.
                states[0].CurrentState = state & ~(SCARD_STATE_CHANGED | SCARD_STATE_IGNORE);
                seen = true;
                // Marks the reader active; the event goes out only when the previous code was
                // different.
                Report(null);
                // Each change with a card present re-reads the UID, and the same UID again
                // publishes nothing.
                if ((state & SCARD_STATE_PRESENT) == 0)
                    CardGone();
                else if (ReadUid(context) is { } uid && uid != _cardUid)
                {
                    // Another card replaced the last one between two polls.
                    CardGone();
                    _cardUid = uid;
                    Publish("card.uid", new() { ["uid"] = uid });
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception ends the loop; it does not restart itself, and finally still releases
            // the context.
            _logger.LogError(ex, "PC/SC: Überwachung von {Reader} abgebrochen", _readerName);
        }
        finally
        {
            if (context != IntPtr.Zero)
                SCardReleaseContext(context);
        }
    }

    /// <summary>Reads the UID of the card on the reader with GET DATA; null if that failed.</summary>
    private string? ReadUid(IntPtr context)
    {
        // Shared mode leaves the reader usable by other applications; the protocol the card
        // negotiates, T0 or T1, comes back in protocol.
        var rc = SCardConnect(context, _readerName, SCARD_SHARE_SHARED, SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1, out var card, out var protocol);
        if (rc != SCARD_S_SUCCESS)
        {
            _logger.LogWarning("PC/SC: Karte auf {Reader} nicht erreichbar (0x{Code:X8})", _readerName, rc);
            return null;
        }
        try
        {
            // Carries the negotiated protocol into SCardTransmit.
            var pci = new IoRequest { Protocol = protocol, PciLength = 8 };
            // Room for 256 data bytes plus the two status bytes.
            var answer = new byte[258];
            var length = answer.Length;
            rc = SCardTransmit(card, ref pci, GetUidApdu, GetUidApdu.Length, IntPtr.Zero, answer, ref length);
            // Only a reply ending in 90 00 counts; those bytes are cut and the rest becomes
            // uppercase hex, so 04 A1 B2 C3 90 00 gives "04A1B2C3".
            if (rc == SCARD_S_SUCCESS && length >= 2 && answer[length - 2] == 0x90 && answer[length - 1] == 0x00)
                return Convert.ToHexString(answer, 0, length - 2);
            _logger.LogWarning("PC/SC: UID von {Reader} nicht lesbar (0x{Code:X8}, Antwort {Answer})",
                _readerName, rc, Convert.ToHexString(answer, 0, rc == SCARD_S_SUCCESS ? length : 0));
            return null;
        }
        finally
        {
            // Disconnects without resetting the card.
            SCardDisconnect(card, SCARD_LEAVE_CARD);
        }
    }

    private void CardGone()
    {
        if (_cardUid == null)
            return;
        Publish("card.removed", new() { ["uid"] = _cardUid });
        _cardUid = null;
    }

    private void Report(string? code)
    {
        // IsConnected is updated on every call, even when no event follows.
        IsConnected = code == null;
        // The initial "?" differs from every code and from null, so the first state is always
        // published.
        if (code == _statusCode)
            return;
        _statusCode = code;
        // When active, statusReasonCode and statusReason are null; the ! only silences
        // nullability.
        Publish("device.status.changed", new()
        {
            ["status"] = code == null ? "active" : "inactive",
            ["statusReasonCode"] = code!,
            ["statusReason"] = (code switch
            {
                "reader_not_found" => $"Der Kartenleser \"{_readerName}\" ist nicht angeschlossen.",
                "disconnected" => $"Der Kartenleser \"{_readerName}\" wurde getrennt.",
                "pcsc_service_unavailable" => "Der Smartcard-Dienst (PC/SC) ist nicht verfügbar.",
                _ => null
            })!
        });
    }

    private void Publish(string eventType, Dictionary<string, object> payload)
    {
        // SiteId goes into the event only if it parses as a GUID, else null.
        _events.OnNext(new DeviceEvent(Guid.NewGuid(), "pcsc", DeviceId, Type,
            Guid.TryParse(_config.SiteId, out var site) ? site : null, eventType, payload, DateTimeOffset.UtcNow));
    }

    /// <summary>Reads the card lying on the reader now.</summary>
    public Task<string> ReadUidAsync(CancellationToken cancellationToken = default)
    {
        // Works synchronously on its own context, apart from the watch loop. It publishes nothing,
        // leaves _cardUid alone, and throws when no card is readable.
        var rc = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out var context);
        if (rc != SCARD_S_SUCCESS)
            throw Failure(rc, "SCardEstablishContext");
        try
        {
            return Task.FromResult(ReadUid(context) ?? throw new InvalidOperationException($"Keine lesbare Karte auf dem Kartenleser \"{_readerName}\"."));
        }
        finally
        {
            SCardReleaseContext(context);
        }
    }

    // PC/SC has no LED or buzzer command of its own.
    public Task<bool> ControlLedBuzzerAsync(bool ledOn, bool buzzerOn, int durationMs = 100, CancellationToken cancellationToken = default, string? ledColor = null)
        => Task.FromResult(false);

    public void Dispose()
    {
        _stop?.Cancel();
        _watch?.Wait(TimeSpan.FromSeconds(2));
        // Subscribers get OnCompleted before the subject is disposed.
        _events.OnCompleted();
        _events.Dispose();
        _stop?.Dispose();
    }
}
