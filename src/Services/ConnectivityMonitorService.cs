using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using NetworkSpeedMonitor.Models;

namespace NetworkSpeedMonitor.Services;

/// <summary>
/// Periyodik bağlantı kontrolü → <see cref="OutageDetector"/> → DB + toast.
/// Uykuya girerken (<see cref="SystemEvents.PowerModeChanged"/>) açık bir kesinti
/// uyku anında, bildirim gösterilmeden kapatılır; uyandıktan sonra kısa bir süre
/// yoklama yapılmaz.
/// </summary>
public sealed class ConnectivityMonitorService(
    ILogger<ConnectivityMonitorService> logger,
    IOptionsMonitor<MonitorSettings> settings,
    DatabaseService db,
    ToastNotifier toast) : BackgroundService, ILatencySource
{
    /// <summary>
    /// En son internet gecikmesi (ms); internet erişilemiyorsa, izleme kapalıyken
    /// veya uykudayken null.
    /// </summary>
    public double? LatestInternetLatencyMs => FromBits(Interlocked.Read(ref _inetBits));
    /// <summary>En son ağ geçidi ping ölçümü (ms). İzleme kapalıyken veya uykudayken
    /// null.</summary>
    public double? LatestGatewayLatencyMs => FromBits(Interlocked.Read(ref _gwBits));
    /// <summary>Her yoklamadan sonra tetiklenir.</summary>
    public event EventHandler? LatencyUpdated;

    /// <summary>
    /// A nullable double is stored as its long bits so it can be read and written atomically with
    /// Interlocked. NaN stands for null, so a NaN latency also reads as null.
    /// </summary>
    private static double? FromBits(long b) { var d = BitConverter.Int64BitsToDouble(b); return double.IsNaN(d) ? null : d; }
    private static long ToBits(double? v) => BitConverter.DoubleToInt64Bits(v ?? double.NaN);
    private readonly ConnectivityProbe _probe = new();
    private readonly OutageDetector _detector = new();
    private int _openId;
    private volatile bool _suspended;
    private long _resumeUntilTicks;
    private long _abortAtTicks;
    /// <summary>
    /// Starting at NaN makes both latencies read as null until the first probe.
    /// </summary>
    private long _inetBits = BitConverter.DoubleToInt64Bits(double.NaN);
    private long _gwBits = BitConverter.DoubleToInt64Bits(double.NaN);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Önceki oturumdan açık kalan kesintiler kapatılır.
        try { await db.CloseDanglingOutagesAsync(DateTime.UtcNow); }
        catch (Exception ex) { logger.LogWarning(ex, "Açık kesintiler kapatılamadı"); }
        // SystemEvents events are static, so the handler is removed in finally. Otherwise the
        // static event keeps a reference to this service.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var cfg = settings.CurrentValue;
                // Read every loop, so a settings change applies from the next cycle. Values are
                // clamped to 15–300 s, so 5 becomes 15 and 900 becomes 300.
                var interval = TimeSpan.FromSeconds(Math.Clamp(cfg.ConnectivityCheckSeconds, 15, 300));
                // The delay comes first, so the first probe runs one interval after start.
                try { await Task.Delay(interval, ct); } catch (OperationCanceledException) { return; }
                try { await TickAsync(cfg, ct); }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) { logger.LogWarning(ex, "Bağlantı kontrolü hatası"); }
            }
        }
        finally { SystemEvents.PowerModeChanged -= OnPowerModeChanged; }
    }

    /// <summary>Tek bir yoklama turu.</summary>
    private async Task TickAsync(MonitorSettings cfg, CancellationToken ct)
    {
        // Uykuya girerken açık kalan kesinti, uyku anındaki zamanla kapatılır (bir kez alınır).
        var abortAt = Interlocked.Exchange(ref _abortAtTicks, 0L);
        if (abortAt != 0L)
        {
            var aborted = _detector.Abort(new DateTime(abortAt, DateTimeKind.Utc));
            // Abort returns null when no outage is open.
            if (aborted is not null)
                await HandleEndedAsync(aborted.Event, notify: false);   // uyku süresi bildirimle sunulmaz
        }

        if (!cfg.EnableOutageMonitoring || _suspended)
        {
            // İzleme kapalıyken veya uykudayken gecikme değerleri temizlenir.
            Interlocked.Exchange(ref _inetBits, ToBits(null));
            Interlocked.Exchange(ref _gwBits, ToBits(null));
            return;
        }
        // Uyanıştan sonraki bekleme süresi dolana kadar yoklama yapılmaz.
        if (DateTime.UtcNow.Ticks < Interlocked.Read(ref _resumeUntilTicks)) return;

        var now = DateTime.UtcNow;
        var result = await _probe.ProbeAsync(cfg.InternetProbeAddresses, ct);
        // İnternet gecikmesi yalnızca internet erişilebilir olduğunda yayımlanır.
        Interlocked.Exchange(ref _inetBits, ToBits(result.InternetOk ? result.LatencyMs : null));
        Interlocked.Exchange(ref _gwBits, ToBits(result.GatewayLatencyMs));
        // Subscriber exceptions are caught so they cannot stop outage detection in this tick.
        try { LatencyUpdated?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { logger.LogDebug(ex, "LatencyUpdated abonesi hata verdi"); }
        var transition = _detector.Feed(now, result, ConnectivityProbe.HasActiveAdapter());
        switch (transition)
        {
            case OutageStarted started:
                // Kesinti başladığında bağlı ağın adı kaydedilir.
                var ctx = NetworkContext.Capture();
                // _openId is set only here. 0 means no database row is open, and HandleEndedAsync
                // then skips the close.
                _openId = await db.InsertOutageAsync(new OutageEvent
                {
                    StartUtc = started.StartUtc,
                    Kind = started.Kind,
                    NetworkName = ctx.NetworkName,
                });
                logger.LogInformation("Kesinti başladı ({Kind}).", started.Kind);
                break;
            case OutageEnded ended:
                await HandleEndedAsync(ended.Event, notify: true);
                break;
        }
    }

    private async Task HandleEndedAsync(OutageEvent ev, bool notify)
    {
        if (_openId != 0)
        {
            // A missing end time is closed at the current time.
            await db.CloseOutageAsync(_openId, ev.EndUtc ?? DateTime.UtcNow, ev.Kind);
            _openId = 0;
        }
        logger.LogInformation("Kesinti bitti ({Kind}, {Sec:F0} sn).", ev.Kind, ev.Duration(DateTime.UtcNow).TotalSeconds);
        if (notify) toast.ShowOutageEnded(ev);
    }

    /// <summary>
    /// Uyku: yoklama durdurulur ve açık kesintinin uyku anında kapatılması istenir.
    /// Uyanış: <see cref="ResumeGrace"/> boyunca yoklama ertelenir.
    /// </summary>
    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Suspend)
        {
            _suspended = true;
            // Only the time is recorded here. The handler runs outside the polling loop, and the
            // next tick performs the close.
            Interlocked.Exchange(ref _abortAtTicks, DateTime.UtcNow.Ticks);  // açık kesinti bu anda kapatılacak
        }
        else if (e.Mode == PowerModes.Resume)
        {
            // uyanıştan sonra ağ yeniden kurulurken yanlış kesinti kaydedilmesin
            Interlocked.Exchange(ref _resumeUntilTicks, (DateTime.UtcNow + ResumeGrace).Ticks);
            _suspended = false;
        }
    }

    static readonly TimeSpan ResumeGrace = TimeSpan.FromSeconds(60);
}

/// <summary>Bir bağlantı kontrolünün sonucu.</summary>
public sealed record ProbeResult(bool GatewayOk, bool InternetOk, bool DnsOk, double? LatencyMs, double? GatewayLatencyMs = null)
{
    public bool AllOk => GatewayOk && InternetOk && DnsOk;
}
