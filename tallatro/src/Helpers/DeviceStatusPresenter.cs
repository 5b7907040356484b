/*
 * Turns a DeviceConfig's raw status text, reason code, type and parameters into the German label,
 * hint, glyph and brush the window shows. Label, hint, glyph and brush all derive from GetHealth,
 * so the mapping from status strings to Ready, Unavailable or Unknown decides all of them
 * together. GetHint prefers the service's StatusReason, extended by an action chosen from the
 * reason code, and otherwise falls back to advice chosen by device type and its Parameters
 * entries. Brushes come from StatusBrushes, which reads theme resources on each call.
 */
using System;
using System.Collections.Generic;
using tallatro.Models;
using Microsoft.UI.Xaml.Media;

namespace tallatro.Helpers;

/// <summary>
/// Übersetzt die rohen Gerätestatus-Werte in etwas, das eine normale Person versteht.
/// So erscheint kein roher Status im Fenster, sondern:
/// "bereit", "nicht erreichbar", ein Klartext-Hinweis und das passende Symbol.
/// </summary>
public static class DeviceStatusPresenter
{
    public const string ReadyGlyph = "\uE73E"; // Häkchen
    public const string WarningGlyph = "\uE7BA"; // Warnung
    public const string UnknownGlyph = "\uE9CE"; // Fragezeichen

    public static DeviceHealth GetHealth(DeviceConfig device)
    {
        // Matching is case-insensitive through lower-casing; a null Status gives null and lands in
        // Unknown, as does any unlisted text, including DeviceConfig's default "unknown".
        return (device.Status?.ToLowerInvariant()) switch
        {
            "active" or "aktiv" => DeviceHealth.Ready,
            "inactive" or "nicht verfügbar" or "nicht erreichbar" => DeviceHealth.Unavailable,
            _ => DeviceHealth.Unknown
        };
    }

    /// <summary>
    /// Unknown covers both a null status and any status text not listed in GetHealth.
    /// </summary>
    public static string GetStatusLabel(DeviceConfig device) => GetHealth(device) switch
    {
        DeviceHealth.Ready => "bereit",
        DeviceHealth.Unavailable => "nicht erreichbar",
        _ => "Status unbekannt"
    };

    /// <summary>
    /// Klartext-Hinweis zur Statuszeile. Bereit meldet sich selbst.
    /// Bevorzugt die konkrete Diagnose des Dienstes (Anschluss ohne Leser,
    /// Dienst nicht verfügbar, Gerät getrennt). Fehlt sie, fällt die Anzeige
    /// auf einen allgemeinen Hinweis für den Leser-Typ zurück.
    /// </summary>
    public static string GetHint(DeviceConfig device)
    {
        // Health is checked first: Ready returns an empty hint, which DeviceConfig turns into a
        // collapsed hint row, and Unknown gets a fixed sentence without reaching the reason or
        // type branches.
        var health = GetHealth(device);
        if (health is DeviceHealth.Ready)
            return "";
        if (health is DeviceHealth.Unknown)
            return "Der Dienst hat noch keinen Status gemeldet.";

        // A reason from the service wins over type-based advice; for example, StatusReasonCode
        // "reader_not_found" appends the plug-in instruction after the reason text, while an
        // unlisted code leaves the reason text on its own.
        if (!string.IsNullOrWhiteSpace(device.StatusReason))
        {
            var action = GetActionForReason(device);
            return string.IsNullOrEmpty(action) ? device.StatusReason! : $"{device.StatusReason} {action}";
        }

        // Type codes are compared case-insensitively; a null Type falls through to the generic
        // default advice.
        switch (device.Type?.ToUpperInvariant())
        {
            case "PCSC":
                return "USB-Kabel des Lesers prüfen und den Leser neu einstecken.";
            case "FEIG_CDI":
                // A USB connection gets the same cable advice as the USB card-reader type;
                // otherwise the hint names the IpAddress parameter when one is set.
                if (string.Equals(GetParameter(device, "ConnectionType"), "Usb", StringComparison.OrdinalIgnoreCase))
                    return "USB-Kabel des Lesers prüfen und den Leser neu einstecken.";
                var host = GetParameter(device, "IpAddress");
                return !string.IsNullOrWhiteSpace(host)
                    ? $"Leser unter {host} prüfen: Netzwerkkabel und Stromversorgung."
                    : "Netzwerkverbindung und Stromversorgung des Lesers prüfen.";
            case "GANTNER_DIRECT_CONNECT":
                return "Prüfen, ob Gantner Direct.Connect läuft und das Gerät im Netzwerk erreichbar ist.";
            default:
                return "Verbindung zum Leser prüfen.";
        }
    }

    /// <summary>
    /// Was man auf Grund des Diagnosegrundes selbst tun kann.
    /// Leer bei einem unbekannten Grund.
    /// </summary>
    private static string GetActionForReason(DeviceConfig device) => device.StatusReasonCode switch
    {
        "reader_not_found" => "Leser einstecken oder das Gerät bearbeiten und den angeschlossenen Leser wählen.",
        "pcsc_service_unavailable" => "Den Windows-Dienst 'Smartcard' starten oder den PC neu starten.",
        "disconnected" when string.Equals(device.Type, "PCSC", StringComparison.OrdinalIgnoreCase) => "Leser wieder einstecken.",
        "disconnected" => "Netzwerkverbindung und Stromversorgung des Lesers prüfen.",
        _ => ""
    };

    /// <summary>
    /// Known type codes map to fixed German names; any other non-blank code is shown unchanged, and
    /// a null or blank one becomes the generic word for device.
    /// </summary>
    public static string GetTypeLabel(string? type) => type?.ToUpperInvariant() switch
    {
        "PCSC" => "USB-Kartenleser",
        "FEIG_CDI" => "FEIG-Leser",
        "GANTNER_DIRECT_CONNECT" => "Gantner-Terminal",
        _ => string.IsNullOrWhiteSpace(type) ? "Gerät" : type!
    };

    /// <summary>
    /// The glyph follows the same three-way health split as the label and the brush.
    /// </summary>
    public static string GetGlyph(DeviceConfig device) => GetHealth(device) switch
    {
        DeviceHealth.Ready => ReadyGlyph,
        DeviceHealth.Unavailable => WarningGlyph,
        _ => UnknownGlyph
    };

    /// <summary>
    /// Unknown and any other health value share the neutral brush; each call fetches the brush
    /// again through StatusBrushes.
    /// </summary>
    public static Brush GetBrush(DeviceHealth health) => health switch
    {
        DeviceHealth.Ready => StatusBrushes.Success,
        DeviceHealth.Unavailable => StatusBrushes.Caution,
        _ => StatusBrushes.Neutral,
    };

    /// <summary>
    /// Linear, case-insensitive key lookup, so "ipaddress" still finds "IpAddress"; returns the
    /// first match in dictionary enumeration order, or null when no key matches.
    /// </summary>
    private static string? GetParameter(DeviceConfig device, string key)
    {
        foreach (KeyValuePair<string, string> entry in device.Parameters)
        {
            if (string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase))
                return entry.Value;
        }
        return null;
    }
}
