/*
 * Fetches the device list from the service with the "getDevices" call and maps each element of the
 * returned array to a DeviceConfig, dropping elements without a usable id. Each field is read
 * under its camelCase name first and its PascalCase name second.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using tallatro.Models;

namespace tallatro.Services;

/// <summary>
/// Lädt die Geräteliste über die Named Pipes (für alle Fenster / Worker-Threads).
/// </summary>
public static class DeviceListLoader
{
    public static async Task<List<DeviceConfig>> LoadAsync(NamedPipesClient client)
    {
        var list = new List<DeviceConfig>();
        // CallAsync returns a default JsonElement when the reply has no result or a null one; its
        // kind is Undefined, so an empty list comes back.
        var response = await client.CallAsync<JsonElement>("getDevices");

        if (response.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in response.EnumerateArray())
            {
                var device = ToDeviceConfig(element);
                if (device != null)
                    list.Add(device);
            }
        }

        return list;
    }

    private static DeviceConfig? ToDeviceConfig(JsonElement element)
    {
        var id = ReadString(element, "deviceId") ?? ReadString(element, "DeviceId");
        if (string.IsNullOrWhiteSpace(id))
            return null;

        // A missing Type becomes an empty string and a missing Status becomes "unknown"; the two
        // status-reason fields are read only under their camelCase names.
        return new DeviceConfig
        {
            Id = id!,
            Type = ReadString(element, "deviceType") ?? ReadString(element, "DeviceType") ?? "",
            SiteId = ReadString(element, "siteId") ?? ReadString(element, "SiteId"),
            Name = ReadString(element, "name") ?? ReadString(element, "Name"),
            Status = ReadString(element, "status") ?? ReadString(element, "Status") ?? "unknown",
            StatusReasonCode = ReadString(element, "statusReasonCode"),
            StatusReason = ReadString(element, "statusReason"),
            Parameters = ReadParameters(element)
        };
    }

    private static string? ReadString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(name, out var val))
        {
            return null;
        }

        // An explicit JSON null counts as absent, so the PascalCase fallback is tried; numbers or
        // booleans come back as text, e.g. 42 as "42".
        return val.ValueKind switch
        {
            JsonValueKind.String => val.GetString(),
            JsonValueKind.Null => null,
            _ => val.ToString()
        };
    }

    private static Dictionary<string, string> ReadParameters(JsonElement element)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty("parameters", out var paramsEl) ||
            paramsEl.ValueKind != JsonValueKind.Object)
        {
            return dict;
        }

        foreach (var param in paramsEl.EnumerateObject())
        {
            // Objects and arrays are stored as their JSON text, and blank values are skipped. Keys
            // match case-insensitively, so of "Port" and "port" the later value wins.
            var value = param.Value.ValueKind == JsonValueKind.String
                ? param.Value.GetString()
                : param.Value.ToString();

            if (!string.IsNullOrWhiteSpace(value))
                dict[param.Name] = value!;
        }

        return dict;
    }
}
