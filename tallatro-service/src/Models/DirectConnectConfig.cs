using System.Text.Json.Serialization;

namespace tallatro_service.Models;

/// <summary>
/// Settings of the Gantner Direct.Connect host, with the defaults the app assumes when nothing is
/// stored.
/// </summary>
public sealed class DirectConnectConfig
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("host")]
    public string Host { get; set; } = "localhost";

    [JsonPropertyName("port")]
    public int Port { get; set; } = 8238;

    [JsonPropertyName("password")]
    public string Password { get; set; } = "GAT";

    [JsonPropertyName("clientName")]
    public string ClientName { get; set; } = $"tallatro-{Environment.MachineName}";
}
