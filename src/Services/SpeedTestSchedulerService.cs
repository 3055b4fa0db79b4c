/*
 * Runs speed tests on a schedule in the background and lets the UI start them by hand. A loop
 * wakes once a minute, reloads the daily count when the local date changes, and asks
 * SchedulePolicy.Decide what to do. When a test is due it measures network idleness and decides a
 * second time before running it. Scheduled and manual runs both go through RunTestAsync, and a
 * one-slot semaphore lets only one test run at a time. Mutable state is written under _sync and
 * read by the UI through locked properties; events fire outside the lock on background threads.
 * Power events cancel a running test on suspend and hold off new tests after resume.
 */
using System.Net.NetworkInformation;
using System.Windows.Forms;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.UI;

namespace NetworkSpeedMonitor.Services;

public sealed class SpeedTestSchedulerService : BackgroundService
{
    private readonly ILogger<SpeedTestSchedulerService> _logger;
    private readonly IOptionsMonitor<MonitorSettings> _monitor;
    private readonly SpeedTestRunner _runner;
    private readonly DatabaseService _db;
    private readonly ToastNotifier _toast;
    private readonly TimeProvider _time;
    private readonly IThroughputSource? _throughput;
    private readonly IWifiInfoProvider? _wifi;
    private readonly ILatencySource? _latency;
    /// <summary>
    /// Capacity one. RunTestAsync takes it with a zero timeout, so a second request returns at once
    /// instead of queueing. It is released only after the final state has been written.
    /// </summary>
    private readonly SemaphoreSlim _testLock = new(1, 1);
    /// <summary>
    /// Cancelled by StopAsync. Its token is linked into every run and is the caller token for
    /// manual runs, so shutdown cancels both kinds of test.
    /// </summary>
    private readonly CancellationTokenSource _shutdownCts = new();
    /// <summary>
    /// Non-null only while _runner.RunAsync is awaited. CancelRunningTest reads it under _sync to
    /// cancel on suspend.
    /// </summary>
    private CancellationTokenSource? _runCts;   // aktif testi iptal için
    private readonly object _sync = new();
    // Mutation ONLY under _sync (scheduler loop writes, UI threads read).
    private SchedulerState _state;
    private SpeedTestResult? _lastResult;
    private DateTime? _nextTestEtaUtc;
    private DateTime? _waitingSinceUtc;       // UTC; cleared after a test run, set when (re)entering waiting
    private double _lastNetworkMbps;
    /// <summary>
    /// Successful scheduled tests for the local day in _countDay. It is loaded from the database at
    /// startup and on day rollover, and incremented after each successful scheduled run.
    /// </summary>
    private int _todayCount;
    private DateTime _countDay;
    private DateTime? _lastTestUtc;
    /// <summary>
    /// Earliest retry time after a failed scheduled test (backoff), passed to SchedulePolicy. A
    /// success clears it.
    /// </summary>
    private DateTime? _nextAllowedUtc;
    /// <summary>
    /// Set on resume from sleep and passed to Decide through BuildInputs.
    /// </summary>
    private DateTime? _suppressUntilUtc;
    private string? _skipReason;              // UI-only display text
    /// <summary>
    /// Count of consecutive failed scheduled tests, used as the BackoffFor index. A success resets
    /// it; manual failures leave it unchanged.
    /// </summary>
    private int _failureCount;
    /// <summary>
    /// Starts at MinValue, so the first low-average alert always passes the cooldown check.
    /// </summary>
    private DateTime _lastAlertUtc = DateTime.MinValue;
    /// <summary>
    /// Last error-toast time for each error kind. A missing key means that kind has never been
    /// shown.
    /// </summary>
    private readonly Dictionary<SpeedTestErrorKind, DateTime> _lastErrorToastUtc = new();
    private DateTime _lastSaveFailToastUtc = DateTime.MinValue; // 1-saat cooldown (UTC)
    /// <summary>
    /// Guard so Unsubscribe, called from both ExecuteAsync's finally and Dispose, removes the
    /// handler only once.
    /// </summary>
    private bool _powerSubscribed;

    private static readonly TimeSpan ToastCooldown = TimeSpan.FromHours(24);
    private static readonly TimeSpan AlertCooldown = TimeSpan.FromHours(12);
    private static readonly TimeSpan ResumeDelay = SchedulePolicy.ResumeGrace;
    private static readonly TimeSpan SaveFailToastCooldown = TimeSpan.FromHours(1);

    /// <summary>
    /// Reads CurrentValue on every access, so two reads can see different settings after a reload.
    /// TickAsync captures cfg once for both Decide calls.
    /// </summary>
    private MonitorSettings _settings => _monitor.CurrentValue;
    /// <summary>
    /// All times come from the injected TimeProvider, so a test clock drives every cooldown, ETA
    /// and day boundary.
    /// </summary>
    private DateTime NowUtc => _time.GetUtcNow().UtcDateTime;

    public SchedulerState State { get { lock (_sync) return _state; } }
    public int TodayCount { get { lock (_sync) return _todayCount; } }
    // Armed ETA exposed for UI (local time)
    public DateTime? NextTestEta { get { lock (_sync) return _nextTestEtaUtc?.ToLocalTime(); } }
    public DateTime? WaitingSince { get { lock (_sync) return _waitingSinceUtc?.ToLocalTime(); } }
    public SpeedTestResult? LastResult { get { lock (_sync) return _lastResult; } }
    public double LastNetworkMbps { get { lock (_sync) return _lastNetworkMbps; } }
    public string? SkipReasonText { get { lock (_sync) return _skipReason; } }

    // ALL invocations are outside lock; raised on a background thread — subscribers marshal to UI thread.
    public event Action? StatusChanged;
    public event Action<bool>? TestStarted;  // true = manuel
    public event EventHandler<SpeedTestProgress>? TestProgress;
    public event Action<SpeedTestResult>? TestFinished;

    /// <summary>
    /// throughput, wifi and latency may be null; every use goes through a null-conditional call.
    /// </summary>
    public SpeedTestSchedulerService(ILogger<SpeedTestSchedulerService> logger,
        IOptionsMonitor<MonitorSettings> options, SpeedTestRunner runner, DatabaseService db, ToastNotifier toast,
        TimeProvider? timeProvider = null, IThroughputSource? throughput = null, IWifiInfoProvider? wifi = null,
        ILatencySource? latency = null)
    {
        _throughput = throughput;
        _wifi = wifi;
        _latency = latency;
        _logger = logger;
        _monitor = options;
        _runner = runner;
        _db = db;
        _toast = toast;
        // null = TimeProvider.System.
        _time = timeProvider ?? TimeProvider.System;
        // Forwards runner progress. A subscriber exception is logged at debug level so it does not
        // surface inside the runner.
        _runner.Progress += (_, p) =>
        {
            try { TestProgress?.Invoke(this, p); }   // no-op without subscribers
            catch (Exception ex) { _logger.LogDebug(ex, "TestProgress abonesi hata verdi"); }
        };
        // Starts the rollover check at today's local date, so the first tick does not count as a
        // day change.
        _countDay = SchedulePolicy.LocalDate(NowUtc, _time.LocalTimeZone);
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Subscribed before any await. The outer finally unsubscribes however the loop ends.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        _powerSubscribed = true;
        try
        {
            try
            {
                // If startup reads fail, _lastTestUtc stays null and the count stays zero; the
                // loop still runs.
                var lastTest = await _db.GetLastTestTimeAsync();
                lock (_sync) _lastTestUtc = lastTest;
                await ReloadDailyCountAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Başlangıç verisi okunamadı");
            }
            _logger.LogInformation("Scheduler başladı | Son test: {Last} | Bugün: {Count}/{Max}",
                _lastTestUtc?.ToLocalTime().ToString("HH:mm") ?? "yok", TodayCount, _settings.MaxTestsPerDay);

            // Each pass checks rollover, ticks, raises StatusChanged, then waits one minute.
            // Cancellation ends the loop; any other exception is logged and the next pass runs.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await ResetDailyCounterIfNeededAsync();
                    await TickAsync(ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "TickAsync hatası — döngü devam ediyor");
                }
                // Raised even after a failed tick, so the UI countdown refreshes every minute.
                RaiseStatusChanged(); // tick-rate ETA geri sayımı
                try { await Task.Delay(TimeSpan.FromMinutes(1), ct); }
                catch (OperationCanceledException) { return; }
            }
        }
        finally
        {
            Unsubscribe();
        }
    }

    /// <summary>
    /// Takes one consistent snapshot of the locked fields together with settings and environment
    /// flags. quiet is null when idleness has not been measured yet.
    /// </summary>
    private ScheduleInputs BuildInputs(MonitorSettings cfg, DateTime nowUtc, bool networkAvailable, bool onBattery, bool isMetered, bool? quiet)
    {
        lock (_sync)
        {
            return new ScheduleInputs(nowUtc, _todayCount, cfg.MaxTestsPerDay, cfg.TestIntervalHours,
                cfg.LicenseAccepted, cfg.MonitoringPaused, _lastTestUtc, _nextAllowedUtc, _suppressUntilUtc,
                networkAvailable, cfg.SkipOnBattery, onBattery, cfg.SkipOnMeteredConnection, isMetered, _state,
                _waitingSinceUtc, quiet, cfg.TestWindowEnabled, cfg.TestWindowStart, cfg.TestWindowEnd,
                _time.LocalTimeZone);
        }
    }

    /// <summary>
    /// Callers must hold _sync. A null State leaves the state unchanged, but NextEtaUtc is always
    /// copied, so a null clears the ETA. WaitingSince changes only when the decision flags it.
    /// </summary>
    private void ApplyDecision(ScheduleDecision d)
    {
        if (d.State is { } ns) _state = ns;
        _nextTestEtaUtc = d.NextEtaUtc;
        if (d.WaitingSinceChanged) _waitingSinceUtc = d.WaitingSinceUtc;
        // Battery / metered / outside-window skips map to UI display text; other reasons clear it.
        if (d.SkipEvaluated)
            _skipReason = d.Reason switch
            {
                SkipReason.Battery => S.SchedSkipBattery,
                SkipReason.Metered => S.SchedSkipMetered,
                SkipReason.OutsideWindow => S.SchedSkipOutsideWindow,
                _ => null
            };
    }

    /// <summary>
    /// Two-phase decision. The first Decide runs without idle data; only if it asks for an idle
    /// check is the network measured, outside the lock, before a second Decide with a fresh time.
    /// </summary>
    private async Task TickAsync(CancellationToken ct)
    {
        var now = NowUtc;
        var cfg = _settings;
        var networkAvailable = NetworkInterface.GetIsNetworkAvailable();
        // The battery query runs only when the skip is enabled.
        var onBattery = cfg.SkipOnBattery && OnBattery();
        // Metered is checked only when not already on battery. With both skips enabled on battery,
        // isMetered is false, so the battery reason wins.
        bool isMetered = cfg.SkipOnMeteredConnection && !onBattery && IsMeteredConnection();
        var d = SchedulePolicy.Decide(BuildInputs(cfg, now, networkAvailable, onBattery, isMetered, null));
        lock (_sync) { ApplyDecision(d); }
        if (d.State == SchedulerState.WaitingForInterval && d.Reason == SkipReason.None && d.NextEtaUtc is { } eta)
            _logger.LogDebug("Bekleniyor → {ETA:HH:mm}", eta.ToLocalTime());
        if (d.Reason == SkipReason.Offline)
            _logger.LogDebug("Ağ bağlantısı yok — test atlandı");
        if (d.Reason is SkipReason.Battery or SkipReason.Metered)
            _logger.LogDebug("{Reason}", d.Reason == SkipReason.Battery ? S.SchedSkipBattery : S.SchedSkipMetered);

        if (!d.NeedsIdleCheck) return;
        // May take time, so it is awaited with no lock held.
        var (networkQuiet, mbps) = await NetworkIdleDetector.CanRunTestAsync(_settings.NetworkQuietThresholdMbps,
            _settings.IdleThresholdMinutes);
        lock (_sync) { _lastNetworkMbps = mbps; }
        // Second Decide: evaluate again with idle results — due/window/cap preserved.
        d = SchedulePolicy.Decide(BuildInputs(cfg, NowUtc, networkAvailable, onBattery, isMetered, networkQuiet));
        lock (_sync) { ApplyDecision(d); }
        if (!d.ShouldRun)
        {
            _logger.LogDebug("Network meşgul ({Mbps:F1} Mbps) — bekleniyor", mbps);
            return;
        }
        // ForceRun only adds this log line; the run itself is the same.
        if (d.ForceRun) _logger.LogInformation("30 dk timeout → test zorla başlatılıyor ({Mbps:F1} Mbps)", mbps);
        await RunTestAsync(ct, false);
    }

    private async Task RunTestAsync(CancellationToken ct, bool manual)
    {
        // Another run holds the slot, so this request is dropped with a warning, for example a
        // manual click during a scheduled test.
        if (!await _testLock.WaitAsync(0)) { _logger.LogWarning("Zaten test çalışıyor"); return; }
        try
        {
            // Running is set before StatusChanged and TestStarted, so subscribers already see it.
            lock (_sync) _state = SchedulerState.Running;
            RaiseStatusChanged();
            _logger.LogInformation("{Kind} test başlatılıyor…", manual ? "Manuel" : "Zamanlanmış");
            try { TestStarted?.Invoke(manual); }     // marshal to UI (background thread)
            catch (Exception ex) { _logger.LogDebug(ex, "TestStarted abonesi hata verdi"); }
            // Diagnosis inputs: snapshot taken before the run.
            double bgMbps = BackgroundMbps();
            var wifiAtTest = SafeWifi();
            var gwLat = _latency?.LatestGatewayLatencyMs;
            var inetLat = _latency?.LatestInternetLatencyMs;
            // using: a concurrent Cancel() may race with dispose (CancelRunningTest swallows that).
            using (var runCts = CancellationTokenSource.CreateLinkedTokenSource(ct, _shutdownCts.Token))
            {
                lock (_sync) _runCts = runCts;
                SpeedTestResult result;
                // The finally clears _runCts even if RunAsync throws. That exception skips saving
                // and events, but the outer finally still recomputes state and releases the slot.
                try { result = await _runner.RunAsync(runCts.Token, manual); }
                finally { lock (_sync) _runCts = null; }
                result.IsManual = manual;
                // Diagnosis before save; bufferbloat grade only for successful tests.
                if (result.ErrorKind != SpeedTestErrorKind.Cancelled)  // cancelled (e.g. sleep): no diagnosis
                    ApplyInsight(result, wifiAtTest, gwLat, inetLat, bgMbps);
                // TestFinished fires once per run, cancelled runs included; after the save, so the
                // open history window reads the new row. Subscribers MARSHAL to UI thread.
                void Finished()
                {
                    try { TestFinished?.Invoke(result); }   // Cancelled dahil
                    catch (Exception ex) { _logger.LogDebug(ex, "TestFinished abonesi hata verdi"); }
                }
                lock (_sync) _lastResult = result;
                // A cancelled run is stored and announced, but it is not saved and changes neither
                // the counters nor the backoff.
                if (result.ErrorKind == SpeedTestErrorKind.Cancelled) { Finished(); return; }

                int count;
                if (result.IsSuccess)
                {
                    lock (_sync)
                    {
                        _lastTestUtc = NowUtc;
                        _failureCount = 0;
                        _nextAllowedUtc = null;
                        // Only scheduled tests count toward the daily cap.
                        if (!manual) _todayCount++;
                        count = _todayCount;
                    }
                }
                else
                {
                    HandleFailure(result, manual);
                    // Used only by the success log, so this value is never logged.
                    count = 0;
                }

                // Save failures are swallowed inside TrySaveAsync, so Finished still runs after
                // it.
                await TrySaveAsync(result);
                Finished();
                if (result.IsSuccess)
                {
                    _logger.LogInformation("Test tamamlandı ({Count}/{Max}) | ↓{DL:F1} | ↑{UL:F1} Mbps",
                        count, _settings.MaxTestsPerDay, result.DownloadMbps, result.UploadMbps);
                    // No result toast when the live gauge already shows the result.
                    bool showLive = manual ? _settings.ShowLiveGaugeOnManual : _settings.ShowLiveGaugeOnScheduled;
                    // A toast needs the setting enabled, the license accepted and no live gauge
                    // for this kind of run.
                    if (_settings.ShowResultToast && _settings.LicenseAccepted && !showLive) _toast.ShowTestResult(result);
                    try { await CheckAverageAlertAsync(); }
                    catch (Exception ex) { _logger.LogWarning(ex, "Ortalama uyarısı değerlendirilemedi"); }
                }
            }
        }
        finally
        {
            // Runs on every exit path, including cancellation and exceptions. Example:
            // MaxTestsPerDay 4 and count 4 gives DoneForToday with no ETA. Otherwise a due time
            // still in the future gives WaitingForInterval with that ETA, and a due time now or
            // past gives TestDueOrWindowed with no ETA.
            lock (_sync)
            {
                _waitingSinceUtc = null; // running phase timer off
                if (_todayCount >= _settings.MaxTestsPerDay)
                {
                    // Daily cap reached: DoneForToday + ETA null (the next day's tick sets the ETA).
                    _state = SchedulerState.DoneForToday;
                    _nextTestEtaUtc = null;
                }
                else
                {
                    // Single ETA source — SchedulePolicy.ComputeDue; NextAllowed carries the failure backoff.
                    var eta = SchedulePolicy.ComputeDue(NowUtc, _settings.TestIntervalHours, _lastTestUtc,
                        _nextAllowedUtc, null);
                    _state = eta is { } due && due > NowUtc ? SchedulerState.WaitingForInterval : SchedulerState.TestDueOrWindowed;
                    _nextTestEtaUtc = eta is { } nextDue && nextDue > NowUtc ? nextDue : null;
                }
            }
            // Released after the final state, so a run that starts next is not overwritten by it.
            _testLock.Release();
        }
    }

    /// <summary>
    /// Persists the result. A failure never propagates; it only logs and may raise a rate-limited
    /// error toast.
    /// </summary>
    private async Task TrySaveAsync(SpeedTestResult result)
    {
        try { await _db.SaveResultAsync(result); }
        catch (Exception ex)
        {
            // Swallow + notify (hourly cooldown); the in-memory schedule stays current.
            _logger.LogError(ex, "Test sonucu kaydedilemedi (bellekteki zamanlama güncel kalır)");
            bool notify;
            lock (_sync)
            {
                var now = NowUtc;
                // Clock moved back: a negative difference would otherwise block the toast for good.
                notify = now - _lastSaveFailToastUtc >= SaveFailToastCooldown || now < _lastSaveFailToastUtc;
                if (notify) _lastSaveFailToastUtc = now;
            }
            // The cooldown timestamp is recorded even when the license is not accepted, so a
            // suppressed toast still starts the hour.
            if (notify && _settings.LicenseAccepted)
            {
                try { _toast.ShowError(S.SchedSaveFailed); }
                catch (Exception tex) { _logger.LogDebug(tex, "Kayıt hatası bildirimi gösterilemedi"); }
            }
        }
    }

    /// <summary>
    /// Only scheduled failures advance the backoff. The delay uses the count before the increment:
    /// the first failure uses BackoffFor(0), the second BackoffFor(1).
    /// </summary>
    private void HandleFailure(SpeedTestResult result, bool manual)
    {
        bool toast;
        lock (_sync)
        {
            if (!manual)
            {
                // No disable after repeated failures — retries follow SchedulePolicy.BackoffFor.
                var backoff = SchedulePolicy.BackoffFor(_failureCount);
                _failureCount++;
                _nextAllowedUtc = NowUtc + backoff;
                _logger.LogWarning("Test başarısız ({Kind}) — {Min} dk sonra yeniden denenecek",
                    result.ErrorKind, backoff.TotalMinutes);
            }
            var now = NowUtc;
            // Cooldown is tracked per error kind and applies to manual failures too. The timestamp
            // is stored before the license check below, so a suppressed toast still starts the 24
            // hours.
            toast = !_lastErrorToastUtc.TryGetValue(result.ErrorKind, out var last) || now - last >= ToastCooldown;
            if (toast) _lastErrorToastUtc[result.ErrorKind] = now;
        }
        if (!toast || !_settings.LicenseAccepted) return;
        // Distinct messages per error kind
        if (result.ErrorKind == SpeedTestErrorKind.CliNotFound) _toast.ShowCliMissing();
        else if (result.ErrorKind == SpeedTestErrorKind.CliUntrusted) _toast.ShowCliUntrusted();
        else _toast.ShowError(result.ErrorMessage ?? S.SchedUnknownError);
    }

    /// <summary>
    /// If a test is already running this returns after the warning. StatusChanged is still raised.
    /// </summary>
    public async Task RunManualAsync()
    {
        _logger.LogInformation("Manuel test başlatıldı");
        // Linked to the scheduler's lifetime token
        await RunTestAsync(_shutdownCts.Token, true);
        RaiseStatusChanged();
    }

    /// <summary>Gün rollover'ı: günlük sayacı yeniden yükle.</summary>
    private async Task ResetDailyCounterIfNeededAsync()
    {
        bool rolled;
        // Compares local calendar dates, so the rollover follows the machine's time zone, not UTC
        // midnight.
        lock (_sync) rolled = SchedulePolicy.LocalDate(NowUtc, _time.LocalTimeZone) != _countDay;
        if (!rolled) return;
        await ReloadDailyCountAsync();
        _logger.LogInformation("Gün değişti — günlük sayaç yeniden yüklendi");
    }


    /// <summary>Cancels the running test on shutdown.</summary>
    public override Task StopAsync(CancellationToken cancellationToken)
    {
        // An ObjectDisposedException from Cancel is ignored; the base StopAsync then cancels
        // ExecuteAsync's token.
        try { _shutdownCts.Cancel(); } catch (ObjectDisposedException) { }
        return base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// Copies the source under the lock but cancels outside it. A run that has just finished may
    /// already have disposed it.
    /// </summary>
    private void CancelRunningTest()
    {
        CancellationTokenSource? cts;
        lock (_sync) cts = _runCts;
        try { cts?.Cancel(); }
        catch (ObjectDisposedException) { }  // aktif test bittiyse dispose edilmiş olabilir; yarış penceresi — yut
    }

    /// <summary>Background traffic (Mbps) over the last 5 s before the test; 0 when unknown.</summary>
    private double BackgroundMbps()
    {
        try
        {
            var snap = _throughput?.Recent(TimeSpan.FromSeconds(5));
            if (snap is null || snap.Count == 0) return 0;
            double down = snap.Average(x => x.DownBytesPerSec);
            double up = snap.Average(x => x.UpBytesPerSec);
            return Math.Max(down, up) * 8.0 / 1_000_000.0;
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Arka plan trafiği okunamadı"); return 0; }
    }

    private WifiStatus? SafeWifi()
    {
        try { return _wifi?.GetCurrent(); }
        catch (Exception ex) { _logger.LogDebug(ex, "Wi-Fi durumu okunamadı"); return null; }
    }

    /// <summary>
    /// The bufferbloat grade is set only for successful tests; the diagnosis is set for every
    /// non-cancelled result. If anything throws, the remaining fields keep their previous values.
    /// </summary>
    private void ApplyInsight(SpeedTestResult result, WifiStatus? wifi, double? gwLat,
        double? inetLat, double bgMbps)
    {
        try
        {
            if (result.IsSuccess)
                result.BufferbloatGrade = BufferbloatGrader.Grade(result.PingMs,
                    result.DownloadLatencyMs, result.UploadLatencyMs);
            var (code, detail) = DiagnosisEngine.Decide(result, _settings, wifi, gwLat, inetLat, bgMbps);
            result.Diagnosis = code;
            result.DiagnosisDetail = detail;
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Teşhis hesaplanamadı"); }
    }

    /// <summary>Alerts when the recent average download or upload speed is below its threshold
    /// (12-hour cooldown).</summary>
    private async Task CheckAverageAlertAsync()
    {
        // Alerts when either average is below its threshold. Example: thresholds 50 down and 10
        // up, averages 80 and 8, gives an alert on upload.
        var recent = await _db.GetRecentSuccessfulAsync(_settings.AverageSampleCount);
        if (recent.Count == 0) return;
        var avgDL = recent.Average(r => r.DownloadMbps);
        var avgUL = recent.Average(r => r.UploadMbps);
        var thDL = _settings.SpeedAlertThresholdMbps;
        var thUL = _settings.UploadAlertThresholdMbps;
        if (avgDL >= thDL && avgUL >= thUL) return;  // both at or above threshold: no alert
        // The cooldown is checked and stamped before the toast, so two close calls yield one
        // alert.
        lock (_sync)
        {
            var now = NowUtc;
            if (now - _lastAlertUtc < AlertCooldown) return;
            _lastAlertUtc = now;
        }
        // Read through the locked property. After a run this is normally the result that just
        // finished.
        var lastResult = LastResult; // last result diagnosis nudge (presentation-only)
        string? hint = lastResult is { IsSuccess: true, Diagnosis: not DiagnosisCode.Unknown }
            ? S.DiagCauseSentence(lastResult.Diagnosis, lastResult.DiagnosisDetail) : null;
        _toast.ShowSpeedAlert(avgDL, avgUL, thDL, thUL, hint);
    }

    /// <summary>
    /// Raised by SystemEvents on its own thread, so shared fields are touched only under _sync or
    /// through CancelRunningTest.
    /// </summary>
    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Suspend)
        {
            _logger.LogInformation("Uyku başlıyor — çalışan test iptal ediliyor");
            CancelRunningTest();
        }
        else if (e.Mode == PowerModes.Resume)
        {
            // Decide sees this through BuildInputs and holds off scheduled tests until it passes.
            lock (_sync) _suppressUntilUtc = NowUtc + ResumeDelay;
            _logger.LogInformation("Uykudan dönüş — 2 dk test başlatılmayacak");
        }
    }

    private void Unsubscribe()
    {
        if (!_powerSubscribed) return;
        _powerSubscribed = false;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
    }

    /// <summary>Mono has no PowerStatus (NotImplementedException): there the mains adapter's state is read from
    /// /sys/class/power_supply.</summary>
    private static bool OnBattery()
    {
        // Offline means no AC power, which counts as battery; an Unknown status counts as not on
        // battery. The fallback reports battery when any supply of type Mains reads "0" in its
        // online file. A missing directory gives false.
        try { return SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline; }
        catch (NotImplementedException)
        {
            var ps = new DirectoryInfo("/sys/class/power_supply");
            return ps.Exists && ps.GetDirectories().Any(d => File.ReadAllText(Path.Combine(d.FullName, "type")).Trim() == "Mains"
                && File.Exists(Path.Combine(d.FullName, "online")) && File.ReadAllText(Path.Combine(d.FullName, "online")).Trim() == "0");
        }
    }

    /// <summary>Windows connection-cost API; no profile or an error counts as not metered.</summary>
    private static bool IsMeteredConnection()
    {
        try
        {
            var cost = Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile()?
                .GetConnectionCost();
            if (cost is null) return false;
            var t = cost.NetworkCostType;
            return t is Windows.Networking.Connectivity.NetworkCostType.Fixed
                    or Windows.Networking.Connectivity.NetworkCostType.Variable
                || cost.Roaming || cost.OverDataLimit;
        }
        catch { return false; }
    }

    private void RaiseStatusChanged()
    {
        // EXCEPTION ISOLATION — a subscriber throw must not unwind the scheduler loop
        try { StatusChanged?.Invoke(); }
        catch (Exception ex) { _logger.LogWarning(ex, "StatusChanged abonesi hata verdi"); }
    }

    /// <summary>
    /// The database query runs with no lock held; only the two assignments are locked. _countDay
    /// gets the same local date that ResetDailyCounterIfNeededAsync compares against, so the reload
    /// happens once per day change.
    /// </summary>
    private async Task ReloadDailyCountAsync()
    {
        // Fetch OUTSIDE the lock — the lock wraps assignments only (never across await)
        var nowUtc = NowUtc;
        var localMidnight = SchedulePolicy.LocalDate(nowUtc, _time.LocalTimeZone);
        var (start, end) = SchedulePolicy.LocalDayBoundsUtc(nowUtc, _time.LocalTimeZone);
        var count = await _db.CountSuccessfulTestsBetweenUtcAsync(start, end);
        lock (_sync) { _todayCount = count; _countDay = localMidnight; }
    }

    public override void Dispose()
    {
        // Calling it again after ExecuteAsync's finally does nothing, because of the
        // _powerSubscribed flag.
        Unsubscribe();
        base.Dispose();
    }

}
