using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using Windows.Networking.Connectivity;

namespace NetworkSpeedMonitor.Services;

// Measures whether the machine has internet connectivity:
// adapter gateway reachability, a direct internet reachability stack (the setting's addresses,
// 1.1.1.1 and 8.8.8.8 by default, a captive-portal-style HTTP check against the Microsoft endpoint)
// and DNS resolution. No speed test.
public sealed class ConnectivityProbe
{
    private const string TestHost = "www.msftconnecttest.com"; //-- A highly available Microsoft connectivity check endpoint.
    private const string TestUrl = "http://www.msftconnecttest.com/connecttest.txt"; //-- Canonical captive-portal canary URL; known success body text below.
    private const string TestBody = "Microsoft Connect Test";
    private const int PingTimeoutMs = 2000;

    /// <summary>
    /// Redirects are not followed, so a portal's 3xx answer fails IsSuccessStatusCode and counts as
    /// "no" instead of landing on the portal page. One static client is shared by every probe.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(3)
    };

    /// <param name="addresses">MonitorSettings.InternetProbeAddresses: IP addresses, comma-separated.</param>
    public async Task<ProbeResult> ProbeAsync(string addresses, CancellationToken ct)
    {
        try
        {
            var gateway = FindGateway();

            (bool Reachable, double? LatencyMs) gw;
            if (gateway is null)
            {
                //-- No gateway at all (hotspot, some VPNs): the gateway check is skipped
                //-- and counted as reachable.
                gw = (true, null);
            }
            else
            {
                gw = await PingAsync(gateway, ct);
            }

            //-- 1.1.1.1 -> 8.8.8.8 -> msftconnecttest: any one of these answering is enough
            //-- to call the internet reachable.
            //-- DNS resolution is a signal distinct from socket reachability.
            var internet = CheckInternetAsync(addresses, ct);
            // Started before the internet chain is awaited, so the DNS lookup runs alongside the
            // pings instead of after them.
            var dnsTask = CheckDnsAsync(ct);
            var (reachable, latencyMs) = await internet;
            var dns = await dnsTask;
            // The first flag is true when either the gateway or the internet check answered. A
            // network with no gateway therefore always sets it.
            return new ProbeResult(gw.Reachable || reachable, reachable, dns, latencyMs, gw.LatencyMs);
        }
        catch
        {
            // The catch-all also takes the cancellation that PingAsync rethrows, so a cancelled
            // probe returns all-false rather than throwing.
            return new ProbeResult(false, false, false, null, null);
        }
    }

    //-- ICMP echo to a single host, with a 2 s timeout. Returns (false, null) on any
    //-- non-success status (timeout, unreachable, TTL expired) or an exception other
    //-- than cancellation; the caller treats that as "no" and tries the next host.
    private static async Task<(bool Reachable, double? LatencyMs)> PingAsync(IPAddress ip, CancellationToken ct)
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(ip, PingTimeoutMs).WaitAsync(ct);
            return reply.Status == IPStatus.Success
                ? (true, (double)reply.RoundtripTime)
                : (false, null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return (false, null);
        }
    }

    private static async Task<(bool Reachable, double? LatencyMs)> CheckInternetAsync(string addresses, CancellationToken ct)
    {
        var hosts = addresses.Split(',');
        // The first address (1.1.1.1 by default): an ICMP echo that gets through is proof of general
        // internet reachability on this link -- a captive portal blocking outbound traffic at the route
        // level would never answer it. It only implies "socket works", not "DNS works" -- DNS is checked
        // separately in ProbeAsync (CheckDnsAsync).
        var icmp = await PingAsync(IPAddress.Parse(hosts[0].Trim()), ct);
        if (icmp.Reachable)
        {
            return icmp;
        }

        // The others (8.8.8.8 by default): same idea, independent of Cloudflare -- some networks allow
        // one and not the other, so checking both before giving up avoids a false "offline".
        foreach (var host in hosts.Skip(1))
        {
            var (answered, _) = await PingAsync(IPAddress.Parse(host.Trim()), ct);
            if (answered)
            {
                return (true, null);
            }
        }

        // Direct HTTP GET against a known captive-portal canary URL -- the fallback for networks
        // that block ICMP outright but still allow HTTP. Any proxy/DNS/network failure simply
        // returns (false, null).
        try
        {
            // Timed from before the request to after the body read, so the reported latency
            // includes reading up to 1 KB.
            var sw = Stopwatch.StartNew();
            using var resp = await Http.GetAsync(TestUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode)
            {
                return (false, null);
            }

            //-- A captive portal hijacking this URL usually serves a redirect or a large HTML page,
            //-- not the known small body; refuse to call that a success without reading it.
            if ((resp.Content.Headers.ContentLength ?? 0) > 1024)
            {
                return (false, null);
            }

            using var stream = await resp.Content.ReadAsStreamAsync(); // net48: no token overload, no IAsyncDisposable
            using var reader = new StreamReader(stream);
            var buf = new char[1024];
            int read = 0, n;
            // Stops after 1024 chars or at end of stream. TestBody must appear within the first
            // 1024 characters to count.
            while (read < buf.Length && (n = await reader.ReadAsync(buf, read, buf.Length - read).WaitAsync(ct)) > 0)
            {
                read += n;
            }
            var body = new string(buf, 0, read);
            return body.Contains(TestBody, StringComparison.Ordinal)
                ? (true, (double)sw.ElapsedMilliseconds)
                : (false, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Rethrow only when the caller cancelled. The HttpClient timeout also raises
            // OperationCanceledException, but ct is not set then, so it falls through to the
            // catch-all.
            throw;
        }
        catch
        {
            //-- Includes the 3 s HttpClient timeout: folded into the same "no" as any other failure mode.
            return (false, null);
        }
    }

    private static async Task<bool> CheckDnsAsync(CancellationToken ct)
    {
        try
        {
            // Past 3 s, WaitAsync throws TimeoutException, which is caught below as false. Only ct
            // cancellation propagates.
            var addrs = await Dns.GetHostAddressesAsync(TestHost).WaitAsync(TimeSpan.FromSeconds(3.0), ct);
            return addrs.Length > 0;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    //-- Prefer the gateway of the interface Windows currently considers the default internet
    //-- route (GetInternetConnectionProfile().NetworkAdapter.NetworkAdapterId); fall back to the
    //-- first operational interface with an IPv4 gateway if that lookup hasn't resolved
    //-- (e.g. during an interface transition before Windows republishes the profile).
    private static IPAddress? FindGateway()
    {
        try
        {
            string? defaultAdapterId = null;
            try
            {
                // The "B" format gives the braced GUID, which is compared case-insensitively with
                // nic.Id below.
                defaultAdapterId = NetworkInformation.GetInternetConnectionProfile()?.NetworkAdapter?.NetworkAdapterId.ToString("B");
            }
            catch
            {
                //-- No default route published yet / API unavailable: fall through to the enumeration below.
            }

            IPAddress? first = null;
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                {
                    continue;
                }

                var gw = nic.GetIPProperties().GatewayAddresses
                    .Select(g => g.Address)
                    .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
                if (gw is null)
                {
                    continue;
                }

                if (defaultAdapterId is not null && string.Equals(nic.Id, defaultAdapterId, StringComparison.OrdinalIgnoreCase))
                {
                    return gw; //-- exact match to the adapter Windows says is the default route
                }

                // Keeps the first qualifying gateway in enumeration order. It is returned only
                // when no adapter matched the default profile.
                first ??= gw;
            }

            return first;
        }
        catch
        {
            return null;
        }
    }

    //-- true when at least one non-loopback, non-tunnel, Up adapter has an IPv4 address
    //-- that is not link-local -- independent of whether that adapter actually has connectivity.
    public static bool HasActiveAdapter()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Any(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    && n.GetIPProperties().UnicastAddresses
                        .Any(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                            && !a.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal)));
        }
        catch
        {
            return false;
        }
    }
}
