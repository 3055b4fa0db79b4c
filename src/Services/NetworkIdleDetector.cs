using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace NetworkSpeedMonitor.Services
{
    public static class NetworkIdleDetector
    {
        // GetLastInputInfo tells how long the user has been idle (to judge "nobody is using the network").
        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }

        private static TimeSpan GetUserIdleTime()
        {
            var lii = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            // If the call fails, idle time counts as zero, so only the strict threshold applies.
            if (!GetLastInputInfo(ref lii)) return TimeSpan.Zero;
            // Subtracting as int and reading the result as uint survives the 32-bit tick wrap:
            // TickCount 200 with dwTime 4294967000 gives 496 ms.
            return TimeSpan.FromMilliseconds((uint)(Environment.TickCount - (int)lii.dwTime));
        }

        private static bool IsEligible(NetworkInterface ni)
        {
            return AdapterFilter.IsEligible(ni);
        }

        /// <summary>
        /// Combined upload+download Mbps across all eligible adapters (both directions, so an upload-heavy
        /// transfer also defers a test). Null if it can't be measured (treated conservatively as busy).
        /// </summary>
        public static async Task<double?> MeasureNetworkMbpsAsync()
        {
            try
            {
                var adapters = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(IsEligible).ToList();
                if (adapters.Count == 0) return null;

                // Take one reading of the byte counters.
                var before = new Dictionary<string, long>();
                foreach (var a in adapters)
                {
                    try
                    {
                        var s = a.GetIPv4Statistics();
                        before[a.Id] = s.BytesReceived + s.BytesSent;
                    }
                    catch { }
                }

                await Task.Delay(1000);

                long deltaTotal = 0;
                foreach (var a in adapters)
                {
                    try
                    {
                        var s = a.GetIPv4Statistics();
                        long after = s.BytesReceived + s.BytesSent;
                        // Clamping at zero ignores counter resets. Adapters whose first read
                        // failed add nothing.
                        if (before.TryGetValue(a.Id, out var b0)) deltaTotal += Math.Max(0, after - b0);
                    }
                    catch { }
                }
                // The one-second delay makes the delta roughly bytes per second, so 1,250,000
                // bytes gives 10 Mbps.
                return deltaTotal * 8.0 / 1_000_000.0; // up and down counted together, in Mbps (total IPv4 throughput)
            }
            catch { return null; }
        }

        /// <summary>Returns (canRun, currentMbps). Conservative: if measurement fails or usage is high → defer.</summary>
        public static async Task<(bool canRun, double currentMbps)> CanRunTestAsync(double quietThresholdMbps = 5.0, int idleThresholdMinutes = 5)
        {
            var measured = await MeasureNetworkMbpsAsync();
            if (measured is null) return (false, 0); // can't measure -> be conservative, defer
            double mbps = measured.Value;
            var idle = GetUserIdleTime();

            if (mbps <= quietThresholdMbps) return (true, mbps);
            // An idle user relaxes the limit fivefold. With the defaults, up to 25 Mbps of
            // background traffic is allowed once input has stopped for 5 minutes.
            if (idle.TotalMinutes >= idleThresholdMinutes && mbps <= quietThresholdMbps * 5) return (true, mbps); // user idle but background traffic

            return (false, mbps);
        }
    }
}
