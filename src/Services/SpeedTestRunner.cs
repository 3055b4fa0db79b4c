/*
 * Runs one speed test end to end. It captures the network context first, lets BackendSelector pick
 * a backend from the configured preference and runs it, then stamps the network fields onto the
 * result. This also happens to the result built for cancellation. Backend progress is forwarded
 * synchronously through the Progress event, and unsigned-CLI warnings from Ookla backends are
 * re-raised with this runner as the sender.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services.Backends;
using NetworkSpeedMonitor.UI;

namespace NetworkSpeedMonitor.Services;

public sealed class SpeedTestRunner
{
    private readonly ILogger<SpeedTestRunner> _logger;
    private readonly IOptionsMonitor<MonitorSettings> _options;
    private readonly IReadOnlyCollection<ISpeedTestBackend> _backends;

    public event EventHandler? UnsignedCliWarning;

    public SpeedTestRunner(ILogger<SpeedTestRunner> logger,
                           IOptionsMonitor<MonitorSettings> options,
                           IEnumerable<ISpeedTestBackend> backends)
    {
        _logger = logger;
        _options = options;
        // The sequence is copied to a list once, so the selector and the loop below share the same
        // backend instances.
        _backends = backends.ToList();
        foreach (var ookla in _backends.OfType<OoklaBackend>())
            ookla.UnsignedCliWarning += (_, e) => UnsignedCliWarning?.Invoke(this, e);
    }

    public async Task<SpeedTestResult> RunAsync(CancellationToken ct = default, bool isManual = false)
    {
        // The context is captured before the test starts, so the result describes the network as
        // it was at the start.
        NetworkInfoSnapshot net = NetworkContext.Capture();
        SpeedTestResult result;
        try
        {
            (ISpeedTestBackend backend, bool fellBack, var avail) =
                await BackendSelector.SelectAsync(_options.CurrentValue.SpeedTestBackend, _backends, ct);

            // avail may be null, which is why the log reads its Kind with a null-conditional.
            if (fellBack)
                _logger.LogInformation("Ookla kullanılamıyor ({Kind}); Cloudflare altyapısı kullanılacak.", avail?.Kind);
            else
                _logger.LogInformation("Test altyapısı: {Backend}", backend.Name);

            result = await backend.RunAsync(ct, isManual, new SyncProgress(this));
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is turned into a result here; any other exception from selection
            // or the backend propagates to the caller.
            result = new SpeedTestResult
            {
                Timestamp = DateTime.UtcNow,
                IsManual = isManual,
                ErrorKind = SpeedTestErrorKind.Cancelled,
                ErrorMessage = S.RunCancelled
            };
        }
        // These fields are set on both the backend's result and the cancellation result.
        result.NetworkName = net.NetworkName;
        result.ConnectionType = net.ConnectionType;
        result.AdapterName = net.AdapterName;
        return result;
    }

    /// <summary>Doğrudan-senkron ilerleme köprüsü: bildirimi çağıran iş parçacığında iletir.</summary>
    private sealed class SyncProgress : IProgress<SpeedTestProgress>
    {
        private readonly SpeedTestRunner _owner;
        public SyncProgress(SpeedTestRunner owner) => _owner = owner;
        // Abonelerden patlayan istisna testi düşürmesin.
        public void Report(SpeedTestProgress value)
        {
            // The event is invoked on whichever thread calls Report, with no
            // synchronization-context posting, so UI subscribers must marshal to their own thread.
            try { _owner.Progress?.Invoke(_owner, value); }
            catch (Exception e) { _owner._logger.LogDebug(e, "Progress abonesi hata verdi"); }
        }
    }

    public event EventHandler<SpeedTestProgress>? Progress;
}
