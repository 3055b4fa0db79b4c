using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using NetworkSpeedMonitor.Services;

namespace NetworkSpeedMonitor.UI.Taskbar;

/// <summary>
/// Opened by a left click on the bar: the live readout on a rail, the last test, today's count and
/// the next test, and the buttons Test now, Dashboard and Settings. Closes when it loses the focus,
/// on Escape, or after a button.
/// </summary>
internal sealed class QuickFlyout : TaskbarPopup
{
    private const int LW = 320, Pad = 14, Row = 20, RailH = 52, ButtonsH = 36;

    private readonly IThroughputSource _source;
    private readonly IWifiInfoProvider _wifi;
    private readonly Func<string> _unit;
    private readonly ILatencySource? _latency;
    private readonly ThemedButton[] _buttons;
    /// <summary>
    /// An empty status is shown until ShowAt or SetStatus supplies one.
    /// </summary>
    private FlyoutStatus _status = new(null, null, 0, 0);
    private int _dpi = 96;

    public event EventHandler? RunRequested;
    public event EventHandler? DashboardRequested;
    public event EventHandler? SettingsRequested;

    /// <summary>Environment.TickCount64 when the flyout closed; 0 while it never did.</summary>
    public long ClosedAtTick { get; private set; }

    public QuickFlyout(IThroughputSource source, IWifiInfoProvider wifi, Func<string> unit, ILatencySource? latency)
    {
        _source = source;
        _wifi = wifi;
        _unit = unit;
        _latency = latency;
        Text = AccessibleName = S.FlyAcc;
        KeyPreview = true;
        _buttons = [Theme.PrimaryButton(S.FlyRunNow, null), Theme.SecondaryButton(S.FlyDash, null), Theme.SecondaryButton(S.FlySettings, null)];
        _buttons[0].Click += (_, _) => Act(RunRequested);
        _buttons[1].Click += (_, _) => Act(DashboardRequested);
        _buttons[2].Click += (_, _) => Act(SettingsRequested);
        Controls.AddRange(_buttons);
    }

    private void Act(EventHandler? requested)
    {
        // The flyout closes before the event is raised, so it is already gone when the handler
        // runs.
        Close();
        requested?.Invoke(this, EventArgs.Empty);
    }

    public void ShowAt(Rectangle anchor, int dpi, FlyoutStatus status)
    {
        _status = status;
        _dpi = dpi;
        // The colour is set on each show, so the flyout picks up the current theme.
        BackColor = Theme.Surface;   // the buttons paint their corners in it
        SetAnchor(anchor, dpi);
        // At k = 1: 28 + 20 + 62 + 60 + 36 = 206 logical px.
        Place(LW, Pad * 2 + Row + RailH + 10 + Row * 3 + ButtonsH);
        int x = (int)Math.Round(Pad * K);
        foreach (var b in _buttons)
        {
            // The buttons are placed left to right with an 8 px gap. Their tops sit (Pad +
            // ButtonsH - 6) * K above the bottom, which is Height - 44 at k = 1.
            b.Location = new Point(x, Height - (int)Math.Round((Pad + ButtonsH - 6) * K));
            x += b.Width + (int)Math.Round(8 * K);
        }
        if (!Visible) Show();
        // The flyout takes the focus so that losing it later closes it through OnDeactivate.
        Activate();
        Invalidate();
    }

    public void RefreshData() => Invalidate();

    public void SetStatus(FlyoutStatus status)
    {
        _status = status;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        float k = K, x = Pad * k, y = Pad * k, w = Width - 2 * Pad * k, row = Row * k;
        var latest = _source.Latest;
        // The Wi-Fi SSID comes first, then the adapter name, else an empty string.
        string where = _wifi.GetCurrent() is { Ssid.Length: > 0 } wifi ? wifi.Ssid : latest?.AdapterName ?? "";
        Line(g, S.FlyLive, Theme.Caption, Theme.TextMuted, new RectangleF(x, y, w / 2, row));
        Line(g, where, Theme.Caption, Theme.TextMuted, new RectangleF(x + w / 2, y, w / 2, row), StringAlignment.Far);
        y += row;
        DrawRail(g, new Rectangle((int)x, (int)y, (int)w, (int)(RailH * k)), latest);
        y += (RailH + 10) * k;

        Line(g, S.FlyLastTest, Theme.Caption, Theme.TextMuted, new RectangleF(x, y, w, row));
        string last = _status.LastResult switch
        {
            null => S.FlyNoTest,
            { IsSuccess: false } r => $"{r.Timestamp.ToLocalTime():HH:mm} · {S.LiveFailed}",
            var r => $"{r.Timestamp.ToLocalTime():HH:mm} · ↓ {r.DownloadMbps:0.0} ↑ {r.UploadMbps:0.0} Mbps · {r.PingMs:0} ms",
        };
        Line(g, last, Theme.BodyBold, Theme.Text, new RectangleF(x, y + row, w, row));
        string next = _status.NextEtaLocal is { } t ? S.FlyNext(t.ToString("HH:mm")) : S.FlyNextNone;
        Line(g, S.FlyToday(_status.TodayCount, _status.MaxPerDay) + " · " + next, Theme.Body, Theme.TextMuted,
             new RectangleF(x, y + row * 2, w, row));
    }

    /// <summary>The bar's readout in the app theme's colours on a rounded hover-coloured rail.</summary>
    private void DrawRail(Graphics g, Rectangle r, Models.ThroughputSample? latest)
    {
        var pal = SpeedPalette.ForAppTheme();
        using var bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppPArgb);
        using (var bg = Graphics.FromImage(bmp))
        {
            bg.Clear(Theme.Surface);
            bg.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel less than the bitmap keeps the anti-aliased edge inside it. The Surface
            // clear makes the corners match the flyout.
            using var path = Theme.RoundedRect(new Rectangle(0, 0, r.Width - 1, r.Height - 1), (int)Math.Round(6 * K));
            using var fill = new SolidBrush(pal.HoverFill);
            bg.FillPath(fill, path);
        }
        string unit = _unit();
        var units = SpeedFormatter.UnitsFor(unit);
        PingValue? ping = _latency is null ? null : HealthLevels.ToPingValue(_latency.LatestInternetLatencyMs);
        // The readout is measured on each paint for the rail's height, not the bar's.
        var layout = SpeedRenderer.Measure(_dpi, units, r.Height, ping.HasValue);
        // With no sample yet, both directions read as 0.
        SpeedRenderer.Render(bmp, new Rectangle(0, 0, r.Width, r.Height), layout,
            SpeedFormatter.Format(latest?.DownBytesPerSec ?? 0, unit), SpeedFormatter.Format(latest?.UpBytesPerSec ?? 0, unit), pal, _dpi, ping);
        g.DrawImageUnscaled(bmp, r.X, r.Y);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        // Posted, so a click that moved the focus finishes first.
        if (Visible && IsHandleCreated) BeginInvoke(new Action(() => { if (Visible) Close(); }));
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // This is set on every close: Escape, lost focus or a button.
        ClosedAtTick = Environment.TickCount64;
        base.OnFormClosed(e);
    }
}
