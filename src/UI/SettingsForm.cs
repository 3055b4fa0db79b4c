/*
 * Builds a settings window from a sequence of section builders. Each row takes its start value
 * from a private copy of the stored settings and registers, in _apply, a closure that writes the
 * row's current value into a MonitorSettings. Save first runs all closures on a fresh copy and
 * checks that copy with Problem; only if there is no problem does it run the closures again inside
 * the store's Update, and it applies startup registration afterwards. Section fills the navigation
 * list and _sections in step, so a list index shows the matching panel. The theme is previewed
 * live and restored on close unless Save succeeded.
 */
using System.Diagnostics;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;

namespace NetworkSpeedMonitor.UI;

/// <summary>
/// Ayarlar penceresi (kipsiz, tek kopya): solda bölümler, sağda seçili bölümün satırları. Her satır bir
/// MonitorSettings alanına bağlıdır; Kaydet hepsini denetleyip <see cref="UserSettingsStore.Update"/> ile tek
/// seferde yazar. İptal hiçbir şey yazmaz ve önizlenen temayı geri alır.
/// </summary>
public sealed class SettingsForm : Form
{
    /// <summary>
    /// These stored language values line up index by index with LangNames in the language Choice
    /// row.
    /// </summary>
    internal static readonly string[] LangCodes = ["System", "tr", "en"];
    // Dil adları her dilde kendi yazılışıyla gösterilir.
    internal static string[] LangNames => [S.SetLangSystem, "Türkçe", "English"];

    private readonly UserSettingsStore _store;
    private readonly CliLocator _locator;
    private readonly DatabaseService _db;
    /// <summary>
    /// Taken once at construction. This copy supplies the start values and the theme that is
    /// restored on close, and it is never written back.
    /// </summary>
    private readonly MonitorSettings _s;
    /// <summary>
    /// Save runs these writers in the order the rows were built, against whatever instance it
    /// passes in.
    /// </summary>
    private readonly List<Action<MonitorSettings>> _apply = new();
    private readonly ListBox _nav = new() { Dock = DockStyle.Left, BorderStyle = BorderStyle.None, IntegralHeight = false };
    private readonly Panel _content = new() { Dock = DockStyle.Fill, AutoScroll = true };
    /// <summary>
    /// Index-aligned with the items of _nav, because Section adds to both lists at the same time.
    /// </summary>
    private readonly List<Control> _sections = new();
    /// <summary>
    /// Its colour is set back to Danger after every Theme.Apply call made in this class.
    /// </summary>
    private readonly Label _msg = new() { AutoSize = true, Anchor = AnchorStyles.Left, Tag = "keep-color" };
    /// <summary>
    /// Scale from 96-DPI design pixels to the current DPI, used by D.
    /// </summary>
    private readonly float _k = Theme.DpiOf(null) / 96f;
    /// <summary>
    /// _saved prevents the theme rollback on close. _ooklaAccepted holds consent given in this
    /// window until Save writes it.
    /// </summary>
    private bool _saved, _ooklaAccepted;
    /// <summary>
    /// The result of the last CLI check. It is dropped when the path text changes to something
    /// other than its Path.
    /// </summary>
    private CliCheckResult? _check;
    /// <summary>
    /// Assigned by the section builders inside the constructor, before any handler can read them.
    /// </summary>
    private TextBox _cliPath = null!, _hash = null!;
    private Label _cliStatus = null!;
    private CheckBox _trust = null!, _startup = null!;

    public SettingsForm(UserSettingsStore store, CliLocator locator, DatabaseService db)
    {
        _store = store;
        _locator = locator;
        _db = db;
        _s = store.GetCopy();
        Text = S.SetTitle;
        Font = Theme.Body;
        // Automatic scaling is turned off; sizes come only from D.
        AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(D(920), D(620));
        MinimumSize = new Size(D(700), D(420));
        KeyPreview = true;

        _nav.Width = D(190);
        _nav.Font = Theme.Body;
        _nav.AccessibleName = S.SetNavName;
        _nav.ItemHeight = D(28);
        _nav.DrawMode = DrawMode.OwnerDrawFixed;
        // The selected row gets the hover background and a 3-px accent bar, inset 6 design px at
        // the top and bottom. Each item's text starts 14 design px in.
        _nav.DrawItem += (_, e) =>
        {
            if (e.Index < 0) return;
            bool sel = e.Index == _nav.SelectedIndex;
            using (var b = new SolidBrush(sel ? Theme.Hover : Theme.Surface)) e.Graphics.FillRectangle(b, e.Bounds);
            if (sel) using (var a = new SolidBrush(Theme.Accent)) e.Graphics.FillRectangle(a, e.Bounds.X, e.Bounds.Y + D(6), D(3), e.Bounds.Height - D(12));
            TextRenderer.DrawText(e.Graphics, (string)_nav.Items[e.Index], sel ? Theme.BodyBold : Theme.Body,
                Rectangle.FromLTRB(e.Bounds.X + D(14), e.Bounds.Y, e.Bounds.Right, e.Bounds.Bottom), Theme.Text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        };
        _nav.SelectedIndexChanged += (_, _) =>
        {
            // Only the section whose index matches the list selection stays visible.
            for (int i = 0; i < _sections.Count; i++) _sections[i].Visible = i == _nav.SelectedIndex;
            _nav.Invalidate();
        };

        // The order of these calls sets each section's place and index in the navigation list.
        BuildGeneral();
        BuildSchedule();
        BuildAlerts();
        BuildOutage();
        BuildBackend();
        BuildTaskbar();
        BuildUpdates();
        BuildData();
        BuildAppearance();

        var save = Theme.PrimaryButton(S.SetSave, null);
        var cancel = Theme.SecondaryButton(S.SetCancel, null);
        save.Click += (_, _) => Save();
        cancel.Click += (_, _) => Close();
        // Escape triggers Cancel, which closes the window without saving.
        CancelButton = cancel;
        var bar = new TableLayoutPanel { Dock = DockStyle.Bottom, ColumnCount = 3, Height = D(56), Padding = new Padding(D(16), D(10), D(16), D(10)) };
        // The first column takes the remaining width for the message, and the two button columns
        // size to fit.
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _msg.MaximumSize = new Size(D(560), 0);
        bar.Controls.AddRange(new Control[] { _msg, save, cancel });

        // Docking is laid out from the last-added control backwards. So the bar takes the full
        // bottom edge first, then the list takes the left side above it, and _content fills what
        // is left.
        Controls.Add(_content);
        Controls.Add(_nav);
        Controls.Add(bar);
        // Every section starts hidden; setting index 0 runs the handler that shows the first one.
        _nav.SelectedIndex = 0;
        Theme.Apply(this);
        _msg.ForeColor = Theme.Danger;
        Theme.Changed += OnThemeChanged;
        // Without a successful Save, restores the theme mode stored in _s. This undoes any preview
        // made from the theme control.
        FormClosed += (_, _) => { if (!_saved) Theme.SetMode(_s.Theme); };
    }

    /// <summary>
    /// Rounds the value scaled by _k. For example, D(920) at a scale of 1.5 is 1380.
    /// </summary>
    private int D(int v) => (int)Math.Round(v * _k);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.ApplyWindowChrome(this);
    }

    protected override void Dispose(bool disposing)
    {
        // Detaches from Theme.Changed so this form's handler is no longer called after disposal.
        if (disposing) Theme.Changed -= OnThemeChanged;
        base.Dispose(disposing);
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        if (IsDisposed) return;
        Theme.Apply(this);
        _msg.ForeColor = Theme.Danger;
        // The window chrome needs a window handle, so it is applied only once the handle exists.
        if (IsHandleCreated) Theme.ApplyWindowChrome(this);
    }

    // ---- Bölümler -------------------------------------------------------------------------

    private void BuildGeneral()
    {
        var t = Section(S.SetSecGeneral);
        // The startup toggle has no writer. Its state is passed to StartupHelper after the
        // settings are saved, not stored in MonitorSettings.
        _startup = Toggle(t, S.SetStartup, S.SetStartupDesc, StartupHelper.IsEnabled(), null);
        Toggle(t, S.SetToast, S.SetToastDesc, _s.ShowResultToast, (m, v) => m.ShowResultToast = v);
        Toggle(t, S.SetPause, S.SetPauseDesc, _s.MonitoringPaused, (m, v) => m.MonitoringPaused = v);
        Toggle(t, S.LiveSetManual, S.LiveSetManualDesc, _s.ShowLiveGaugeOnManual, (m, v) => m.ShowLiveGaugeOnManual = v);
        Toggle(t, S.LiveSetScheduled, S.LiveSetScheduledDesc, _s.ShowLiveGaugeOnScheduled, (m, v) => m.ShowLiveGaugeOnScheduled = v);
    }

    private void BuildSchedule()
    {
        var t = Section(S.SetSecSchedule);
        // Boxes with 0 decimals hold whole numbers, so the (int) cast does not lose anything.
        Number(t, S.SetIdle, S.SetIdleDesc, _s.IdleThresholdMinutes, S.SetUnitMin, (m, v) => m.IdleThresholdMinutes = (int)v);
        Number(t, S.SetQuiet, S.SetQuietDesc, _s.NetworkQuietThresholdMbps, "Mbps", (m, v) => m.NetworkQuietThresholdMbps = v, 1);
        Number(t, S.SetMaxDay, S.SetMaxDayDesc, _s.MaxTestsPerDay, S.SetUnitTests, (m, v) => m.MaxTestsPerDay = (int)v);
        Number(t, S.SetInterval, S.SetIntervalDesc, _s.TestIntervalHours, S.SetUnitHours, (m, v) => m.TestIntervalHours = (int)v);
        Toggle(t, S.SetMetered, S.SetMeteredDesc, _s.SkipOnMeteredConnection, (m, v) => m.SkipOnMeteredConnection = v);
        Toggle(t, S.SetBattery, S.SetBatteryDesc, _s.SkipOnBattery, (m, v) => m.SkipOnBattery = v);
        Toggle(t, S.SetTestWindow, S.SetTestWindowDesc, _s.TestWindowEnabled, (m, v) => m.TestWindowEnabled = v);
        // These times are kept as trimmed free text. Problem rejects only a start equal to the end
        // itself and leaves other validation to SettingsGuard.IsValid.
        TextRow(t, S.SetWindowStart, S.SetWindowStartDesc, _s.TestWindowStart, D(70), (m, v) => m.TestWindowStart = v);
        TextRow(t, S.SetWindowEnd, S.SetWindowEndDesc, _s.TestWindowEnd, D(70), (m, v) => m.TestWindowEnd = v);
    }

    private void BuildAlerts()
    {
        var t = Section(S.SetSecAlerts);
        Number(t, S.SetDlThr, S.SetDlThrDesc, _s.SpeedAlertThresholdMbps, "Mbps", (m, v) => m.SpeedAlertThresholdMbps = v, 1);
        Number(t, S.SetUlThr, S.SetUlThrDesc, _s.UploadAlertThresholdMbps, "Mbps", (m, v) => m.UploadAlertThresholdMbps = v, 1);
        Number(t, S.SetAvg, S.SetAvgDesc, _s.AverageSampleCount, S.SetUnitTests, (m, v) => m.AverageSampleCount = (int)v);
        Number(t, S.SetQuota, S.SetQuotaDesc, _s.MonthlyDataQuotaGB, S.SetUnitGB, (m, v) => m.MonthlyDataQuotaGB = v, 1);
        Number(t, S.SetQuotaAlert, S.SetQuotaAlertDesc, _s.DataQuotaAlertPercent, S.SetUnitPct, (m, v) => m.DataQuotaAlertPercent = (int)v);
        Toggle(t, S.SetWeeklySummary, S.SetWeeklySummaryDesc, _s.WeeklySummaryEnabled, (m, v) => m.WeeklySummaryEnabled = v);
    }

    private void BuildOutage()
    {
        var t = Section(S.SetOutage);
        Toggle(t, S.SetOutage, S.SetOutageDesc, _s.EnableOutageMonitoring, (m, v) => m.EnableOutageMonitoring = v);
        Number(t, S.SetCheckEvery, S.SetCheckEveryDesc, _s.ConnectivityCheckSeconds, S.SetUnitSec, (m, v) => m.ConnectivityCheckSeconds = (int)v);
        Number(t, S.SetContractDl, S.SetContractDlDesc, _s.ContractedDownloadMbps, "Mbps", (m, v) => m.ContractedDownloadMbps = v, 1);
        Number(t, S.SetContractUl, S.SetContractUlDesc, _s.ContractedUploadMbps, "Mbps", (m, v) => m.ContractedUploadMbps = v, 1);
        Note(t, S.SetContractHint);
    }

    private void BuildBackend()
    {
        var t = Section(S.SetSecBackend);
        // These codes line up with the label array that follows; the code is what gets stored.
        string[] codes = ["Auto", "Ookla", "Cloudflare", "LibreSpeed"];
        var backend = Choice(t, S.SetBackendLabel, S.SetBackendDesc, _s.SpeedTestBackend, codes,
            [S.SetBackendAuto, S.SetBackendOokla, S.SetBackendCf, S.SetBackendLs], (m, v) => m.SpeedTestBackend = v);
        Note(t, S.SetBackendNote);
        var ooklaNote = Note(t, S.SetOoklaSettingsNote);
        // last is the index to go back to if the user declines Ookla consent.
        int last = backend.SelectedIndex;
        void Chosen()
        {
            // ElementAtOrDefault returns null for index -1, which matches none of the cases below.
            var code = codes.ElementAtOrDefault(backend.SelectedIndex);
            ooklaNote.Visible = code is "Cloudflare" or "LibreSpeed";
            // Ookla'yı açıkça seçmek, Ookla lisansını kullanıcının kendi onayına bağlar.
            if (code == "Ookla" && !_s.OoklaLicenseAccepted && !_ooklaAccepted)
            {
                // Consent is asked at most once per window. Declining sets the index back to last,
                // which runs Chosen again with the previous code and leaves last unchanged.
                if (AskOoklaConsent()) _ooklaAccepted = true;
                else { backend.SelectedIndex = last; return; }
            }
            last = backend.SelectedIndex;
        }
        backend.SelectedIndexChanged += (_, _) => Chosen();
        // The handler runs only on a change, so the note's starting visibility is set here from
        // the stored value.
        ooklaNote.Visible = _s.SpeedTestBackend is "Cloudflare" or "LibreSpeed";
        // The acceptance and its UTC time are written only when consent was given in this window.
        // An earlier stored acceptance is left as it is.
        _apply.Add(m => { if (_ooklaAccepted) { m.OoklaLicenseAccepted = true; m.OoklaLicenseAcceptedAtUtc = DateTime.UtcNow; } });

        _cliPath = new TextBox { Text = _s.SpeedTestCliPath, Width = D(200), AccessibleName = S.SetCliPath };
        // Changing the path away from the checked one drops the check result. ShowCheck("") then
        // clears the status text and hides and unchecks the pin controls.
        _cliPath.TextChanged += (_, _) => { if (_check is not null && _check.Path != _cliPath.Text) { _check = null; ShowCheck(""); } };
        var browse = Theme.SecondaryButton(S.SetBrowse, null);
        browse.AccessibleName = S.SetBrowseAcc;
        browse.Click += (_, _) => BrowseCli();
        var check = Theme.SecondaryButton(S.SetCheck, null);
        check.AccessibleName = S.SetCheckAcc;
        check.Click += (_, _) => CheckCli();
        Row(t, S.SetCliPath, null, Flow(Field(_cliPath), browse, check));
        // The path is trimmed before it is written.
        _apply.Add(m => m.SpeedTestCliPath = _cliPath.Text.Trim());

        // Row returns the control it was given, so _cliStatus is this label.
        _cliStatus = Row(t, S.SetCliStatus, null, new Label { AutoSize = true, MaximumSize = new Size(D(380), 0) });
        _hash = new TextBox { ReadOnly = true, Width = D(560), AccessibleName = S.SetHashAcc, Font = Theme.Caption, Visible = false };
        // The hash box and the trust box below stay hidden until ShowCheck finds a pinnable
        // result.
        Span(t, _hash);
        _trust = new CheckBox { Text = S.SetTrust, AccessibleName = S.SetTrustAcc, AccessibleDescription = S.SetPinPendingFull, AutoSize = true, Visible = false };
        // Refreshes the status text so the pending-pin suffix follows the checkbox.
        _trust.CheckedChanged += (_, _) => ShowCheck(null);
        Span(t, _trust);
        // A hash is pinned only when the box is checked and the last check produced one. Otherwise
        // the stored trusted hash is left unchanged.
        _apply.Add(m => { if (_trust.Checked && _check?.Sha256 is { } h) m.TrustedCliSha256 = h; });

        var signed = Toggle(t, S.SetRequireSigned, S.SetRequireSignedDesc, _s.RequireSignedCli, (m, v) => m.RequireSignedCli = v);
        var warn = Note(t, S.SetSignedWarn);
        warn.Tag = "keep-color";
        warn.ForeColor = Theme.Danger;
        // The warning is visible only while signed executables are not required, and it tracks the
        // toggle.
        warn.Visible = !signed.Checked;
        signed.CheckedChanged += (_, _) => warn.Visible = !signed.Checked;

        Row(t, S.SetLicenseDate, S.SetLicenseDateDesc, new Label
        {
            AutoSize = true,
            Text = _s.LicenseAcceptedAtUtc is DateTime d ? d.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : S.SetNotAccepted,
        });
        Note(t, S.OoklaLicenseStatus(_s.OoklaLicenseAccepted ? _s.OoklaLicenseAcceptedAtUtc : null));
    }

    private void BuildTaskbar()
    {
        var t = Section(S.SetSecTaskbar);
        Choice(t, S.SetTbMode, S.SetTbModeDesc, _s.TaskbarDisplayMode, ["Embedded", "Floating", "Off"],
            [S.SetTbEmbedded, S.SetTbFloating, S.SetTbOff], (m, v) => m.TaskbarDisplayMode = v);
        Toggle(t, S.SetShowPing, S.SetShowPingDesc, _s.ShowPingInTaskbar, (m, v) => m.ShowPingInTaskbar = v);
        Choice(t, S.SetSpeedUnit, S.SetSpeedUnitDesc, _s.SpeedUnit, ["AutoBits", "AutoBytes", "Mbps", "MBps"],
            [S.SetUnitAutoBits, S.SetUnitAutoBytes, S.SetUnitMbps, S.SetUnitMBps], (m, v) => m.SpeedUnit = v);

        var adapter = new ThemedComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = D(250), AccessibleName = S.SetAdapter };
        var refresh = Theme.SecondaryButton(S.SetAdapterRefresh, null);
        Row(t, S.SetAdapter, S.SetAdapterDesc, Flow(adapter, refresh));
        var fallback = Note(t, S.SetAdapterFallbackNote);
        Note(t, S.SetAdapterNote);
        // ids lines up with the combo items. Entry 0 is the empty id, which stands for the
        // automatic choice.
        var ids = new List<string>();
        void Fill()
        {
            // Keeps the current choice across a refresh. On the first fill the selected index is
            // -1, so the lookup gives null and the stored id is used instead.
            var keep = ids.ElementAtOrDefault(adapter.SelectedIndex) ?? _s.MonitoredAdapterId;
            IReadOnlyList<AdapterInfo> list;
            // If reading the adapters fails, the error is logged and the list is treated as empty,
            // leaving only the automatic entry.
            try { list = AdapterCatalog.List(); } catch (Exception ex) { Serilog.Log.Warning(ex, "Ağ kartları okunamadı"); list = []; }
            ids.Clear();
            adapter.Items.Clear();
            ids.Add("");
            adapter.Items.Add(AdapterLabels.BuildAuto(AdapterLabels.CurrentDefault(list)));
            foreach (var a in list) { ids.Add(a.Id); adapter.Items.Add(AdapterLabels.Build(a)); }
            // An id that is no longer listed gives IndexOf -1, which is clamped to the automatic
            // entry at 0.
            adapter.SelectedIndex = Math.Max(0, ids.IndexOf(keep));
            // The fallback note shows only when the kept adapter is listed and down. An unlisted
            // id shows no note.
            fallback.Visible = list.FirstOrDefault(a => a.Id == keep) is { IsUp: false };
        }
        Fill();
        refresh.Click += (_, _) => Fill();
        _apply.Add(m => m.MonitoredAdapterId = ids.ElementAtOrDefault(adapter.SelectedIndex) ?? "");

        Choice(t, S.SetBandClick, S.SetBandClickDesc, _s.BandClickAction, ["Flyout", "Dashboard"],
            [S.SetBandFlyout, S.SetBandDashboard], (m, v) => m.BandClickAction = v);
    }

    private void BuildUpdates()
    {
        var t = Section(S.SetSecUpdates);
        Toggle(t, S.SetUpdateCheck, S.SetUpdateCheckDesc, _s.UpdateCheckEnabled, (m, v) => m.UpdateCheckEnabled = v);
        Toggle(t, S.SetHotkeyOn, S.SetHotkeyOnDesc, _s.GlobalHotkeyEnabled, (m, v) => m.GlobalHotkeyEnabled = v);
        var key = TextRow(t, S.SetHotkeyKey, S.SetHotkeyKeyDesc, _s.GlobalHotkey, D(160), (m, v) => m.GlobalHotkey = v);
        // The box is read-only so typing does not insert characters; the KeyDown handler builds
        // the text instead.
        key.ReadOnly = true;
        // Kutuya basılan tuşlar kısayol metnine çevrilir; yalnız değiştirici tuşa basılırken metin değişmez.
        string before = key.Text;
        // The previous text is remembered on entry so that leaving without pressing a key restores
        // it in place of the prompt.
        key.Enter += (_, _) => { before = key.Text; key.Text = S.SetHotkeyPrompt; };
        key.Leave += (_, _) => { if (key.Text == S.SetHotkeyPrompt) key.Text = before; };
        key.KeyDown += (_, e) =>
        {
            e.SuppressKeyPress = true;
            // Pressing a modifier alone, or Tab, leaves the text as it is.
            if (e.KeyCode is Keys.ControlKey or Keys.ShiftKey or Keys.Menu or Keys.LWin or Keys.RWin or Keys.Tab) return;
            var parts = new List<string>();
            if (e.Control) parts.Add("Ctrl");
            if (e.Alt) parts.Add("Alt");
            if (e.Shift) parts.Add("Shift");
            // Digit keys are turned into their character, so Ctrl+Shift+5 gives "Ctrl+Shift+5";
            // other keys use their enum name, as in "Alt+F5".
            parts.Add(e.KeyCode is >= Keys.D0 and <= Keys.D9 ? ((char)e.KeyCode).ToString() : e.KeyCode.ToString());
            key.Text = string.Join("+", parts);
        };
    }

    private void BuildData()
    {
        var t = Section(S.SetSecData);
        Number(t, S.SetRetention, S.SetRetentionDesc, _s.DataRetentionDays, S.SetUnitDays, (m, v) => m.DataRetentionDays = (int)v);
        var open = Theme.SecondaryButton(S.SetOpenData, null);
        open.Click += (_, _) => OpenDataFolder();
        // The data folder path is shown as the row's description.
        Row(t, S.SetDataFolder, UserSettingsStore.FolderPath, open);
        Toggle(t, S.SetExcludeSsid, S.SetExcludeSsidDesc, _s.ExcludeNetworkNamesFromExports, (m, v) => m.ExcludeNetworkNamesFromExports = v);
        var backup = Theme.SecondaryButton(S.BackupButton, null);
        var restore = Theme.SecondaryButton(S.BackupRestoreButton, null);
        backup.Click += (_, _) => Backup();
        restore.Click += (_, _) => Restore();
        Row(t, S.BackupRow, S.BackupRowDesc, Flow(backup, restore));
        var delete = Theme.SecondaryButton(S.SetDeleteAll, null);
        // The button is passed in so DeleteAll can relabel and disable it while it runs.
        delete.Click += (_, _) => DeleteAll(delete);
        Row(t, S.SetDeleteAllTitle, S.SetDeleteAllDesc, delete);
    }

    private void BuildAppearance()
    {
        var t = Section(S.SetSecAppearance);
        string[] modes = ["System", "Light", "Dark"];
        // An unknown stored theme gives IndexOf -1, which is clamped to index 0, the system
        // choice. Setting the start index in the constructor raises no event.
        var theme = new SegmentedControl([S.SetLangSystem, S.SetThemeLight, S.SetThemeDark], Math.Max(0, Array.IndexOf(modes, _s.Theme)))
            { AccessibleName = S.SetTheme };
        // Seçim anında önizlenir; pencere kaydedilmeden kapanırsa eski tema geri gelir.
        theme.SelectedIndexChanged += (_, _) => Theme.SetMode(modes[theme.SelectedIndex]);
        Row(t, S.SetTheme, S.SetThemeDesc, theme);
        // Writes the mode code for the chosen index, not the displayed label.
        _apply.Add(m => m.Theme = modes[theme.SelectedIndex]);
        Choice(t, S.SetLangTitle, S.SetLangTitleDesc, _s.Language, LangCodes, LangNames, (m, v) => m.Language = v);
        Note(t, S.SetLangTitleNote);
    }

    // ---- Satır yapı taşları ---------------------------------------------------------------

    private TableLayoutPanel Section(string title)
    {
        // Sections start hidden; only the navigation handler makes one visible.
        var t = new TableLayoutPanel
        {
            ColumnCount = 2, AutoSize = true, Dock = DockStyle.Top, Visible = false,
            Padding = new Padding(D(20), D(14), D(20), D(14)),
        };
        // Metin sütunu sabit genişlikte: açıklamalar ölçüldükleri genişlikte kırılır, kırpılmaz.
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, D(280)));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // The section title spans both columns.
        Span(t, new Label { Text = title, Font = Theme.Subtitle, AutoSize = true, Margin = new Padding(0, 0, 0, D(8)) });
        _sections.Add(t);
        _nav.Items.Add(title);
        _content.Controls.Add(t);
        return t;
    }

    /// <summary>Solda başlık ve soluk açıklama, sağda denetim.</summary>
    private T Row<T>(TableLayoutPanel t, string title, string? desc, T control) where T : Control
    {
        var text = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = new Padding(0, D(6), D(16), D(6)) };
        // 262 design px plus the 16-px right margin fits inside the 280-px text column, so long
        // titles wrap instead of being clipped.
        text.Controls.Add(new Label { Text = title, AutoSize = true, MaximumSize = new Size(D(262), 0), Margin = Padding.Empty });
        if (desc is not null)
        {
            var d = Theme.MutedLabel(desc);
            d.MaximumSize = new Size(D(262), 0);
            d.Margin = new Padding(0, D(2), 0, 0);
            text.Controls.Add(d);
        }
        control.Anchor = AnchorStyles.Left;
        // The row title becomes the accessible name only when the control does not already have
        // one.
        if (string.IsNullOrEmpty(control.AccessibleName)) control.AccessibleName = title;
        t.Controls.Add(text);
        t.Controls.Add(control);
        return control;
    }

    private void Span(TableLayoutPanel t, Control c)
    {
        t.Controls.Add(c);
        t.SetColumnSpan(c, 2);
    }

    private Label Note(TableLayoutPanel t, string text)
    {
        var l = Theme.MutedLabel(text);
        l.MaximumSize = new Size(D(600), 0);
        l.Margin = new Padding(0, D(2), 0, D(6));
        Span(t, l);
        return l;
    }

    /// <summary>Kenarlıklı alan, kutunun genişliğinde.</summary>
    private Control Field(TextBox box)
    {
        // The box width is read before the box is wrapped. The frame is then made 16 design px
        // wider than that.
        int width = box.Width;
        var f = Theme.Field(box);
        f.Width = width + D(16);
        return f;
    }

    private FlowLayoutPanel Flow(params Control[] items)
    {
        var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        p.Controls.AddRange(items);
        return p;
    }

    private CheckBox Toggle(TableLayoutPanel t, string title, string desc, bool value, Action<MonitorSettings, bool>? set)
    {
        var c = Row(t, title, desc, new CheckBox { Checked = value, AutoSize = true });
        // A null setter registers no writer, as with the startup toggle.
        if (set is not null) _apply.Add(m => set(m, c.Checked));
        return c;
    }

    /// <summary>Aralık denetimi Kaydet'te yapılır (<see cref="Problem"/>); kutu yalnız eksi değeri engeller.</summary>
    private NumericUpDown Number(TableLayoutPanel t, string title, string desc, double value, string unit, Action<MonitorSettings, double> set, int decimals = 0)
    {
        // The start value is clamped to 0–100,000 because NumericUpDown throws for a Value outside
        // its range. A stored -5 shows as 0, and 250000 shows as 100000.
        var n = new NumericUpDown
        {
            Minimum = 0, Maximum = 100_000, DecimalPlaces = decimals, Width = D(90), AccessibleName = title,
            Value = (decimal)Math.Max(0, Math.Min(100_000, value)),
        };
        Row(t, title, desc, Flow(n, new Label { Text = unit, AutoSize = true, Tag = "muted", Margin = new Padding(D(4), D(6), 0, 0) }));
        _apply.Add(m => set(m, (double)n.Value));
        return n;
    }

    private TextBox TextRow(TableLayoutPanel t, string title, string desc, string value, int width, Action<MonitorSettings, string> set)
    {
        // The text is trimmed when it is written, not as it is typed.
        var box = new TextBox { Text = value, Width = width, AccessibleName = title };
        Row(t, title, desc, Field(box));
        _apply.Add(m => set(m, box.Text.Trim()));
        return box;
    }

    /// <summary>Bilinmeyen bir kayıtlı değer listeye kendi adıyla eklenir, böylece Kaydet onu değiştirmez.</summary>
    private ThemedComboBox Choice(TableLayoutPanel t, string title, string desc, string value, string[] codes, string[] labels, Action<MonitorSettings, string> set)
    {
        // Copies the codes so that appending an unknown value does not change the caller's array.
        var list = codes.ToList();
        var c = new ThemedComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = D(220) };
        c.Items.AddRange(labels);
        // An unrecognised stored value is appended with its raw text as the label. For example, a
        // stored "Compact" becomes a fourth entry, "Compact", and Save writes it back unchanged.
        if (!list.Contains(value)) { list.Add(value); c.Items.Add(value); }
        c.SelectedIndex = list.IndexOf(value);
        Row(t, title, desc, c);
        // Writes the code at the selected index, which may be the appended raw value.
        _apply.Add(m => set(m, list[c.SelectedIndex]));
        return c;
    }

    // ---- Kaydet ---------------------------------------------------------------------------

    /// <summary>Kaydedilecek ayarların sorunu (kullanıcıya gösterilecek metin) ya da null.</summary>
    internal static string? Problem(MonitorSettings s) =>
        s.TestWindowStart == s.TestWindowEnd ? S.SetWindowSame
        : !HotkeyParser.TryParse(s.GlobalHotkey, out _, out _) ? S.SetHotkeyNeedMod
        : !SettingsGuard.IsValid(s) ? S.SetInvalid
        : null;

    private void Save()
    {
        // Validation runs on a separate copy, so nothing reaches the store when Problem returns a
        // text.
        var candidate = _store.GetCopy();
        foreach (var a in _apply) a(candidate);
        if (Problem(candidate) is { } problem)
        {
            _msg.Text = problem;
            return;
        }
        try
        {
            // The writers run again on the instance Update provides; the validated candidate
            // itself is not handed to the store.
            _store.Update(m => { foreach (var a in _apply) a(m); });
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Ayarlar kaydedilemedi");
            // A failed write keeps the window open and shows the exception message after the
            // prefix text.
            _msg.Text = S.SetSaveFail + ex.Message;
            return;
        }
        // Startup registration is changed only after the settings were written, and only when it
        // differs from the current state.
        if (_startup.Checked != StartupHelper.IsEnabled()) StartupHelper.SetEnabled(_startup.Checked);
        // Set before Close so the FormClosed handler does not roll back the theme.
        _saved = true;
        Close();
    }

    // ---- Speedtest CLI --------------------------------------------------------------------

    private void BrowseCli()
    {
        using var d = new OpenFileDialog { Title = S.SetChooseCli, Filter = S.SetExeFilter, CheckFileExists = true };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        _cliPath.Text = d.FileName;
        // A chosen file is checked right away.
        CheckCli();
    }

    private void CheckCli()
    {
        try
        {
            // Setting the text to the returned Path raises TextChanged, but _check.Path then
            // equals the text, so the new result is kept.
            _check = _locator.Check(_cliPath.Text.Trim());
            if (_check.Path is { } p) _cliPath.Text = p;
            ShowCheck(_check.Message);
        }
        catch (Exception ex)
        {
            // When the check throws, the previous result is discarded and the status shows the
            // prefix text with the exception message.
            _check = null;
            ShowCheck(S.SetCheckFailed + ex.Message);
        }
    }

    /// <summary>Durum metni; null ise son denetimin iletisi. Yalnız bulunan, güvenilmeyen bir dosyanın özeti gösterilir ve sabitlenebilir.</summary>
    private void ShowCheck(string? status)
    {
        // Only a file that was found, is not yet trusted and has a hash can be pinned.
        bool pinnable = _check is { Found: true, Trusted: false, Sha256: not null };
        // Unchecking raises CheckedChanged, which calls ShowCheck(null) once more. This outer call
        // then finishes and sets the final status.
        if (!pinnable && _trust.Checked) _trust.Checked = false;
        _trust.Visible = _hash.Visible = pinnable;
        _hash.Text = _check?.Sha256 ?? "";
        // A null status falls back to the last check's message. The pending-pin suffix is added
        // while the trust box is checked.
        _cliStatus.Text = (status ?? _check?.Message ?? "") + (_trust.Checked ? S.SetPinPending : "");
    }

    private bool AskOoklaConsent()
    {
        // A modal dialog whose OK result means the user accepted.
        using var f = new Form
        {
            Text = S.OoklaConsentTitle, Font = Theme.Body, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false,
            MaximizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, AutoScaleMode = AutoScaleMode.None,
            Padding = new Padding(D(16)),
        };
        var accept = Theme.PrimaryButton(S.OoklaConsentAccept, null);
        var cancel = Theme.SecondaryButton(S.OoklaConsentCancel, null);
        // Giving the buttons a DialogResult makes either one close the dialog with that result.
        // Escape maps to Cancel.
        accept.DialogResult = DialogResult.OK;
        cancel.DialogResult = DialogResult.Cancel;
        f.CancelButton = cancel;
        var col = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
        col.Controls.Add(new Label { Text = S.OoklaConsentText, AutoSize = true, MaximumSize = new Size(D(380), 0), Margin = new Padding(0, 0, 0, D(12)) });
        col.Controls.Add(Flow(accept, cancel));
        f.Controls.Add(col);
        Theme.Apply(f);
        // The height comes from the column's preferred height at 380 design px wide, plus the
        // padding.
        f.ClientSize = new Size(D(412), col.GetPreferredSize(new Size(D(380), 0)).Height + f.Padding.Vertical);
        return f.ShowDialog(this) == DialogResult.OK;
    }

    // ---- Veri ve gizlilik -----------------------------------------------------------------

    private void Info(string text) => MessageBox.Show(this, text, S.SetTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
    private void Error(string text) => MessageBox.Show(this, text, S.SetTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    /// <summary>
    /// The second button, No, is the default, so pressing Enter declines.
    /// </summary>
    private bool Confirm(string text, string title) =>
        MessageBox.Show(this, text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

    private void OpenDataFolder()
    {
        // The folder path is quoted so a path with spaces is passed as one argument. The returned
        // process object is disposed at once.
        try
        {
            // explorer.exe mutlak yoluyla başlatılır (PATH'e güvenilmez).
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows", "explorer.exe"),
                Arguments = "\"" + UserSettingsStore.FolderPath + "\"",
                UseShellExecute = false,
            })?.Dispose();
        }
        catch (Exception ex) { Error(S.SetFolderFail + ex.Message); }
    }

    private async void DeleteAll(ThemedButton button)
    {
        // Both confirmations must be answered Yes; a No to either one stops here.
        if (!Confirm(S.SetDeleteAllConfirm1, S.SetDeleteAllTitle) || !Confirm(S.SetDeleteAllConfirm2, S.SetDeleteAllTitle)) return;
        // The label is saved and the button disabled while the delete runs, so it cannot be
        // started twice.
        var text = button.Text;
        button.Text = S.SetDeleting;
        button.Enabled = false;
        string? problem = null;
        try { await _db.DeleteAllDataAsync(); }
        // Geri yükleme sürerken veritabanı bakımdadır.
        catch (InvalidOperationException) { problem = S.SetDeleteUnavailable; }
        catch (Exception ex) { problem = S.SetDeleteFail + ex.Message; }
        // The window may have been closed during the await. In that case the button is not touched
        // and no message is shown.
        if (IsDisposed) return;
        button.Text = text;
        button.Enabled = true;
        if (problem is null) Info(S.SetDeleted); else Error(problem);
    }

    private async void Backup()
    {
        // The default file name carries the local date and time.
        using var d = new SaveFileDialog { Title = S.BackupTitle, Filter = S.BackupZipFilter, FileName = $"NetworkSpeedMonitor-{DateTime.Now:yyyyMMdd-HHmm}.zip" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Any exception is turned into user text by ProblemText.
            await BackupService.ExportAsync(_db, d.FileName);
            Info(S.BackupDone(d.FileName) + S.BackupPrivacy);
        }
        catch (Exception ex) { Error(S.BackupFail + ProblemText(ex)); }
    }

    private async void Restore()
    {
        using var d = new OpenFileDialog { Title = S.BackupRestoreTitle, Filter = S.BackupZipFilter, CheckFileExists = true };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // RestoreAsync receives a confirmation callback built from the backup's metadata and
            // notes, plus a copy of the current settings.
            bool done = await BackupService.RestoreAsync(_db, d.FileName, (m, notes) => Confirm(
                S.BackupRestoreConfirm(m.CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"), m.SchemaVersion)
                + (notes.SecurityDiffers ? S.BackupRestoreSecurityNote : "")
                + (notes.SettingsSkipped ? S.BackupRestoreSettingsSkipped : ""), S.BackupRestoreTitle), _store.GetCopy());
            // A false result returns quietly, without a message or a restart.
            if (!done) return;
            Info(S.BackupRestoreDone);
            // The application restarts only after the success message has been shown.
            BackupService.RestartApp();
        }
        catch (Exception ex) { Error(S.BackupRestoreFail + ProblemText(ex)); }
    }

    /// <summary>Yedekleme/geri yükleme hatasının kullanıcı metni; ZIP olarak okunamayan dosya yedek sayılmaz.</summary>
    internal static string ProblemText(Exception ex) => ex switch
    {
        BackupException b => b.Problem switch
        {
            BackupProblem.NotBackup => S.BackupErrNotBackup,
            BackupProblem.NewerSchema => S.BackupErrNewer(b.Schema),
            BackupProblem.TooBig => S.BackupErrTooBig,
            BackupProblem.UnsafePath => S.BackupErrUnsafe,
            BackupProblem.Busy => S.BackupErrBusy,
            BackupProblem.DbDamaged => S.BackupErrDb,
            BackupProblem.DiskFull => S.BackupErrDisk,
            BackupProblem.DbUnexpected => S.BackupErrDbContent,
            _ => b.Message,
        },
        InvalidDataException => S.BackupErrNotBackup,
        _ => ex.Message,
    };
}
