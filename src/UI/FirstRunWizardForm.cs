using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;

namespace NetworkSpeedMonitor.UI;

/// <summary>
/// İlk kurulum sihirbazı (kipli), üç adım: Speedtest CLI (ya da Ookla olmadan Cloudflare), lisans ve
/// gizlilik onayı, uyarı eşikleri. Onayı yalnız kullanıcının kendi işaretlediği kutu verir; Bitir hepsini
/// tek seferde yazar, İptal hiçbir şey yazmaz.
/// </summary>
public sealed class FirstRunWizardForm : Form
{
    private const string CliPage = "https://www.speedtest.net/apps/cli";
    private const string EulaUrl = "https://www.speedtest.net/about/eula";
    private const string PrivacyUrl = "https://www.speedtest.net/about/privacy";

    private readonly UserSettingsStore _store;
    private readonly CliLocator _locator;
    private readonly MonitorSettings _s;
    private readonly string _origLang;
    private readonly float _k = Theme.DpiOf(null) / 96f;
    private int _step;
    private string _path, _lang;
    private CliCheckResult? _check;
    private bool _useCf, _trust, _accepted;
    private decimal _dl, _ul;
    private ThemedButton _next = null!;

    public FirstRunWizardForm(UserSettingsStore store, CliLocator locator)
    {
        _store = store;
        _locator = locator;
        _s = store.GetCopy();
        _origLang = S.Mode;
        _lang = Array.IndexOf(SettingsForm.LangCodes, _s.Language) >= 0 ? _s.Language : "System";
        _path = _s.SpeedTestCliPath;
        _dl = (decimal)Math.Max(0, _s.SpeedAlertThresholdMbps);
        _ul = (decimal)Math.Max(0, _s.UploadAlertThresholdMbps);
        Font = Theme.Body;
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(D(600), D(460));
        Check();
        Build();
        // Kaydedilmeden kapanırsa sihirbazda seçilen dil geri alınır.
        FormClosed += (_, _) => { if (DialogResult != DialogResult.OK) S.SetLanguage(_origLang); };
    }

    private int D(int v) => (int)Math.Round(v * _k);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.ApplyWindowChrome(this);
    }

    private void Check()
    {
        try { _check = _locator.Check(_path); }
        catch (Exception ex) { _check = new CliCheckResult(null, false, false, null, S.SetCheckFailed + ex.Message); }
        if (_check.Path is { } p) _path = p;
        if (_check is not { Found: true, Trusted: false }) _trust = false;
    }

    /// <summary>Denetimler olay işleyicisinin içinden değil, ileti kuyruğundan yeniden kurulur.</summary>
    private void Rebuild() => BeginInvoke(new Action(Build));

    /// <summary>1. adımdan çıkış: Cloudflare seçildi ya da CLI bulundu ve güvenilir, sabitlenecek veya imza şartı kapalı.</summary>
    private bool CliReady => _useCf || _check is { Found: true } c && (c.Trusted || _trust || !_s.RequireSignedCli);

    private void Build()
    {
        SuspendLayout();
        foreach (var c in Controls.Cast<Control>().ToArray()) c.Dispose();
        Text = S.WizTitle;

        var head = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, Padding = new Padding(D(24), D(16), D(24), D(4)) };
        head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        head.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        head.Controls.Add(new Label { Text = new[] { S.WizStep1, S.WizStep2, S.WizStep3 }[_step], Font = Theme.Subtitle, AutoSize = true, Anchor = AnchorStyles.Left });
        var lang = new ThemedComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = D(120), AccessibleName = S.WizLangAcc };
        lang.Items.AddRange(SettingsForm.LangNames);
        lang.SelectedIndex = Array.IndexOf(SettingsForm.LangCodes, _lang);
        lang.SelectedIndexChanged += (_, _) => { _lang = SettingsForm.LangCodes[lang.SelectedIndex]; S.SetLanguage(_lang); Rebuild(); };
        head.Controls.Add(lang);
        var dots = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, D(6), 0, 0) };
        string[] dotTexts = [S.WizDot1, S.WizDot2, S.WizDot3];
        for (int i = 0; i < 3; i++)
            dots.Controls.Add(new Label
            {
                Text = dotTexts[i], AutoSize = true, AccessibleName = S.WizDotAcc + (i + 1), Margin = new Padding(0, 0, D(16), 0),
                Font = i == _step ? Theme.BodyBold : Theme.Body, Tag = i == _step ? null : "muted",
            });
        head.Controls.Add(dots);
        head.SetColumnSpan(dots, 2);

        var page = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
            Padding = new Padding(D(24), D(12), D(24), D(8)),
        };
        if (_step == 0) CliStep(page);
        else if (_step == 1) LicenseStep(page);
        else ThresholdStep(page);

        var nav = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(D(16), D(10), D(16), D(12)) };
        var cancel = Theme.SecondaryButton(S.WizCancel, null);
        cancel.DialogResult = DialogResult.Cancel;
        CancelButton = cancel;
        var finish = Theme.PrimaryButton(S.WizFinish, null);
        finish.Visible = _step == 2;
        finish.Click += (_, _) => Finish();
        _next = Theme.PrimaryButton(S.WizNext, null);
        _next.Visible = _step < 2;
        _next.Enabled = _step == 0 ? CliReady : _accepted;
        _next.Click += (_, _) => { _step++; Rebuild(); };
        var back = Theme.SecondaryButton(S.WizBack, null);
        back.Enabled = _step > 0;
        back.Click += (_, _) => { _step--; Rebuild(); };
        nav.Controls.AddRange(new Control[] { cancel, finish, _next, back });

        Controls.Add(page);
        Controls.Add(nav);
        Controls.Add(head);
        Theme.Apply(this);
        ResumeLayout(true);
    }

    private Label Paragraph(FlowLayoutPanel page, string text, string? acc = null)
    {
        var l = new Label { Text = text, AutoSize = true, MaximumSize = new Size(D(540), 0), Margin = new Padding(0, 0, 0, D(10)), AccessibleName = acc };
        page.Controls.Add(l);
        return l;
    }

    private CheckBox Box(FlowLayoutPanel page, string text, string? acc, bool value, Action<bool> changed)
    {
        var c = new CheckBox { Text = text, AccessibleName = acc ?? text, Checked = value, Size = new Size(D(540), D(40)), Margin = new Padding(0, 0, 0, D(6)) };
        c.CheckedChanged += (_, _) => changed(c.Checked);
        page.Controls.Add(c);
        return c;
    }

    private void CliStep(FlowLayoutPanel page)
    {
        Paragraph(page, S.WizIntro);
        var status = _useCf ? S.WizCloudflareChosen
            : _check is null ? ""
            : _check.Message + (_check is { Found: true, Trusted: false } && !_s.RequireSignedCli ? " " + S.WizSigOff : "");
        var st = Paragraph(page, status, S.WizStatusAcc);
        st.Font = Theme.BodyBold;
        if (!_useCf)
        {
            var recheck = Theme.SecondaryButton(S.WizRecheck, null);
            recheck.AccessibleName = S.WizRecheckAcc;
            recheck.Click += (_, _) => { Check(); Rebuild(); };
            var browse = Theme.SecondaryButton(S.WizBrowse, null);
            browse.AccessibleName = S.WizBrowseAcc;
            browse.Click += (_, _) => Browse();
            var download = Theme.SecondaryButton(S.WizDownload, null);
            download.AccessibleName = S.WizDownloadAcc;
            download.Click += (_, _) => ExternalLink.Open(CliPage);
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, D(10)) };
            row.Controls.AddRange(new Control[] { recheck, browse, download });
            page.Controls.Add(row);
            if (_check is { Found: true, Trusted: false, Sha256: { } sha })
            {
                page.Controls.Add(new TextBox { Text = sha, ReadOnly = true, Width = D(540), Font = Theme.Caption, AccessibleName = S.WizHashAcc, Margin = new Padding(0, 0, 0, D(6)) });
                Box(page, S.WizTrustHash, S.WizTrustHashAcc, _trust, v => { _trust = v; _next.Enabled = CliReady; });
            }
        }
        Box(page, S.WizUseCloudflare, null, _useCf, v => { _useCf = v; _accepted = false; Rebuild(); });
    }

    private void Browse()
    {
        using var d = new OpenFileDialog { Title = S.WizPickCli, Filter = S.SetExeFilter, CheckFileExists = true };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        _path = d.FileName;
        Check();
        Rebuild();
    }

    private void LicenseStep(FlowLayoutPanel page)
    {
        Paragraph(page, _useCf ? S.WizInfo2Cf : S.WizInfo2);
        if (!_useCf)
            foreach (var (text, acc, url) in new[] { (S.WizEula, S.WizEulaAcc, EulaUrl), (S.WizPrivacy, S.WizPrivacyAcc, PrivacyUrl) })
            {
                var link = new LinkLabel { Text = text, AccessibleName = acc, AutoSize = true, Margin = new Padding(0, 0, 0, D(6)), LinkColor = Theme.Accent, Tag = "keep-color" };
                link.LinkClicked += (_, _) => ExternalLink.Open(url);
                page.Controls.Add(link);
            }
        Box(page, _useCf ? S.WizAcceptCf : S.WizAccept, S.WizLicenseAcc, _accepted, v => { _accepted = v; _next.Enabled = v; });
    }

    private void ThresholdStep(FlowLayoutPanel page)
    {
        Paragraph(page, S.WizInfo3);
        var t = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
        foreach (var (label, acc, dl) in new[] { (S.WizDlLabel, S.WizDlAcc, true), (S.WizUlLabel, S.WizUlAcc, false) })
        {
            var n = new NumericUpDown { Minimum = 0, Maximum = 100_000, DecimalPlaces = 1, Width = D(100), AccessibleName = acc, Value = Math.Min(100_000, dl ? _dl : _ul) };
            n.ValueChanged += (_, _) => { if (dl) _dl = n.Value; else _ul = n.Value; };
            t.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, D(4), D(12), D(4)) });
            t.Controls.Add(n);
        }
        page.Controls.Add(t);
    }

    private void Finish()
    {
        try
        {
            _store.Update(m =>
            {
                var now = DateTime.UtcNow;
                // Onay yalnız kullanıcının işaretlediği kutudan gelir; önceki onayın zamanı korunur.
                if (_accepted && !m.LicenseAccepted) { m.LicenseAccepted = true; m.LicenseAcceptedAtUtc = now; }
                if (_accepted && !_useCf && !m.OoklaLicenseAccepted) { m.OoklaLicenseAccepted = true; m.OoklaLicenseAcceptedAtUtc = now; }
                m.SpeedTestBackend = _useCf ? "Cloudflare" : m.SpeedTestBackend == "Ookla" ? "Ookla" : "Auto";
                if (!_useCf && _check?.Path is { } p) m.SpeedTestCliPath = p;
                if (!_useCf && _trust && _check?.Sha256 is { } h) m.TrustedCliSha256 = h;
                m.SpeedAlertThresholdMbps = (double)_dl;
                m.UploadAlertThresholdMbps = (double)_ul;
                m.Language = _lang;
            });
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Sihirbaz ayarları kaydedilemedi");
            MessageBox.Show(this, S.WizSaveFail + ex.Message, S.WizTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }
}
