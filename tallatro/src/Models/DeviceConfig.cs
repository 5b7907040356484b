/*
 * Holds one device as the service's JSON describes it, plus status fields the serializer ignores
 * and read-only display properties for binding. The status-derived properties are computed on each
 * read through DeviceStatusPresenter, so they follow Status, StatusReasonCode and StatusReason
 * without storing copies.
 */
using tallatro.Helpers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace tallatro.Models;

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

    /// <summary>
    /// Falls back to Id when Name is null, empty or whitespace.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => !string.IsNullOrWhiteSpace(Name) ? Name! : Id;

    [JsonPropertyName("parameters")]
    public Dictionary<string, string> Parameters { get; set; } = new();

    /// <summary>
    /// Excluded from JSON, so it keeps "unknown" until set in code, and GetHealth maps that value
    /// to Unknown.
    /// </summary>
    [JsonIgnore]
    public string Status { get; set; } = "unknown";

    // Diagnosis vom Dienst: ein kurzer Hinweis, weshalb ein Leser nicht bereit ist.
    [JsonIgnore]
    public string? StatusReasonCode { get; set; }

    [JsonIgnore]
    public string? StatusReason { get; set; }

    [JsonIgnore]
    public string StatusLabel => DeviceStatusPresenter.GetStatusLabel(this);

    [JsonIgnore]
    public string TypeLabel => DeviceStatusPresenter.GetTypeLabel(Type);

    [JsonIgnore]
    public string StatusHint => DeviceStatusPresenter.GetHint(this);

    /// <summary>
    /// Collapsed exactly when the hint is empty, which GetHint returns only for Ready devices.
    /// </summary>
    [JsonIgnore]
    public Visibility StatusHintVisibility => string.IsNullOrEmpty(StatusHint) ? Visibility.Collapsed : Visibility.Visible;

    [JsonIgnore]
    public string StatusGlyph => DeviceStatusPresenter.GetGlyph(this);

    [JsonIgnore]
    public Brush StatusBrush => DeviceStatusPresenter.GetBrush(DeviceStatusPresenter.GetHealth(this));
}
