/*
 * Checks HostGuard's two layers. IsAllowedServerUri judges a URL by its scheme, port, host form
 * and user info before any request. The guarded client also checks the resolved address when it
 * connects. IsPublicAddress is tested at the edges of private, local and special IPv4 and IPv6
 * ranges. LibreSpeedServer.ParseList is shown to drop list entries that break the URL rules, and a
 * redirect is shown to come back as a response instead of being followed.
 */
using System.Net;
using System.Net.Sockets;
using NetworkSpeedMonitor.Services.Backends;

namespace NetworkSpeedMonitor.Tests;

/// <summary>HostGuard's rules: by name and URL, and at connect time on Mono (after the name was resolved).</summary>
public class HostGuardTests
{
    /// <summary>A refused connect: every address was turned down (Mono reports ConnectFailure).</summary>
    private static async Task AssertRefused(HttpClient http, string url)
    {
        // Both the HttpRequestException and an inner WebException with ConnectFailure are
        // required, so a TLS or HTTP error would not pass as a refusal.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync(url));
        Assert.Equal(WebExceptionStatus.ConnectFailure, Assert.IsType<WebException>(ex.InnerException).Status);
    }

    [Fact]
    public async Task AtConnect_ALoopbackAddressBehindAnAllowedName_IsRefused()
    {
        await StandIn.RequireAsync();
        const string url = "https://speed.cloudflare.com/__down?bytes=0"; // /etc/hosts: 127.0.0.1, the stand-in answers there
        // The name passes the URL check and the unguarded shared client gets 200, so only the
        // connect-time check of the resolved loopback address can refuse it.
        Assert.True(HostGuard.IsAllowedServerUri(new Uri(url)));
        using (var open = await BackendHttp.Shared.GetAsync(url)) Assert.Equal(HttpStatusCode.OK, open.StatusCode);
        using var guarded = HostGuard.CreateGuardedClient();
        await AssertRefused(guarded, url);
        // The same client reaches a public address (203.0.113.2, the stand-in's own namespace).
        using var ok = await guarded.GetAsync("https://librespeed-test.example.net/empty.php");
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
    }

    [Fact]
    public async Task AtConnect_AnIpLiteral_IsRefusedEvenWhenPublic()
    {
        await StandIn.RequireAsync();
        // An IP literal fails the URL rules whatever the address. The request below shows the
        // connect-time layer refuses it too.
        Assert.False(HostGuard.IsAllowedServerUri(new Uri("https://203.0.113.2/empty.php")));
        // The stand-in listens there; without the guard the request would get as far as TLS.
        using var guarded = HostGuard.CreateGuardedClient();
        await AssertRefused(guarded, "https://203.0.113.2/empty.php");
    }

    [Theory]
    [InlineData("127.0.0.1"), InlineData("::1"), InlineData("10.1.2.3"), InlineData("172.16.0.1"), InlineData("172.31.255.255"),
     InlineData("192.168.1.1"), InlineData("169.254.1.1"), InlineData("100.64.0.1"), InlineData("0.0.0.0"), InlineData("224.0.0.1"),
     InlineData("255.255.255.255"), InlineData("192.0.0.8"), InlineData("fe80::1"), InlineData("fc00::1"), InlineData("fd12::1"),
     InlineData("::ffff:192.168.1.1")]
    public void LoopbackPrivateAndLocalAddresses_AreNotPublic(string ip) => Assert.False(HostGuard.IsPublicAddress(IPAddress.Parse(ip)));

    [Theory]
    [InlineData("203.0.113.2"), InlineData("172.32.0.1"), InlineData("100.128.0.1"), InlineData("2001:db8::1"), InlineData("::ffff:203.0.113.2")]
    public void OtherAddresses_ArePublic(string ip) => Assert.True(HostGuard.IsPublicAddress(IPAddress.Parse(ip)));

    [Theory]
    [InlineData("http://speed.example.net/"), InlineData("https://speed.example.net:8443/"), InlineData("https://127.0.0.1/"),
     InlineData("https://[::1]/"), InlineData("https://10.1/"), InlineData("https://router/"), InlineData("https://localhost/"),
     InlineData("https://nas.local/"), InlineData("https://box.home.arpa./"), InlineData("https://user@speed.example.net/")]
    public void RefusedUris(string url) => Assert.False(HostGuard.IsAllowedServerUri(new Uri(url)));

    [Theory]
    [InlineData("https://speed.example.net/"), InlineData("https://speed.example.net:443/backend/")]
    public void AllowedUris(string url) => Assert.True(HostGuard.IsAllowedServerUri(new Uri(url)));

    [Fact]
    public void ParseList_KeepsOnlyServersThatFollowTheRules()
    {
        // The raw string uses $$, so single braces stay literal JSON and {{server}} is
        // interpolated. Every entry reuses the server as its name and has relative paths, except
        // that dl can replace the download URL.
        static string Entry(string server, string dl = "garbage.php") =>
            $$"""{"name":"{{server}}","server":"{{server}}","dlURL":"{{dl}}","ulURL":"empty.php","pingURL":"empty.php","getIpURL":"getIP.php"}""";
        var json = "[" + string.Join(",", Entry("//ok.example.net/backend"), Entry("http://plain.example.net/"), Entry("https://port.example.net:8443/"),
            Entry("https://203.0.113.9/"), Entry("https://nas.local/"), Entry("https://moved.example.net/", "https://other.example.com/garbage.php")) + "]";
        // Only the protocol-relative entry survives: it becomes https and its relative paths are
        // joined under backend/. The others are dropped for http, port 8443, an IP literal, a
        // .local name and a download URL on another host.
        var s = Assert.Single(LibreSpeedServer.ParseList(json));
        Assert.Equal("https://ok.example.net/backend/garbage.php", s.DownloadUrl.AbsoluteUri);
        Assert.Equal("https://ok.example.net/backend/getIP.php", s.GetIpUrl!.AbsoluteUri);
    }

    [Fact]
    public async Task ARedirectToAnotherHost_IsNotFollowed()
    {
        // Binding to port 0 lets the system pick a free port, which is then released for
        // HttpListener to take.
        var free = new TcpListener(IPAddress.Loopback, 0); free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        int requests = 0;
        // Every request is counted and answered with a redirect to another host.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var c = await server.GetContextAsync();
                Interlocked.Increment(ref requests);
                c.Response.Redirect("https://librespeed-test.example.net/empty.php");
                c.Response.Close();
            }
        });
        // The guarded client's own pipeline, with an address check that lets loopback through (the real one
        // would refuse this listener before any redirect could be seen).
        using var http = BackendHttp.CreateClient((_, _, _) => null);
        using var resp = await http.GetAsync($"http://127.0.0.1:{port}/garbage.php");
        // The 302 comes back as the response itself. EnsureOk turns it into an
        // HttpRequestException with the status in Data, and the listener saw exactly one request.
        Assert.Equal(HttpStatusCode.Redirect, resp.StatusCode);
        var ex = Assert.Throws<HttpRequestException>(() => BackendHttp.EnsureOk(resp));
        Assert.Equal(HttpStatusCode.Redirect, ex.Data["StatusCode"]);
        Assert.Equal(1, requests);
    }
}
