/*
 * Captures the current internet connection's network name, connection type and adapter description
 * from the Windows connectivity profile. Each field is read in its own try block, so one failed
 * lookup leaves the others intact. A missing profile or any outer failure yields an all-null
 * snapshot.
 */
using System.Linq;
using System.Net.NetworkInformation;
using Windows.Networking.Connectivity;

namespace NetworkSpeedMonitor.Services;

public sealed record NetworkInfoSnapshot(string? NetworkName, string? ConnectionType, string? AdapterName);

/// <summary>Nombre de red, tipo y adaptador. Nunca lanza.</summary>
public static class NetworkContext
{
    public static NetworkInfoSnapshot Capture()
    {
        try
        {
            var profile = NetworkInformation.GetInternetConnectionProfile();
            if (profile == null) return new NetworkInfoSnapshot(null, null, null);

            string? name = null;
            string? type = null;
            string? adapter = null;

            try { name = profile.ProfileName; } catch { }

            try
            {
                if (profile.IsWlanConnectionProfile)
                {
                    type = "Wi-Fi";
                    var ssid = profile.WlanConnectionProfileDetails?.GetConnectedSsid();
                    // On Wi-Fi, a non-blank connected SSID replaces the profile name.
                    if (!string.IsNullOrWhiteSpace(ssid)) name = ssid;
                }
                else if (profile.IsWwanConnectionProfile)
                {
                    type = "Mobile";
                }
                else
                {
                    // IANA interface types 6 and 71 map to Ethernet and Wi-Fi, other values to
                    // "Other", and a missing adapter leaves the type null.
                    type = profile.NetworkAdapter?.IanaInterfaceType switch
                    {
                        null => null,
                        6 => "Ethernet",
                        71 => "Wi-Fi",
                        _ => "Other"
                    };
                }
            }
            catch { }

            try
            {
                // The braced "B" form of the adapter GUID is compared case-insensitively with
                // NetworkInterface ids to find the adapter's description.
                var id = profile.NetworkAdapter?.NetworkAdapterId.ToString("B");
                if (id != null)
                {
                    adapter = NetworkInterface.GetAllNetworkInterfaces()
                        .FirstOrDefault(n => string.Equals(n.Id, id, StringComparison.OrdinalIgnoreCase))
                        ?.Description;
                }
            }
            catch { }

            return new NetworkInfoSnapshot(Trunc(name), Trunc(type), Trunc(adapter));
        }
        catch
        {
            return new NetworkInfoSnapshot(null, null, null);
        }
    }

    /// <summary>
    /// Blank values become null, and longer ones keep their first 128 characters, so a
    /// 200-character name is stored as 128.
    /// </summary>
    private static string? Trunc(string? s) => string.IsNullOrWhiteSpace(s) ? null : (s.Length > 128 ? s[..128] : s);
}
