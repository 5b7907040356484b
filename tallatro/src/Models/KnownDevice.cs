/*
 * Keeps a fixed catalog of supported reader models with their backend type code, reader-name
 * patterns and capability flags, and looks models up in it. FindMatchingDevice returns the first
 * catalog entry of the requested type that matches either by exact vendor and model name or by a
 * pattern found in the reader name. The other two methods feed manufacturer and model pickers from
 * the same list, and catalog order decides which entry wins when several could match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace tallatro.Models;

/// <summary>
/// All flags default to false; each catalog entry sets every one explicitly.
/// </summary>
public sealed class DeviceCapabilities
{
    public bool SupportsCardMonitoring { get; set; }
    public bool SupportsLedControl { get; set; }
    public bool SupportsBuzzerControl { get; set; }
    public bool SupportsUidReading { get; set; }
}

public sealed class KnownDevice
{
    public string Manufacturer { get; set; } = "";
    public string Model { get; set; } = "";
    /// <summary>
    /// Compared with ordinal, case-sensitive equality in FindMatchingDevice, so it must equal the
    /// caller's deviceType exactly.
    /// </summary>
    public string Type { get; set; } = ""; // Der Backend DeviceType (z. B. "PCSC")

    // Patterns für Auto-Erkennung
    public string[]? ReaderNamePatterns { get; set; }

    public DeviceCapabilities Capabilities { get; set; } = new();

    /// <summary>
    /// Joins manufacturer and model with a single space.
    /// </summary>
    public string DisplayName => $"{Manufacturer} {Model}";
}

public static class KnownDevices
{
    /// <summary>
    /// Searched in list order, so the first entry that fits is the one FindMatchingDevice returns.
    /// </summary>
    public static readonly List<KnownDevice> Devices = new()
    {
        new KnownDevice
        {
            Manufacturer = "ACS",
            Model        = "ACR122U",
            Type         = "PCSC",
            // Der PC/SC-Reader-Name — Windows haengt z. B. eine laufende Nummer an,
            // wenn mehrere gleiche Leser angeschlossen sind. Eine angehaengte Nummer
            // wird beim Matching ignoriert.
            ReaderNamePatterns = new[]
            {
                "ACR122U",
                "ACS ACR122U",
                "ACR122",
                "ACR122U PICC",
                "ACR122 Smart Card Reader",
                "ACS ACR122U",
                "ACS ACR122"
            },
            Capabilities = new DeviceCapabilities
            {
                SupportsCardMonitoring = true,
                SupportsLedControl     = true,
                SupportsBuzzerControl  = true,
                SupportsUidReading     = true
            }
        },
        new KnownDevice
        {
            Manufacturer = "FEIG",
            Model        = "Netzwerk/USB",
            // Backend DeviceType bleibt FEIG_CDI (kompatibel mit Service); fuer die
            // GUI ist der angezeigte Name aber der Hersteller.
            Type         = "FEIG_CDI",
            // Der generische "FEIG"-Match dient als Rueckfall, damit nicht nur CPR50
            // erkannt wird.
            ReaderNamePatterns = new[]
            {
                "CPR50",
                "ID CPR50",
                "FEIG CPR50",
                "FEIG ID",
                "FEIG"
            },
            Capabilities = new DeviceCapabilities
            {
                SupportsCardMonitoring = true,
                SupportsLedControl     = false,
                SupportsBuzzerControl  = false,
                SupportsUidReading     = true
            }
        }
    };

    /// <summary>
    /// A null, empty or whitespace readerName returns null, even when vendor and model alone would
    /// match.
    /// </summary>
    public static KnownDevice? FindMatchingDevice(string readerName, string deviceType, string? vendorName = null, string? ifdType = null)
    {
        if (string.IsNullOrWhiteSpace(readerName))
            return null;

        // Vendor/model matching needs both vendorName and ifdType non-blank and compares them
        // case-insensitively with Manufacturer and Model; otherwise each pattern is tested as a
        // case-insensitive substring of the trimmed name with a trailing whitespace-plus-digits
        // suffix removed, and of the raw name. Example: "Reader X 2" is tested as "Reader X".
        // Since this is a substring test, a short pattern matches any name that contains it.
        return Devices.FirstOrDefault(d =>
               d.Type == deviceType
            && ((!string.IsNullOrWhiteSpace(vendorName)
                 && !string.IsNullOrWhiteSpace(ifdType)
                 && d.Manufacturer.Equals(vendorName, StringComparison.OrdinalIgnoreCase)
                 && d.Model.Equals(ifdType, StringComparison.OrdinalIgnoreCase))
                || (d.ReaderNamePatterns != null
                    && d.ReaderNamePatterns.Any(pattern =>
                        System.Text.RegularExpressions.Regex.Replace(readerName.Trim(), @"\s+\d+$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                            .Contains(pattern, StringComparison.OrdinalIgnoreCase)
                        || readerName.Contains(pattern, StringComparison.OrdinalIgnoreCase)))));
    }

    /// <summary>
    /// Distinct manufacturer names, sorted with the default string comparer.
    /// </summary>
    public static List<string> GetManufacturers() =>
        Devices.Select(d => d.Manufacturer).Distinct().OrderBy(m => m).ToList();

    /// <summary>
    /// The manufacturer match is exact and case-sensitive; an unknown name gives an empty list.
    /// </summary>
    public static List<KnownDevice> GetModelsByManufacturer(string manufacturer) =>
        Devices.Where(d => d.Manufacturer == manufacturer).OrderBy(d => d.Model).ToList();
}
