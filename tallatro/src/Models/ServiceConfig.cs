/*
 * Defines the JSON shapes exchanged with the service: a writable configuration that carries the
 * secrets, a read view that reports only whether each secret is set, and a small status record.
 * Shared fields use the same JSON names in both shapes. Every block is created with defaults, so a
 * section missing from the JSON deserializes to those defaults rather than to null. The view adds
 * connection diagnostics that the writable form lacks.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using tallatro.Models;

namespace tallatro.Models;

/// <summary>
/// Nested blocks start non-null, so callers can fill nested fields without creating the blocks
/// first.
/// </summary>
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

    /// <summary>
    /// Konfiguration des Gantner-Direct.Connect-Hosts.
    /// </summary>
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
    /// These defaults of 3 and 1000 apply whenever the JSON omits the keys.
    /// </summary>
    [JsonPropertyName("retryMaxAttempts")]
    public int RetryMaxAttempts { get; set; } = 3;

    [JsonPropertyName("retryDelayMs")]
    public int RetryDelayMs { get; set; } = 1000;
}

public sealed class LoggingConfig
{
    [JsonPropertyName("logPath")]
    public string? LogPath { get; set; }

    [JsonPropertyName("level")]
    public string Level { get; set; } = "Information";

    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes; being an int, the value is capped at int.MaxValue
    /// bytes.
    /// </summary>
    [JsonPropertyName("maxFileSizeBytes")]
    public int MaxFileSizeBytes { get; set; } = 10 * 1024 * 1024; // 10 MB

    [JsonPropertyName("retainedFileCountLimit")]
    public int RetainedFileCountLimit { get; set; } = 5;
}

public sealed class RfidConfig
{
    /// <summary>
    /// Stored as a double, so fractional seconds such as 1.5 are accepted; the default is 3.0.
    /// </summary>
    [JsonPropertyName("uidDebounceSeconds")]
    public double UidDebounceSeconds { get; set; } = 3.0;
}

/// <summary>
/// Konfiguration des Gantner-Direct.Connect-Hosts.
/// </summary>
public sealed class DirectConnectConfig
{
    /// <summary>
    /// Defaults to enabled with host localhost, so a configuration without this block still points
    /// at the local machine.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("host")]
    public string Host { get; set; } = "localhost";

    [JsonPropertyName("port")]
    public int Port { get; set; } = 8238;

    /// <summary>
    /// Passwort des Hosts (Standardwert <c>GAT</c>).
    /// </summary>
    [JsonPropertyName("password")]
    public string Password { get; set; } = "GAT";

    /// <summary>Client-Name (Standard: <c>tallatro-&lt;Rechnername&gt;</c>).</summary>
    [JsonPropertyName("clientName")]
    public string ClientName { get; set; } = $"tallatro-{Environment.MachineName}";
}

/// <summary>
/// Lesesicht auf die Dienst-Konfiguration. Secrets (hier ClientSecret und
/// DirectConnect-Passwort) werden nicht im Klartext geliefert, sondern nur als
/// <c>clientSecretSet</c>/<c>passwordSet</c>.
/// </summary>
public sealed class ServiceConfigView
{
    /// <summary>
    /// Uses the same JSON key as ServiceConfig.M1Member, but with a view type that carries a
    /// secret-set flag instead of the secret.
    /// </summary>
    [JsonPropertyName("m1member")]
    public M1MemberView M1Member { get; set; } = new();

    /// <summary>
    /// Geräteliste des Dienstes.
    /// </summary>
    [JsonPropertyName("devices")]
    public List<DeviceConfig> Devices { get; set; } = new();

    [JsonPropertyName("logging")]
    public LoggingView Logging { get; set; } = new();

    [JsonPropertyName("rfid")]
    public RfidView Rfid { get; set; } = new();

    /// <summary>Siehe <see cref="ServiceConfig.DirectConnect"/>.</summary>
    [JsonPropertyName("directConnect")]
    public DirectConnectView DirectConnect { get; set; } = new();
}

public sealed class M1MemberView
{
    [JsonPropertyName("baseUrl")]
    public string BaseUrl { get; set; } = "";

    [JsonPropertyName("clientId")]
    public string ClientId { get; set; } = "";

    /// <summary>
    /// True reports only that a secret exists on the service side; the secret text itself never
    /// appears in this type.
    /// </summary>
    [JsonPropertyName("clientSecretSet")]
    public bool ClientSecretSet { get; set; }

    [JsonPropertyName("retryMaxAttempts")]
    public int RetryMaxAttempts { get; set; } = 3;

    [JsonPropertyName("retryDelayMs")]
    public int RetryDelayMs { get; set; } = 1000;

    /// <summary>
    /// Verbindungszustand des Dienstes zu M1member.
    /// </summary>
    [JsonPropertyName("connectionOnline")]
    public bool ConnectionOnline { get; set; }

    /// <summary>
    /// Zeitstempel des letzten Heartbeats an M1member, für Diagnose in der GUI.
    /// </summary>
    [JsonPropertyName("lastHeartbeatSentUtc")]
    public string? LastHeartbeatSentUtc { get; set; }
}

/// <summary>
/// Mirrors LoggingConfig field for field, including its defaults.
/// </summary>
public sealed class LoggingView
{
    [JsonPropertyName("logPath")]
    public string? LogPath { get; set; }

    [JsonPropertyName("level")]
    public string Level { get; set; } = "Information";

    [JsonPropertyName("maxFileSizeBytes")]
    public int MaxFileSizeBytes { get; set; } = 10 * 1024 * 1024;

    [JsonPropertyName("retainedFileCountLimit")]
    public int RetainedFileCountLimit { get; set; } = 5;
}

public sealed class RfidView
{
    [JsonPropertyName("uidDebounceSeconds")]
    public double UidDebounceSeconds { get; set; } = 3.0;
}

/// <summary>
/// Lesesicht auf den DirectConnect-Block. Statt des Passworts wird nur
/// <c>passwordSet</c> geliefert.
/// </summary>
public sealed class DirectConnectView
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("host")]
    public string Host { get; set; } = "localhost";

    [JsonPropertyName("port")]
    public int Port { get; set; } = 8238;

    /// <summary>
    /// Reports only whether a password is configured; this view has no password field.
    /// </summary>
    [JsonPropertyName("passwordSet")]
    public bool PasswordSet { get; set; }

    /// <summary>
    /// The default is built per instance from this machine's name, so a view without clientName
    /// shows the local machine name, not the service host's.
    /// </summary>
    [JsonPropertyName("clientName")]
    public string ClientName { get; set; } = $"tallatro-{Environment.MachineName}";
}

/// <summary>
/// Reports whether the service runs, its host mode, version and uptime; HostMode and Version stay
/// null when the JSON omits them.
/// </summary>
public sealed class ServicePipeStatusDto
{
    [JsonPropertyName("running")]
    public bool Running { get; set; }

    [JsonPropertyName("hostMode")]
    public string? HostMode { get; set; }

    [JsonPropertyName("version")]
    public string? Version { get; set; }

    /// <summary>
    /// Whole seconds; for example, 3725 means 1 h 2 min 5 s.
    /// </summary>
    [JsonPropertyName("uptimeSeconds")]
    public long UptimeSeconds { get; set; }
}
