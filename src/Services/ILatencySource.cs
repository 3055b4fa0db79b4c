/*
 * Latest internet and gateway latencies, either possibly null, plus an update event.
 */
namespace NetworkSpeedMonitor.Services;
using System;
public interface ILatencySource
{
    double? LatestInternetLatencyMs { get; }
    double? LatestGatewayLatencyMs { get; }
    event EventHandler LatencyUpdated;
}
