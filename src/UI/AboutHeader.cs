using System.Drawing.Drawing2D;

namespace NetworkSpeedMonitor.UI;

/// <summary>
/// Hakkında penceresinin başlık bloğu: vurgu renginden zemine akan degrade, logo, uygulama adı,
/// alt başlık ve sürüm rozeti. Metinler ve renkler her çizimde S ve Theme'den okunur.
/// </summary>
public sealed class AboutHeader : Control
{
    private readonly string _version;
    private Bitmap? _logo;

    public AboutHeader(string version)
    {
        _version = version;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var bounds = ClientRectangle;
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        using (var bg = new LinearGradientBrush(bounds, Theme.Blend(Theme.SurfaceAlt, Theme.Accent, Theme.IsDark ? 0.22f : 0.16f), Theme.SurfaceAlt, 90f))
            g.FillRectangle(bg, bounds);

        float k = Theme.DpiOf(this) / 96f;
        int pad = (int)(20 * k), logo = (int)(64 * k);
        if (_logo is null || _logo.Width != logo) { _logo?.Dispose(); _logo = AppIcon.Render(logo); }
        int top = (Height - logo) / 2;
        g.DrawImage(_logo, pad, top, logo, logo);

        const TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis;
        int x = pad + logo + (int)(16 * k), w = Width - x - pad, y = top;
        TextRenderer.DrawText(g, S.AboutName, Theme.Title, new Rectangle(x, y, w, Theme.Title.Height), Theme.Text, flags);
        y += Theme.Title.Height;
        TextRenderer.DrawText(g, S.AboutSubtitle, Theme.Body, new Rectangle(x, y, w, Theme.Body.Height), Theme.TextMuted, flags);
        y += Theme.Body.Height + (int)(8 * k);

        // Sürüm rozeti
        var text = S.AboutVersion + " " + _version;
        var size = TextRenderer.MeasureText(g, text, Theme.Caption, Size.Empty, flags);
        var pill = new Rectangle(x, y, size.Width + (int)(16 * k), size.Height + (int)(6 * k));
        using (var path = Theme.RoundedRect(pill, pill.Height / 2))
        using (var b = new SolidBrush(Theme.Blend(Theme.Surface, Theme.Accent, Theme.IsDark ? 0.3f : 0.15f)))
            g.FillPath(b, path);
        TextRenderer.DrawText(g, text, Theme.Caption, pill, Theme.Text, flags | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _logo?.Dispose();
        base.Dispose(disposing);
    }
}
