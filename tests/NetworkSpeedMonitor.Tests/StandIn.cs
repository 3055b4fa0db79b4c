using System.Net.Sockets;
using NetworkSpeedMonitor.Services.Backends;

namespace NetworkSpeedMonitor.Tests;

/// <summary>
/// The stand-in servers of stubs/SpeedServer (started by up.sh, as CI does) and test settings that keep a
/// run short.
/// </summary>
internal static class StandIn
{
    public static readonly TransferOptions Short = new()
    { LatencyProbes = 5, DownloadSeconds = 2, UploadSeconds = 2, WarmupSeconds = 0.5, StableMinSeconds = 1, UploadChunkBytes = 4 << 20 };

    /// <summary>Fails the test with a clear message when a stand-in host does not answer on 443.</summary>
    public static async Task RequireAsync()
    {
        foreach (var host in new[] { "speed.cloudflare.com", "librespeed.org", "librespeed-test.example.net" })
        {
            using var tcp = new TcpClient();
            var connect = tcp.ConnectAsync(host, 443);
            if (await Task.WhenAny(connect, Task.Delay(3000)) != connect || connect.IsFaulted)
                Assert.Fail($"The stand-in server is not running ({host}:443 does not answer). Start it first: stubs/SpeedServer/up.sh (as root; see README).");
        }
    }
}
