using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace NetworkSpeedMonitor.Services.Backends;

public static class HostGuard
{
    private static readonly string[] BlockedSuffixes =
    {
        ".local", ".internal", ".lan", ".localhost",
        ".home.arpa", ".intranet", ".corp", ".private",
    };

    public static bool IsAllowedServerUri(Uri u)
    {
        if (u is null || !u.IsAbsoluteUri || u.Scheme != Uri.UriSchemeHttps) return false;
        if (u.Port != 443) return false;
        if (!string.IsNullOrEmpty(u.UserInfo)) return false;
        return IsAllowedHost(u.Host, u.HostNameType);
    }
    public static bool IsAllowedHost(string? host,
        UriHostNameType type = UriHostNameType.Dns)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        if (type == UriHostNameType.IPv4 || type == UriHostNameType.IPv6) return false;

        // A trailing dot is removed, so "example.com." and "example.com" are judged alike.
        var h = host.Trim().TrimEnd('.').ToLowerInvariant();

        // IP literals are refused so that every connection goes through the DNS name path and its
        // address filter.
        if (IPAddress.TryParse(h.Trim('[', ']'), out _)) return false;
        // Catches purely numeric hosts that are not standard literals, such as "10.1".
        if (h.Length == 0 || h.All(c => char.IsDigit(c) || c == '.')) return false; 

        // Single-label names like "router" are treated as local.
        if (h == "localhost" || !h.Contains('.')) return false; 
        foreach (var s in BlockedSuffixes)
            if (h.EndsWith(s, StringComparison.Ordinal)) return false;
        return true;
    }
    public static bool IsPublicAddress(IPAddress? ip)
    {
        if (ip is null) return false;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();

        if (IPAddress.IsLoopback(ip) ||
            ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any) || ip.Equals(IPAddress.None))
            return false;

        var b = ip.GetAddressBytes();
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            if (b[0] == 10) return false;                              
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false; 
            if (b[0] == 192 && b[1] == 168) return false;              
            if (b[0] == 169 && b[1] == 254) return false;              
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return false; 
            // 224 and above covers multicast, reserved space and broadcast.
            if (b[0] == 0 || b[0] >= 224) return false;                
            if (b[0] == 192 && b[1] == 0 && b[2] == 0) return false;   
            return true;
        }
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast) return false;
            // fc00::/7 is unique-local.
            if ((b[0] & 0xfe) == 0xfc) return false; 
            return true;
        }
        return false;
    }

    public static HttpClient CreateGuardedClient()
    => BackendHttp.CreateClient(h => h.ConnectCallback = ConnectGuardedAsync);

    private static async ValueTask<Stream> ConnectGuardedAsync(
        SocketsHttpConnectionContext ctx, CancellationToken ct)
    {

        var host = ctx.DnsEndPoint.Host;
        if (!IsAllowedHost(host)) 
            throw new HttpRequestException("Sunucu adı reddedildi: " + host);

        // Resolution happens here and only public addresses are kept. The socket then connects to
        // exactly this filtered set, so the check and the connection see the same addresses.
        var addrs = (await Dns.GetHostAddressesAsync(host, ct))
                    .Where(IsPublicAddress)
                    .ToArray();
        if (addrs.Length == 0)
            throw new HttpRequestException("Sunucu özel/yerel bir adrese çözümleniyor; reddedildi.");

        var sock = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try { await sock.ConnectAsync(addrs, ctx.DnsEndPoint.Port, ct); return new NetworkStream(sock, ownsSocket: true); }
        catch { sock.Dispose(); throw; } 
    }
}
