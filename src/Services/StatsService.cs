/*
 * Holds the immutable result records for speed statistics, daily averages and outage totals.
 */
using System;

namespace NetworkSpeedMonitor.Services
{
    public sealed record SpeedStats(
        int Count,
        double Mean, double Min, double Max,
        double P10, double P50, double P90,
        double PctOfContract,
        double ShareAtLeast100, double ShareAtLeast70, double ShareBelow70, double ShareBelow50);

    public sealed record DailyPoint(DateOnly Day, double MeanDownloadMbps, int Count);

    public sealed record OutageSummary(int Count, double TotalMinutes, double LongestMinutes, double GatewayMinutes, double InternetMinutes, double DnsMinutes, int GatewayCount, int InternetCount, int DnsCount)
    {
        /// <summary>
        /// Gateway minutes are left out, so 10 internet plus 3 DNS minutes gives 13.
        /// </summary>
        public double IspAttributableMinutes => InternetMinutes + DnsMinutes;
    }
}
