// Stand-in for the Windows Runtime API Windows.Networking.Connectivity.ConnectionProfile and the types it
// hands out, used because WinRT does not exist under Mono/Linux. One profile is one Linux network interface.
using System.Globalization;

namespace Windows.Networking.Connectivity;

public sealed class ConnectionProfile
{
    private readonly string _if;
    private (string? Connection, string? Metered)? _nm;

    internal ConnectionProfile(string interfaceName)
    {
        _if = interfaceName;
        NetworkAdapter = new NetworkAdapter(interfaceName);
    }

    /// <summary>NetworkManager's connection name when it manages the interface, else the interface name.</summary>
    public string ProfileName => Nm().Connection ?? _if;

    public bool IsWlanConnectionProfile => IsWireless(_if);

    public bool IsWwanConnectionProfile => IsWwan(_if);

    public WlanConnectionProfileDetails? WlanConnectionProfileDetails => IsWlanConnectionProfile ? new(_if) : null;

    public NetworkAdapter NetworkAdapter { get; }

    /// <summary>0-5 bars from the link quality in /proc/net/wireless (out of 70); null when not reported.</summary>
    public byte? GetSignalBars()
    {
        var line = LinuxNet.Lines("/proc/net/wireless").FirstOrDefault(l => l.TrimStart().StartsWith(_if + ":", StringComparison.Ordinal));
        // "wlan0: 0000   54.  -56.  -256 ...": status, then link quality.
        var f = line?.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (f is null || f.Length < 3
            || !double.TryParse(f[2].TrimEnd('.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var q)) return null;
        return (byte)Math.Round(Math.Max(0, Math.Min(q, 70)) / 70 * 5);
    }

    /// <summary>Unrestricted unless NetworkManager reports the device metered ("yes" or "yes (guessed)").</summary>
    public ConnectionCost GetConnectionCost()
        => new(Nm().Metered?.StartsWith("yes", StringComparison.Ordinal) == true ? NetworkCostType.Fixed : NetworkCostType.Unrestricted);

    public Task<IReadOnlyList<AttributedNetworkUsage>> GetAttributedNetworkUsageAsync(
        DateTimeOffset startTime, DateTimeOffset endTime, NetworkUsageStates states)
        => Task.Run(() => AttributedNetworkUsage.Read(_if));

    private (string? Connection, string? Metered) Nm()
    {
        if (_nm is { } known) return known;
        // Terse -g output: one value per line, ':' escaped as "\:".
        var lines = (LinuxNet.Run("nmcli", $"-t -g GENERAL.CONNECTION,GENERAL.METERED device show {_if}") ?? "")
            .Split('\n').Select(l => l.Trim().Replace("\\:", ":").Replace("\\\\", "\\")).ToArray();
        string? At(int i) => lines.Length > i && lines[i].Length > 0 ? lines[i] : null;
        _nm = (At(0), At(1));
        return _nm.Value;
    }

    /// <summary>/proc/net/wireless (this namespace), or the wireless / phy80211 folders of /sys/class/net/&lt;if&gt;.</summary>
    internal static bool IsWireless(string name)
        => LinuxNet.Lines("/proc/net/wireless").Any(l => l.TrimStart().StartsWith(name + ":", StringComparison.Ordinal))
           || (LinuxNet.SysfsIsOurs()
               && (Directory.Exists($"/sys/class/net/{name}/wireless") || Directory.Exists($"/sys/class/net/{name}/phy80211")));

    internal static bool IsWwan(string name)
        => LinuxNet.SysfsIsOurs() && LinuxNet.Lines($"/sys/class/net/{name}/uevent").Contains("DEVTYPE=wwan");
}

public sealed class NetworkAdapter
{
    internal NetworkAdapter(string interfaceName)
    {
        NetworkAdapterId = new AdapterId(interfaceName);
        // IANA ifType from the ARPHRD type (the value /sys/class/net/<if>/type shows).
        IanaInterfaceType = LinuxNet.Link(interfaceName)?.Type switch
        {
            1 when ConnectionProfile.IsWireless(interfaceName) => 71u, // ieee80211
            _ when ConnectionProfile.IsWwan(interfaceName) => 243u,    // wwanPP
            1 => 6u,                                                   // ethernetCsmacd
            LinuxNet.Loopback => 24u,                                  // softwareLoopback
            512 => 23u,                                                // ppp
            32 => 199u,                                                // infiniband
            768 or 769 or 776 or 778 or 823 or 65534 => 131u,          // tunnel (ipip, ip6tnl, sit, gre, ip6gre, tun)
            _ => 1u,                                                   // other
        };
    }

    /// <summary>WinRT gives a Guid; see <see cref="AdapterId"/> for why this is the interface name here.</summary>
    public AdapterId NetworkAdapterId { get; }

    public uint IanaInterfaceType { get; }
}

/// <summary>
/// The adapter's identity. Callers format it with ToString("B") and compare that with
/// System.Net.NetworkInformation.NetworkInterface.Id, which under Mono is the Linux interface name
/// ("eth0"); a Guid could never equal it, so every format gives the interface name.
/// </summary>
public readonly struct AdapterId
{
    private readonly string? _name;
    internal AdapterId(string name) => _name = name;
    public string ToString(string? format) => _name ?? "";
    public override string ToString() => _name ?? "";
}

public sealed class WlanConnectionProfileDetails
{
    private readonly string _if;
    internal WlanConnectionProfileDetails(string interfaceName) => _if = interfaceName;

    /// <summary>The "SSID:" line of `iw dev &lt;if&gt; link`; null when iw is missing or the link is down.</summary>
    public string? GetConnectedSsid()
        => (LinuxNet.Run("iw", $"dev {_if} link") ?? "").Split('\n').Select(l => l.Trim())
            .FirstOrDefault(l => l.StartsWith("SSID: ", StringComparison.Ordinal))?.Substring(6);
}

public sealed class ConnectionCost
{
    internal ConnectionCost(NetworkCostType type) => NetworkCostType = type;
    public NetworkCostType NetworkCostType { get; }
    /// <summary>Linux reports no roaming or data-limit state for the link: false.</summary>
    public bool Roaming => false;
    public bool OverDataLimit => false;
}

public enum NetworkCostType { Unknown, Unrestricted, Fixed, Variable }
