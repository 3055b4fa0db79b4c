using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetworkSpeedMonitor.Models;

namespace NetworkSpeedMonitor.Services;

/// <summary>
/// Saatlik yoklama; <see cref="MonitorSettings.WeeklySummaryEnabled"/> açıksa Pazartesi 09:00'dan sonraki
/// ilk kontrolde <see cref="WeeklySummaryBuilder"/> ile özet üretip tek seferlik toast atar. Hesap saf
/// Build'de; bu sınıf yalnız yoklama döngüsü ve son gösterilen haftanın takibi. Yoklama saatlik olduğundan
/// 09:00 sınırı en fazla ~1 saat gecikmeyle yakalanır.
/// </summary>
public sealed class WeeklySummaryService : BackgroundService
{
    private readonly DatabaseService _db;
    private readonly ToastNotifier _toast;
    private readonly IOptionsMonitor<MonitorSettings> _settings;
    private readonly TimeProvider _time;
    private readonly Microsoft.Extensions.Logging.ILogger<WeeklySummaryService> _logger;

    private readonly string _statePath = Path.Combine(UserSettingsStore.FolderPath, "weekly-summary-state.txt");

    public WeeklySummaryService(DatabaseService db, ToastNotifier toast, IOptionsMonitor<MonitorSettings> settings,
        TimeProvider time, Microsoft.Extensions.Logging.ILogger<WeeklySummaryService> logger)
    {
        _db = db; _toast = toast; _settings = settings; _time = time; _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellation at shutdown, during the delay or a tick, ends the loop without an error.
        try
        {
            // Uygulama açılışından kısa bir süre sonra ilk kontrol
            await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken); // net48: TimeProvider alan Task.Delay yok

            var timer = new PeriodicTimer(TimeSpan.FromHours(1));
            try
            {
                // The first check runs right after the startup delay instead of waiting a full
                // hour.
                await CheckAsync();
                while (await timer.WaitForNextTickAsync(stoppingToken))
                    await CheckAsync();
            }
            finally { timer.Dispose(); }
        }
        catch (OperationCanceledException) { }
    }

    internal async Task CheckAsync()
    {
        try
        {
            // The setting is read on every check, so toggling it takes effect without a restart.
            if (!_settings.CurrentValue.WeeklySummaryEnabled) return;

            var now = _time.GetLocalNow().DateTime;
            string? lastShown = null;
            // An absent or unreadable state file counts as never shown.
            try { if (File.Exists(_statePath)) lastShown = File.ReadAllText(_statePath); } catch { }

            if (!WeeklySummaryBuilder.IsDue(now, lastShown)) return;

            var today = DateOnly.FromDateTime(now);
            var (from, to) = WeeklySummaryBuilder.PreviousWeek(today);
            var zone = TimeZoneInfo.Local;
            // This fetches one extra day before the week so the UTC query cannot miss the local
            // week start.
            var since = TimeZoneInfo.ConvertTimeToUtc(from.ToDateTime(TimeOnly.MinValue), zone).AddDays(-1); // DST/ofset marjı, zaten Build'in aralık filtresi doğru sınırı tutar
            var tests = await _db.GetResultsSinceUtcAsync(since, 50000);
            var outages = await _db.GetOutagesSinceUtcAsync(since, 50000);
            var usage = await _db.GetUsageAsync(from, to, null);

            var summary = WeeklySummaryBuilder.Build(tests, outages, usage, from, to, zone, DateTime.UtcNow);
            // An empty week shows no toast but still records the key, so it is not re-checked
            // every hour.
            if (summary.HasAnything) _toast.ShowWeeklySummary(summary);

            // The key is written only after Build succeeds; an earlier failure leaves it unchanged
            // and the next hourly check retries.
            try { File.WriteAllText(_statePath, WeeklySummaryBuilder.WeekKey(today)); } catch { }
        }
        catch (Exception ex)
        {
            // Errors are logged only at debug level, and polling continues.
            _logger.LogDebug(ex, "Haftalık özet kontrolü başarısız");
        }
    }
}
