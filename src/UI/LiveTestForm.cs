/*
 * Shows a borderless, top-most popup that draws a live speed-test gauge, three result columns, a
 * bufferbloat and diagnosis row, and a server footer. While the test runs, the caller pushes state
 * through OnProgress, then calls Complete with the result. Both methods only set fields and call
 * Invalidate, and OnPaint redraws everything from those fields under a ScaleTransform from logical
 * to device pixels. A 16 ms timer eases the displayed value toward the target and, after
 * completion, closes the window once the cursor has stayed off it for 8 s. Theme and language
 * events are marshalled back to the UI thread and unsubscribed in Dispose.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;
using NetworkSpeedMonitor.UI.Taskbar;

namespace NetworkSpeedMonitor.UI;

/// <summary>
/// Floating speed-test window (Ookla-style gauge), opened when the test starts and
/// updated live by the test's progress callback.
/// It is not the taskbar display and shows no system figures (live CPU/GPU/RAM): it is a
/// short-lived panel for the moment of the test, not a permanent monitor. Colours and
/// fonts still come from Theme; nothing is recomputed here.
/// </summary>
public sealed class LiveTestForm : Form
{
    // ═══ geometry in LOGICAL pixels (always ×DPI when drawn) ═══════════════════
    private const int LW = 380, LH = 462;
    /// <summary>
    /// Cx and Cy are the centre of the 244×244 rectangle at (68,54) used by DrawArc (68+122=190,
    /// 54+122=176), so the ticks and needle placed through Pt line up with the arc.
    /// </summary>
    private const float Cx = 190f, Cy = 176f, R = 122f, ArcW = 16f;
    /// <summary>
    /// GDI+ angles run clockwise from the positive x-axis, so the arc starts at the lower left
    /// (135°) and ends at the lower right (405°, the same as 45°), leaving a 90° gap at the bottom.
    /// </summary>
    private const float StartAngle = 135f, SweepAngle = 270f;

    // Gauge scale as Ookla's (latency in ms, speed in Mbps, the same list).
    private static readonly double[] GaugeScale = { 0, 5, 10, 50, 100, 250, 500, 1000 };

    /// <summary>
    /// These rectangles are in logical coordinates; mouse positions are divided by K in ToLogical
    /// before they are tested against them.
    /// </summary>
    private static readonly RectangleF CloseRect = new(342, 12, 28, 28);
    private static readonly RectangleF BadgeRect = new(24, 374, 46, 22);
    private static readonly RectangleF DiagRect = new(24, 402, 332, 18);

    // ═══ state (written on the UI thread through OnProgress, read in OnPaint) ═
    private SpeedTestPhase _phase = SpeedTestPhase.Connecting;
    /// <summary>
    /// Set by OnProgress and Complete; only Tick moves _shown toward it.
    /// </summary>
    private double _target;            // the gauge's target value (Mbps)
    private double _shown;             // value shown (eases towards the target between updates, as the taskbar does)
    /// <summary>
    /// Fraction of the current phase as reported; it is clamped to 0..1 only when drawn.
    /// </summary>
    private double _phaseFraction;     // progress bar
    /// <summary>
    /// Each stays null until its phase reports a value, and DrawResultCol shows a null as "–".
    /// </summary>
    private double? _pingMs, _dlMbps, _ulMbps;
    private string? _server, _isp, _error;
    private string? _backend;      // the backend that ran the test, shown in the footer; null if unknown
    private double? _loadedLatMs, _dlLatMs, _ulLatMs; // latency under load, as the current backend measured it
    private string? _grade;        // bufferbloat grade A–F for the badge; null if not measured
    private string? _diagDetail;   // the diagnosis detail text; only for the tooltip
    private DiagnosisCode _diag;   // the diagnosis as a code, turned into a sentence through S
    /// <summary>
    /// Once true, OnProgress ignores further reports and Tick runs the auto-close countdown.
    /// </summary>
    private bool _done;
    private bool _hoverClose;
    /// <summary>
    /// Absolute deadline in Environment.TickCount64 milliseconds; meaningful only after Complete
    /// has set it.
    /// </summary>
    private long _closeAtMs;
    /// <summary>
    /// Stopwatch time of the previous tick in seconds, used to derive dt; OnHandleCreated resets it
    /// so the first frame does not count the time since construction.
    /// </summary>
    private double _lastT;

    // ═══ cached fonts (not one per frame) ═══════════════════════════════════
    private readonly Font _fPhase, _fBig, _fUnit, _fTick, _fLabel, _fVal, _fValUnit, _fSmall;

    private readonly ToolTip _tip = new() { InitialDelay = 250, ReshowDelay = 100, AutoPopDelay = 12000 };
    /// <summary>
    /// About 60 frames per second; it drives only Tick and is started in OnHandleCreated.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 16 };
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>
    /// ReleaseCapture and SendMessage let OnMouseDown turn a left-drag anywhere on the form into a
    /// window move.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint h, int msg, int w, int l);

    /// <summary>
    /// Sets the window style, builds the cached fonts from the Theme font families, and subscribes
    /// to the timer and to the static theme and language events.
    /// </summary>
    public LiveTestForm()
    {
        // Sizing is done by hand from LW/LH × K in ApplyScaledBounds, so the framework's own
        // autoscaling is turned off.
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        Text = S.LiveTitle;
        AccessibleName = S.LiveTitle;
        // Double buffering with UserPaint and AllPaintingInWmPaint avoids flicker while the whole
        // surface is repainted on each easing frame.
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
               | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);

        var body = Theme.Body.FontFamily;
        var metric = Theme.Metric.FontFamily;
        // Sizes are given in pixels at 96 DPI; OnPaint's ScaleTransform(K, K) enlarges text by the
        // same factor as the shapes.
        _fPhase = new Font(body, 15f, FontStyle.Bold, GraphicsUnit.Pixel);
        _fBig = new Font(metric, 42f, FontStyle.Bold, GraphicsUnit.Pixel);
        _fUnit = new Font(body, 13f, FontStyle.Regular, GraphicsUnit.Pixel);
        _fTick = new Font(body, 11f, FontStyle.Regular, GraphicsUnit.Pixel);
        _fLabel = new Font(body, 12f, FontStyle.Regular, GraphicsUnit.Pixel);
        _fVal = new Font(metric, 21f, FontStyle.Bold, GraphicsUnit.Pixel);
        _fValUnit = new Font(body, 11f, FontStyle.Regular, GraphicsUnit.Pixel);
        _fSmall = new Font(body, 12f, FontStyle.Regular, GraphicsUnit.Pixel);

        _timer.Tick += (_, _) => Tick();
        // Theme.Changed and S.Changed are static events, so Dispose must remove these handlers or
        // the events keep the form reachable.
        Theme.Changed += OnThemeChanged;
        S.Changed += OnLangChanged;
    }

    /// <summary>
    /// Showing without activation leaves keyboard focus in the window the user was working in.
    /// </summary>
    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams
    {
        // The tool-window extended style keeps the popup out of the taskbar and the Alt+Tab list.
        get { var cp = base.CreateParams; cp.ExStyle |= 0x80; /* WS_EX_TOOLWINDOW */ return cp; }
    }

    // Effective logical scale from the form's DPI.
    private float K => Theme.DpiOf(this) / 96f; // Mono'da DeviceDpi yok: DPI formun Graphics'inden

    // ═══ public API (called on the UI thread) ════════════════════════════════
    public void OnProgress(SpeedTestProgress p)
    {
        // Once Complete has run, late progress callbacks are dropped so they cannot overwrite the
        // final figures.
        if (IsDisposed || _done) return;
        _phase = p.Phase;
        _phaseFraction = p.Fraction;
        // Server and ISP only change on a non-null value, so a report without them keeps the names
        // seen earlier.
        if (p.ServerName != null) _server = p.ServerName;
        if (p.Isp != null) _isp = p.Isp;
        if (p.LoadedLatencyMs is { } loadedMs) _loadedLatMs = loadedMs;  // sticky: only a new non-null value overwrites it
        // Connecting and any other phase leave _target alone, so the gauge holds its last value.
        switch (p.Phase)
        {
            case SpeedTestPhase.Ping:
                if (p.PingMs is { } ping) _pingMs = ping;
                // The gauge target drops to 0 even if it was above zero, so the needle eases back
                // down while the ping runs.
                _target = 0; // the gauge stays at 0 during ping (response timer)
                break;
            case SpeedTestPhase.Download:
                // A download sample without Mbps leaves both the stored value and the target
                // unchanged.
                if (p.Mbps is { } dl) { _dlMbps = dl; _target = dl; }
                break;
            case SpeedTestPhase.Upload:
                if (p.Mbps is { } ul) { _ulMbps = ul; _target = ul; }
                break;
        }
        // This only schedules a repaint; the needle motion comes from Tick easing _shown.
        Invalidate();
    }

    public void Complete(SpeedTestResult r)
    {
        // Unlike OnProgress it does not check _done, so a second call overwrites the first result.
        if (IsDisposed) return;
        _done = true;
        _phaseFraction = 1;
        if (r.IsSuccess)
        {
            _phase = SpeedTestPhase.Done;
            _pingMs = r.PingMs; _dlMbps = r.DownloadMbps; _ulMbps = r.UploadMbps;
            // After the upload phase the needle sat on the upload speed; it now eases back to the
            // download figure.
            _target = r.DownloadMbps; // the gauge ends on download, as Ookla's does when done
            if (!string.IsNullOrEmpty(r.ServerName)) _server = r.ServerName;
            if (!string.IsNullOrEmpty(r.Isp)) _isp = r.Isp;
            _backend = string.IsNullOrWhiteSpace(r.Backend) ? null : r.Backend;
            _dlLatMs = r.DownloadLatencyMs; _ulLatMs = r.UploadLatencyMs;
            // The grade is stored trimmed; a null grade hides the badge in DrawInsight and its
            // tooltip.
            _grade = string.IsNullOrWhiteSpace(r.BufferbloatGrade) ? null : r.BufferbloatGrade!.Trim();
            _diag = r.Diagnosis;
            _diagDetail = r.DiagnosisDetail;
        }
        else
        {
            // Values gathered so far stay in place, but a non-null _error switches PhaseText,
            // PhaseColor, the footer and the insight row to the failure state.
            _error = string.IsNullOrWhiteSpace(r.ErrorMessage) ? S.LiveFailed : r.ErrorMessage;
            _target = 0;
        }
        // For example, completing at TickCount64 = 50000 sets the deadline to 58000; Tick keeps
        // pushing it forward while the cursor is over the form.
        _closeAtMs = Environment.TickCount64 + 8000; // 8 s of grace; hovering postpones it
        Invalidate();
    }

    // ═══ sizing + positioning ═══════════════════════════════════════════════
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The window is placed only once, at load; later DPI changes resize it without moving it.
        ApplyScaledBounds(reposition: true);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.ApplyWindowChrome(this);
        // UpdateRegion returns early without a handle, so the rounded clip can only be set up here
        // or later.
        UpdateRegion();
        // _lastT is reset before the timer starts so the first dt is a single frame.
        _lastT = _clock.Elapsed.TotalSeconds;
        _timer.Start();
    }

    // Mono'da DpiChanged yok: WM_DPICHANGED.
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // The message is handled by the base first, then K is read from the form's new DPI to
        // resize it.
        if (m.Msg == 0x02E0) ApplyScaledBounds(reposition: false);
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); UpdateRegion(); }

    private void ApplyScaledBounds(bool reposition)
    {
        // For example, at 144 DPI K = 1.5, so the client size becomes 570×693.
        var cs = new Size((int)Math.Round(LW * K), (int)Math.Round(LH * K));
        if (!reposition) { ClientSize = cs; return; } // DPI change: resize only, do not move the popup
        // Places the popup on the screen under the cursor, at the bottom-right of its working
        // area, with a 12-logical-pixel margin. With K = 1.5, Right = 1920 and Bottom = 1040, the
        // location is (1920-570-18, 1040-693-18) = (1332, 329).
        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        int m = (int)Math.Round(12 * K);
        // ClientSize is set first because the location math reads the new Width and Height; with
        // no border these equal the client size.
        ClientSize = cs;
        Location = new Point(wa.Right - Width - m, wa.Bottom - Height - m);
    }

    private void UpdateRegion()
    {
        if (!IsHandleCreated) return;
        // On build 22000 and later the region is cleared and the system rounds the corners.
        // Earlier builds clip to a rounded rectangle of radius 12×K, recomputed on every resize.
        if (Environment.OSVersion.Version.Build >= 22000) { Region = null; return; } // Windows 11 rounds the corners
        using var path = Theme.RoundedRect(new Rectangle(0, 0, Width, Height), (int)(12 * K));
        Region = new Region(path);
    }

    // ═══ live theme/language ═══════════════════════════════════════════════
    private void OnThemeChanged(object? s, EventArgs e)
    {
        if (IsDisposed) return;
        // The event may fire on another thread, so the handler reposts itself to the UI thread.
        // BeginInvoke failures, such as when there is no handle, are swallowed.
        if (InvokeRequired) { try { BeginInvoke(() => OnThemeChanged(s, e)); } catch { } return; }
        if (IsHandleCreated) Theme.ApplyWindowChrome(this);
        Invalidate();
    }

    private void OnLangChanged(object? s, EventArgs e)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { try { BeginInvoke(() => OnLangChanged(s, e)); } catch { } return; }
        // Painted text is read from S on each OnPaint, so only the title strings need resetting
        // before the repaint.
        Text = S.LiveTitle;
        AccessibleName = S.LiveTitle;
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Theme.Changed -= OnThemeChanged;
            S.Changed -= OnLangChanged;
            // The timer, the tooltip and the eight fonts built in the constructor are owned by the
            // form and disposed with it.
            _timer.Dispose();
            _tip.Dispose();
            foreach (var f in new[] { _fPhase, _fBig, _fUnit, _fTick, _fLabel, _fVal, _fValUnit, _fSmall })
                f.Dispose();
        }
        base.Dispose(disposing);
    }

    // ═══ animation + auto-dismiss ═════════════════════════════════════════════
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape closes the popup at any stage, including mid-test.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void Tick()
    {
        // Frame-rate-independent exponential easing: shown += (target - shown) * (1 - exp(-k*dt)).
        double now = _clock.Elapsed.TotalSeconds;
        // dt is clamped to 1–100 ms, so after a stall one frame covers at most 1-exp(-0.7) ≈ 50%
        // of the gap.
        double dt = Math.Clamp(now - _lastT, 1d / 1000, 100d / 1000);
        _lastT = now;

        double d = _target - _shown;
        if (Math.Abs(d) > 0.005)
        {
            // With k = 7 and dt = 0.016 the factor is about 0.106, so each frame closes about
            // 10.6% of the remaining gap and 95% is reached in ln(20)/7 ≈ 0.43 s.
            _shown += d * (1 - Math.Exp(-dt * 7.0));
            Invalidate();
        }
        else if (_shown != _target)
        {
            // Inside 0.005 the value snaps to the target so repainting stops once the needle
            // settles.
            _shown = _target; Invalidate();
        }

        if (_done)
        {
            long nowMs = Environment.TickCount64;
            // Hovering keeps extending the deadline, so the popup closes 8 s after the cursor
            // leaves.
            if (IsHovered()) _closeAtMs = nowMs + 8000;
            else if (nowMs >= _closeAtMs) Close();
        }
    }

    /// <summary>
    /// Bounds and Cursor.Position are both in screen coordinates.
    /// </summary>
    private bool IsHovered() => IsHandleCreated && Bounds.Contains(Cursor.Position);

    // ═══ hit-testing (logical coordinates, DPI already undone in Pt) ═════════
    private PointF ToLogical(Point p) => new(p.X / K, p.Y / K);

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        UpdateTip(ToLogical(e.Location));
        bool h = CloseRect.Contains(ToLogical(e.Location));
        // The cursor is changed and the form repainted only when the hover state flips, not on
        // every move.
        if (h != _hoverClose) { _hoverClose = h; Cursor = h ? Cursors.Hand : Cursors.Default; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hoverClose) { _hoverClose = false; Cursor = Cursors.Default; Invalidate(); }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        // A click on the close button closes the form; any other left click starts a drag.
        if (CloseRect.Contains(ToLogical(e.Location))) { Close(); return; }
        try { ReleaseCapture(); } catch (EntryPointNotFoundException) { return; } // Mono: user32'de yok, sürükleme olmaz
        // Releasing capture and then sending a non-client left-button-down on the caption area
        // hands the drag to the system's window-move loop.
        SendMessage(Handle, 0xA1 /* WM_NCLBUTTONDOWN */, 2 /* HTCAPTION */, 0);
    }

    // ═══ gauge geometry ═════════════════════════════════════════════════════
    /// <summary>Value interpolated on the scale → fraction [0..1] of the arc, clamped outside the range.</summary>
    internal static double ValueToFraction(double v)
    {
        // Maps a value piecewise-linearly between the eight ticks, which sit at equal angles. For
        // example, v = 75 lies in segment 3 (50..100), giving (3 + 25/50)/7 = 0.5, the middle of
        // the arc.
        if (v <= 0) return 0;
        if (v >= GaugeScale[^1]) return 1;
        for (int i = 0; i < GaugeScale.Length - 1; i++)
            if (v <= GaugeScale[i + 1])
                return (i + (v - GaugeScale[i]) / (GaugeScale[i + 1] - GaugeScale[i])) / (GaugeScale.Length - 1);
        // Reached only when no comparison holds, as with NaN, which then maps to a full arc.
        return 1;
    }

    private static Color Lerp(Color a, Color b, double t)
    {
        // Callers pass t×1.15, which can exceed 1, so t is clamped; alpha is always opaque.
        t = Math.Clamp(t, 0, 1);
        return Color.FromArgb(255,
            (int)(a.R + (b.R - a.R) * t),
            (int)(a.G + (b.G - a.G) * t),
            (int)(a.B + (b.B - a.B) * t));
    }

    private static PointF Pt(float r, double angDeg)
    {
        double rad = angDeg * Math.PI / 180.0;
        // Converts polar coordinates around the gauge centre into logical points, using the same
        // clockwise degrees as DrawArc.
        return new PointF(Cx + (float)(Math.Cos(rad) * r), Cy + (float)(Math.Sin(rad) * r));
    }

    // The active arc takes the colour of the speed phase.
    // Ping and Done use Download: the gauge shows the speed run, not the latency one.
    private Color GaugeColor() => _phase == SpeedTestPhase.Upload ? Theme.Upload : Theme.Download;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // The clear fills the whole device surface before the scale is applied.
        g.Clear(Theme.Surface); // not glass: an opaque surface

        // All drawing below uses logical units from the constants.
        g.ScaleTransform(K, K);

        // The half-pixel inset keeps the 1-pixel border stroke inside the client area.
        using (var rim = AppIcon.RoundedRect(new RectangleF(0.5f, 0.5f, LW - 1, LH - 1), 12))
        using (var pen = new Pen(Theme.Border, 1f))
            g.DrawPath(pen, rim);

        DrawHeader(g);
        DrawGauge(g);
        DrawValue(g);
        DrawProgressBar(g);
        DrawResults(g);
        DrawInsight(g);
        DrawFooter(g);
    }

    private string PhaseText => _error != null ? S.LiveFailed : _phase switch
    {
        SpeedTestPhase.Connecting => S.LiveConnecting,
        SpeedTestPhase.Ping => S.LivePing,
        SpeedTestPhase.Download => S.LiveDownload,
        SpeedTestPhase.Upload => S.LiveUpload,
        _ => S.LiveDone,
    };

    private Color PhaseColor => _error != null ? Theme.Danger : _phase switch
    {
        SpeedTestPhase.Ping => Theme.Ping,
        SpeedTestPhase.Download => Theme.Download,
        SpeedTestPhase.Upload => Theme.Upload,
        SpeedTestPhase.Done => Theme.Success,
        _ => Theme.TextMuted,
    };

    // ═══ header: phase dot + phase name + close button ═══════════════════════
    private void DrawHeader(Graphics g)
    {
        using (var dot = new SolidBrush(PhaseColor)) g.FillEllipse(dot, 24, 24, 10, 10);
        DrawText(g, PhaseText, _fPhase, Theme.Text, new RectangleF(42, 16, 270, 26), StringAlignment.Near);

        if (_hoverClose)
            using (var h = new SolidBrush(Theme.Hover)) g.FillEllipse(h, CloseRect);
        using var pen = new Pen(_hoverClose ? Theme.Text : Theme.TextMuted, 1.6f)
        { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // The close glyph is two 10-pixel diagonals crossing at the centre of CloseRect.
        float cx = CloseRect.X + CloseRect.Width / 2, cy = CloseRect.Y + CloseRect.Height / 2;
        g.DrawLine(pen, cx - 5, cy - 5, cx + 5, cy + 5);
        g.DrawLine(pen, cx - 5, cy + 5, cx + 5, cy - 5);
    }

    // ═══ gauge: scale 0–1000 (in effect logarithmic, as Ookla's), 270° arc ══
    // Track + fill (Theme.Download/Upload); it does not replace the taskbar display,
    // it lasts only as long as the test.
    private void DrawGauge(Graphics g)
    {
        Color active = GaugeColor();
        var rect = new RectangleF(68, 54, 244, 244);
        // The track alpha is slightly higher on dark themes.
        using (var trackPen = new Pen(Color.FromArgb(Theme.IsDark ? 46 : 36, Theme.TextMuted), ArcW) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(trackPen, rect, StartAngle, SweepAngle);

        double frac = ValueToFraction(_shown);
        // For example, a fraction of 0.5 fills 135° of the 270° arc.
        float filled = (float)(SweepAngle * frac);
        // A fill of under 0.5° is not drawn.
        if (filled > 0.5f)
        {
            Color faded = Lerp(active, Theme.Surface, 0.62);
            // The gradient is drawn in 2° steps of 2.6° each, so neighbours overlap without seams.
            // A 135° fill gives 68 segments, and the last is cut to 135−134 = 1°.
            int steps = (int)Math.Ceiling(filled / 2f);
            for (int i = 0; i < steps; i++)
            {
                float segStart = StartAngle + i * 2f;
                float segSweep = Math.Min(2.6f, StartAngle + filled - segStart);
                // t is the segment's midpoint over the whole 270° arc, not just the filled part,
                // so colour depends on angle. The ×1.15 makes the gradient reach the full active
                // colour at about 235°.
                double t = (i * 2 + 1f) / SweepAngle;
                using var segPen = new Pen(Lerp(faded, active, t * 1.15), ArcW)
                {
                    StartCap = i == 0 ? LineCap.Round : LineCap.Flat,
                    EndCap = i == steps - 1 ? LineCap.Round : LineCap.Flat,
                };
                // The 0.2° floor keeps a tiny or negative last segment drawable.
                g.DrawArc(segPen, rect, segStart, Math.Max(segSweep, 0.2f));
            }
        }

        // Ticks + labels of the scale (visibly logarithmic).
        using (var tickPen = new Pen(Color.FromArgb(120, Theme.TextMuted), 1.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        for (int i = 0; i < GaugeScale.Length; i++)
        {
            // The eight ticks are spaced 270/7 ≈ 38.6° apart, whatever their values.
            double ang = StartAngle + SweepAngle * i / (GaugeScale.Length - 1);
            // Ticks run from radius 108 to 103, inside the 16-pixel arc band (inner edge at 114),
            // with labels 16 further in.
            g.DrawLine(tickPen, Pt(R - ArcW + 2f, ang), Pt(R - ArcW - 3f, ang));
            var lp = Pt(R - ArcW - 16f, ang);
            // 1000 is shortened to "1K"; other values use invariant formatting.
            string label = GaugeScale[i] >= 1000 ? "1K" : GaugeScale[i].ToString(CultureInfo.InvariantCulture);
            DrawText(g, label, _fTick, Theme.TextMuted, new RectangleF(lp.X - 20, lp.Y - 8, 40, 16), StringAlignment.Center);
        }

        // Ookla-style needle: long shaft + soft shadow + ringed hub.
        double needleAng = StartAngle + SweepAngle * frac;
        // The shadow is drawn first so the needle body covers it.
        DrawNeedle(g, needleAng, shadow: true);
        DrawNeedle(g, needleAng, shadow: false);
        // The hub rings are centred on the gauge centre: 179+11 = 190 and 165+11 = 176.
        using (var hub = new SolidBrush(Theme.Surface))
        using (var hubEdge = new Pen(Theme.Text, 3f))
        { g.FillEllipse(hub, 179, 165, 22, 22); g.DrawEllipse(hubEdge, 179, 165, 22, 22); }
        using (var hubInner = new SolidBrush(active))
            g.FillEllipse(hubInner, 186, 172, 8, 8);
    }

    private static void DrawNeedle(Graphics g, double angDeg, bool shadow)
    {
        // The tip reaches radius 70, short of the tick labels, and the tail extends 16 pixels
        // behind the hub.
        const float tipLen = R - 52, tailLen = ArcW, halfBase = 4.5f;
        double rad = angDeg * Math.PI / 180.0;
        float ux = (float)Math.Cos(rad), uy = (float)Math.Sin(rad);
        float px = -uy, py = ux; // perpendicular to the needle's axis
        PointF Make(float along, float side, float ox, float oy) =>
            new(Cx + ux * along + px * side + ox, Cy + uy * along + py * side + oy);

        if (shadow)
        {
            // Filled triangle + soft shadow.
            for (int i = 3; i >= 1; i--)
            {
                // Three translucent layers shifted down by 4.5, 3 and 1.5 pixels, each a bit
                // wider, stack into a soft shadow.
                float off = 1.5f * i;
                using var shadowBrush = new SolidBrush(Color.FromArgb(Theme.IsDark ? 40 : 28, 0, 0, 0));
                g.FillPolygon(shadowBrush, new[]
                {
                    Make(tipLen, 0, 0, off),         // tip
                    Make(0, halfBase + i * 0.6f, 0, off), // wing +side
                    Make(-tailLen, 0, 0, off),       // tail
                    Make(0, -halfBase - i * 0.6f, 0, off)  // wing -side
                });
            }
            return;
        }

        using var bodyBrush = new SolidBrush(Theme.Text);
        g.FillPolygon(bodyBrush, new[]
        {
            Make(tipLen, 0, 0, 0),
            Make(0, halfBase, 0, 0),
            Make(-tailLen, 0, 0, 0),
            Make(0, -halfBase, 0, 0),
        });
    }

    // ═══ big value: latency during ping, speed during transfer ═══════════════
    private void DrawValue(Graphics g)
    {
        // Only the ping phase shows latency; every other phase, including Done and failure, shows
        // the eased speed.
        bool isLatency = _phase == SpeedTestPhase.Ping && _error == null;
        double v = isLatency ? (_pingMs ?? 0) : _shown;
        // Latency always has one decimal. Speeds under 100 have one decimal and larger ones none:
        // 87.34 → "87.3", 250.6 → "251".
        string val = (isLatency || v < 100) ? v.ToString("F1", CultureInfo.CurrentCulture)
                                            : v.ToString("F0", CultureInfo.CurrentCulture);
        // While connecting, a dash replaces the number.
        if (_phase == SpeedTestPhase.Connecting && _error == null) val = "–";
        DrawText(g, val, _fBig, Theme.Text, new RectangleF(100, 192, 180, 54), StringAlignment.Center);
        DrawText(g, isLatency ? "ms" : "Mbps", _fUnit, Theme.TextMuted, new RectangleF(130, 244, 120, 18), StringAlignment.Center);
    }

    // ═══ phase progress bar ═════════════════════════════════════════════════
    private void DrawProgressBar(Graphics g)
    {
        var bar = new RectangleF(24, 292, 332, 4);
        using (var p = AppIcon.RoundedRect(bar, 2))
        using (var track = new SolidBrush(Color.FromArgb(Theme.IsDark ? 46 : 36, Theme.TextMuted)))
            g.FillPath(track, p);

        // Once done the bar is full whatever the last reported fraction was.
        double frac = Math.Clamp(_done ? 1.0 : _phaseFraction, 0, 1);
        float w = (float)(bar.Width * frac);
        // A fill narrower than 3 logical pixels is not drawn.
        if (w < 3) return;
        using var seg = AppIcon.RoundedRect(new RectangleF(bar.X, bar.Y, w, bar.Height), 2);
        using var fill = new SolidBrush(PhaseColor);
        g.FillPath(fill, seg);
    }

    // ═══ three columns: ping · ↓ · ↑ (the result in place) ═══════════════════
    private void DrawResults(Graphics g)
    {
        // Three equal columns of about 110.7 pixels span the 332-pixel content width starting at x
        // = 24.
        const float colW = 332f / 3f, colY = 312f;
        DrawResultCol(g, 0, 24 + colW * 0, colY, colW, S.LivePing, _pingMs, "ms", Theme.Ping, _phase == SpeedTestPhase.Ping);
        DrawResultCol(g, 1, 24 + colW * 1, colY, colW, S.LiveDownload, _dlMbps, "Mbps", Theme.Download, _phase == SpeedTestPhase.Download);
        DrawResultCol(g, 2, 24 + colW * 2, colY, colW, S.LiveUpload, _ulMbps, "Mbps", Theme.Upload, _phase == SpeedTestPhase.Upload);
    }

    private void DrawResultCol(Graphics g, int idx, float x, float y, float w, string label,
                               double? value, string unit, Color accent, bool active)
    {
        using (var dot = new SolidBrush(accent)) g.FillEllipse(dot, x + 2, y + 3, 7, 7);
        DrawText(g, label, _fLabel, active ? Theme.Text : Theme.TextMuted, new RectangleF(x + 13, y - 2, w - 13, 18), StringAlignment.Near);

        // Uses the same 100 threshold for decimals as the big value; a null value shows "–".
        string num = value is double d ? (d < 100 ? d.ToString("F1", CultureInfo.CurrentCulture) : d.ToString("F0", CultureInfo.CurrentCulture)) : "–";
        var numRect = new RectangleF(x, y + 18, w, 30);
        // Measures the string's width so the unit can sit right after the number
        // (Graphics.MeasureString follows the same DPI scale as the canvas).
        DrawText(g, num, _fVal, value == null ? Theme.TextMuted : Theme.Text, numRect, StringAlignment.Near);
        if (value != null)
        {
            using var measure = StringFormat.GenericTypographic;
            // The unit is placed 3 pixels after the measured number width, using the same
            // typographic format as DrawText so the two agree.
            float nw = g.MeasureString(num, _fVal, 1000, measure).Width;
            DrawText(g, unit, _fValUnit, Theme.TextMuted, new RectangleF(x + nw + 3, y + 29, w - nw - 3, 16), StringAlignment.Near);
        }

        // The active column gets a subtle coloured line underneath.
        if (active)
            using (var pen = new Pen(accent, 2) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLine(pen, x + 2, y + 52, x + w - 14, y + 52);
    }

    // Bufferbloat badge + latency under load + diagnosis sentence.
    // Badge: null when there is no bufferbloat grade.
    private string? BadgeTip => _grade != null ? S.BloatTip(_grade, _dlLatMs, _ulLatMs) : null;

    private string? DiagTip
    {
        get
        {
            // No diagnosis means no tooltip over DiagRect.
            if (_diag == DiagnosisCode.None) return null;
            string s = S.DiagSentence(_diag, _diagDetail);
            // The detail comes as it was stored; the sentence above is already
            // localized.
            return string.IsNullOrWhiteSpace(_diagDetail) ? s : s + "\n(" + _diagDetail + ")";
        }
    }

    /// <summary>
    /// The last text given to the tooltip; SetToolTip is called only when the text changes.
    /// </summary>
    private string _tipText = "";

    private void UpdateTip(PointF p)
    {
        // Tooltips appear only after a successful completion: the badge tip over BadgeRect, the
        // diagnosis tip over DiagRect, otherwise none.
        string? t = _done && _error == null
            ? (BadgeRect.Contains(p) ? BadgeTip : DiagRect.Contains(p) ? DiagTip : null)
            : null;
        t ??= "";
        if (t == _tipText) return;
        _tipText = t;
        // An empty text is passed as null, which removes the tooltip.
        _tip.SetToolTip(this, t.Length == 0 ? null : t);
    }

    private void DrawInsight(Graphics g)
    {
        // After a failure the insight row stays empty.
        if (_error != null) return;
        if (_done && _grade != null)
        {
            // The badge colour is derived from the grade through HealthLevels.
            Color c = HealthLevels.LevelColor(HealthLevels.GradeLevel(_grade));
            using (var pill = AppIcon.RoundedRect(BadgeRect, 11))
            using (var tint = new SolidBrush(Color.FromArgb(Theme.IsDark ? 52 : 34, c)))
            using (var edge = new Pen(Color.FromArgb(150, c), 1))
            { g.FillPath(tint, pill); g.DrawPath(edge, pill); }
            DrawText(g, _grade, _fPhase, c, BadgeRect, StringAlignment.Center);
            DrawText(g, S.LiveBloatLabel, _fLabel, Theme.Text, new RectangleF(BadgeRect.Right + 8, BadgeRect.Y, 100, BadgeRect.Height), StringAlignment.Near);
            // Shows the worse of the two loaded latencies, or whichever one exists: download 45
            // and upload 120 give 120.
            double? worstLoaded = _dlLatMs is { } dlLat
                ? (_ulLatMs is { } ulLat ? Math.Max(dlLat, ulLat) : dlLat)
                : _ulLatMs;
            if (worstLoaded is { } loaded)
                DrawText(g, S.LiveLoadedLat(loaded), _fLabel, Theme.TextMuted, new RectangleF(206, BadgeRect.Y, 150, BadgeRect.Height), StringAlignment.Far);
        }
        else if (!_done && _loadedLatMs is { } live && (_phase == SpeedTestPhase.Download || _phase == SpeedTestPhase.Upload))
        {
            using (var dot = new SolidBrush(Theme.Ping))
                g.FillEllipse(dot, 26, BadgeRect.Y + 7, 7, 7);
            DrawText(g, S.LiveLoadedLat(live), _fLabel, Theme.TextMuted, new RectangleF(38, BadgeRect.Y, 318, BadgeRect.Height), StringAlignment.Near);
        }
        // The diagnosis row is independent of the badge and shows only after success.
        if (_done && _diag != DiagnosisCode.None)
        {
            using (var dot = new SolidBrush(Theme.Warning))
                g.FillEllipse(dot, 26, DiagRect.Y + 6, 7, 7);
            DrawText(g, S.DiagSentence(_diag, _diagDetail), _fSmall, Theme.TextMuted, new RectangleF(38, DiagRect.Y, DiagRect.Width - 14, DiagRect.Height), StringAlignment.Near);
        }
    }

    /// <summary>
    /// Combines backend and server without repetition. Backend "abc" with no server gives "abc",
    /// server "abc 2" stays as is, and server "xyz" becomes "abc · xyz".
    /// </summary>
    private string? ServerWithBackend() =>
        _backend is { } backend
            ? string.IsNullOrWhiteSpace(_server) ? backend
              : _server.StartsWith(backend, StringComparison.OrdinalIgnoreCase) ? _server
              : backend + " · " + _server
            : _server;

    // ═══ footer: server + ISP ════════════════════════════════════════════════
    private void DrawFooter(Graphics g)
    {
        using (var pen = new Pen(Theme.BorderSubtle, 1)) g.DrawLine(pen, 24, 424, 356, 424);
        // An error replaces the footer; otherwise non-blank server and ISP parts are joined.
        string info = _error != null ? _error
            : string.Join("  ·  ", new[] { ServerWithBackend(), _isp }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // Falls back to the connecting text when neither part is known yet.
        if (info.Length == 0) info = S.LiveConnecting;
        DrawText(g, info, _fSmall, _error == null ? Theme.TextMuted : Theme.Danger,
                 new RectangleF(24, 432, 332, 20), StringAlignment.Center);
    }

    private static void DrawText(Graphics g, string text, Font font, Color color, RectangleF rect, StringAlignment align)
    {
        // Text stays on one line, centred vertically, trimmed with an ellipsis at the rectangle
        // edge, and is not clipped.
        using var fmt = new StringFormat(StringFormat.GenericTypographic)
        {
            Alignment = align, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip,
        };
        using var br = new SolidBrush(color);
        g.DrawString(text, font, br, rect, fmt);
    }
}
