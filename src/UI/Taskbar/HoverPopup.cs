using System.Drawing.Drawing2D;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;

namespace NetworkSpeedMonitor.UI.Taskbar;

/// <summary>
/// Shown while the pointer rests on the bar: the last 60 s as a graph, now/peak/average per
/// direction in the bar's unit, the Wi-Fi link rate and channel, ping and gateway.
/// </summary>
internal sealed class HoverPopup : TaskbarPopup
{
    private const int LW = 340, Pad = 12, Row = 20, GraphH = 56;

    private readonly IThroughputSource _source;
    private readonly IWifiInfoProvider _wifi;
    private readonly Func<string> _unit;
    private readonly ILatencySource? _latency;
    private IReadOnlyList<ThroughputSample> _recent = [];
    private readonly List<string> _notes = [];

    public HoverPopup(IThroughputSource source, IWifiInfoProvider wifi, Func<string> unit, ILatencySource? latency)
    {
        _source = source;
        _wifi = wifi;
        _unit = unit;
        _latency = latency;
        Text = S.TbLast60s;
    }

    protected override bool ShowWithoutActivation => true;

    public void ShowAt(Rectangle anchor, int dpi)
    {
        SetAnchor(anchor, dpi);
        RefreshData();
        if (!Visible) Show();
    }

    public void RefreshData()
    {
        // The samples are snapshotted here, so the graph and the figures change only when
        // RefreshData runs.
        _recent = _source.Recent(TimeSpan.FromSeconds(60));
        _notes.Clear();
        // No Wi-Fi (a wired or unknown adapter): no link line.
        if (_wifi.GetCurrent() is { } w)
        {
            var link = new List<string>();
            if (w.RxLinkMbps is { } r) link.Add($"{S.TbLinkRate} {r:0} Mbps");
            if (w.Channel is { } ch) link.Add(S.TbChannel(ch));
            // A link line is added only when the rate or the channel is known.
            if (link.Count > 0) _notes.Add(string.Join(" · ", link));
        }
        if (_latency is not null)
            _notes.Add(S.TbPopupPing(HealthLevels.ToPingValue(_latency.LatestInternetLatencyMs).Text,
                                       HealthLevels.ToPingValue(_latency.LatestGatewayLatencyMs).Text));
        // Height in logical px covers the padding, the title row, the graph plus a 6 px gap, the
        // header, down and up rows, and one row per note. With two notes that is 24 + 20 + 62 + 60
        // + 40 = 206.
        Place(LW, Pad * 2 + Row + GraphH + 6 + Row * 3 + _notes.Count * Row);
        Invalidate();
    }

    private string Speed(double bytesPerSec)
    {
        var f = SpeedFormatter.Format(bytesPerSec, _unit());
        return f.Value + " " + f.Unit;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float k = K, x = Pad * k, y = Pad * k, w = Width - 2 * Pad * k, row = Row * k;
        // An empty adapter name falls back to the unknown label.
        string adapter = _source.Latest is { AdapterName.Length: > 0 } last ? last.AdapterName : S.TbUnknownAdapter;
        Line(g, S.TbLast60s, Theme.BodyBold, Theme.Text, new RectangleF(x, y, w / 2, row));
        Line(g, adapter, Theme.Caption, Theme.TextMuted, new RectangleF(x + w / 2, y, w / 2, row), StringAlignment.Far);
        y += row;
        DrawGraph(g, new RectangleF(x, y, w, GraphH * k));
        y += (GraphH + 6) * k;

        if (_recent.Count == 0)
            Line(g, S.TbWaiting, Theme.Body, Theme.TextMuted, new RectangleF(x, y, w, row));
        else
        {
            // Label column, then now / peak / average right-aligned.
            float lw = w * 0.27f, cw = (w - lw) / 3;
            string[] heads = [S.TbNow, S.TbPeak, S.TbAvg];
            for (int i = 0; i < 3; i++)
                Line(g, heads[i], Theme.Caption, Theme.TextMuted, new RectangleF(x + lw + cw * i, y, cw, row), StringAlignment.Far);
            float ty = y;
            foreach (var (label, color, sel) in new (string, Color, Func<ThroughputSample, double>)[]
                     { ("↓ " + S.TbDownload, Theme.Download, s => s.DownBytesPerSec), ("↑ " + S.TbUpload, Theme.Upload, s => s.UpBytesPerSec) })
            {
                ty += row;
                var v = _recent.Select(sel).ToArray();
                Line(g, label, Theme.Body, color, new RectangleF(x, ty, lw, row));
                // v is never empty, because Count was checked above. The last sample is "now".
                string[] cells = [Speed(v[^1]), Speed(v.Max()), Speed(v.Average())];
                for (int i = 0; i < 3; i++)
                    Line(g, cells[i], Theme.Body, Theme.Text, new RectangleF(x + lw + cw * i, ty, cw, row), StringAlignment.Far);
            }
        }
        // The advance is three rows even while waiting, so the notes stay where the height in
        // RefreshData expects them.
        y += row * 3;
        foreach (var note in _notes)
        {
            Line(g, note, Theme.Caption, Theme.TextMuted, new RectangleF(x, y, w, row));
            y += row;
        }
    }

    /// <summary>Download filled, upload as a line, both to one scale; x is time over the last 60 s.</summary>
    private void DrawGraph(Graphics g, RectangleF r)
    {
        using (var back = new SolidBrush(Theme.SurfaceAlt)) g.FillRectangle(back, r);
        // DrawLines needs at least two points.
        if (_recent.Count < 2) return;
        var now = DateTime.UtcNow;
        // Download and upload share one scale, so the two curves can be compared.
        double max = SparklineMath.ScaleMax(_recent.Select(s => s.DownBytesPerSec).ToArray(), _recent.Select(s => s.UpBytesPerSec).ToArray());
        // A sample's age maps to x: now sits at the right edge and 60 s ago at the left. For a
        // width of 316, a sample from 30 s ago lands at 158; older samples are clamped to the
        // left. y is clamped to 0..1 of max, with a 1 px inset.
        PointF[] Pts(Func<ThroughputSample, double> sel) => _recent.Select(s => new PointF(
            r.Left + (float)Math.Max(0, 1 + (s.Utc - now).TotalSeconds / 60) * r.Width,
            r.Bottom - 1 - (float)(Math.Min(1, Math.Max(0, sel(s)) / max) * (r.Height - 2)))).ToArray();
        var down = Pts(s => s.DownBytesPerSec);
        using (var fill = new SolidBrush(Color.FromArgb(70, Theme.Download)))
            g.FillPolygon(fill, [.. down, new PointF(down[^1].X, r.Bottom), new PointF(down[0].X, r.Bottom)]);
        using (var pd = new Pen(Theme.Download, K)) g.DrawLines(pd, down);
        using (var pu = new Pen(Theme.Upload, K)) g.DrawLines(pu, Pts(s => s.UpBytesPerSec));
    }
}
