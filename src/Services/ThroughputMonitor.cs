using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Win32;

namespace NetworkSpeedMonitor.Services;

/// <summary>
/// Samples the selected connection once per second and keeps a ring buffer of 3600 points
/// (~1 h). Interface byte counters only ever increase while an adapter is up, so the delta
/// between two snapshots is the traffic in that interval.
///
/// <para>Adapter selection re-runs only on a timer, a settings change, or when an address
/// change, availability change or power event asks it to.</para>
/// </summary>
public sealed class ThroughputMonitor : BackgroundService, IThroughputSource
{
    /// <summary>
    /// At one sample per second this holds one hour; older samples are overwritten.
    /// </summary>
    private const int Capacity = 3600;

    /// <summary>The network name is re-resolved this often even without an adapter change.</summary>
    private static readonly TimeSpan NameRefresh = TimeSpan.FromSeconds(30);

    /// <summary>Adapter selection re-runs this often.</summary>
    private static readonly TimeSpan AdapterRefresh = TimeSpan.FromSeconds(15);

    private readonly ILogger<ThroughputMonitor> _logger;
    private readonly TimeProvider _time;
    private readonly IOptionsMonitor<Models.MonitorSettings> _options;
    private readonly IDisposable? _optionsSub;
    private readonly ThroughputCalculator _calc = new();
    private readonly Models.ThroughputSample[] _ring = new Models.ThroughputSample[Capacity];
    private readonly object _lock = new();

    // Set from OS callbacks to force a selection re-run without waiting out the timer.
    private volatile bool _adapterDirty = true;
    private volatile bool _resetPending;

    // Set while the machine is suspended.
    private volatile bool _suspended;
    /// <summary>
    /// _head is the next slot to write and _count the number filled, capped at Capacity; both are
    /// touched only under _lock.
    /// </summary>
    private int _head,
        _count;

    // Monitor-thread state.
    private MonitorAdapter? _adapter;
    private volatile bool _fallback;
    private DateTimeOffset _adapterAt;
    private string? _networkName;
    private DateTimeOffset _nameAt;
    private string? _nameForAdapter; // adapter key the cached network name was resolved for

    // Log the "selected adapter gone → fell back to auto" condition once per distinct id, so an
    // adapter that stays unplugged doesn't spam the log every selection refresh.
    private string? _loggedMissingId;

    public ThroughputMonitor(
        ILogger<ThroughputMonitor> logger,
        TimeProvider time,
        IOptionsMonitor<Models.MonitorSettings> options
    )
    {
        _logger = logger;
        _time = time;
        _options = options;
        // Settings are mutable at runtime. Re-resolve the adapter on the next tick instead of
        // waiting out the 15 s re-selection window; this callback only flips flags.
        _optionsSub = options.OnChange(_ =>
        {
            // The reset drops the calculator baseline even when the same adapter is picked again,
            // so sampling restarts from a fresh snapshot.
            _adapterDirty = true;
            _resetPending = true;
        });
    }

    /// <summary>Fired (on the monitor thread) for every new sample the UI should draw.</summary>
    public event EventHandler<Models.ThroughputSample>? SampleAvailable;

    /// <summary>The most recent sample, or null before the first one is captured.</summary>
    public Models.ThroughputSample? Latest
    {
        get
        {
            // The newest sample sits one slot before _head; adding Capacity keeps the index
            // non-negative, so _head 0 maps to slot 3599.
            lock (_lock)
                return _count == 0 ? null : _ring[(_head - 1 + Capacity) % Capacity];
        }
    }

    /// <summary>
    /// Samples no older than <paramref name="window"/>, oldest first.
    /// </summary>
    public IReadOnlyList<Models.ThroughputSample> Recent(TimeSpan window)
    {
        var cutoff = _time.GetUtcNow().UtcDateTime - window;
        var result = new List<Models.ThroughputSample>();
        lock (_lock)
        {
            // The oldest slot is _count positions behind _head. Once the buffer is full this
            // equals _head itself, e.g. _head 5 and _count 3600 start at slot 5.
            var start = (_head - _count + Capacity) % Capacity;
            for (var i = 0; i < _count; i++)
            {
                var sample = _ring[(start + i) % Capacity];
                if (sample.Utc >= cutoff)
                    result.Add(sample);
            }
        }
        return result;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // If subscribing fails, sampling still runs; re-selection then relies only on the 15 s
            // timer, settings changes and read failures.
            SystemEvents.PowerModeChanged += OnPowerMode;
            NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailability;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Güç/ağ olayları bağlanamadı");
        }

        try
        {
            // Yield before any work: the generic host starts hosted services sequentially,
            // so an inline tick here would delay every service started after this one.
            await Task.Yield();

            // PeriodicTimer measures each period from the previous tick's deadline rather than
            // re-sleeping the full second after the sampling work.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                try
                {
                    // A failing tick is logged and skipped so one bad read never stops sampling.
                    Tick();
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Hız örneği alınamadı");
                }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            try
            {
                // These are static events; unsubscribing keeps them from holding this instance and
                // calling into it after shutdown.
                SystemEvents.PowerModeChanged -= OnPowerMode;
                NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
                NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailability;
            }
            catch { }
        }
    }

    private void OnPowerMode(object? s, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Suspend)
        {
            _suspended = true;
        }
        else if (e.Mode == PowerModes.Resume)
        {
            // _suspended is cleared last, so the tick that resumes sampling already finds the
            // baseline dropped and re-selection requested.
            _calc.Reset();
            _adapterDirty = true;
            _suspended = false;
        }
    }

    private void OnNetworkChanged(object? s, EventArgs e) => _adapterDirty = true;

    private void OnNetworkAvailability(object? s, NetworkAvailabilityEventArgs e) =>
        _adapterDirty = true;

    private void Tick()
    {
        if (_suspended)
            return;
        if (_resetPending)
        {
            // Clearing the flag before the reset means a settings change arriving meanwhile sets
            // it again and is handled on the next tick.
            _resetPending = false;
            _calc.Reset();
        }

        var now = _time.GetUtcNow();
        if (_adapter is null || _adapterDirty || now - _adapterAt > AdapterRefresh)
        {
            _adapter = SelectAdapter();
            _adapterAt = now;
            _adapterDirty = false;
        }

        var adapter = _adapter;
        if (adapter is null)
        {
            // Nothing usable right now (Wi-Fi off, cable unplugged): don't let the gap glitch
            // the first delta back.
            _calc.Reset();
            return;
        }

        if (!TryReadOctets(adapter.IfIndex, out var rx, out var tx))
        {
            // The cached index no longer resolves to a row — the interface went away.
            // Reselect and start over.
            _adapterDirty = true;
            _calc.Reset();
            return;
        }

        // A null result stores no sample and raises no event, so after any reset or adapter switch
        // the history has at least a one-second gap.
        var delta = _calc.Next(adapter.Key, rx, tx, now);
        if (delta is null)
            return; // first observation on this adapter or after a reset, nothing to draw yet

        // The network name is resolved only for a new adapter or on the timer, never per sample.
        if (_nameForAdapter != adapter.Key || now - _nameAt > NameRefresh)
        {
            try
            {
                // While a fixed NIC other than the automatically chosen one is targeted, the
                // network name of the automatic path doesn't apply to it.
                var targetsFixedNic =
                    !_fallback
                    && !string.IsNullOrWhiteSpace(_options.CurrentValue.MonitoredAdapterId)
                    && !string.Equals(
                        AdapterCatalog.ResolveAutoAdapterId(),
                        adapter.Key,
                        StringComparison.OrdinalIgnoreCase
                    );
                // Null here means the sample carries no network name rather than one belonging to
                // another path.
                _networkName = targetsFixedNic
                    ? null
                    : NetworkContext.Capture().NetworkName;
            }
            catch
            {
                _networkName = null;
            }
            // Cached against the adapter so a selection change re-resolves even when the
            // 30 s interval has not yet elapsed.
            _nameForAdapter = adapter.Key;
            // The timestamp is set even after a failed lookup, so a null name is kept until the
            // adapter changes or 30 s pass.
            _nameAt = now;
        }

        var sample = new Models.ThroughputSample(
            now.UtcDateTime,
            delta.Value.RxBps,
            delta.Value.TxBps,
            adapter.Description,
            _networkName,
            _fallback
        );

        lock (_lock)
        {
            // Once full, this write replaces the oldest sample, and _count stays at Capacity.
            _ring[_head] = sample;
            _head = (_head + 1) % Capacity;
            if (_count < Capacity)
                _count++;
        }

        // Handlers are read into a local and called outside _lock; each listener runs in its own
        // try so one throwing does not stop the rest or the tick.
        var handler = SampleAvailable;
        if (handler == null)
            return;
        foreach (EventHandler<Models.ThroughputSample> h in handler.GetInvocationList())
        {
            try
            {
                h(this, sample);
            }
            catch (Exception iex)
            {
                _logger.LogDebug(iex, "SampleAvailable dinleyicisi hata verdi");
            }
        }
    }

    private MonitorAdapter? SelectAdapter()
    {
        try
        {
            // Always publish what the user picked, even if that NIC is down right now.
            var desired = _options.CurrentValue.MonitoredAdapterId?.Trim();
            AdapterCatalog.SelectedIdHint = string.IsNullOrEmpty(desired) ? null : desired;
            // _fallback becomes true only after a configured id failed to resolve.
            _fallback = false;
            if (!string.IsNullOrEmpty(desired))
            {
                // The adapter the user asked to watch is preferred whenever it resolves.
                var target = AdapterCatalog.ResolveSelected(desired);
                if (target != null)
                {
                    // Clearing the logged id lets the message appear again if this same adapter
                    // disappears later.
                    _loggedMissingId = null;
                    return new MonitorAdapter(target.Id, target.IfIndex, target.Description);
                }

                _fallback = true;
                // Logged once per distinct id: this branch runs on every selection refresh
                // (15 s), so an adapter that stays unplugged would otherwise spam the log.
                if (!string.Equals(_loggedMissingId, desired, StringComparison.Ordinal))
                {
                    _loggedMissingId = desired;
                    _logger.LogInformation(
                        "Seçili ağ kartı yok veya bağlı değil; otomatik kullanılıyor"
                    );
                }
            }

            var resolved = AdapterCatalog.ResolveAuto();
            if (resolved == null)
                return null;
            return new MonitorAdapter(resolved.Id, resolved.IfIndex, resolved.Description);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Adaptör seçilemedi");
            // A null adapter makes Tick drop the baseline and skip sampling until a later
            // selection succeeds.
            return null;
        }
    }

    // ── interface byte counters ──────────────────────────────────────────────

    // MIB_IF_ROW2: InterfaceIndex at 8, InOctets at 1208, OutOctets at 1280 — 1352 bytes.
    private const int IfRow2Size = 1352;
    private const int OffIndex = 8; // InterfaceIndex
    private const int OffInOctets = 1208;
    private const int OffOutOctets = 1280;

    [DllImport("iphlpapi.dll")]
    private static extern int GetIfEntry2(IntPtr row); // 0 on success

    /// <summary>
    /// Reads the adapter's cumulative octet counters by <c>InterfaceIndex</c>. The index is
    /// kept from selection time, so if the interface is dropped <c>GetIfEntry2</c> fails and
    /// the caller reselects.
    /// </summary>
    private static bool TryReadOctets(uint ifIndex, out long rx, out long tx)
    {
        rx = tx = 0;
        // 1352 is a multiple of 8, so the zeroing loop below covers the whole buffer in 169
        // writes.
        var buf = Marshal.AllocHGlobal(IfRow2Size);
        try
        {
            // GetIfEntry2 expects a zeroed row with the InterfaceIndex filled in.
            for (var i = 0; i < IfRow2Size; i += 8)
                Marshal.WriteInt64(buf, i, 0);
            Marshal.WriteInt32(buf, OffIndex, (int)ifIndex);
            if (GetIfEntry2(buf) != 0)
                return false;
            rx = Marshal.ReadInt64(buf, OffInOctets);
            tx = Marshal.ReadInt64(buf, OffOutOctets);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    /// <summary>The adapter currently being sampled.</summary>
    private sealed record MonitorAdapter(string Key, uint IfIndex, string Description);
}
