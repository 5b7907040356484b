using System.Text.Json.Serialization;

namespace tallatro_service.Models;

/// <summary>
/// One configured reader, in the JSON that the app writes and the adapter reads. Parameter values
/// stay strings, because the adapter reads them into a string dictionary.
/// </summary>
public sealed class DeviceConfig
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("siteId")]
    public string? SiteId { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("parameters")]
    public Dictionary<string, string> Parameters { get; set; } = new();
}
