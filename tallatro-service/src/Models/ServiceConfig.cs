/*
 * Maps the service's JSON settings onto classes whose key names come from JsonPropertyName
 * attributes. Sections and most strings start with a default, so a key missing from the JSON keeps
 * that default instead of becoming null.
 */
using System.Text.Json.Serialization;

namespace tallatro_service.Models;

public sealed class ServiceConfig
{
    [JsonPropertyName("m1member")]
    public M1MemberConfig M1Member { get; set; } = new();

    [JsonPropertyName("devices")]
    public List<DeviceConfig> Devices { get; set; } = new();

    [JsonPropertyName("logging")]
    public LoggingConfig Logging { get; set; } = new();

    [JsonPropertyName("rfid")]
    public RfidConfig Rfid { get; set; } = new();

    [JsonPropertyName("directConnect")]
    public DirectConnectConfig DirectConnect { get; set; } = new();
}

public sealed class M1MemberConfig
{
    [JsonPropertyName("baseUrl")]
    public string BaseUrl { get; set; } = "";

    [JsonPropertyName("clientId")]
    public string ClientId { get; set; } = "";

    [JsonPropertyName("clientSecret")]
    public string ClientSecret { get; set; } = "";

    /// <summary>
    /// Without these keys, three attempts with a 1000 ms delay apply.
    /// </summary>
    [JsonPropertyName("retryMaxAttempts")]
    public int RetryMaxAttempts { get; set; } = 3;

    [JsonPropertyName("retryDelayMs")]
    public int RetryDelayMs { get; set; } = 1000;
}

public sealed class LoggingConfig
{
    /// <summary>
    /// The only setting here with no default, so it may be null.
    /// </summary>
    [JsonPropertyName("logPath")]
    public string? LogPath { get; set; }

    [JsonPropertyName("level")]
    public string Level { get; set; } = "Information";

    /// <summary>
    /// 10 * 1024 * 1024 gives 10,485,760 bytes, which is 10 MiB.
    /// </summary>
    [JsonPropertyName("maxFileSizeBytes")]
    public int MaxFileSizeBytes { get; set; } = 10 * 1024 * 1024;

    [JsonPropertyName("retainedFileCountLimit")]
    public int RetainedFileCountLimit { get; set; } = 5;
}

public sealed class RfidConfig
{
    /// <summary>
    /// A double, so fractional seconds such as 1.5 can be set; it defaults to 3.0.
    /// </summary>
    [JsonPropertyName("uidDebounceSeconds")]
    public double UidDebounceSeconds { get; set; } = 3.0;
}
