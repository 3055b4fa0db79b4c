/*
 * Decides which adapters count as physical candidates for automatic monitoring. The catalog also
 * uses IsVirtualByName to mark virtual rows, while IsEligible adds the up-state and
 * loopback/tunnel checks that ResolveAuto relies on.
 */
using System.Net.NetworkInformation;

namespace NetworkSpeedMonitor.Services;

public static class AdapterFilter
{
    /// <summary>
    /// Each entry is a substring matched case-insensitively anywhere in the name or description, so
    /// a short entry such as "virtual" matches any name containing it.
    /// </summary>
    private static readonly string[] ExcludedNames = { "virtual", "vEthernet", "Hyper-V", "WSL", "VPN", "TAP-", "WireGuard", "VirtualBox", "VMware", "Npcap" };

    public static bool IsVirtualByName(string? name, string? description) =>
        ExcludedNames.Any(n => (description?.Contains(n, StringComparison.OrdinalIgnoreCase) ?? false) ||
                               (name?.Contains(n, StringComparison.OrdinalIgnoreCase) ?? false));

    public static bool IsEligible(NetworkInterface ni)
    {
        try
        {
            // An exception while reading any adapter property makes the adapter ineligible.
            if (ni.OperationalStatus != OperationalStatus.Up) return false;
            var t = ni.NetworkInterfaceType;
            if (t == NetworkInterfaceType.Loopback || t == NetworkInterfaceType.Tunnel) return false;
            return !IsVirtualByName(ni.Name, ni.Description);
        }
        catch { return false; }
    }
}
