namespace NetworkSpeedMonitor.Models;
using System;
/// <summary>
/// One throughput measurement: download and upload rate at a point in time,
/// with the adapter and network it was measured on.
/// </summary>
public readonly record struct ThroughputSample(
    DateTime Utc,
    double DownBytesPerSec,
    double UpBytesPerSec,
    string AdapterName,
    string NetworkName,
    bool AdapterFallback = false);
