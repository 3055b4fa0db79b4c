using System.Drawing.Drawing2D;

namespace NetworkSpeedMonitor.UI;

/// <summary>
/// Tepsi simgeleri: her <see cref="TrayIconState"/> için bir gösterge simgesi (test sürerken dört
/// karelik ibre animasyonu), durum rozeti ve isteğe bağlı güncelleme noktası. Çizim temaya göre
/// yapılır ve önbelleğe alınır; tema değişince önbellek boşaltılıp <see cref="ThemeChanged"/> yükselir.
/// </summary>
public sealed class TrayIcons : IDisposable
{
    private readonly object _lock = new();
    private readonly Dictionary<(TrayIconState, bool), Icon> _cache = new();
    // Tepsinin hâlâ gösteriyor olabileceği eski simgeler Dispose'a kadar tutulur.
    private readonly List<Icon> _retired = new();
    private bool _disposed;

    /// <summary>Tema değişip simgeler yeniden çizilecekken yükselir (Theme.SetMode'u çağıran iş parçacığında).</summary>
    public event Action? ThemeChanged;

    public TrayIcons() => Theme.Changed += OnThemeChanged;

    public Icon Get(TrayIconState state, bool dot = false)
    {
        lock (_lock)
        {
            if (_cache.TryGetValue((state, dot), out var icon)) return icon;
            using var bmp = Draw(state, dot, Math.Max(16, SystemInformation.SmallIconSize.Width));
            icon = ToIcon(bmp);
            _cache[(state, dot)] = icon;
            return icon;
        }
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        lock (_lock)
        {
            if (_disposed) return;
            _retired.AddRange(_cache.Values);
            _cache.Clear();
        }
        ThemeChanged?.Invoke();
    }

    /// <summary>İbre konumu (yayın 0..1'i): test kareleri yayı tarar, yavaşta düşük, diğerlerinde orta.</summary>
    private static float NeedleOf(TrayIconState s) => s switch
    {
        TrayIconState.Testing => 0.15f,
        TrayIconState.TestingAlt => 0.4f,
        TrayIconState.Testing3 => 0.65f,
        TrayIconState.Testing4 => 0.9f,
        TrayIconState.Slow => 0.12f,
        _ => 0.62f,
    };

    /// <summary>Durum rozeti rengi; boşta ve test sürerken rozet yok (renkler menü başlığındaki durum noktasıyla aynı).</summary>
    private static Color? BadgeOf(TrayIconState s) => s switch
    {
        TrayIconState.Slow => Color.FromArgb(0xF7, 0x63, 0x0C),
        TrayIconState.Error => Color.FromArgb(0xE5, 0x32, 0x2D),
        TrayIconState.Paused => Color.FromArgb(0x8A, 0x8A, 0x8A),
        TrayIconState.AwaitingConsent => Color.FromArgb(0xFF, 0xB9, 0x00),
        _ => null,
    };

    private static Bitmap Draw(TrayIconState state, bool dot, int size)
    {
        var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        bool testing = state is TrayIconState.Testing or TrayIconState.TestingAlt or TrayIconState.Testing3 or TrayIconState.Testing4;
        var ink = Theme.IsDark ? Color.White : Color.FromArgb(0x1A, 0x1A, 0x1A);
        float w = Math.Max(1.5f, size / 9f);

        // Yay: alttan açık 240°; test sürerken ibreye kadarki kısmı vurgu renginde.
        var arc = new RectangleF(w, w + size * 0.04f, size - 2 * w, size - 2 * w);
        float needle = NeedleOf(state);
        using (var pen = new Pen(ink, w) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(pen, arc, 150f, 240f);
        if (testing)
        {
            using var accent = new Pen(Theme.Accent, w) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawArc(accent, arc, 150f, 240f * needle);
        }
        var c = new PointF(arc.X + arc.Width / 2, arc.Y + arc.Height / 2);
        double a = (150 + 240 * needle) * Math.PI / 180;
        float len = arc.Width * 0.42f;
        using (var pen = new Pen(ink, w) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawLine(pen, c, new PointF(c.X + (float)Math.Cos(a) * len, c.Y + (float)Math.Sin(a) * len));

        if (BadgeOf(state) is { } badge)
        {
            float d = size * 0.5f;
            var r = new RectangleF(size - d, size - d, d - 0.5f, d - 0.5f);
            using var b = new SolidBrush(badge);
            g.FillEllipse(b, r);
            using var edge = new Pen(Theme.IsDark ? Color.Black : Color.White, Math.Max(1f, size / 32f));
            g.DrawEllipse(edge, r);
        }
        if (dot)
        {
            float d = size * 0.38f;
            using var b = new SolidBrush(Theme.Accent);
            g.FillEllipse(b, size - d - 0.5f, 0.5f, d, d);
        }
        return bmp;
    }

    /// <summary>
    /// 32 bit BMP girdili .ico'yu bellekte kurar: Icon kendi verisinin sahibi olur (GetHicon tutamağı
    /// sızdırmaz) ve Mono da okur (PNG girdili .ico'yu okumaz). Saydamlık alfadan; AND maskesi boş.
    /// </summary>
    private static Icon ToIcon(Bitmap bmp)
    {
        int n = bmp.Width, mask = (n + 31) / 32 * 4 * n;
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write((short)0); w.Write((short)1); w.Write((short)1);                      // ICONDIR
        w.Write((byte)n); w.Write((byte)n); w.Write((short)0); w.Write((short)1);       // ICONDIRENTRY
        w.Write((short)32); w.Write(40 + n * n * 4 + mask); w.Write(22);
        w.Write(40); w.Write(n); w.Write(n * 2); w.Write((short)1); w.Write((short)32); // BITMAPINFOHEADER
        w.Write(0); w.Write(n * n * 4 + mask); w.Write(0L); w.Write(0L);
        for (int y = n - 1; y >= 0; y--)
            for (int x = 0; x < n; x++) w.Write(bmp.GetPixel(x, y).ToArgb());       // alttan üste BGRA
        w.Write(new byte[mask]);
        w.Flush();
        ms.Position = 0;
        return new Icon(ms);
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            Theme.Changed -= OnThemeChanged;
            foreach (var icon in _cache.Values.Concat(_retired)) icon.Dispose();
            _cache.Clear();
            _retired.Clear();
        }
    }
}
