/*
 * Collects throughput samples from an event source into a daily byte aggregator, writes the totals
 * to the database once a minute, and then checks the month's usage against the configured quota.
 * ExecuteAsync subscribes to the event and runs a periodic timer loop until cancellation.
 * StopAsync adds one last flush after that loop has ended. A semaphore serializes FlushAsync, so
 * the timer flush and the shutdown flush never drain at the same time. Thresholds that have
 * already fired are loaded from a file at construction and saved after each alert.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetworkSpeedMonitor.Models;

namespace NetworkSpeedMonitor.Services;

/// <summary>
/// Bir aggregator örüyor, dakikada bir DB'ye boşaltıyor, aylık kotayı denetliyor.
/// Eşik eşik aşılınca her birini bir kez bildiriyor.
/// </summary>
public sealed class DataUsageService : BackgroundService
{
    private static readonly TimeSpan FlushEvery = TimeSpan.FromSeconds(60);

    private readonly IThroughputSource _source;
    private readonly DatabaseService _db;
    private readonly ToastNotifier _toast;
    private readonly IOptionsMonitor<MonitorSettings> _settings;
    private readonly TimeProvider _time;
    private readonly ILogger<DataUsageService> _logger;
    private readonly UsageAggregator _agg = new();
    private readonly QuotaTracker _quota = new();
    // flush ile kapatma aynı anda birerinin peşine son drene seçerse çift satırlar olabiliyor
    private readonly SemaphoreSlim _flushLock = new(1, 1);
    /// <summary>
    /// Holds the quota tracker's export text, the month and the fired thresholds separated by a
    /// colon.
    /// </summary>
    private readonly string _statePath = Path.Combine(UserSettingsStore.FolderPath, "quota-state.txt");

    public DataUsageService(IThroughputSource source, DatabaseService db, ToastNotifier toast,
        IOptionsMonitor<MonitorSettings> settings, TimeProvider time, ILogger<DataUsageService> logger)
    {
        _source = source;
        _db = db;
        _toast = toast;
        _settings = settings;
        _time = time;
        _logger = logger;

        // Uygulamayı aç-kapa yaparak kotayı sıfırlayamayın
        try
        {
            // If the file is missing or any exception is thrown, the tracker starts empty.
            if (File.Exists(_statePath))
                _quota.Import(File.ReadAllText(_statePath));
        }
        catch
        {
        }
    }

    /// <summary>
    /// The aggregator locks internally, so this can run on the source's thread; exceptions are
    /// swallowed so a bad sample never reaches the event raiser.
    /// </summary>
    private void OnSample(object? sender, ThroughputSample s)
    {
        try
        {
            _agg.AddSample(s);
        }
        catch
        {
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The finally block removes the handler on every exit, including cancellation.
        _source.SampleAvailable += OnSample;
        try
        {
            using var timer = new PeriodicTimer(FlushEvery);
            // The first flush happens one full interval after start; cancellation throws and is
            // caught below.
            while (await timer.WaitForNextTickAsync(stoppingToken))
                await FlushAsync();
        }
        catch (OperationCanceledException)
        {
            // durdurma
        }
        finally
        {
            _source.SampleAvailable -= OnSample;
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The base call cancels the loop and waits for ExecuteAsync, so the final flush runs after
        // the handler is removed and catches any bytes left since the last tick.
        await base.StopAsync(cancellationToken);
        await FlushAsync();
    }

    /// <summary>
    /// Drenle + yaz + kotayı değerlendir, hatayı yutar (bir dakikadaki veriyi geri alıp bir sonraki turda deniyor).
    /// </summary>
    private async Task FlushAsync()
    {
        await _flushLock.WaitAsync();
        try
        {
            // Drain empties the buckets atomically; on a failed write Restore merges them back
            // with newer samples, and the early return skips the quota check because the database
            // lacks these bytes.
            var deltas = _agg.Drain();
            if (deltas.Count > 0)
            {
                try
                {
                    await _db.AddUsageAsync(deltas);
                }
                catch (Exception ex)
                {
                    _agg.Restore(deltas);
                    _logger.LogWarning(ex, "Veri kullanımı yazılamadı; bir sonraki turda denenecek");
                    return;
                }
            }

            // This runs even with no new deltas, so a changed quota setting is evaluated on the
            // next tick.
            await CheckQuotaAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Veri kullanımı flush hatası");
        }
        finally
        {
            _flushLock.Release();
        }
    }

    /// <summary>
    /// Ayın toplamını sorgulayıp bir sonraki eşiği değerlendiriyor.
    /// </summary>
    private async Task CheckQuotaAsync()
    {
        // A quota of zero or less disables checking.
        var cfg = _settings.CurrentValue; if (cfg.MonthlyDataQuotaGB <= 0) return;
        var now = _time.GetLocalNow();
        var today = DateOnly.FromDateTime(now.DateTime);
        var start = new DateOnly(today.Year, today.Month, 1);
        var rows = await _db.GetUsageAsync(start, today);
        var used = rows.Sum(r => r.Total);

        // Returns the highest threshold newly crossed this month, or null.
        var t = _quota.Evaluate(today, used, cfg.MonthlyDataQuotaGB, cfg.DataQuotaAlertPercent);
        if (t is { } pct)
        {
            // Bytes become decimal GB, so 45,000,000,000 bytes shows as 45.
            _toast.ShowDataQuotaAlert(used / QuotaTracker.BytesPerGB, cfg.MonthlyDataQuotaGB, pct);
            try
            {
                // Written only after an alert; if the write fails, that threshold can fire again
                // after a restart.
                File.WriteAllText(_statePath, _quota.Export());
            }
            catch
            {
            }
        }
    }
}
