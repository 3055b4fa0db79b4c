// Stand-in for the Windows Runtime API Windows.Networking.Connectivity.AttributedNetworkUsage and
// NetworkUsageStates, used because WinRT does not exist under Mono/Linux. Linux keeps no per-application
// history, so usage is what `ss -tinpH` reports for the TCP sockets open now on the profile's interface.
using System.Net;
using System.Text.RegularExpressions;
using NetInterface = System.Net.NetworkInformation.NetworkInterface;

namespace Windows.Networking.Connectivity;

public sealed class AttributedNetworkUsage
{
    // string? like the tuple the caller builds from them (AppUsageService.Merge), so it compiles without CS8620.
    public string? AttributionId { get; private set; } = "";
    public string? AttributionName { get; private set; } = "";
    public ulong BytesReceived { get; private set; }
    public ulong BytesSent { get; private set; }

    private static readonly Regex Owner = new(@"users:\(\(""([^""]*)"",pid=(\d+)");
    private static readonly Regex Received = new(@"\bbytes_received:(\d+)");
    private static readonly Regex Sent = new(@"\bbytes_sent:(\d+)");

    /// <summary>
    /// Bytes of each open TCP socket since it opened (bytes_received, bytes_sent), summed per process (the
    /// first owner ss names). Sockets whose local address is not on the interface, or with no known owner,
    /// are left out. Empty when ss is missing.
    /// </summary>
    internal static IReadOnlyList<AttributedNetworkUsage> Read(string interfaceName)
    {
        var local = LocalAddresses(interfaceName);
        var byPid = new Dictionary<int, AttributedNetworkUsage>();
        AttributedNetworkUsage? current = null;
        foreach (var line in (LinuxNet.Run("ss", "-tinpH") ?? "").Split('\n'))
        {
            if (line.Length == 0) continue;
            if (!char.IsWhiteSpace(line[0]))
            {
                // "ESTAB 0 0 10.0.2.15:41456 1.2.3.4:443 users:(("curl",pid=12609,fd=3))"
                current = null;
                var f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                var m = Owner.Match(line);
                if (f.Length < 5 || !m.Success || !local.Contains(Host(f[3]))) continue;
                var pid = int.Parse(m.Groups[2].Value);
                if (!byPid.TryGetValue(pid, out current))
                    byPid[pid] = current = new AttributedNetworkUsage { AttributionName = m.Groups[1].Value, AttributionId = ExePath(pid) };
            }
            else if (current is not null)
            {
                current.BytesReceived += Number(Received.Match(line));
                current.BytesSent += Number(Sent.Match(line));
            }
        }
        return byPid.Values.ToList();
    }

    private static ulong Number(Match m) => m.Success && ulong.TryParse(m.Groups[1].Value, out var n) ? n : 0;

    /// <summary>"[::ffff:10.0.2.15]:443" or "10.0.2.15%eth0:443" → "10.0.2.15".</summary>
    private static string Host(string endpoint)
    {
        var host = endpoint.Substring(0, Math.Max(0, endpoint.LastIndexOf(':'))).Trim('[', ']');
        var pct = host.IndexOf('%');
        if (pct >= 0) host = host.Substring(0, pct);
        return IPAddress.TryParse(host, out var ip) ? Normal(ip) : host;
    }

    private static string Normal(IPAddress ip) => (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString().Split('%')[0];

    private static HashSet<string> LocalAddresses(string interfaceName)
    {
        try
        {
            return new HashSet<string>(NetInterface.GetAllNetworkInterfaces().Where(n => n.Name == interfaceName)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => Normal(a.Address)));
        }
        catch { return new HashSet<string>(); }
    }

    /// <summary>The program's path as started (argv[0]), else the pid.</summary>
    private static string ExePath(int pid)
    {
        var argv0 = LinuxNet.Read($"/proc/{pid}/cmdline")?.Split('\0')[0];
        return string.IsNullOrEmpty(argv0) ? pid.ToString() : argv0!;
    }
}

public struct NetworkUsageStates
{
    public TriStates Roaming { get; set; }
    public TriStates Shared { get; set; }
}

public enum TriStates { DoNotCare, No, Yes }
