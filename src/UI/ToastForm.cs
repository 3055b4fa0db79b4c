/*
 * Shows small borderless notification windows that never take focus, stacked at the taskbar corner
 * of the primary screen. Open, on the UI thread, closes the oldest while three are open, positions
 * the new toast above those still listed in OpenToasts, records it and shows it. OnFormClosed
 * removes a toast from that list. A toast closes when its timer fires, when its close label is
 * clicked, or after its action button runs. Theme changes are applied on the toast's own thread
 * through BeginInvoke, and Dispose unsubscribes and releases the timer and the logo.
 */
namespace NetworkSpeedMonitor.UI;

/// <summary>
/// Tepsi köşesinde beliren, odak çalmayan küçük bildirim penceresi: uygulama adı, başlık, metin ve
/// isteğe bağlı bir eylem düğmesi. 8 sn sonra kendiliğinden kapanır; yenisi öncekilerin üstüne dizilir.
/// </summary>
internal sealed class ToastForm : Form
{
    private const int LifetimeMs = 8000, MaxOpen = 3;
    private static readonly List<ToastForm> OpenToasts = new();
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = LifetimeMs };
    private readonly Bitmap _logo;

    /// <summary>UI iş parçacığında çağrılır.</summary>
    public static void Open(string title, string body, (string Text, string Url)? action)
    {
        while (OpenToasts.Count >= MaxOpen) OpenToasts[0].Close();
        // The loop above ends only because each Close reaches OnFormClosed, which removes that
        // toast from OpenToasts.
        var t = new ToastForm(title, body, action);
        // Placed before being added, so the stacking offset counts only the toasts already open.
        t.Location = t.Place();
        OpenToasts.Add(t);
        t.Show();
    }

    private ToastForm(string title, string body, (string Text, string Url)? action)
    {
        // Scale factor for the screen DPI: at 144 DPI k is 1.5 and Px(360) gives 540.
        float k = Theme.DpiOf(null) / 96f;
        int Px(int v) => (int)Math.Round(v * k);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        Text = title;
        AccessibleName = title;
        Font = Theme.Body;
        Padding = new Padding(Px(16), Px(12), Px(16), Px(14));
        // Usable label width; at 96 DPI this is 360 - 32 = 328, and the labels' MaximumSize makes
        // longer text wrap at that width.
        int width = Px(360), inner = width - Padding.Horizontal;

        _logo = AppIcon.Render(Px(16));
        var close = new Label { Text = "✕", AutoSize = true, Cursor = Cursors.Hand, Tag = "muted", Anchor = AnchorStyles.Right, Margin = Padding.Empty };
        close.Click += (_, _) => Close();
        var head = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, Px(6)) };
        head.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        head.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        head.Controls.Add(new PictureBox { Image = _logo, Size = _logo.Size, Margin = new Padding(0, 0, Px(8), 0), Tag = "keep-color" }, 0, 0);
        var app = Theme.MutedLabel(S.AppTitle);
        app.Margin = Padding.Empty;
        head.Controls.Add(app, 1, 0);
        head.Controls.Add(close, 2, 0);

        var col = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
        col.Controls.Add(head);
        // GDI+ drawing: Mono's other text path draws nothing for a bold line holding an emoji (the weekly summary's 📊).
        col.Controls.Add(new Label { Text = title, Font = Theme.BodyBold, AutoSize = true, UseCompatibleTextRendering = true, MaximumSize = new Size(inner, 0), Margin = new Padding(0, 0, 0, Px(4)) });
        col.Controls.Add(new Label { Text = body, AutoSize = true, MaximumSize = new Size(inner, 0), Margin = Padding.Empty });
        if (action is { } a)
        {
            var b = Theme.SecondaryButton(a.Text, null);
            b.Margin = new Padding(0, Px(10), 0, 0);
            // The action opens its link and then dismisses the toast.
            b.Click += (_, _) => { ExternalLink.Open(a.Url); Close(); };
            col.Controls.Add(b);
        }
        Controls.Add(col);
        Theme.Apply(this);
        // Set after Theme.Apply so the form itself uses the surface colour; OnThemeChanged repeats
        // the same order.
        BackColor = Theme.Surface;
        // Height follows the column's wrapped preferred height at the inner width, plus vertical
        // padding.
        ClientSize = new Size(width, col.GetPreferredSize(new Size(inner, 0)).Height + Padding.Vertical);

        // The timer's first tick after LifetimeMs closes the toast.
        _timer.Tick += (_, _) => Close();
        Theme.Changed += OnThemeChanged;
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        // WS_EX_TOOLWINDOW: Alt+Tab'da görünmez; WS_EX_NOACTIVATE: tıklanınca da odak çalmaz.
        get { var cp = base.CreateParams; cp.ExStyle |= 0x80 | 0x08000000; return cp; }
    }

    /// <summary>Görev çubuğunun olduğu köşe (çalışma alanının ekrandan kırpılan kenarı), açık bildirimlerin üstü.</summary>
    private Point Place()
    {
        var screen = Screen.PrimaryScreen!;
        Rectangle wa = screen.WorkingArea, b = screen.Bounds;
        int m = (int)Math.Round(12 * Theme.DpiOf(null) / 96f);
        // Each open toast takes its height plus one margin: two 100-pixel toasts at 96 DPI give
        // 224.
        int stacked = OpenToasts.Sum(t => t.Height + m);
        // A working area that starts right of the screen edge means the taskbar is on the left, so
        // the toast goes left; otherwise it goes right.
        int x = wa.Left > b.Left ? wa.Left + m : wa.Right - Width - m;
        // Bottom taskbar example: a 1080-pixel screen with a 40-pixel bar gives Bottom 1040, so a
        // 100-pixel toast with nothing stacked sits at y = 1040 - 100 - 12 = 928.
        int y = wa.Top > b.Top ? wa.Top + m + stacked : wa.Bottom - Height - m - stacked;
        return new Point(x, y);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.ApplyWindowChrome(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Started here so the lifetime counts from when the toast appears, not from construction.
        _timer.Start();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Theme.Border);
        // The borderless form has no frame, so a one-pixel outline is drawn inside its edges.
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // BeginInvoke needs a live handle, so a toast not yet shown or already disposed ignores
        // the event.
        if (!IsHandleCreated || IsDisposed) return;
        try
        {
            // The event may be raised on another thread, so the restyling is queued to the toast's
            // UI thread.
            BeginInvoke(new Action(() =>
            {
                Theme.Apply(this);
                BackColor = Theme.Surface;
                Theme.ApplyWindowChrome(this);
            }));
        }
        catch (InvalidOperationException) { /* kapanıyor */ }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        OpenToasts.Remove(this);   // kapanan modeless pencereyi WinForms kendisi Dispose eder
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Removing the handler keeps Theme.Changed from reaching a disposed toast.
            Theme.Changed -= OnThemeChanged;
            _timer.Dispose();
            _logo.Dispose();
        }
        base.Dispose(disposing);
    }
}
