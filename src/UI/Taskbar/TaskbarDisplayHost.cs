/*
 * Hosts the taskbar speed readout as a band embedded in the taskbar, as a floating bar, or not at
 * all, and falls back from embedded to floating when embedding fails. Throughput samples, latency
 * updates, option changes and style changes may arrive on any thread; they are queued through Post
 * onto the UI synchronization context captured in Start. Surface renders are throttled to about
 * one per 900 ms. WinForms timers drive the band's health checks, delayed embed retries, recovery
 * from floating back to embedded, deferred renders and the hover popup's grace period. A hidden
 * message window passes taskbar restarts and display, setting and DPI changes back to the host.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;

namespace NetworkSpeedMonitor.UI.Taskbar;

/// <summary>
/// Start must run on the UI thread before anything else. Every private method below it expects to
/// run on that thread, either directly or through Post.
/// </summary>
public sealed class TaskbarDisplayHost : IDisposable
{
    /// <summary>
    /// Caps how many times TryRecover may switch back to embedding after a fallback. The counter is
    /// reset only when the display mode setting changes.
    /// </summary>
    private const int MaxAutoRecoveries = 5;
    /// <summary>
    /// Renders requested sooner than this after the previous one are deferred through _deferTimer
    /// by RenderWhenReady.
    /// </summary>
    private static readonly TimeSpan MinRenderInterval = TimeSpan.FromMilliseconds(900);

    private readonly IThroughputSource _source;
    private readonly IWifiInfoProvider _wifi;
    private readonly ILatencySource? _latency;            // opsiyon — yoksa/kapalıysa ping yok
    private readonly IOptionsMonitor<MonitorSettings> _options;
    private readonly ILogger _logger;

    /// <summary>
    /// Captured in Start. While it is null, Post drops queued work.
    /// </summary>
    private System.Threading.SynchronizationContext? _sync;
    private MessageWindow? _msgWindow;
    private IDisposable? _optionsSub;

    private EmbeddedTaskbarBand? _band;
    private FloatingTaskbarBar? _floating;
    private HoverPopup? _popup;
    private QuickFlyout? _flyout;
    private ITaskbarSurface? _surface;          // şu an sorgu vereni (gömülü ya da yüzen)

    /// <summary>
    /// Raw configured mode text, which Parse maps to a display kind. These _configured* fields are
    /// the values OnOptionsChanged compares against to find out what changed.
    /// </summary>
    private string _configuredMode = "";
    private string _configuredUnit = null!;
    private bool _configuredPing;
    private bool _configuredSpark;
    /// <summary>
    /// Set by FallBack. While it is true, Embedded mode shows the floating bar and the recover
    /// timer polls for room to embed again.
    /// </summary>
    private bool _embedSuspended;
    /// <summary>
    /// Nothing resets this flag, so the FellBack event is raised at most once for the host's
    /// lifetime.
    /// </summary>
    private bool _fallbackNotified;             // FellBack bildirimi BİR KEZ
    private int _autoRecoveries;
    /// <summary>
    /// A 0/1 flag shared by OnSample and OnLatency, so that at most one render callback is queued
    /// at a time. It is cleared when that callback runs or when posting fails.
    /// </summary>
    private int _posted;
    private bool _disposed;

    /// <summary>
    /// EmbedFailed asks this policy whether a failure still earns a delayed retry. Once the policy
    /// refuses, the host falls back to the floating bar.
    /// </summary>
    private readonly EmbedRetryPolicy _retry = new(3);
    private readonly System.Windows.Forms.Timer _healthTimer = new() { Interval = 5000 };  // gömülü iken periyodik denetim
    /// <summary>
    /// Ticks every 30 s while the floating bar stands in for a suspended embedded band.
    /// </summary>
    private readonly System.Windows.Forms.Timer _recoverTimer = new() { Interval = 30000 };
    /// <summary>
    /// One-shot timers: the defer timer runs a delayed render, the grace timer hides the popup
    /// after hover ends, and the retry timer re-runs ApplyMode after an embed failure.
    /// </summary>
    private readonly System.Windows.Forms.Timer _deferTimer = new() { Interval = 300 };
    private readonly System.Windows.Forms.Timer _graceTimer = new() { Interval = 300 };
    private readonly System.Windows.Forms.Timer _retryTimer = new() { Interval = 1500 };

    /// <summary>
    /// The latest status from UpdateStatus, handed to the flyout whenever it opens.
    /// </summary>
    private FlyoutStatus _flyoutStatus = new(null, null, 0, 0);
    /// <summary>
    /// MinValue makes the first render request run immediately.
    /// </summary>
    private DateTime _lastRender = DateTime.MinValue;

    public event EventHandler? Clicked;
    public event EventHandler? RunTestRequested;        // flyout'tan hızlı hız testi
    public event EventHandler? SettingsRequested;
    public event EventHandler<Point>? MenuRequested;    // sağ tık → host'un sağ tık menüsü
    public event EventHandler<string>? FellBack;        // gömme BAŞARISIZ → neden
    public event EventHandler? ModeChanged;

    public TaskbarDisplayKind ActiveMode { get; private set; }
    public string? FallbackReason { get; private set; }
    /// <summary>
    /// Null while no surface is active.
    /// </summary>
    public Rectangle? SurfaceBounds => _surface?.ScreenBounds;

    public TaskbarDisplayHost(IThroughputSource source, IWifiInfoProvider wifi, IOptionsMonitor<MonitorSettings> options,
        ILogger logger, ILatencySource? latency = null)
    {
        _latency = latency;
        _source = source;
        _wifi = wifi;
        _options = options;
        _logger = logger;
    }

    public void Start()
    {
        // Without a current context, a WinForms context is created so that Post still has
        // somewhere to queue work.
        _sync = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        try
        {
            _msgWindow = new MessageWindow(this); // TaskbarCreated dinleme penceresi
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Görev çubuğu mesaj penceresi oluşturulamadı");
        }
        // Each tick runs through Guard, so an exception is logged and may cause a fallback instead
        // of escaping the timer. The one-shot timers stop themselves before doing their work.
        _healthTimer.Tick += (_, _) => Guard(HealthCheck);
        _recoverTimer.Tick += (_, _) => Guard(TryRecover);
        _deferTimer.Tick += (_, _) => { _deferTimer.Stop(); Guard(RenderNow); };
        _graceTimer.Tick += (_, _) => { _graceTimer.Stop(); Guard(HidePopupIfMouseAway); };
        _retryTimer.Tick += (_, _) => { _retryTimer.Stop(); Guard(ApplyMode); };

        _source.SampleAvailable += OnSample;
        if (_latency is not null) _latency.LatencyUpdated += OnLatency;   // ping güncelleme
        Theme.Changed += OnStyleChanged;
        S.Changed += OnStyleChanged;

        // Option changes may be reported on another thread, so they are queued with Post. The
        // starting values are read right after subscribing to give OnOptionsChanged a baseline.
        _optionsSub = _options.OnChange(_ => Post(OnOptionsChanged));
        var o = _options.CurrentValue;
        _configuredMode = o.TaskbarDisplayMode ?? "Embedded";
        _configuredPing = o.ShowPingInTaskbar;
        _configuredSpark = o.ShowBandSparkline;
        _configuredUnit = o.SpeedUnit;

        Guard(ApplyMode);
    }

    /// <summary>
    /// Trims and lowercases the text. For example " Floating " maps to Floating, while null, empty
    /// text, "embedded" and any unknown word all map to Embedded.
    /// </summary>
    private static TaskbarDisplayKind Parse(string? mode) => mode?.Trim().ToLowerInvariant() switch
    {
        "off" => TaskbarDisplayKind.Off,
        "floating" => TaskbarDisplayKind.Floating,
        _ => TaskbarDisplayKind.Embedded,
    };

    // ——— Ayar değişikliği (apply sonrası, UI iş parçacığında) ———
    private void OnOptionsChanged()
    {
        if (_disposed) return;
        var o = _options.CurrentValue;
        // The mode is compared without regard to case, so changing "floating" to "Floating" counts
        // as no change. The unit is compared exactly.
        bool modChanged = !string.Equals(o.TaskbarDisplayMode ?? "Embedded", _configuredMode, StringComparison.OrdinalIgnoreCase);
        bool unitChanged = !string.Equals(o.SpeedUnit, _configuredUnit, StringComparison.Ordinal);
        _configuredMode = o.TaskbarDisplayMode ?? "Embedded";
        _configuredUnit = o.SpeedUnit;

        bool pingChanged = o.ShowPingInTaskbar != _configuredPing;
        bool sparkChanged = o.ShowBandSparkline != _configuredSpark;
        _configuredPing = o.ShowPingInTaskbar;
        _configuredSpark = o.ShowBandSparkline;

        // A new mode clears the suspension, the retry history and the recovery count so that it
        // starts fresh. The early return is safe because ApplyMode renders through
        // ActivateSurface.
        if (modChanged)
        {
            _embedSuspended = false;
            _retry.Reset();
            _autoRecoveries = 0;
            Guard(ApplyMode);
            return;
        }

        // The band's size depends on the units and on ping, so while embedded a health check runs
        // and may move the band before the re-render.
        if (unitChanged || pingChanged || sparkChanged)
        {
            if (_band is not null)
            {
                _band.WithPing = ShowPing;
            }
            if (ActiveMode == TaskbarDisplayKind.Embedded) Guard(HealthCheck);
            Guard(RenderNow);
        }
    }

    // ——— Mod uygulama ———
    private void ApplyMode()
    {
        if (_disposed) return;
        switch (Parse(_configuredMode))
        {
            case TaskbarDisplayKind.Off:
                Teardown();
                SetActive(TaskbarDisplayKind.Off);
                break;
            case TaskbarDisplayKind.Floating:
                // An explicitly chosen floating mode is not a fallback, so no fallback reason is
                // kept.
                DestroyBand();
                FallbackReason = null;
                ShowFloating();
                break;
            default: // Embedded
                // Stays on the floating bar until TryRecover, a taskbar restart or a mode change
                // clears the suspension.
                if (_embedSuspended) ShowFloating();
                else TryEmbed();
                break;
        }
    }

    /// <summary>
    /// The timers are set on every call, even when the kind does not change. The health timer runs
    /// only while embedded. The recover timer runs only while floating with embedding suspended and
    /// Embedded still configured. ModeChanged fires only on a real change.
    /// </summary>
    private void SetActive(TaskbarDisplayKind k)
    {
        _healthTimer.Enabled = k == TaskbarDisplayKind.Embedded;
        _recoverTimer.Enabled = k == TaskbarDisplayKind.Floating && _embedSuspended
                             && Parse(_configuredMode) == TaskbarDisplayKind.Embedded;
        if (ActiveMode == k) return;
        ActiveMode = k;
        _logger.LogInformation("Görev çubuğu göstergesi: {Mode}", k);
        ModeChanged?.Invoke(this, EventArgs.Empty);
    }

    private string[] Units => SpeedFormatter.UnitsFor(_configuredUnit);
    private bool ShowPing => _configuredPing && _latency is not null;

    /// <summary>
    /// The band's desired size comes from the DPI, the taskbar height, the unit labels and whether
    /// ping is shown. Placement then looks for a rectangle beside the tray, task list and
    /// obstacles.
    /// </summary>
    private PlacementResult ComputePlacement(TaskbarSnapshot snap)
    {
        var size = EmbeddedTaskbarBand.DesiredSize(snap.Dpi, snap.Rect.Height, Units, ShowPing);
        return TaskbarPlacement.Compute(new PlacementInput(snap.Rect, snap.Tray, snap.TaskList, snap.Obstacles, size, snap.Dpi));
    }

    // ——— Gömme ———
    private void TryEmbed()
    {
        try
        {
            var snap = TaskbarProbe.Read(_band?.Handle ?? IntPtr.Zero);
            // A missing taskbar counts as an embed failure, which may be retried. A lack of room
            // below skips the retry policy and falls back at once, and TryRecover polls for room
            // later.
            if (snap is null) { EmbedFailed("Shell_TrayWnd not found"); return; }

            var pl = ComputePlacement(snap);
            if (!pl.Ok)
            {
                FallBack(pl.Reason ?? "no placement");
                return;
            }

            // GetAncestor with GA_PARENT checks that the existing band is still a child of the
            // current taskbar. If so, it is moved in place instead of recreated.
            if (_band?.Handle is { } h && h != IntPtr.Zero && TbNative.IsWindow(h)
                && TbNative.GetAncestor(h, TbNative.GA_PARENT) == snap.Handle)
            {
                _band.WithPing = ShowPing;
                _band.MoveTo(pl.Rect!.Value, snap.Dpi, snap.LightTheme);
                ActivateSurface(_band);
                return;
            }

            // Otherwise a new band is built. The old one is destroyed first so that only one band
            // exists at a time.
            DestroyBand();
            var band = new EmbeddedTaskbarBand(_logger);
            band.WithPing = ShowPing;
            // On failure, the unused band is disposed and the reason counts toward the retry
            // policy.
            if (!band.TryCreate(snap, pl.Rect!.Value, Units, out var why))
            {
                band.Dispose();
                EmbedFailed(why);
                return;
            }
            _band = band;
            Wire(band);
            if (!band.IsLayered)
                _logger.LogInformation("Gömülü gösterge opak modda (katmanlı alt pencere desteklenmedi)");

            _logger.LogInformation("Gösterge görev çubuğuna gömüldü: {Rect} dpi={Dpi} yöntem={Variant}", pl.Rect, snap.Dpi, band.Method);
            FallbackReason = null;
            // After a successful embed the floating bar is released, so only one surface remains.
            DisposeFloating();
            ActivateSurface(band);
        }
        catch (Exception ex)
        {
            // Any exception skips the retry policy and goes straight to the floating bar.
            _logger.LogWarning(ex, "Gömme sırasında hata");
            FallBack($"exception: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// The display kind follows the surface's type. An immediate render fills the new surface
    /// without waiting for the next sample.
    /// </summary>
    private void ActivateSurface(ITaskbarSurface s)
    {
        _surface = s;
        SetActive(s is EmbeddedTaskbarBand ? TaskbarDisplayKind.Embedded : TaskbarDisplayKind.Floating);
        RenderNow();
    }

    private void EmbedFailed(string reason)
    {
        // The attempt number logged is the failure about to be recorded, hence RecentFailures + 1.
        _logger.LogInformation("Gömme başarısız ({Reason}); deneme {N}/{Max}", reason, _retry.RecentFailures + 1, _retry.MaxRetries);
        DestroyBand();
        // While a retry is pending, _surface is null, so RenderNow skips drawing. Stopping the
        // timer before starting it restarts the 1.5 s countdown to ApplyMode.
        if (_retry.RegisterFailure(DateTime.UtcNow))
        {
            _surface = null;
            _retryTimer.Stop();
            _retryTimer.Start();
            return;
        }
        FallBack(reason);
    }

    /// <summary>
    /// Gathers live facts about the band and the taskbar and lets TaskbarHealth pick an action.
    /// Reposition moves the band to the fresh placement, Reembed counts as an embed failure,
    /// Fallback switches to floating, and any other action leaves things as they are.
    /// </summary>
    private void HealthCheck()
    {
        if (_disposed || ActiveMode != TaskbarDisplayKind.Embedded || _band is null) return;
        var h = _band.Handle;
        var snap = TaskbarProbe.Read(h);
        // The band counts as alive only when its handle is non-zero and still names a window. The
        // parent, visibility and rectangle queries run only for a live band.
        bool alive = h != IntPtr.Zero && TbNative.IsWindow(h);
        var pl = snap is null ? PlacementResult.Fail("no taskbar") : ComputePlacement(snap);
        var verdict = TaskbarHealth.Evaluate(new HealthInput(
            alive,
            snap is not null,
            alive && snap is not null && TbNative.GetAncestor(h, TbNative.GA_PARENT) == snap.Handle,
            snap?.Visible ?? false,
            alive && TbNative.IsWindowVisible(h),
            alive ? TbNative.RectOf(h) : Rectangle.Empty,
            snap?.Rect ?? Rectangle.Empty,
            snap?.Tray ?? Rectangle.Empty,
            pl,
            snap?.Dpi ?? 96,
            _band.Dpi));

        switch (verdict.Action)
        {
            case HealthAction.Reposition:
                _logger.LogDebug("Gösterge yeniden konumlanıyor: {Reason}", verdict.Reason);
                _band.MoveTo(pl.Rect!.Value, snap!.Dpi, snap.LightTheme);
                break;
            case HealthAction.Reembed:
                _logger.LogInformation("Sağlık denetimi: {Reason} → yeniden gömülüyor", verdict.Reason);
                EmbedFailed(verdict.Reason);
                break;
            case HealthAction.Fallback:
                FallBack(verdict.Reason);
                break;
        }
    }

    /// <summary>
    /// Suspends embedding and switches to the floating bar. Later fallbacks only log and update
    /// FallbackReason, because _fallbackNotified has already been set.
    /// </summary>
    private void FallBack(string reason)
    {
        _logger.LogWarning("Görev çubuğuna gömme bırakıldı, yüzen çubuğa geçiliyor: {Reason}", reason);
        DestroyBand();
        _embedSuspended = true;
        FallbackReason = reason;
        ShowFloating();
        if (!_fallbackNotified) { _fallbackNotified = true; FellBack?.Invoke(this, reason); }
    }

    // ——— Yüzen mod (gömülemiyorsa) ———
    private void ShowFloating()
    {
        // An undisposed bar is reused. Otherwise a new one is created, wired and docked.
        if (_floating is { IsDisposed: false })
        {
            ActivateSurface(_floating);
            return;
        }
        try
        {
            var bar = new FloatingTaskbarBar();
            _floating = bar;
            Wire(bar);
            bar.ShowDocked();
            ActivateSurface(bar);
        }
        catch (Exception ex)
        {
            // If the bar cannot be shown, it is released and the mode is reported as Off with no
            // surface.
            _logger.LogError(ex, "Yüzen çubuk gösterilemedi");
            DisposeFloating();
            SetActive(TaskbarDisplayKind.Off);
        }
    }

    private void TryRecover()
    {
        // The timer stops itself once embedding is no longer suspended or Embedded is no longer
        // configured. With 5 recoveries used, it stops for good until the mode changes.
        if (!_embedSuspended || Parse(_configuredMode) != TaskbarDisplayKind.Embedded) { _recoverTimer.Stop(); return; }
        if (_autoRecoveries >= MaxAutoRecoveries) { _recoverTimer.Stop(); return; }
        var snap = TaskbarProbe.Read(IntPtr.Zero);
        // Without a visible taskbar that has room, the tick does nothing and waits 30 s for the
        // next one.
        if (snap is null || !snap.Visible || !ComputePlacement(snap).Ok) return;
        _autoRecoveries++;
        _logger.LogInformation("Görev çubuğunda yer var; gömme yeniden deneniyor ({N}/{Max})", _autoRecoveries, MaxAutoRecoveries);
        _embedSuspended = false;
        _retry.Reset();
        TryEmbed();
    }

    // ——— Olaylar ———
    private void OnTaskbarCreated()
    {
        // The old band belonged to the previous taskbar, so it is destroyed. The retry timer then
        // runs ApplyMode 1.5 s later rather than at once. Nothing happens unless the mode is
        // Embedded.
        _logger.LogInformation("TaskbarCreated alındı (explorer yeniden başladı)");
        if (Parse(_configuredMode) != TaskbarDisplayKind.Embedded) return;
        _embedSuspended = false;
        _retry.Reset();
        DestroyBand();
        _retryTimer.Stop();
        _retryTimer.Start();
    }

    private void OnEnvironmentChanged()
    {
        // Runs after setting, display or DPI messages; while embedded, the band is checked for a
        // new position before the style is refreshed.
        if (ActiveMode == TaskbarDisplayKind.Embedded) HealthCheck();
        _surface?.RefreshStyle();
    }

    private void OnLatency(object? sender, EventArgs e)
    {
        // Latency events count only when ping is enabled. They share the _posted flag with
        // samples, so the two together queue at most one render.
        if (_configuredPing && Interlocked.Exchange(ref _posted, 1) == 0)
            Post(() => { _posted = 0; RenderWhenReady(); });
    }

    private void OnSample(object? sender, ThroughputSample e)
    {
        // Exchange returns the old value, so only the caller that turns 0 into 1 posts. For
        // example, ten samples that arrive before the UI thread runs lead to a single render.
        if (Interlocked.Exchange(ref _posted, 1) == 0)
            Post(() => { _posted = 0; RenderWhenReady(); });
    }

    private void RenderWhenReady()
    {
        // For example, if the last render was 300 ms ago, wait is 600 ms and the defer timer fires
        // after 600 ms. A request made while that timer is already pending adds nothing.
        var wait = MinRenderInterval - (DateTime.UtcNow - _lastRender);
        if (wait > TimeSpan.Zero)
        {
            if (!_deferTimer.Enabled)
            {
                // Math.Max keeps the interval at least 1 ms.
                _deferTimer.Interval = Math.Max(1, (int)wait.TotalMilliseconds);
                _deferTimer.Start();
            }
            return;
        }
        RenderNow();
    }

    private SparklineData? BuildSparkline()
    {
        try
        {
            // Uses at most the last 30 samples of the 30-second window. Fewer than 2 samples, or
            // any exception, yields null so that rendering still goes ahead without a sparkline.
            var recent = _source.Recent(TimeSpan.FromSeconds(30));
            if (recent.Count < 2) return null;
            int n = Math.Min(recent.Count, 30);
            int start = recent.Count - n;
            var down = new double[n];
            var up = new double[n];
            for (int i = 0; i < n; i++)
            {
                down[i] = recent[start + i].DownBytesPerSec;
                up[i] = recent[start + i].UpBytesPerSec;
            }
            return new SparklineData(down, up);
        }
        catch
        {
            return null;
        }
    }

    private void RenderNow()
    {
        if (_disposed || _surface is null) return;
        // The time is stamped before drawing, so the throttle counts from this attempt. A missing
        // sample is shown as zero speeds.
        _lastRender = DateTime.UtcNow;
        var s = _source.Latest;
        double down = s?.DownBytesPerSec ?? 0, up = s?.UpBytesPerSec ?? 0;

        FormattedSpeed downSpeed = SpeedFormatter.Format(down, _configuredUnit, null), upSpeed = SpeedFormatter.Format(up, _configuredUnit, null);
        PingValue? p = ShowPing ? HealthLevels.ToPingValue(_latency!.LatestInternetLatencyMs) : null;
        _surface.SetSpeeds(downSpeed, upSpeed, Units, p, _configuredSpark ? BuildSparkline() : null);

        // A visible hover popup and a visible flyout refresh together with the surface.
        var popup = _popup;
        if (popup is not null && popup.Visible) popup.RefreshData();
        var fly = _flyout;
        if (fly is not null && !fly.IsDisposed && fly.Visible) fly.RefreshData();
    }

    private void Wire(ITaskbarSurface s)
    {
        // Each handler captures the surface it was wired to, so popups and the flyout are placed
        // against that surface's bounds.
        s.Clicked += (_, _) => Guard(() => OnSurfaceClicked(s));
        s.MenuRequested += (_, p) =>
        {
            // A right click hides the popup and brings the host's hidden message window to the
            // foreground before raising MenuRequested with the click point.
            HidePopup();
            if (_msgWindow is not null) TbNative.SetForegroundWindow(_msgWindow.Handle);
            MenuRequested?.Invoke(this, p);
        };
        s.HoverStarted += (_, _) => Guard(() => ShowPopup(s));
        // Hover end starts the grace timer instead of hiding at once. Moving onto the popup stops
        // that timer through the popup's MouseEnter handler.
        s.HoverEnded += (_, _) => { _graceTimer.Stop(); _graceTimer.Start(); };
    }

    private bool FlyoutMode => string.Equals(_options.CurrentValue.BandClickAction, "Flyout", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unless the click action is "Flyout", a click closes any flyout and raises Clicked. In flyout
    /// mode a click toggles the flyout, except that a click within 350 ms of the flyout closing is
    /// ignored.
    /// </summary>
    private void OnSurfaceClicked(ITaskbarSurface s)
    {
        HidePopup();
        if (!FlyoutMode)
        {
            CloseFlyout();
            Clicked?.Invoke(this, EventArgs.Empty);
            return;
        }
        var fly = _flyout;
        if (fly is not null && !fly.IsDisposed && fly.Visible)
        {
            CloseFlyout();
            return;
        }
        if (_flyout is not null && Environment.TickCount64 - _flyout.ClosedAtTick < 350) return;
        ShowFlyout(s);
    }

    private void ShowFlyout(ITaskbarSurface s)
    {
        _graceTimer.Stop();
        // The flyout is created lazily and reused until disposed. Its requests are raised again as
        // host events through Guard.
        if (_flyout is null || _flyout.IsDisposed)
        {
            var fly = new QuickFlyout(_source, _wifi, () => _configuredUnit, _latency);
            fly.RunRequested += (_, _) => Guard(() => RunTestRequested?.Invoke(this, EventArgs.Empty));
            fly.DashboardRequested += (_, _) => Guard(() => Clicked?.Invoke(this, EventArgs.Empty));
            fly.SettingsRequested += (_, _) => Guard(() => SettingsRequested?.Invoke(this, EventArgs.Empty));
            _flyout = fly;
        }
        _flyout.ShowAt(s.ScreenBounds, s.Dpi, _flyoutStatus);
    }

    private void CloseFlyout()
    {
        var fly = _flyout;
        if (fly is not null && !fly.IsDisposed && fly.Visible)
            fly.Close();
    }

    public void UpdateStatus(SpeedTestResult? last, DateTime? nextEtaLocal, int todayCount, int maxPerDay)
    {
        // Stored for the next time the flyout opens, and pushed to the flyout right away if it is
        // visible.
        _flyoutStatus = new FlyoutStatus(last, nextEtaLocal, todayCount, maxPerDay);
        var fly = _flyout;
        if (fly is not null && !fly.IsDisposed && fly.Visible)
            fly.SetStatus(_flyoutStatus);
    }

    private void ShowPopup(ITaskbarSurface s)
    {
        _graceTimer.Stop();
        // No hover popup is shown while the flyout is visible.
        if (_flyout is { IsDisposed: false, Visible: true }) return;
        if (_popup is null || _popup.IsDisposed)
        {
            _popup = new HoverPopup(_source, _wifi, () => _configuredUnit, _latency);
            _popup.MouseEnter += (_, _) => _graceTimer.Stop();
            _popup.MouseLeave += (_, _) => { _graceTimer.Stop(); _graceTimer.Start(); };
        }
        _popup.ShowAt(s.ScreenBounds, s.Dpi);
    }

    private void HidePopupIfMouseAway()
    {
        if (_popup is not { Visible: true } popup) return;
        var m = Cursor.Position;
        // The popup hides only when the cursor is over neither the popup nor the active surface.
        if (popup.Bounds.Contains(m)) return;
        if (_surface?.ScreenBounds.Contains(m) == true) return;
        popup.Hide();
    }

    private void HidePopup()
    {
        _graceTimer.Stop();
        if (_popup is not null && _popup.Visible) _popup.Hide();
    }

    private void OnStyleChanged(object? sender, EventArgs e)
    {
        // Style changes may arrive on any thread, so the refresh is queued onto the UI thread.
        Post(() =>
        {
            _surface?.RefreshStyle();
            HoverPopup? popup = _popup;
            if (popup is not null && popup.Visible) popup.Invalidate();
            QuickFlyout? fly = _flyout;
            if (fly is not null && !fly.IsDisposed && fly.Visible) fly.Invalidate();
        });
    }

    private void Post(Action action)
    {
        var sync = _sync;
        // Dropped work still clears _posted. Otherwise the flag would stay at 1 and no later
        // sample would ever queue another render.
        if (sync is null || _disposed)
        {
            Volatile.Write(ref _posted, 0);
            return;
        }
        try
        {
            sync.Post(_ => Guard(action), null);
        }
        catch (Exception ex) when (ex is ObjectDisposedException || ex is InvalidOperationException)
        {
            Volatile.Write(ref _posted, 0);
        }
    }

    /// <summary>
    /// Does nothing after Dispose. An exception while embedded, or while a band exists, switches to
    /// the floating bar, and an error during that fallback is swallowed.
    /// </summary>
    private void Guard(Action action)
    {
        if (_disposed) return;
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Görev çubuğu göstergesi hatası");
            if (ActiveMode == TaskbarDisplayKind.Embedded || _band is not null)
            {
                try { FallBack("exception: " + ex.GetType().Name); } catch { }
            }
        }
    }

    private void DestroyBand()
    {
        if (_band is null) return;
        // Clearing _surface keeps RenderNow from drawing on a disposed window.
        if (ReferenceEquals(_surface, _band)) _surface = null;
        try
        {
            _band.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Gömülü pencere kapatılamadı");
        }
        _band = null;
    }

    private void DisposeFloating()
    {
        if (_floating is null) return;
        if (ReferenceEquals(_surface, _floating)) _surface = null;
        try
        {
            _floating.Close();
            _floating.Dispose();
        }
        catch { }
        _floating = null;
    }

    /// <summary>
    /// Used for Off mode; it closes the popup and flyout and releases both surfaces.
    /// </summary>
    private void Teardown()
    {
        HidePopup();
        CloseFlyout();
        DestroyBand();
        DisposeFloating();
        _surface = null;
    }

    public void Dispose()
    {
        // Repeated calls do nothing. _disposed is set right after the band goes, so any callback
        // still queued becomes a no-op in Guard and Post.
        if (_disposed) return;
        try { DestroyBand(); } catch { }
        _disposed = true;
        _source.SampleAvailable -= OnSample;
        if (_latency is not null) _latency.LatencyUpdated -= OnLatency;
        Theme.Changed -= OnStyleChanged;
        S.Changed -= OnStyleChanged;
        _optionsSub?.Dispose();
        foreach (var t in new[] { _healthTimer, _recoverTimer, _deferTimer, _graceTimer, _retryTimer })
            t.Dispose();
        try { DisposeFloating(); } catch { }
        try { _popup?.Dispose(); } catch { }
        try { _flyout?.Dispose(); } catch { }
        try { _msgWindow?.DestroyHandle(); } catch { }
    }

    /// <summary>
    /// A hidden tool window that receives system broadcasts and hands them to the host through
    /// Post.
    /// </summary>
    private sealed class MessageWindow : NativeWindow
    {
        private const int WM_SETTINGCHANGE = 0x001A;
        private const int WM_DISPLAYCHANGE = 0x007E;
        private const int WM_DPICHANGED = 0x02E0;
        private const int WS_EX_TOOLWINDOW = 0x80;

        private readonly TaskbarDisplayHost _host;
        private readonly uint _taskbarCreated;
        private bool _pending;

        public MessageWindow(TaskbarDisplayHost host)
        {
            _host = host;
            // The shell broadcasts this registered message when it creates the taskbar. An id of 0
            // means registration failed, and the check below then ignores it.
            _taskbarCreated = TbNative.RegisterWindowMessage("TaskbarCreated");
            CreateHandle(new CreateParams { Caption = "NetworkSpeedMonitor.TaskbarHost", ExStyle = WS_EX_TOOLWINDOW });
        }

        protected override void WndProc(ref Message m)
        {
            if (_taskbarCreated != 0 && m.Msg == (int)_taskbarCreated)
            {
                _host.Post(_host.OnTaskbarCreated);
            }
            else if ((m.Msg is WM_SETTINGCHANGE or WM_DISPLAYCHANGE or WM_DPICHANGED) && !_pending)
            {
                // _pending folds a burst of setting, display and DPI messages into a single queued
                // refresh. It is cleared when that refresh runs.
                _pending = true;
                _host.Post(() =>
                {
                    _pending = false;
                    _host.OnEnvironmentChanged();
                });
            }
            // Every message, including the handled ones, still goes to default processing.
            base.WndProc(ref m);
        }
    }
}
