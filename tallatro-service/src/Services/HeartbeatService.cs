using tallatro_service.Interfaces;
using tallatro_service.Models;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace tallatro_service.Services;

/// <summary>
/// Service for sending periodic heartbeats to M1Member API
/// </summary>
public sealed class HeartbeatService : IDisposable
{
    private readonly ILogger<HeartbeatService> _logger;
    private System.Threading.Timer? _timer;
    private string? _cachedToken;
    private DateTime? _tokenAcquiredAt;
    private DateTime? _lastHeartbeatSent;
    private int _tokenErrorCount;
    private DateTime? _lastTokenErrorTime;
    private int _connectionErrorCount;
    private DateTime? _lastConnectionErrorTime;
    private bool _isStopped;
    private bool _isRetryingConnection;
    private ServiceConfig _config;
    private readonly ConcurrentDictionary<string, IDeviceProvider> _providers;
    private readonly HttpClient _httpClient = new();
    private readonly object _lock = new();

    private const int HeartbeatIntervalMinutes = 5;
    private const int RetryIntervalMinutes = 1;
    private const int MaxTokenErrors = 3;
    private const int MaxConnectionErrors = 3;
    private const int TokenErrorRetryMinutes = 1;
    private const int ConnectionErrorRetryMinutes = 1;
    private const int TokenCacheMinutes = 14; // Documented session duration is 15 minutes, using 14 for safety margin

    private const string DefaultM1MemberBaseUrl = "https://m1member.example/";

    private string ResolveBaseUrl()
    {
        if (string.IsNullOrWhiteSpace(_config?.M1Member?.BaseUrl))
        {
            return DefaultM1MemberBaseUrl;
        }
        return _config.M1Member.BaseUrl;
    }

    public HeartbeatService(ServiceConfig config, ConcurrentDictionary<string, IDeviceProvider> providers, ILogger<HeartbeatService> logger)
    {
        _config = config;
        _providers = providers;
        _logger = logger;
        _logger.LogInformation("[HeartbeatService] Heartbeat service initialized");
    }

    /// <summary>
    /// Bildet eine Momentaufnahme: pro konfiguriertem Leser, ob dessen
    /// DeviceProvider gerade verbunden ist. Wird bei jedem Heartbeat frisch
    /// berechnet, damit der Online-Status aktuell bleibt.
    /// </summary>
    private List<HeartbeatDeviceDto> BuildDeviceStatuses()
    {
        List<DeviceConfig> configuredDevices;
        // The device list is copied under the lock so a concurrent ReloadConfig cannot change it
        // while it is being walked.
        lock (_lock) { configuredDevices = _config.Devices?.ToList() ?? new List<DeviceConfig>(); }

        var result = new List<HeartbeatDeviceDto>(configuredDevices.Count);
        foreach (var device in configuredDevices)
        {
            // Leere HardwareId -> bei der API suchen wir ueber das leere
            // Feld gar nichts, der Status waere nie abgleichbar. Also aus
            // der Heartbeat-Payload ausklammern statt eine wirkungslose
            // Zeile mitzuschicken.
            if (string.IsNullOrWhiteSpace(device.Id)) continue;

            var provider = _providers.TryGetValue(device.Id, out var p) ? p : null;
            // A reader with no registered provider is reported as disconnected rather than left
            // out.
            bool connected = provider is { IsConnected: true };
            result.Add(new HeartbeatDeviceDto(device.Id, connected));
        }
        return result;
    }

    /// <summary>
    /// Starts the heartbeat service timer
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            if (_timer != null) return;

            // The first tick fires immediately, so the service reports as soon as it starts; later
            // ticks follow every five minutes unless a failure path shortens the period.
            _timer = new System.Threading.Timer(TimerCallback, null, TimeSpan.Zero, TimeSpan.FromMinutes(HeartbeatIntervalMinutes));
            _logger.LogInformation("[HeartbeatService] Heartbeat service started");
        }
    }

    /// <summary>
    /// Timer callback that sends heartbeat
    /// </summary>
    private async void TimerCallback(object? state)
    {
        try
        {
            lock (_lock)
            {
                // A stopped service keeps its timer running but every tick returns here, so only
                // ReloadConfig, which clears the flag, brings heartbeats back.
                if (_isStopped) return;
            }

            await SendHeartbeatAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[HeartbeatService] Error in heartbeat timer");
        }
    }

    /// <summary>
    /// Manually send heartbeat now
    /// </summary>
    public Task<bool> SendHeartbeatNowAsync()
    {
        return SendHeartbeatAsync();
    }

    public void ReloadConfig(ServiceConfig newConfig)
    {
        bool hasClientCredentials;
        lock (_lock)
        {
            _config = newConfig;
            hasClientCredentials = !string.IsNullOrWhiteSpace(_config.M1Member?.ClientId) &&
                                   !string.IsNullOrWhiteSpace(_config.M1Member?.ClientSecret);
            // Dropping the cached token forces the next tick to log in with the new credentials
            // instead of reusing a token issued for the old ones.
            _cachedToken = null;
            _tokenAcquiredAt = null;
            _tokenErrorCount = 0;
            _lastTokenErrorTime = null;
            _isStopped = false;
            _connectionErrorCount = 0;
            _lastConnectionErrorTime = null;
            _isRetryingConnection = false;
            // Without credentials the workstation is uncoupled, so an earlier heartbeat no longer
            // makes it count as online.
            if (!hasClientCredentials) _lastHeartbeatSent = null;
            if (_timer != null)
            {
                // Firing at once after a reload checks the new settings right away instead of
                // waiting up to five minutes.
                _timer.Change(TimeSpan.Zero, TimeSpan.FromMinutes(HeartbeatIntervalMinutes));
            }
        }

        if (hasClientCredentials)
        {
            // Only the first 20 characters of the ClientId reach the log, and the secret is never
            // written.
            var safeClientId = newConfig.M1Member?.ClientId != null ?
                newConfig.M1Member.ClientId[..Math.Min(20, newConfig.M1Member.ClientId.Length)] : "(empty)";
            _logger.LogInformation("[HeartbeatService] Config reloaded with credentials - ClientId: {ClientId}... Token cache invalidated, next heartbeat will use new credentials", safeClientId);
        }
        else
        {
            _logger.LogInformation("[HeartbeatService] Config reloaded without credentials - token cache invalidated");
        }
    }

    /// <summary>
    /// Gets access token from M1Member API
    /// </summary>
    private async Task<string?> GetAccessTokenAsync()
    {
        lock (_lock)
        {
            // A token is reused for 14 minutes after it was fetched; at minute 14 or later a new
            // one is requested.
            if (_cachedToken != null && _tokenAcquiredAt.HasValue)
            {
                var age = DateTime.UtcNow - _tokenAcquiredAt.Value;
                // For example, a token fetched at 10:00:00 is reused until 10:13:59 and replaced
                // on the tick at 10:14:00 or later.
                if (age.TotalMinutes < TokenCacheMinutes)
                {
                    return _cachedToken;
                }
            }
        }

        try
        {
            string? clientId, clientSecret;
            lock (_lock)
            {
                clientId = _config.M1Member?.ClientId;
                clientSecret = _config.M1Member?.ClientSecret;
            }

            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
            {
                _logger.LogDebug("[HeartbeatService] No client credentials configured - ClientId: {ClientId}, ClientSecret: {HasSecret}, skipping heartbeat",
                    string.IsNullOrWhiteSpace(clientId) ? "(empty)" : clientId[..Math.Min(20, clientId.Length)] + "...",
                    string.IsNullOrWhiteSpace(clientSecret) ? "(empty)" : "***");
                return null;
            }

            _logger.LogDebug("[HeartbeatService] Using credentials - ClientId: {ClientId}..., attempting token request", clientId[..Math.Min(20, clientId.Length)]);

            var endpoint = ResolveBaseUrl().TrimEnd('/') + "/api/v1/connect/token";

            // OAuth 2.0 Client Credentials: clientId + clientSecret direkt im Request-Body.
            var tokenRequest = new { clientId, clientSecret };
            var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
            var json = JsonSerializer.Serialize(tokenRequest, options);

            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(endpoint, content);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("[HeartbeatService] Token request failed: {StatusCode}", response.StatusCode);

                // Only 401 counts as a login rejection; any other status is treated as a
                // connection problem and never stops the service.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    lock (_lock)
                    {
                        _tokenErrorCount++;
                        _lastTokenErrorTime = DateTime.UtcNow;

                        // On the third rejection in a row the service stops; the first two only
                        // switch to one-minute retries.
                        if (_tokenErrorCount >= MaxTokenErrors)
                        {
                            _isStopped = true;
                            _logger.LogWarning("[HeartbeatService] Stopped after {MaxErrors} token errors", MaxTokenErrors);
                        }
                        else
                        {
                            _timer?.Change(TimeSpan.FromMinutes(TokenErrorRetryMinutes), TimeSpan.FromMinutes(TokenErrorRetryMinutes));
                            _logger.LogWarning("[HeartbeatService] Token error {Count}/{MaxErrors}, retrying in {Minutes} minute(s)",
                                _tokenErrorCount, MaxTokenErrors, TokenErrorRetryMinutes);
                        }
                    }
                }
                else
                {
                    lock (_lock)
                    {
                        _connectionErrorCount++;
                        _lastConnectionErrorTime = DateTime.UtcNow;

                        // The slow-to-fast switch happens once, on the third connection error;
                        // while already retrying, further errors only raise the count.
                        if (_connectionErrorCount >= MaxConnectionErrors && !_isRetryingConnection && !_isStopped)
                        {
                            _isRetryingConnection = true;
                            _timer?.Change(TimeSpan.FromMinutes(ConnectionErrorRetryMinutes), TimeSpan.FromMinutes(ConnectionErrorRetryMinutes));
                            _logger.LogWarning("[HeartbeatService] Connection error {Count}/{MaxErrors}, waiting {Minutes} minute(s) before retry",
                                _connectionErrorCount, MaxConnectionErrors, ConnectionErrorRetryMinutes);
                        }
                    }
                }

                return null;
            }

            lock (_lock)
            {
                // The token endpoint answering again clears the connection errors and returns to
                // the five-minute period, even before the heartbeat itself is sent. The token error
                // count stays until a heartbeat succeeds, so a heartbeat that keeps answering 401
                // still stops the service on the third rejection.
                if (_tokenErrorCount > 0 || _connectionErrorCount > 0
                    || _isRetryingConnection)
                {
                    _connectionErrorCount = 0;
                    _lastConnectionErrorTime = null;
                    _isRetryingConnection = false;

                    _timer?.Change(TimeSpan.FromMinutes(HeartbeatIntervalMinutes), TimeSpan.FromMinutes(HeartbeatIntervalMinutes));
                    _logger.LogInformation("[HeartbeatService] Token obtained successfully, resetting to normal interval ({Minutes} minutes)", HeartbeatIntervalMinutes);
                }
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            var tokenResponse = JsonSerializer.Deserialize<JsonElement>(responseContent, options);

            if (tokenResponse.TryGetProperty("accessToken", out var accessToken) &&
                accessToken.ValueKind == JsonValueKind.String)
            {
                var token = accessToken.GetString();
                // A response without a non-empty string accessToken is not cached and is logged,
                // but it does not count toward either error limit.
                if (!string.IsNullOrWhiteSpace(token))
                {
                    lock (_lock)
                    {
                        _cachedToken = token;
                        _tokenAcquiredAt = DateTime.UtcNow;
                    }

                    _logger.LogDebug("[HeartbeatService] New access token obtained at {Time}",
                        DateTime.UtcNow.ToString("HH:mm:ss"));
                    return token;
                }
            }

            _logger.LogWarning("[HeartbeatService] Token response missing accessToken");
            return null;
        }
        catch (Exception ex)
        {
            lock (_lock)
            {
                // Exceptions such as timeouts or DNS failures count as connection errors, the same
                // as a non-401 status.
                _connectionErrorCount++;
                _lastConnectionErrorTime = DateTime.UtcNow;

                if (_connectionErrorCount >= MaxConnectionErrors && !_isRetryingConnection && !_isStopped)
                {
                    _isRetryingConnection = true;
                    _timer?.Change(TimeSpan.FromMinutes(ConnectionErrorRetryMinutes), TimeSpan.FromMinutes(ConnectionErrorRetryMinutes));
                    _logger.LogWarning("[HeartbeatService] Connection error {Count}/{MaxErrors}, waiting {Minutes} minute(s) before retry: {Error}",
                        _connectionErrorCount, MaxConnectionErrors, ConnectionErrorRetryMinutes, ex.Message);
                }
            }

            _logger.LogError(ex, "[HeartbeatService] Error getting access token");
            return null;
        }
    }

    /// <summary>
    /// Sends heartbeat using Client Credentials (Bearer token)
    /// </summary>
    private async Task<bool> SendHeartbeatAsync()
    {
        try
        {
            var token = await GetAccessTokenAsync();

            // An empty token ends this tick quietly; the error counters and the timer period were
            // already set by GetAccessTokenAsync.
            if (string.IsNullOrWhiteSpace(token))
            {
                _logger.LogDebug("[HeartbeatService] No access token available, skipping heartbeat");
                return false;
            }

            var endpoint = ResolveBaseUrl().TrimEnd('/') + "/api/v1/connect/heartbeat";

            var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // Reader status is read again for every heartbeat so the payload shows the connection
            // state at send time.
            var devices = BuildDeviceStatuses();
            var json = JsonSerializer.Serialize(
                new { devices },
                new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                lock (_lock)
                {
                    // Any successful heartbeat clears both error counters, so the three-strike
                    // limits only count consecutive failures.
                    _lastHeartbeatSent = DateTime.UtcNow;
                    _tokenErrorCount = 0;
                    _lastTokenErrorTime = null;
                    _connectionErrorCount = 0;
                    _lastConnectionErrorTime = null;

                    if (_isRetryingConnection)
                    {
                        _isRetryingConnection = false;
                        _timer?.Change(TimeSpan.FromMinutes(HeartbeatIntervalMinutes), TimeSpan.FromMinutes(HeartbeatIntervalMinutes));
                        _logger.LogInformation("[HeartbeatService] Connection restored, resetting to normal interval ({Minutes} minutes)", HeartbeatIntervalMinutes);
                    }
                }

                _logger.LogDebug("[HeartbeatService] Heartbeat sent successfully at {Time}",
                    DateTime.Now.ToString("HH:mm:ss"));
                return true;
            }
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogWarning("[HeartbeatService] Heartbeat failed: {StatusCode}, {Error}", response.StatusCode, error);

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    lock (_lock)
                    {
                        // A 401 on the heartbeat means the cached token was rejected, so it is
                        // dropped and the next attempt fetches a new one.
                        _cachedToken = null;
                        _tokenAcquiredAt = null;

                        _tokenErrorCount++;
                        _lastTokenErrorTime = DateTime.UtcNow;

                        if (_tokenErrorCount >= MaxTokenErrors)
                        {
                            _isStopped = true;
                            _logger.LogWarning("[HeartbeatService] Stopped after {MaxErrors} token errors", MaxTokenErrors);
                        }
                        else
                        {
                            _timer?.Change(TimeSpan.FromMinutes(TokenErrorRetryMinutes), TimeSpan.FromMinutes(TokenErrorRetryMinutes));
                            // Setting the retry flag here makes the next successful heartbeat
                            // restore the five-minute period.
                            _isRetryingConnection = true;
                            _logger.LogWarning("[HeartbeatService] Token error {Count}/{MaxErrors}, retrying in {Minutes} minute(s)",
                                _tokenErrorCount, MaxTokenErrors, TokenErrorRetryMinutes);
                        }
                    }
                }
                else
                {
                    lock (_lock)
                    {
                        _connectionErrorCount++;
                        _lastConnectionErrorTime = DateTime.UtcNow;

                        if (_connectionErrorCount >= MaxConnectionErrors && !_isRetryingConnection && !_isStopped)
                        {
                            _isRetryingConnection = true;
                            _timer?.Change(TimeSpan.FromMinutes(ConnectionErrorRetryMinutes), TimeSpan.FromMinutes(ConnectionErrorRetryMinutes));
                            _logger.LogWarning("[HeartbeatService] Connection error {Count}/{MaxErrors}, waiting {Minutes} minute(s) before retry",
                                _connectionErrorCount, MaxConnectionErrors, ConnectionErrorRetryMinutes);
                        }
                    }
                }

                return false;
            }
        }
        catch (Exception ex)
        {
            lock (_lock)
            {
                _connectionErrorCount++;
                _lastConnectionErrorTime = DateTime.UtcNow;

                if (_connectionErrorCount >= MaxConnectionErrors && !_isRetryingConnection && !_isStopped)
                {
                    _isRetryingConnection = true;
                    _timer?.Change(TimeSpan.FromMinutes(ConnectionErrorRetryMinutes), TimeSpan.FromMinutes(ConnectionErrorRetryMinutes));
                    _logger.LogWarning("[HeartbeatService] Connection error {Count}/{MaxErrors}, waiting {Minutes} minute(s) before retry: {Error}",
                        _connectionErrorCount, MaxConnectionErrors, ConnectionErrorRetryMinutes, ex.Message);
                }
            }

            _logger.LogError(ex, "[HeartbeatService] Error sending heartbeat");
            return false;
        }
    }

    /// <summary>
    /// Last successful heartbeat timestamp
    /// </summary>
    public DateTime? LastHeartbeatSent
    {
        get { lock (_lock) return _lastHeartbeatSent; }
    }

    /// <summary>
    /// Is the service currently online (heartbeat within last 6 minutes — toleriert einen verpassten regulären 5-Min-Heartbeat)
    /// </summary>
    public bool IsOnline
    {
        get
        {
            lock (_lock)
            {
                if (!_lastHeartbeatSent.HasValue) return false;
                var elapsed = DateTime.UtcNow - _lastHeartbeatSent.Value;
                // One minute of slack allows a regular tick to run late, so up to 6 minutes since
                // the last success still counts as online.
                return elapsed.TotalMinutes <= HeartbeatIntervalMinutes + 1;
            }
        }
    }

    public void Dispose()
    {
        // The timer is disposed before the client so that no new tick starts a request on a
        // disposed HttpClient.
        _timer?.Dispose();
        _httpClient?.Dispose();
    }

    private sealed record HeartbeatDeviceDto(string HardwareId, bool Connected);
}
