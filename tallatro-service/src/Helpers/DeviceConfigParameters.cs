/*
 * Reads a device's network address from its string parameter map, accepting either of two keys.
 */
namespace tallatro_service.Helpers;

public static class DeviceConfigParameters
{
    public static bool TryGetNetworkIp(IReadOnlyDictionary<string, string> parameters, out string ip)
    {
        if (parameters.TryGetValue("Ip", out var ipValue) && !string.IsNullOrWhiteSpace(ipValue))
        {
            ip = ipValue.Trim();
            return true;
        }
        // Checked only when "Ip" is missing or blank, so "Ip" wins if both are set.
        if (parameters.TryGetValue("IpAddress", out var ipAddressValue) && !string.IsNullOrWhiteSpace(ipAddressValue))
        {
            ip = ipAddressValue.Trim();
            return true;
        }
        ip = "";
        return false;
    }
}
