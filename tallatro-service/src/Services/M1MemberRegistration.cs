using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace tallatro_service.Services;

/// <summary>
/// Exchanges a registration code from m1member for this workstation's client credentials, at the
/// connect API that also serves the token, heartbeat and read endpoints.
/// </summary>
public static class M1MemberRegistration
{
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Returns null when m1member rejects the code (any 4xx answer); throws HttpRequestException
    /// when m1member cannot be reached or fails.
    /// </summary>
    public static async Task<(string ClientId, string ClientSecret)?> ExchangeAsync(string baseUrl, string registrationCode, CancellationToken cancellationToken = default)
    {
        var endpoint = (string.IsNullOrWhiteSpace(baseUrl) ? "https://m1member.example/" : baseUrl).TrimEnd('/') + "/api/v1/connect/register";
        var json = JsonSerializer.Serialize(new { registrationCode });
        using var response = await HttpClient.PostAsync(endpoint, new StringContent(json, Encoding.UTF8, "application/json"), cancellationToken);
        if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500) return null;
        response.EnsureSuccessStatusCode();

        var body = JsonSerializer.Deserialize<JsonElement>(await response.Content.ReadAsStringAsync(cancellationToken));
        var clientId = body.TryGetProperty("clientId", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null;
        var clientSecret = body.TryGetProperty("clientSecret", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
        {
            throw new HttpRequestException("Registration answer without clientId/clientSecret");
        }
        return (clientId, clientSecret);
    }
}
