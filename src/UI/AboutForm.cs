/*
 * Builds and runs the About dialog: a header, a card with version, architecture, runtime, data
 * folder and update state, a row of three link buttons, an update strip, and a footer with a close
 * button. Build creates every control. Rebuild disposes them and calls Build again when
 * Theme.Changed or S.Changed fires or the window's DPI changes, so the control fields are replaced
 * on each pass. Update state lives in plain fields that the constructor seeds from the
 * UpdateChecker and CheckAsync changes. RefreshUpdateTexts turns that state into the card value
 * and the inline status line, so the state survives a rebuild.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NetworkSpeedMonitor.Services;
using Serilog;

namespace NetworkSpeedMonitor.UI;

/// <summary>Hakkında: başlık bloğu, uygulama kartı, bağlantı butonları, güncelleme şeridi.</summary>
public sealed class AboutForm : Form
{
    private readonly UpdateChecker _checker;
    /// <summary>
    /// Set for the length of one CheckAsync run to block a second concurrent check. BuildUpdateRow
    /// reads it, so a rebuild during a check keeps the button disabled.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Chooses the text of the inline status line under the button. It is kept outside the controls
    /// so Rebuild can restore it.
    /// </summary>
    private Busy _inline = Busy.None;
    /// <summary>
    /// Version string of an available update, or null when none is known. It takes priority over
    /// _lastOkUtc in RefreshUpdateTexts.
    /// </summary>
    private string? _newVersion;
    private DateTime? _lastOkUtc;
    /// <summary>
    /// These three control fields point at the controls from the latest Build. Each Rebuild
    /// replaces them, and the old instances are disposed.
    /// </summary>
    private ThemedButton? _checkBtn;
    private Label? _status;
    private Label? _updValue;
    private readonly ToolTip _tip = new(); // one for every Build, disposed with the form

    public AboutForm(UpdateChecker checker)
    {
        _checker = checker;
        // Seeds the update state before Build, so the first RefreshUpdateTexts already shows what
        // the checker learned earlier.
        _newVersion = checker.Available?.VersionText;
        _lastOkUtc = checker.LastCheckUtc;

        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ShowIcon = true;
        KeyPreview = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        // Dp scales these 96-DPI units; see Dp below.
        ClientSize = new Size(Dp(460), Dp(520));

        Build();

        // Esc pencereyi kapatır.
        KeyDown += (_, e) =>
        {
            // SuppressKeyPress keeps the Escape key from also reaching the focused control once
            // the form has handled it.
            if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
        };
        // Both events are static, so they are unsubscribed in Dispose. Otherwise they would keep
        // this form alive and call OnRefresh after it closes.
        Theme.Changed += OnRefresh;
        S.Changed += OnRefresh;
    }

    // DPI değişiminde yerleşimi yeniden kur (BeginInvoke ile, mesaj pompalamasından sonra). Mono'da DpiChanged yok: WM_DPICHANGED.
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // The base handler runs first. The rebuild is posted rather than run inline, so it happens
        // after the DPI message is fully processed. BeginInvoke needs a window handle, hence the
        // IsHandleCreated check.
        if (m.Msg == 0x02E0 && IsHandleCreated) BeginInvoke(new Action(Rebuild));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { Theme.Changed -= OnRefresh; S.Changed -= OnRefresh; _tip.Dispose(); }
        base.Dispose(disposing);
    }

    private void OnRefresh(object? s, EventArgs e)
    {
        if (IsDisposed) return;
        // The events may be raised off the UI thread, so the rebuild is marshalled with
        // BeginInvoke. That call can throw when the handle is already gone, and the exception is
        // swallowed.
        if (InvokeRequired) { try { BeginInvoke(new Action(Rebuild)); } catch { /* pencere kapanıyor */ } }
        else Rebuild();
    }

    /// <summary>
    /// Tüm çocuk denetimleri düşürüp her şeyi sıfırdan kurar.
    /// </summary>
    private void Rebuild()
    {
        if (IsDisposed) return;
        SuspendLayout();
        // The collection is copied with ToArray because removing controls while enumerating
        // Controls directly would change it during the loop.
        foreach (Control c in Controls.OfType<Control>().ToArray())
        {
            Controls.Remove(c);
            c.Dispose();
        }
        Build();
        ResumeLayout(performLayout: true);
        Invalidate(invalidateChildren: true);
    }

    /// <summary>
    /// Converts 96-DPI layout units to device pixels using the form's current DPI. For example, at
    /// 144 DPI Dp(56) = round(56 * 144 / 96) = 84.
    /// </summary>
    private int Dp(int v) => (int)Math.Round(v * Theme.DpiOf(this) / 96f); // Mono'da LogicalToDeviceUnits yok

    private void Build()
    {
        Text = S.AboutWindow;
        Theme.Apply(this);

        // --- Alt çubuk: sabit 56 (= LogicalToDeviceUnits(56)) — Dock=Bottom ---
        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = Dp(56),
            Padding = new Padding(Dp(20), 0, Dp(20), 0),
            BackColor = Color.Transparent,
        };
        var close = Theme.SecondaryButton(S.AboutClose, null);
        close.Size = new Size(Dp(96), Dp(34));
        close.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        // The footer has no final width yet when this runs, so this position is provisional. The
        // Resize handler below keeps the button right-aligned once the panel is laid out.
        close.Location = new Point(footer.Width - Dp(20) - close.Width, Dp(11));
        close.Click += (_, __) => Close();
        var copy = new Label
        {
            Text = S.AboutCopyright,
            AutoSize = true,
            Tag = "muted",
            Font = Theme.Caption,
            Location = new Point(Dp(20), Dp(20)),
        };
        footer.Controls.Add(close);
        footer.Controls.Add(copy);
        footer.Resize += (_, __) => close.Left = footer.ClientSize.Width - Dp(20) - close.Width;

        // --- Başlık bloğu: sabit 150 — Dock=Top ---
        var header = new AboutHeader(VersionText())
        {
            Dock = DockStyle.Top,
            Height = Dp(150),
        };

        // --- Gövde (Fill) — 1 sütun, üç satır ---
        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new Padding(Dp(20), Dp(16), Dp(20), 0),
            BackColor = Color.Transparent,
        };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Ölçülebilir yükseklik: kart 178; bağlantı 48; şerit 62; son Fill.
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, Dp(178)));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, Dp(48)));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, Dp(62))); // iki satırlı şerit
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));      // fazla alan
        body.Controls.Add(BuildCard(), 0, 0);
        body.Controls.Add(BuildLinkRow(), 0, 1);
        body.Controls.Add(BuildUpdateRow(), 0, 2);

        // Docking is laid out in reverse order of addition, so the header (added last) takes the
        // top, the footer the bottom, and the body (added first) fills the space left between
        // them.
        Controls.Add(body);
        Controls.Add(footer);
        Controls.Add(header);

        // Makes the close button the dialog's cancel action, alongside the Escape handler in the
        // constructor.
        CancelButton = close;
        // Runs after BuildCard and BuildUpdateRow have assigned _updValue and _status, so the
        // texts land on the new controls.
        RefreshUpdateTexts();
        // Applied again at the end so the theme also reaches the controls just added; the first
        // call ran before any of them existed.
        Theme.Apply(this);
    }

    // ------------------------------------------------------------------
    // Uygulama kartı
    // ------------------------------------------------------------------

    private Control BuildCard()
    {
        // Key and Val are small factories for the left caption label and the right bold value
        // label of each grid row.
        Label Key(string t) => new Label
        {
            Text = t,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Tag = "muted",
            Margin = new Padding(0),
        };
        Label Val(string t) => new Label
        {
            Text = t,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = Theme.BodyBold,
            AutoEllipsis = true,
            Margin = new Padding(0),
        };

        var card = Theme.Card(new Padding(Dp(16), Dp(12), Dp(16), Dp(12)));
        card.Dock = DockStyle.Fill;
        card.Margin = new Padding(0, 0, 0, Dp(14));

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 5,
            BackColor = Color.Transparent,
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66f));
        // Five equal rows at 20% each hold version, architecture, runtime, data folder and update
        // status.
        for (int r = 0; r < 5; r++)
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));

        grid.Controls.Add(Key(S.AboutVersion), 0, 0);
        grid.Controls.Add(Val(VersionText()), 1, 0);
        grid.Controls.Add(Key(S.AboutArch), 0, 1);
        grid.Controls.Add(Val(S.AboutBitness(Environment.Is64BitProcess) + " (" + ArchName() + ")"), 1, 1);
        grid.Controls.Add(Key(S.AboutRuntime), 0, 2);
        grid.Controls.Add(Val(Environment.Version.ToString()), 1, 2);
        grid.Controls.Add(Key(S.AboutDataFolderKey), 0, 3);

        // Veri klasörü: kısaltılmış yol + "Aç" bağlantısı.
        var folderRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0),
            BackColor = Color.Transparent,
        };
        folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // The label shows at most 24 characters via ShortenPath, and the tooltip below carries the
        // full path.
        var pathLabel = Val(ShortenPath(UserSettingsStore.FolderPath, 24));
        _tip.SetToolTip(pathLabel, UserSettingsStore.FolderPath);
        var open = new LinkLabel
        {
            Text = S.AboutOpen,
            AutoSize = true,
            Anchor = AnchorStyles.Right, // Mono: Dock=Fill, AutoSize bir LinkLabel'ın metnini üstten kırpar
            TextAlign = ContentAlignment.MiddleRight,
            LinkColor = Theme.Accent,
            ActiveLinkColor = Theme.Accent,
            LinkBehavior = LinkBehavior.HoverUnderline,
            Margin = new Padding(Dp(8), 0, 0, 0),
            AccessibleName = S.AboutDataFolder,
        };
        open.LinkClicked += (_, __) => OpenDataFolder();
        folderRow.Controls.Add(pathLabel, 0, 0);
        folderRow.Controls.Add(open, 1, 0);
        grid.Controls.Add(folderRow, 1, 3);

        grid.Controls.Add(Key(S.AboutUpdateStatus), 0, 4);
        // Created empty; RefreshUpdateTexts at the end of Build fills in its text and colour.
        _updValue = Val("");
        grid.Controls.Add(_updValue, 1, 4);

        card.Controls.Add(grid);
        return card;
    }

    // ------------------------------------------------------------------
    // Bağlantı butonları
    // ------------------------------------------------------------------

    private Control BuildLinkRow()
    {
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Margin = new Padding(0, 0, 0, Dp(12)),
            BackColor = Color.Transparent,
        };
        // Three equal columns of one third each, so the buttons share the row width evenly.
        for (int i = 0; i < 3; i++)
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 3f));
        row.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        void AddLink(int col, string text, string glyph, string accessible, Action act)
        {
            var b = Theme.SecondaryButton(text, glyph);
            b.Dock = DockStyle.Fill;
            // Only inner edges get a gap: column 0 has margins 0/4, column 1 has 4/4, column 2 has
            // 4/0. That leaves 8 units between neighbours and keeps the outer edges flush with the
            // card.
            b.Margin = new Padding(col == 0 ? 0 : Dp(4), 0, col == 2 ? 0 : Dp(4), 0);
            b.AccessibleName = accessible;
            b.Click += (_, __) => act();
            row.Controls.Add(b, col, 0);
        }

        // The blog address is picked from S.IsTurkish each time the button is clicked.
        AddLink(0, S.AboutBlogShort, "\uE774", S.AboutBlog,
            () => ExternalLink.Open(S.IsTurkish
                ? "http://blog.example/ag-hizi-izleyici/"
                : "http://blog.example/network-speed-monitor/"));
        AddLink(1, S.AboutPortfolioShort, "\uE77B", S.AboutPortfolio,
            () => ExternalLink.Open("https://portfolio.example"));
        AddLink(2, S.AboutLicensesShort, "\uE8A5", S.AboutLicenses, ShowLicenses);
        return row;
    }

    // ------------------------------------------------------------------
    // Güncelleme şeridi (buton + satır içi durum)
    // ------------------------------------------------------------------

    private Control BuildUpdateRow()
    {
        var strip = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0),
            BackColor = Color.Transparent,
        };
        strip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        strip.RowStyles.Add(new RowStyle(SizeType.Absolute, Dp(38)));
        strip.RowStyles.Add(new RowStyle(SizeType.Absolute, Dp(24)));

        _checkBtn = Theme.PrimaryButton(S.AboutCheck, "\uE72C");
        _checkBtn.Dock = DockStyle.Fill;
        _checkBtn.Margin = new Padding(0);
        _checkBtn.MinimumSize = new Size(0, Dp(38));
        // Reflects _busy, so a rebuild while a check is running keeps the button disabled.
        _checkBtn.Enabled = !_busy;
        // The async lambda awaits CheckAsync. CheckAsync catches its own exceptions, so none
        // escape into the event handler.
        _checkBtn.Click += async (_, __) => await CheckAsync();

        _status = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Tag = "keep-color",
            AutoEllipsis = true,
            Margin = new Padding(0),
            Font = Theme.Caption,
        };
        strip.Controls.Add(_checkBtn, 0, 0);
        strip.Controls.Add(_status, 0, 1);
        return strip;
    }

    private static string ArchName()
    {
        var arch = RuntimeInformation.ProcessArchitecture;
        // The three common architectures get short fixed labels; any other value falls back to the
        // enum name.
        return arch switch
        {
            Architecture.X64 => "x64",
            Architecture.X86 => "x86",
            Architecture.Arm64 => "ARM64",
            _ => arch.ToString(),
        };
    }

    // ------------------------------------------------------------------
    // Başlık
    // ------------------------------------------------------------------

    /// <summary>Uygulama kartında gösterilen sürüm. AssemblyInformationalVersion'da
    /// "+hash" eki bulunabilir — bırakılırsa "2.5.2+…" biçiminde görünür; ek ayıklanır.</summary>
    internal static string VersionText()
    {
        var raw = typeof(AboutForm).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        // When the assembly carries no informational version, the text comes from UpdateLogic
        // instead.
        if (string.IsNullOrWhiteSpace(raw)) return UpdateLogic.CurrentVersionText();
        int plus = raw!.IndexOf('+');
        return plus > 0 ? raw[..plus] : raw; // '+' baştaysa raw korunur
    }

    /// <summary>Uzun bir yolu "…" ile kısaltır; sürücü kökü ve son bileşenler korunur.</summary>
    public static string ShortenPath(string path, int max)
    {
        // A null or empty path is returned unchanged, as is any path already within max
        // characters.
        if (string.IsNullOrEmpty(path) || path.Length <= max) return path;
        // Son bileşen(ler)i koru; "…" ile bağla.
        var parts = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        // A drive letter is recognised only from a colon in the second character. Otherwise the
        // root stays empty and every component may be dropped.
        string root = path.Length >= 2 && path[1] == ':' ? parts[0] + "\\" : "";
        var tail = new List<string>();
        int used = root.Length + 2; // "…" + '\'
        // When a root exists, the loop stops before parts[0] because the drive is already in root.
        for (int i = parts.Length - 1; i >= (root.Length > 0 ? 1 : 0); i--)
        {
            // Every component after the first one kept needs one extra character for its
            // separating backslash.
            int cand = parts[i].Length + (tail.Count > 0 ? 1 : 0);
            if (used + cand > max) break;
            tail.Insert(0, parts[i]);
            used += cand;
        }
        if (tail.Count == 0)
        {
            const string ellipsis = "…";
            // Hiçbir bileşen sığmıyorsa yolun sonunu kırpıp "…" ile bağla;
            // "…"in kendisi de max toplamı içinde sayılır.
            // This runs only when not even the last component fits. The result is "…" plus the
            // last max-1 characters, so max 24 keeps the final 23. Max(1, …) keeps at least one
            // character, and path is longer than max here, so the range stays in bounds.
            int keep = Math.Max(1, max - ellipsis.Length);
            return ellipsis + path[^keep..];
        }
        return root + "…\\" + string.Join('\\', tail);
    }

    /// <summary>"Son denetim" etiketi: başka bir günse → "12.05 14:32", değilse "14:32".</summary>
    public static string FormatLastCheck(DateTime utc, DateTime nowLocal)
    {
        // A Utc value is converted to local time. Local and Unspecified values are taken as
        // already local.
        var local = utc.Kind == DateTimeKind.Utc ? utc.ToLocalTime() : utc;
        // Only the calendar date is compared, so a check a minute before midnight shows the day
        // and month once midnight has passed.
        bool older = local.Date != nowLocal.Date;
        return older
            ? local.ToString("dd.MM HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : local.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    // ------------------------------------------------------------------
    // Güncelleme şeridi
    // ------------------------------------------------------------------

    private void RefreshUpdateTexts()
    {
        if (_updValue != null)
        {
            // Priority is a known new version first, then the time of the last successful check,
            // then a never-checked message, each with its own colour.
            if (_newVersion != null)
            {
                _updValue.Text = S.AboutNewVersionShort(_newVersion);
                _updValue.ForeColor = Theme.Accent;
            }
            else if (_lastOkUtc is { } dt)
            {
                _updValue.Text = S.AboutUpToDateAt(FormatLastCheck(dt, DateTime.Now));
                _updValue.ForeColor = Theme.Success;
            }
            else
            {
                _updValue.Text = S.AboutNeverChecked;
                _updValue.ForeColor = Theme.TextMuted;
            }
            _updValue.Tag = "keep-color";
            _updValue.AccessibleName = _updValue.Text;
        }
        if (_status != null)
        {
            // The inline line shows text only while checking or after a failure; in every other
            // state it is cleared.
            switch (_inline)
            {
                case Busy.Checking:
                    SetStatus(S.AboutChecking, Theme.TextMuted);
                    break;
                case Busy.Failed:
                    SetStatus(S.AboutCheckFailed, Theme.Danger);
                    break;
                default:
                    SetStatus("", Theme.TextMuted);
                    break;
            }
        }
    }

    // ------------------------------------------------------------------
    // Eylemler
    // ------------------------------------------------------------------


    private static void OpenDataFolder()
    {
        try
        {
            // The folder is created first so the explorer process is given a path that exists.
            Directory.CreateDirectory(UserSettingsStore.FolderPath);
            string explorer = Path.Combine(
                Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows", "explorer.exe");
            // With UseShellExecute false and the path in quotes, the path is passed as one argument,
            // so spaces do not split it. Failures are only logged.
            Process.Start(new ProcessStartInfo
            {
                FileName = explorer,
                UseShellExecute = false,
                Arguments = "\"" + UserSettingsStore.FolderPath + "\"", // net48'de ArgumentList yok
            });
        }
        catch (Exception ex) { Log.Warning(ex, "Veri klasörü açılamadı"); }
    }

    private void ShowLicenses()
    {
        string txt = S.AboutLicSummary;
        try
        {
            // The three names are tried in order, and the first file that exists, is not empty and
            // is at most 512 KiB is shown. If none qualifies, or any file access throws, the
            // built-in summary stays.
            foreach (var n in new[] { "LICENSE-THIRD-PARTY.txt", "LICENSE-THIRD-PARTY.md", "LICENSE-THIRD-PARTY" })
            {
                string p = Path.Combine(AppContext.BaseDirectory, n);
                // Okumadan önce boyutu denetle: çok büyük dosyada özet yeterli.
                var info = new FileInfo(p);
                if (info.Exists && info.Length > 0 && info.Length <= 512 * 1024)
                { txt = File.ReadAllText(p); break; }
            }
        }
        catch { /* özet yeterli */ }

        // The using declaration disposes the dialog once ShowDialog returns.
        using var w = new Form { Text = S.AboutLicWindow };
        w.StartPosition = FormStartPosition.CenterParent;
        w.ShowInTaskbar = false;
        w.MaximizeBox = false;
        w.MinimizeBox = false;
        // Boyutlandırılabilir diyalog — uzun lisans metni için.
        w.FormBorderStyle = FormBorderStyle.Sizable;
        w.ClientSize = new Size(Dp(560), Dp(380));
        w.Padding = new Padding(16);
        var box = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            Text = txt.Replace("\r\n", "\n").Replace("\n", "\r\n"),
            BorderStyle = BorderStyle.FixedSingle,
            AccessibleName = S.AboutLicWindow,
        };
        w.Controls.Add(box);
        Theme.Apply(w);
        // Collapses the selection to the start, so the text is not shown fully selected when the
        // dialog opens.
        box.Select(0, 0);
        w.ShowDialog(this);
    }

    private async Task CheckAsync()
    {
        // Re-entrancy guard: a click or test call that arrives while a check is running returns at
        // once.
        if (_busy) return;
        _busy = true;
        if (_checkBtn != null) _checkBtn.Enabled = false;
        _inline = Busy.Checking;
        // Shows the checking message before the await so it is visible while the request runs.
        RefreshUpdateTexts();
        try
        {
            var (status, info) = await _checker.CheckNowAsync();
            // The user may close the form during the await, so nothing is touched after that.
            if (IsDisposed) return;
            _inline = Busy.None;
            switch (status)
            {
                case UpdateCheckStatus.UpToDate:
                    _newVersion = null;
                    // Falls back to the current time if the checker reports no check time.
                    _lastOkUtc = _checker.LastCheckUtc ?? DateTime.UtcNow;
                    RefreshUpdateTexts();
                    break;
                // UpdateAvailable with a null info does not match this case and falls to default,
                // where it is shown as a failure.
                case UpdateCheckStatus.UpdateAvailable when info is not null:
                    _newVersion = info.VersionText;
                    _lastOkUtc = _checker.LastCheckUtc ?? DateTime.UtcNow;
                    RefreshUpdateTexts();
                    // Denetim kullanıcı eylemiyle: bulunan sürüm için güncelleme penceresi açılır.
                    UpdateDialog.ShowAndApply(this, _checker, info);
                    break;
                default:
                    // Any other status counts as a failed check.
                    _inline = Busy.Failed;
                    RefreshUpdateTexts();
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Hakkında: güncelleme denetimi hatası");
            if (!IsDisposed) { _inline = Busy.Failed; RefreshUpdateTexts(); }
        }
        finally
        {
            // Runs even on an early return after disposal, so _busy is always cleared. The button
            // is re-enabled only while the form is alive.
            _busy = false;
            if (!IsDisposed && _checkBtn != null) _checkBtn.Enabled = true;
        }
    }

    private void SetStatus(string text, Color color)
    {
        if (_status == null) return;
        _status.Text = text;
        _status.ForeColor = color;
        // The accessible name mirrors the visible text so screen readers announce the same status.
        _status.AccessibleName = text;
    }

    /// <summary>Test kancası — güncelleme denetimini doğrudan çalıştırır.</summary>
    internal Task RunCheckForTestAsync() => CheckAsync();

    /// <summary>
    /// Values for _inline: no message, a check in progress, or the last check failed.
    /// </summary>
    private enum Busy { None, Checking, Failed }
}
