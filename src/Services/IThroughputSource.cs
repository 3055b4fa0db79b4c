/*
 * Publishes each throughput sample by event, and gives the latest sample, possibly null, and those
 * within a window.
 */
namespace NetworkSpeedMonitor.Services;
using System;
using System.Collections.Generic;
using NetworkSpeedMonitor.Models;
public interface IThroughputSource
{
    event EventHandler<ThroughputSample> SampleAvailable;
    ThroughputSample? Latest { get; }
    IReadOnlyList<ThroughputSample> Recent(TimeSpan window);
}
