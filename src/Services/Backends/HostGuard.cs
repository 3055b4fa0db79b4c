/*
 * Decides which speed-test servers the app may contact and refuses connections to non-public
 * addresses. IsAllowedServerUri accepts only absolute HTTPS URIs on port 443 without user info
 * whose host passes IsAllowedHost, which rejects IP literals, numeric names, single-label names,
 * localhost and internal-looking suffixes. IsPublicAddress classifies resolved addresses.
 * CreateGuardedClient combines both checks in a connect-time hook, so an allowed name that
 * resolves to a private or local address is still refused.
 */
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
        // An explicit port other than 443 fails, while a URI with no port gets the HTTPS default
        // 443 and passes.
        if (u.Port != 443) return false;
        if (!string.IsNullOrEmpty(u.UserInfo)) return false;
        return IsAllowedHost(u.Host, u.HostNameType);
    }
    public static bool IsAllowedHost(string? host,
        UriHostNameType type = UriHostNameType.Dns)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        if (type == UriHostNameType.IPv4 || type == UriHostNameType.IPv6) return false;

        // Whitespace, a trailing dot and case are normalized first, so "Example.COM." is checked
        // as "example.com".
        var h = host.Trim().TrimEnd('.').ToLowerInvariant();

        // Brackets are removed so "[::1]" passed with the default Dns type is still caught as an
        // IP literal.
        if (IPAddress.TryParse(h.Trim('[', ']'), out _)) return false;
        if (h.Length == 0 || h.All(c => char.IsDigit(c) || c == '.')) return false; 

        // Single-label names are rejected along with localhost.
        if (h == "localhost" || !h.Contains('.')) return false; 
        // Each suffix starts with a dot, so "host.lan" is blocked while "host.mylan" is not.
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
            // A first byte of 0 or any value from 224 up is rejected.
            if (b[0] == 0 || b[0] >= 224) return false;                
            if (b[0] == 192 && b[1] == 0 && b[2] == 0) return false;   
            return true;
        }
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast) return false;
            // Masking with 0xfe matches first bytes 0xfc and 0xfd, so fd00::1 is rejected.
            if ((b[0] & 0xfe) == 0xfc) return false; 
            return true;
        }
        // Address families other than IPv4 and IPv6 are never public.
        return false;
    }

    public static HttpClient CreateGuardedClient()
    => BackendHttp.CreateClient(ConnectGuarded);

    // net48/Mono have no ConnectCallback. HttpWebRequest resolves the host itself and calls this with
    // each resolved address just before connecting to it; a throw skips that address, so the socket
    // only ever connects to a public address of an allowed host (checked at connect time, after DNS).
    private static IPEndPoint? ConnectGuarded(ServicePoint sp, IPEndPoint remote, int retryCount)
    {
        // The host name is checked again at connect time, with the same rules as IsAllowedHost.
        if (!IsAllowedHost(sp.Address.Host))
            throw new HttpRequestException("Sunucu adı reddedildi: " + sp.Address.Host);
        if (!IsPublicAddress(remote.Address))
            throw new HttpRequestException("Sunucu özel/yerel bir adrese çözümleniyor; reddedildi.");
        return null; // yerel adres seçilmez: işletim sistemi seçer
    }
}
