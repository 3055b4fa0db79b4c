/*
 * Contract for a named speed test backend: a cancellable availability check, and a cancellable run
 * that takes a manual flag and reports progress.
 */
namespace NetworkSpeedMonitor.Services.Backends;
using System;
using System.Threading;
using System.Threading.Tasks;
using NetworkSpeedMonitor.Models;
public interface ISpeedTestBackend
{
    string Name { get; }
    Task<BackendAvailability> CheckAsync(CancellationToken ct);
    Task<SpeedTestResult> RunAsync(CancellationToken ct, bool isManual, IProgress<SpeedTestProgress> progress);
}
