using System;
using System.Text.Json.Serialization;

namespace tallatro.Models;

/// <summary>
/// Antwort des Dienstes mit den letzten Lesevorgängen.
/// </summary>
public sealed class ReadHistoryResponse
{
    [JsonPropertyName("reads")]
    public List<ReadHistoryItem> Reads { get; set; } = new();
}

/// <summary>
/// Ein einzelner Lesevorgang aus der History des Dienstes.
/// </summary>
public sealed class ReadHistoryItem
{
    [JsonPropertyName("eventId")]
    public string EventId { get; set; } = "";

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = "";

    [JsonPropertyName("deviceType")]
    public string DeviceType { get; set; } = "";

    [JsonPropertyName("uid")]
    public string? Uid { get; set; }

    [JsonPropertyName("readAtUtc")]
    public DateTimeOffset ReadAtUtc { get; set; }

    [JsonPropertyName("result")]
    public string Result { get; set; } = "";

    [JsonPropertyName("resultAtUtc")]
    public DateTimeOffset? ResultAtUtc { get; set; }

    [JsonPropertyName("durationMs")]
    public long? DurationMs { get; set; }

    /// <summary>
    /// Shows a dash when no UID was read.
    /// </summary>
    [JsonIgnore]
    public string UidDisplay => string.IsNullOrWhiteSpace(Uid) ? "—" : Uid;

    /// <summary>
    /// Converts to the machine's local time zone, for example 12:00 UTC shows as 14:00 in summer in
    /// Germany.
    /// </summary>
    [JsonIgnore]
    public string ReadAtDisplay => ReadAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");

    /// <summary>
    /// Unknown codes pass through unchanged, so new service results still show up.
    /// </summary>
    [JsonIgnore]
    public string ResultDisplay => ReadResultLabels.ToGerman(Result);

    /// <summary>
    /// A missing duration shows a dash, while a duration of 0 still shows "0 ms".
    /// </summary>
    [JsonIgnore]
    public string DurationDisplay => DurationMs.HasValue ? $"{DurationMs.Value} ms" : "—";

    /// <summary>Geräte-Name, nicht Teil der Dienst-Antwort.</summary>
    [JsonIgnore]
    public string? DeviceName { get; set; }

    /// <summary>Anzeige-Name: Geräte-Name wenn bekannt, sonst Geräte-ID.</summary>
    [JsonIgnore]
    public string DeviceDisplay => string.IsNullOrWhiteSpace(DeviceName) ? (string.IsNullOrWhiteSpace(DeviceId) ? "—" : DeviceId) : DeviceName!;
}

/// <summary>
/// Ergebnis-Codes wie sie der Dienst in ReadHistoryItem.Result liefert.
/// Hält die Codes als Konstanten und übersetzt sie in deutsche Anzeige-Texte.
/// </summary>
public static class ReadResultLabels
{
    public const string Queued   = "queued";
    public const string Accepted = "accepted";
    public const string Denied   = "denied";
    public const string Error    = "error";

    /// <summary>
    /// Matching is case-sensitive, so "Accepted" is not translated and is shown as it is.
    /// </summary>
    public static string ToGerman(string code) => code switch
    {
        Queued   => "ausstehend",
        Accepted => "erlaubt",
        Denied   => "abgelehnt",
        Error    => "Fehler",
        _        => string.IsNullOrWhiteSpace(code) ? "—" : code,
    };
}
