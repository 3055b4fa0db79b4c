/*
 * Builds and drives the history dashboard window: a header with actions, a range and network
 * filter row, six KPI cards, a chart area, and a tabbed table area for tests, outages, data usage
 * and alerts. RefreshAsync loads everything for the chosen date range from DatabaseService.
 * ApplyNetworkFilter then narrows those in-memory lists to one network and passes the result to
 * the KPI, grid, outage, usage and chart refreshers. Search, status and sort changes rerun only
 * the test-grid path. Theme and language changes arrive through static events and rebuild colors
 * or localized text, including row objects whose cells hold translated strings. Each grid binds to
 * small row classes through property-name strings, so those names and the column specs must stay
 * in step.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using Microsoft.Extensions.Options;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;
using NetworkSpeedMonitor.UI.Taskbar;
using ScottPlot.WinForms;
using WinFormsColor = System.Drawing.Color;

namespace NetworkSpeedMonitor.UI;

/// <summary>
/// Dashboard: card layout + KPI row + themed chart + themed grid.
/// </summary>
public sealed class HistoryForm : Form
{
    /// <summary>
    /// Every query goes through this service: results, outages, alerts, usage and network names in
    /// RefreshAsync and LoadUsageAsync, plus the delete actions and report creation.
    /// </summary>
    private readonly DatabaseService _db;
    /// <summary>
    /// Settings snapshot taken once in the constructor. The alert thresholds are always read from
    /// it. The quota, daily test limit, contract speed and export exclusion prefer _store.GetCopy()
    /// when a store exists and fall back to this object otherwise.
    /// </summary>
    private readonly MonitorSettings _settings;
    // El ölçeği (DPI yüzdesi): Size/Padding gibi tasarım-zamanı ölçekli değerler için.
    private int Dp(int v) => (int)Math.Round(v * Theme.DpiOf(this) / 96f);

    // Tarih aralığı seçenekleri (etiketler ApplyTexts'te doldurulur; gün sayıları sabit).
    // null = tümü (üst sınırsız).
    private readonly string[] _rangeLabels = ["", "", "", ""];
    /// <summary>
    /// Day counts matched by index to _rangeLabels and to the range selector's items. Index 3 maps
    /// to null, so RefreshAsync passes a null start bound and LoadUsageAsync starts from
    /// DateOnly.MinValue.
    /// </summary>
    private static readonly int?[] RangeDays = [7, 30, 90, null];
    private int _rangeIdx = 1; // 30 gün

    /// <summary>
    /// Heatmap shown in place of the plot when _chartMode is 2. It is created in BuildChartCard and
    /// shares that card's single cell with the plot and the first-test card.
    /// </summary>
    private SpeedHeatmapControl _heat = null!;
    /// <summary>
    /// Replot reads this together with _viewIdx. While the Usage view is open the chart ignores it
    /// and draws usage bars.
    /// </summary>
    private int _chartMode = 0; // 0 = hız, 1 = gecikme, 2 = ısı haritası
    /// <summary>
    /// Guard for RefreshAsync: while a load is in flight, further calls return at once instead of
    /// queuing. This covers the refresh button, F5, range changes and post-delete refreshes.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Compared case-insensitively against results, outages and usage rows. RefreshAsync clears it
    /// when the name no longer appears among the loaded networks.
    /// </summary>
    private string? _netFilter; // null = tüm ağlar
    /// <summary>
    /// Set while RebuildNetworkItems repopulates _net, so the SelectedIndexChanged handler does not
    /// overwrite _netFilter during the rebuild.
    /// </summary>
    private bool _netUpdating;

    /// <summary>
    /// Test data passes through four stages: _all is the range result from the database, _data its
    /// network-filtered subset, _rows the localized grid rows built from _data, and _view the
    /// search- and status-filtered, sorted list bound to _grid.
    /// </summary>
    private List<SpeedTestResult> _all = new();
    private List<SpeedTestResult> _data = new();
    /// <summary>
    /// Distinct network names in display order. Position k in this list is item k+1 in _net,
    /// because item 0 is the all-networks entry.
    /// </summary>
    private List<string> _netNames = new();
    private ThemedComboBox _net = null!;
    /// <summary>
    /// Caption labels of the six KPI cards, kept so ApplyTexts can retranslate them and reach each
    /// card through Parent.Parent.
    /// </summary>
    private readonly Label[] _kpiCaps = new Label[6];
    private Label _title = null!;
    private ThemedButton _btnRefresh = null!;
    private ThemedButton _btnExport = null!;

    // --- DataGridView (Tarih/Ağ/Download/Upload/Ping/Jitter/Kayıp/Durum) ---
    private sealed class HistoryRow
    {
        /// <summary>
        /// Grid row for one test. Property names are referenced as strings by DataPropertyName and
        /// Name in BuildGrid and by Grid_CellFormatting, so renaming one leaves its column empty.
        /// Metric values are null for failed tests, and the column's NullValue shows them as a
        /// dash. Src keeps the original result for tooltips, deletion and export.
        /// </summary>
        public SpeedTestResult Src { get; init; } = null!;
        public DateTime Tarih { get; init; }
        public string Ag { get; init; } = "";
        public double? Indirme { get; init; }
        public double? Yukleme { get; init; }
        public double? Ping { get; init; }
        public double? Jitter { get; init; }
        public double? Kayip { get; init; }
        public string Iss { get; init; } = "";
        public string Sunucu { get; init; } = "";
        public string Konum { get; init; } = "";
        public string Tur { get; init; } = "";
        public string Durum { get; init; } = "";
        public string Bloat { get; init; } = "";
        public string Teshis { get; init; } = "";
        public string Altyapi { get; init; } = "";
    }

    /// <summary>
    /// Display row for the outage grid. Bitis and Sure are preformatted strings, so they reflect
    /// the language and the current time only as of the last ToOutageRow call. Src keeps the event
    /// so CellFormatting can pick out ongoing outages.
    /// </summary>
    private sealed class OutageRow
    {
        public OutageEvent Src { get; init; } = null!;
        public DateTime Baslangic { get; init; }
        public string Bitis { get; init; } = "";
        public string Sure { get; init; } = "";
        public string Tur { get; init; } = "";
        public string Ag { get; init; } = "";
    }

    /// <summary>
    /// Per-day, per-network usage in decimal gigabytes (bytes divided by GB), bound to _usageGrid
    /// through the property names listed in BuildUsageGrid.
    /// </summary>
    private sealed class UsageRow
    {
        public DateTime Tarih { get; init; }
        public string Ag { get; init; } = "";
        public double Indirme { get; init; }
        public double Yukleme { get; init; }
        public double Toplam { get; init; }
    }

    /// <summary>
    /// Alert grid row. Ayrinti is a one-line copy of the body, while Src keeps the original
    /// multi-line body for the tooltip.
    /// </summary>
    private sealed class AlertRow
    {
        public AlertLogEntry Src { get; init; } = null!;
        public DateTime Zaman { get; init; }
        public string Tur { get; init; } = "";
        public string Baslik { get; init; } = "";
        public string Ayrinti { get; init; } = "";
    }

    private List<HistoryRow> _rows = new();
    private List<HistoryRow> _view = new();
    /// <summary>
    /// Column index used for sorting the test grid, matched against SortKey's switch. It starts at
    /// 0 (date), ascending.
    /// </summary>
    private int _sortCol;
    private bool _sortAsc = true;

    private Label _subtitle = null!;
    private Label _countInfo = null!;
    private Label _chartTitle = null!;
    private SegmentedControl _rangeSeg = null!;
    private SegmentedControl _modeSeg = null!;
    private string[] _modeSegItems = [];
    private FlowLayoutPanel _gridButtons = null!;
    /// <summary>
    /// One tuple per KPI card in display order: download, upload, ping, jitter, test count,
    /// outages. The value labels are recolored by index from _kpiColors in ApplyAll.
    /// </summary>
    private readonly (Label Value, Label Unit, Label Minmax, WinFormsColor Accent)[] _kpi = new (Label, Label, Label, WinFormsColor)[6];
    private readonly Func<WinFormsColor>[] _kpiColors;
    private FormsPlot _plot = null!;
    /// <summary>
    /// Legend panel added by the last ShowLegend call. Replot removes it before redrawing so panels
    /// from earlier draws do not pile up on the axes.
    /// </summary>
    private ScottPlot.Panels.LegendPanel? _legendPanel;
    private TextBox _search = null!;
    private Label _searchHint = null!; // Mono'da TextBox.PlaceholderText yok: ipucu kutunun içinde soluk etiket
    private ThemedComboBox _status = null!;
    private DataGridView _grid = null!;
    private ThemedButton _btnDelSel = null!;
    private ThemedButton _btnDelAll = null!;
    private ThemedButton _btnSettings = null!;
    private ThemedButton _btnTheme = null!;
    private ThemedButton _btnReport = null!;
    private SegmentedControl _langSeg = null!;
    private bool _syncingLang;
    private List<OutageEvent> _outAll = new();
    private List<OutageEvent> _outData = new();
    private List<OutageRow> _outRows = new();
    private DataGridView _outGrid = null!;
    private DataGridView _alertGrid = null!;
    private Label _outEmpty = null!;
    private Label _alertEmpty = null!;
    private Label _appsEmpty = null!;
    private Panel _firstHost = null!;
    private Label _firstTitle = null!;
    private Label _firstBody = null!;
    private ThemedButton _btnFirst = null!;
    private Panel _appsPanel = null!;
    private Label _appsTitle = null!;
    private Label _appsNote = null!;
    private ThemedComboBox _appsRange = null!;
    private DataGridView _appsGrid = null!;
    private bool _appsReady;
    /// <summary>
    /// Sequence number for LoadAppsAsync. Each call increments it, and a result is applied only if
    /// no newer call started while it was awaiting.
    /// </summary>
    private int _appsSeq;
    private readonly ToolTip _tips = new();
    private SegmentedControl _viewSeg = null!;
    private string[] _viewSegItems = [];
    private TableLayoutPanel _gridBar = null!;
    private int _viewIdx;
    private DataGridView _usageGrid = null!;
    private Label _usageSummary = null!;
    private List<UsageDailyRow> _usageAll = new();
    private List<UsageDailyRow> _usageData = new();
    private double _monthUsedGB;
    /// <summary>
    /// Decimal gigabyte divisor: 2,500,000,000 bytes shows as 2.5.
    /// </summary>
    private const double GB = 1_000_000_000d;
    private List<AlertLogEntry> _alertsAll = new();
    private List<AlertRow> _alertRows = new();

    /// <summary>
    /// Starts at 1, the same value the catch in RefreshAsync falls back to. Until the first load,
    /// Replot therefore decides the first-test card exactly as it would after a failed lookup.
    /// </summary>
    private int _dbSuccessCount = 1;
    private AppUsageService _appUsage = new();
    private List<AppUsageRow> _appsRows = new();

    /// <summary>
    /// Optional persistent settings. When null, the theme and language switches are hidden and
    /// every settings read falls back to _settings.
    /// </summary>
    private readonly UserSettingsStore? _store;

    public event EventHandler? RunTestRequested; // 1. Koşu kartı "Testi Başlat"
    public event EventHandler? SettingsRequested; // "Ayarlar" düğmesi

    public HistoryForm(DatabaseService db, IOptions<MonitorSettings> options, UserSettingsStore? store = null)
    {
        _db = db;
        _store = store;
        _settings = options.Value;
        Text = S.DashWindowTitle;
        // Without a primary screen, a 1920×1080 work area is assumed so the size math below still
        // has numbers.
        var work = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
        // The size is the smaller of the DPI-scaled design size and 92% of the working area. At 96
        // DPI on a 1920×1080 area, min(1180, 1766) by min(880, 993) gives 1180×880. At 144 DPI,
        // Dp(1180) is 1770, so the width is capped at 1766.
        Size = new Size(Math.Min(Dp(1180), (int)(work.Width * 0.92)), Math.Min(Dp(880), (int)(work.Height * 0.92)));
        MinimumSize = new Size(Dp(900), Dp(620));
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable;
        // Lets OnFormKeyDown see F5, Ctrl+E and Escape before the focused child control does.
        KeyPreview = true;

        // Stored as accessors rather than colors, so each ApplyAll reads the current theme. The
        // order matches the KPI cards, and the test and outage cards use the plain text color.
        _kpiColors =
        [
            () => Theme.Download,
            () => Theme.Upload,
            () => Theme.Ping,
            () => Theme.Jitter,
            () => Theme.Text,
            () => Theme.Text,
        ];

        // BuildUI must create every control before ApplyTexts and ApplyAll touch them. The
        // handlers are attached before the first load, which starts only when the window is shown.
        BuildUI();
        KeyDown += OnFormKeyDown;
        Shown += async (_, _) => await RefreshAsync();
        Theme.Changed += OnThemeChanged;
        // Canli dil degisimi.
        S.Changed += OnLanguageChanged;
        // Runs after the controls exist and the events are hooked. ApplyAll then sets theme colors
        // and draws the initial chart before any data has loaded.
        ApplyTexts();

        ApplyAll();
    }

    /// <summary>
    /// Tema/dil olaylari statik Theme/S uzerinden arka plan thread'inden gelebilir. ONCE
    /// IsDisposed okunur: kapanmis pencereye dokunulmaz. Capraz thread'de Invoke yerine
    /// BeginInvoke kullanilir; pencere bu arada kapanirsa cagri sessizce duser.
    /// </summary>
    private void OnLanguageChanged(object? _, EventArgs __)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(OnLanguage); }
            catch { /* pencere kapandi */ }
        }
        else
        {
            OnLanguage();
        }
    }

    private void OnLanguage()
    {
        // Order matters. Texts come first, then the _net items, since the all-networks label is
        // localized. The test and outage rows are rebuilt next because ToRow and ToOutageRow bake
        // translated words into them. Only then are the KPIs, grids and chart redrawn from the
        // fresh rows.
        ApplyTexts();
        RebuildNetworkItems();
        _rows = _data.Select(ToRow).ToList();
        _outRows = _outData.Select(ToOutageRow).ToList();
        UpdateHeaderAndKpis();
        ApplyFilter();
        BindOutages();
        BindUsage();
        Replot();
    }

    private void ApplyTexts()
    {
        Text = S.DashWindowTitle;
        _title.Text = S.DashTitle;
        _btnRefresh.Text = S.DashRefresh;
        _btnRefresh.AccessibleName = S.DashRefreshAcc;
        _btnExport.Text = S.DashExport;
        _btnExport.AccessibleName = S.DashExportAcc;
        _btnReport.Text = S.DashReport;
        _btnReport.AccessibleName = S.DashReportAcc;
        // Buttons and segmented controls are resized to their preferred size because the new label
        // may be longer or shorter.
        _btnReport.Size = _btnReport.GetPreferredSize(System.Drawing.Size.Empty);
        _viewSegItems[0] = S.DashTabTests;
        _viewSegItems[1] = S.DashTabOutages;
        _viewSegItems[2] = S.DashTabUsage;
        _viewSegItems[3] = S.DashTabAlerts;
        ApplyEmptyAndAlertTexts();
        ApplyUsageTexts();
        ApplyAppsTexts();
        _viewSeg.AccessibleName = S.DashViewAcc;
        _viewSeg.Size = _viewSeg.GetPreferredSize(System.Drawing.Size.Empty);
        _viewSeg.Invalidate();
        _outGrid.AccessibleName = S.DashOutageGridAcc;
        string[] outCols = [S.DashOutageColStart, S.DashOutageColEnd, S.DashOutageColDuration, S.DashOutageColKind, S.DashOutageColNetwork];
        // Headers are assigned by position, so outCols must follow the column order built in
        // BuildOutageGrid. The bound stops at whichever count is smaller.
        for (var i = 0; i < outCols.Length && i < _outGrid.Columns.Count; i++) _outGrid.Columns[i].HeaderText = outCols[i];
        _btnSettings.Text = S.DashSettings;
        _btnSettings.AccessibleName = S.DashSettingsAcc;
        _btnSettings.Size = _btnSettings.GetPreferredSize(System.Drawing.Size.Empty);
        _langSeg.AccessibleName = S.DashLangAcc;
        _syncingLang = true;
        // SegmentedControl secim olayi uretir; bayrak dil degisiminin geri donmesini engeller.
        _langSeg.SelectedIndex = S.IsTurkish ? 0 : 1;
        _syncingLang = false;
        UpdateThemeButton();
        _rangeLabels[0] = S.DashRange7;
        _rangeLabels[1] = S.DashRange30;
        _rangeLabels[2] = S.DashRange90;
        _rangeLabels[3] = S.DashRangeAll;
        _rangeSeg.AccessibleName = S.DashRangeAcc;
        _rangeSeg.Size = _rangeSeg.GetPreferredSize(System.Drawing.Size.Empty);
        _rangeSeg.Invalidate();
        _net.AccessibleName = S.DashNetworkAcc;
        string[] kpiCaps = [S.DashKpiDownload, S.DashKpiUpload, S.DashKpiPing, S.DashKpiJitter, S.DashKpiTests, S.DashKpiOutages];
        for (var i = 0; i < 6; i++)
        {
            _kpiCaps[i].Text = kpiCaps[i];
            // Caption label → column table → card: the card's accessible name follows the caption.
            _kpiCaps[i].Parent!.Parent!.AccessibleName = kpiCaps[i]; // kart
        }
        _kpi[4].Unit.Text = S.DashUnitTest;
        _modeSeg.AccessibleName = S.DashChartModeAcc;
        _modeSegItems[0] = S.DashChartModeSpeed;
        _modeSegItems[1] = S.DashChartModeLatency;
        _modeSegItems[2] = S.HeatMode;
        _heat.EmptyText = S.DashNoRangeData;
        _heat.AccessibleName = S.HeatAcc;
        _modeSeg.Size = _modeSeg.GetPreferredSize(System.Drawing.Size.Empty);
        _modeSeg.Invalidate();
        _plot.AccessibleName = S.DashChartAcc;
        _searchHint.Text = S.DashSearchPlaceholder;
        _search.AccessibleName = S.DashSearchAcc;
        _status.AccessibleName = S.DashStatusAcc;
        // Clearing Items drops the selection, so the index is saved first and -1 becomes 0.
        // Setting it back raises SelectedIndexChanged, which reruns ApplyFilter.
        var statusIdx = Math.Max(0, _status.SelectedIndex);
        _status.Items.Clear();
        _status.Items.AddRange([S.DashStatusAll, S.DashStatusOk, S.DashStatusFail]);
        _status.SelectedIndex = statusIdx;
        _btnDelSel.Text = S.DashDeleteSel;
        _btnDelAll.Text = S.DashDeleteAll;
        _grid.AccessibleName = S.DashGridAcc;
        string[] cols =
        [
            S.DashColDate, S.DashColNetwork, S.DashColDownload, S.DashColUpload, S.DashColPing, S.DashColJitter,
            S.DashColLoss, S.DashColIsp, S.DashColServer, S.DashColLocation, S.DashColType, S.DashColStatus,
            S.DashColBloat, S.DashColDiag, S.DashColBackend
        ];
        // Position-based as well: cols follows the spec order in BuildGrid. The minimum widths are
        // remeasured because a translated header can be wider than the old one.
        for (var i = 0; i < cols.Length && i < _grid.Columns.Count; i++) _grid.Columns[i].HeaderText = cols[i];
        // Dil degisince baslik metni dar/genis olabilir; kesilmesin diye yeniden olc.
        for (var i = 0; i < cols.Length && i < _grid.Columns.Count; i++)
            _grid.Columns[i].MinimumWidth = Math.Max(Dp(56), TextRenderer.MeasureText(cols[i], Theme.BodyBold).Width + Dp(34));
        // İlk yüklemede (Refresh'ten önce) üstbilgiyi de ayarla.
        if (_subtitle.Text.Length == 0) _subtitle.Text = S.DashLoading;
    }

    protected override void Dispose(bool disposing)
    {
        // Theme and S are static, so without unsubscribing they would keep referencing this form
        // and keep calling into it after it is disposed.
        if (disposing) { Theme.Changed -= OnThemeChanged; S.Changed -= OnLanguageChanged; }
        base.Dispose(disposing);
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // Bkz. OnLanguageChanged: IsDisposed once okunur (capraz thread'de de).
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(ApplyAll); }
            catch { /* pencere kapandi */ }
        }
        else
        {
            ApplyAll();
        }
    }

    private void UpdateThemeButton()
    {
        if (_btnTheme is null) return;
        // The tooltip and accessible name describe the mode a click switches to, not the current
        // one.
        var hedef = Theme.IsDark ? S.DashToLight : S.DashToDark;
        // Segoe MDL2 glifleri
        _btnTheme.SetGlyph(Theme.IsDark ? "\uE706" : "\uE708");
        _btnTheme.AccessibleName = hedef;
        _tips.SetToolTip(_btnTheme, hedef);
    }

    private void ApplyAll()
    {
        // Theme.Apply recolors the control tree. The KPI value labels carry the keep-color tag and
        // get their accent colors here instead, by index from _kpiColors. The grids are
        // invalidated so CellFormatting reruns with the new Danger, Success and Warning colors.
        // Replot redraws the chart, which takes its colors from Theme only while drawing.
        Theme.Apply(this);
        UpdateThemeButton();
        for (var i = 0; i < _kpi.Length; i++) _kpi[i].Value.ForeColor = _kpiColors[i]();
        _gridButtons.BackColor = Theme.Surface;
        _grid.Invalidate();
        _outGrid.Invalidate();
        Replot();
    }

    private void BuildUI()
    {
        // Five stacked rows. The header, filter row and KPI cards take their natural height, and
        // the chart and grid cards split the rest equally, so resizing the window only grows or
        // shrinks those two.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(Dp(16), Dp(12), Dp(16), Dp(12))
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));      // header
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));      // range + network row
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));      // KPI cards
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));  // chart card
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));  // grid card

        root.Controls.Add(BuildHeader(), 0, 0);
        root.Controls.Add(BuildRangeRow(), 0, 1);
        root.Controls.Add(BuildKpiRow(), 0, 2);
        root.Controls.Add(BuildChartCard(), 0, 3);
        root.Controls.Add(BuildGridCard(), 0, 4);
        Controls.Add(root);
    }

    private Control BuildHeader()
    {
        var bar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1
        };
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var left = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        _title = new Label { Text = S.DashTitle, Font = Theme.Title, AutoSize = true, Margin = new Padding(Dp(6), 0, 0, 0) };
        _subtitle = Theme.MutedLabel(S.DashLoading);
        _subtitle.Font = Theme.Body;
        _subtitle.Margin = new Padding(Dp(6), 0, 0, Dp(4));
        left.Controls.AddRange([_title, _subtitle]);

        // The left column stretches and this button strip autosizes, so the buttons stay at the
        // right edge whatever the title width.
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Anchor = AnchorStyles.Right };
        _btnRefresh = Theme.SecondaryButton(S.DashRefresh, "\uE72C");
        _btnRefresh.Click += async (_, _) => await RefreshAsync();
        _btnExport = Theme.SecondaryButton(S.DashExport, "\uEDE1");
        _btnExport.Click += async (_, _) => await ExportCsvAsync();
        _btnSettings = Theme.SecondaryButton(S.DashSettings, "\uE713");
        _btnSettings.Click += (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty);
        _btnReport = Theme.SecondaryButton(S.DashReport, "\uE8A5");
        _btnReport.Click += (_, _) => ShowReportMenu();
        _btnTheme = Theme.SecondaryButton("", "\uE706");     // metin UpdateThemeButton'da
        _langSeg = new SegmentedControl(["TR", "EN"], S.IsTurkish ? 0 : 1) { Anchor = AnchorStyles.None };
        // Persists the new mode through _store, when there is one, before switching the live
        // theme.
        _btnTheme.Click += (_, _) =>
        {
            var next = Theme.IsDark ? "Light" : "Dark";
            _store?.Update(s => s.Theme = next);
            Theme.SetMode(next);
        };
        _langSeg.SelectedIndexChanged += (_, _) =>
        {
            if (_syncingLang) return;
            // Index 0 is TR and 1 is EN, the order the control was built with.
            var next = _langSeg.SelectedIndex == 0 ? "tr" : "en";
            _store?.Update(s => s.Language = next);
            S.SetLanguage(next);
        };
        foreach (Control c in new Control[] { _btnTheme, _langSeg, _btnRefresh, _btnExport, _btnReport, _btnSettings })
            c.Anchor = AnchorStyles.None;
        // Without a store there is nowhere to keep a theme or language choice, so both switches
        // are hidden.
        if (_store is null) { _btnTheme.Visible = false; _langSeg.Visible = false; }
        _langSeg.Margin = new Padding(Dp(4), 0, Dp(4), 0);
        buttons.Controls.AddRange([_langSeg, _btnTheme, _btnRefresh, _btnExport, _btnReport, _btnSettings]);

        bar.Controls.Add(left, 0, 0);
        bar.Controls.Add(buttons, 1, 0);
        return bar;
    }

    private Control BuildRangeRow()
    {
        var bar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 3,
            RowCount = 1
        };
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        // The labels are filled before the selector is built. ApplyTexts later overwrites these
        // same entries and invalidates the selector.
        _rangeLabels[0] = S.DashRange7;
        _rangeLabels[1] = S.DashRange30;
        _rangeLabels[2] = S.DashRange90;
        _rangeLabels[3] = S.DashRangeAll;
        _rangeSeg = new SegmentedControl(_rangeLabels, _rangeIdx)
        {
            Margin = new Padding(Dp(6), Dp(4), 0, Dp(4)),
            AccessibleName = S.DashRangeAcc,
            Anchor = AnchorStyles.Left
        };

        _net = new ThemedComboBox { Width = Dp(240), AccessibleName = S.DashNetworkAcc, Anchor = AnchorStyles.Left, Margin = new Padding(Dp(12), Dp(4), 0, Dp(4)), DropDownStyle = ComboBoxStyle.DropDownList };
        _net.Items.Add(S.DashAllNetworks);
        _net.SelectedIndex = 0;
        // Index 0 means all networks. Any other index maps to _netNames[idx-1], and an index past
        // the list also falls back to null. Only the in-memory filter runs; there is no database
        // call.
        _net.SelectedIndexChanged += (_, _) =>
        {
            if (_netUpdating) return;
            var idx = _net.SelectedIndex;
            _netFilter = idx > 0 && idx - 1 < _netNames.Count ? _netNames[idx - 1] : null;
            ApplyNetworkFilter();
        };
        _rangeSeg.SelectedIndexChanged += async (_, _) =>
        {
            // A new range changes the query bounds, so unlike the network choice it reloads from
            // the database.
            _rangeIdx = _rangeSeg.SelectedIndex;
            await RefreshAsync(); // üstbilgi sayaçları da yeni aralığı yansıtsın
        };

        _countInfo = Theme.MutedLabel(string.Empty);
        _countInfo.Anchor = AnchorStyles.Right;

        bar.Controls.Add(_rangeSeg, 0, 0);
        bar.Controls.Add(_net, 1, 0);
        bar.Controls.Add(_countInfo, 2, 0);
        return bar;
    }

    private Control BuildKpiRow()
    {
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 6,
            RowCount = 1
        };
        // Six equal columns, one sixth of the width each.
        for (var i = 0; i < 6; i++)
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.666666F));

        string[] caps = [S.DashKpiDownload, S.DashKpiUpload, S.DashKpiPing, S.DashKpiJitter, S.DashKpiTests, S.DashKpiOutages];
        string[] units = ["Mbps", "Mbps", "ms", "ms", S.DashUnitTest, ""];
        for (var i = 0; i < 6; i++)
        {
            var card = Theme.Card(new Padding(Dp(12)));
            // The outermost cards get no outside margin so the row lines up with the edges of the
            // cards below. Inner gaps are 4 dp on each side.
            card.Margin = new Padding(i == 0 ? 0 : Dp(4), Dp(3), i == 5 ? 0 : Dp(4), Dp(3));
            card.Dock = DockStyle.Fill;
            card.AutoSize = true;
            card.AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // Top-to-bottom layout: caption, value+unit, minmax, stacked via 3 rows in a mini table.
            var col = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = new Padding(0) };
            var cap = _kpiCaps[i] = Theme.MutedLabel(caps[i]);
            var valuePanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            var value = new Label { Text = "–", Font = Theme.Metric, AutoSize = true, Tag = "keep-color", Margin = new Padding(0) };
            var unit = Theme.MutedLabel(units[i]);
            // Birim, değerin ascent konumuna hizalanır.
            unit.Margin = new Padding(Dp(4), Math.Max(0, (int)Math.Round(Theme.Ascent(Theme.Metric, Theme.DpiOf(this)) - Theme.Ascent(Theme.Caption, Theme.DpiOf(this)))), 0, 0);
            valuePanel.Controls.AddRange([value, unit]);
            var minmax = Theme.MutedLabel(" ");
            minmax.AutoSize = false;
            minmax.AutoEllipsis = true;
            minmax.Dock = DockStyle.Fill;
            // Fixed at 1.4 caption lines, with an ellipsis instead of wrapping, so the cards keep
            // their height whatever the min–max text says.
            minmax.Height = (int)Math.Ceiling(Theme.Caption.GetHeight() * 1.4);
            col.Controls.Add(cap, 0, 0);
            col.Controls.Add(valuePanel, 0, 1);
            col.Controls.Add(minmax, 0, 2);
            card.Controls.Add(col);
            card.AccessibleName = caps[i];

            // Accent is left at its default; the value color comes from _kpiColors in ApplyAll.
            _kpi[i] = (value, unit, minmax, default(WinFormsColor));
            row.Controls.Add(card, i, 0);
        }
        return row;
    }

    private Control BuildChartCard()
    {
        var card = Theme.Card();
        card.Dock = DockStyle.Fill;

        var inner = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        _chartTitle = Theme.SectionTitle(S.DashChartSpeedTitle);
        _chartTitle.Anchor = AnchorStyles.Left;
        _modeSegItems = [S.DashChartModeSpeed, S.DashChartModeLatency, S.HeatMode]; // grafik başlığı da buna göre güncellenir
        _modeSeg = new SegmentedControl(_modeSegItems, _chartMode) { Anchor = AnchorStyles.Right, AccessibleName = S.DashChartModeAcc };
        // Switching between speed, latency and heatmap only redraws; no data is reloaded.
        _modeSeg.SelectedIndexChanged += (_, _) => { _chartMode = _modeSeg.SelectedIndex; Replot(); };

        _plot = new FormsPlot
        {
            Dock = DockStyle.Fill,
            AccessibleName = S.DashChartAcc
        };
        // The X axis uses OLE Automation dates, which is why every plotted time goes through
        // ToOADate.
        _plot.Plot.Axes.DateTimeTicksBottom();

        inner.Controls.Add(_chartTitle, 0, 0);
        inner.Controls.Add(_modeSeg, 1, 0);
        // Mono's TableLayoutPanel gives hidden controls a cell too, so the plot, the heatmap and
        // the first-test card share one panel in that cell instead.
        var cell = new Panel { Dock = DockStyle.Fill };
        inner.Controls.Add(cell, 0, 1);
        inner.SetColumnSpan(cell, 2);
        cell.Controls.Add(_plot);

        // Isı haritası ve ilk-test kartı grafikle aynı hücreyi paylaşır.
        _heat = new SpeedHeatmapControl { Dock = DockStyle.Fill, Visible = false, AccessibleName = S.HeatAcc, EmptyText = S.DashNoRangeData };
        cell.Controls.Add(_heat);
        _firstHost = BuildFirstTestCard();
        cell.Controls.Add(_firstHost);

        card.Controls.Add(inner);
        return card;
    }

    private Control BuildGridCard()
    {
        var card = Theme.Card();
        card.Dock = DockStyle.Fill;

        var outer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        // The item order defines _viewIdx as used throughout: 0 tests, 1 outages, 2 usage, 3
        // alerts.
        _viewSegItems = [S.DashTabTests, S.DashTabOutages, S.DashTabUsage, S.DashTabAlerts];
        _viewSeg = new SegmentedControl(_viewSegItems, _viewIdx)
        {
            Anchor = AnchorStyles.Left,
            AccessibleName = S.DashViewAcc,
            Margin = new Padding(0, 0, 0, Dp(4))
        };
        _viewSeg.SelectedIndexChanged += (_, _) => { _viewIdx = _viewSeg.SelectedIndex; UpdateViewVisibility(); };

        _gridBar = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 3, RowCount = 1 };
        _gridBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _gridBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _gridBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        _search = new TextBox { Dock = DockStyle.Fill, AccessibleName = S.DashSearchAcc, Margin = new Padding(0, Dp(6), Dp(8), Dp(6)) };
        // The hint label sits inside the TextBox, and clicking it moves focus into the box.
        _searchHint = Theme.MutedLabel(S.DashSearchPlaceholder); _searchHint.Font = Theme.Body; _searchHint.Cursor = Cursors.IBeam; _search.Controls.Add(_searchHint);
        _searchHint.Click += (_, _) => _search.Focus();
        _search.TextChanged += (_, _) => _searchHint.Visible = _search.Text.Length == 0;
        // Every keystroke refilters, re-sorts and rebinds the test grid.
        _search.TextChanged += (_, _) => ApplyFilter();
        var searchField = Theme.Field(_search);
        _status = new ThemedComboBox { Width = Dp(130), DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = S.DashStatusAcc, Margin = new Padding(0, Dp(6), Dp(8), Dp(6)), Anchor = AnchorStyles.Left | AnchorStyles.Right };
        _status.Items.AddRange([S.DashStatusAll, S.DashStatusOk, S.DashStatusFail]);
        _status.SelectedIndex = 0;
        _status.SelectedIndexChanged += (_, _) => ApplyFilter();

        _gridButtons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Tag = "keep-color", Anchor = AnchorStyles.Right };
        _btnDelSel = Theme.SecondaryButton(S.DashDeleteSel, "\uE74D");
        _btnDelAll = Theme.SecondaryButton(S.DashDeleteAll, "\uE74D");
        _btnDelSel.Click += async (_, _) => await DeleteSelectedAsync();
        _btnDelAll.Click += async (_, _) => await DeleteAllAsync();
        _gridButtons.Controls.AddRange([_btnDelSel, _btnDelAll]);

        _gridBar.Controls.Add(searchField, 0, 0);
        _gridBar.Controls.Add(_status, 1, 0);
        _gridBar.Controls.Add(_gridButtons, 2, 0);

        _grid = BuildGrid();
        _outGrid = BuildOutageGrid();
        _outGrid.Visible = false;
        _alertGrid = BuildAlertGrid();
        _alertGrid.Visible = false;
        _outEmpty = NewEmptyLabel();
        _alertEmpty = NewEmptyLabel();
        // All grids, empty-state labels, the apps panel and the usage summary share this one host
        // panel. UpdateViewVisibility and UpdateEmptyStates decide which of them show.
        var host = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
        _usageGrid = BuildUsageGrid();
        _usageGrid.Visible = false;
        _usageSummary = Theme.MutedLabel(string.Empty);
        _usageSummary.Dock = DockStyle.Top;
        _usageSummary.AutoSize = false;
        _usageSummary.Height = Dp(28);
        _usageSummary.TextAlign = ContentAlignment.MiddleLeft;
        _usageSummary.Visible = false;
        host.Controls.Add(_alertEmpty);
        host.Controls.Add(_outEmpty);
        host.Controls.Add(_alertGrid);
        host.Controls.Add(_usageGrid);
        host.Controls.Add(_outGrid);
        host.Controls.Add(_grid);
        // En çok kullanan uygulamalar paneli -- yalnız Kullanım görünümünde.
        _appsPanel = BuildAppsPanel();
        host.Controls.Add(_appsPanel);
        host.Controls.Add(_usageSummary);

        outer.Controls.Add(_viewSeg, 0, 0);
        outer.Controls.Add(_gridBar, 0, 1);
        outer.Controls.Add(host, 0, 2);
        card.Controls.Add(outer);
        return card;
    }

    private void UpdateViewVisibility()
    {
        var showOut = _viewIdx == 1;
        var showUse = _viewIdx == 2;
        var showAlert = _viewIdx == 3;
        // Search, status and delete controls apply only to the tests view, so the bar is hidden in
        // the other three.
        _gridBar.Visible = _viewIdx == 0;
        _grid.Visible = _viewIdx == 0;
        _outGrid.Visible = showOut;
        _alertGrid.Visible = showAlert;
        _usageGrid.Visible = showUse;
        _usageSummary.Visible = showUse;
        _appsPanel.Visible = showUse;
        // The per-app list reloads each time the Usage view opens. The call is not awaited;
        // LoadAppsAsync's sequence check discards results that arrive out of order.
        if (showUse) _ = LoadAppsAsync();
        // In the Usage view the chart shows daily consumption, so the speed/latency/heat selector
        // is hidden.
        _modeSeg.Visible = !showUse;
        if (showOut) BindOutages(); // sekme acildiginda doldur
        if (showAlert) BindAlerts();
        // Runs after the direct Visible assignments above. For the outage and alert views it swaps
        // the grid for its empty label when the list is empty.
        UpdateEmptyStates();
        if (showUse) BindUsage();
        Replot();
    }

    private DataGridView BuildOutageGrid()
    {
        var g = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            ReadOnly = true,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            AccessibleName = S.DashOutageGridAcc
        };
        Theme.StyleGrid(g);
        (string Header, string Prop, float Weight, string? Fmt)[] cols =
        [
            (S.DashOutageColStart, "Baslangic", 1.5f, "g"),
            (S.DashOutageColEnd, "Bitis", 1.5f, null),
            (S.DashOutageColDuration, "Sure", 1f, null),
            (S.DashOutageColKind, "Tur", 1.4f, null),
            (S.DashOutageColNetwork, "Ag", 1.4f, null),
        ];
        foreach (var (header, prop, weight, fmt) in cols)
        {
            // Weights are relative: a 1.5 column gets half again the width of a 1.0 column when
            // the grid fills its space.
            var col = new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                DataPropertyName = prop,
                Name = prop,
                FillWeight = weight * 100f,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            // Starting minimum: the bold header width plus 34 dp, never under 56 dp. BindOutages
            // later raises it to fit the cell contents.
            col.MinimumWidth = Math.Max(Dp(56), TextRenderer.MeasureText(header, Theme.BodyBold).Width + Dp(34));
            col.DefaultCellStyle.NullValue = "–";
            if (fmt is not null) col.DefaultCellStyle.Format = fmt;
            g.Columns.Add(col);
        }
        // Ongoing outage (no EndUtc yet): tint the Bitis cell danger so a live outage reads at a glance.
        g.CellFormatting += (_, e) =>
        {
            // The bounds and type checks skip header cells and any row not bound to an OutageRow.
            if (e.RowIndex < 0 || e.RowIndex >= g.Rows.Count || e.CellStyle is null) return;
            if (g.Rows[e.RowIndex].DataBoundItem is not OutageRow row) return;
            if (!row.Src.EndUtc.HasValue && g.Columns[e.ColumnIndex].Name == "Bitis") e.CellStyle.ForeColor = Theme.Danger;
        };
        return g;
    }

    /// <summary>
    /// Sure is computed from DateTime.UtcNow when the row is built. For an ongoing outage it stays
    /// fixed until the next filter, refresh or language change rebuilds the rows. Kinds other than
    /// Gateway and Dns are labeled as internet outages.
    /// </summary>
    private static OutageRow ToOutageRow(OutageEvent o) => new()
    {
        Src = o,
        Baslangic = ToLocal(o.StartUtc),
        Bitis = o.EndUtc.HasValue ? ToLocal(o.EndUtc.Value).ToString("g", CultureInfo.CurrentCulture) : S.DashOutageOngoing,
        Sure = S.DashDuration(o.Duration(DateTime.UtcNow)),
        Tur = o.Kind switch { OutageKind.Gateway => S.DashOutageKindGateway, OutageKind.Dns => S.DashOutageKindDns, _ => S.DashOutageKindInternet },
        Ag = o.NetworkName ?? "",
    };

    private void BindOutages()
    {
        // Binding replaces the whole source list; the column minimums are then measured the same
        // way as in FitColumnMinimums.
        _outGrid.DataSource = _outRows;
        UpdateEmptyStates();
        // Kolon minimumlari baslik + icerik genisligine gore (en fazla 200 satir olculur).
        var pad = Dp(34); var cap = Dp(280);
        var lim = Math.Min(_outGrid.Rows.Count, 200);
        foreach (DataGridViewColumn c in _outGrid.Columns)
        {
            var w = TextRenderer.MeasureText(c.HeaderText, Theme.BodyBold).Width;
            for (var r = 0; r < lim; r++)
            {
                var txt = _outGrid.Rows[r].Cells[c.Index].FormattedValue?.ToString();
                if (!string.IsNullOrEmpty(txt)) w = Math.Max(w, TextRenderer.MeasureText(txt, Theme.Body).Width);
            }
            c.MinimumWidth = Math.Clamp(w + pad, Dp(56), cap);
        }
    }

    private DataGridView BuildGrid()
    {
        var g = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            ReadOnly = true,
            MultiSelect = true,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            AccessibleName = S.DashGridAcc
        };
        Theme.StyleGrid(g);
        string[] cols = [S.DashColDate, S.DashColNetwork, S.DashColDownload, S.DashColUpload, S.DashColPing, S.DashColJitter, S.DashColLoss, S.DashColIsp, S.DashColServer, S.DashColLocation, S.DashColType, S.DashColStatus, S.DashColBloat , S.DashColDiag , S.DashColBackend ];
        (string Prop, float Weight, string? Fmt, bool Right)[] spec =
        [
            ("Tarih", 1.5f, "g", false), ("Ag", 1.4f, null, false),
            ("Indirme", 0.9f, "F1", true), ("Yukleme", 0.9f, "F1", true), ("Ping", 0.7f, "F0", true),
            ("Jitter", 0.7f, "F1", true), ("Kayip", 0.7f, "F1", true), ("Iss", 1.2f, null, false),
            ("Sunucu", 1.3f, null, false), ("Konum", 1.2f, null, false), ("Tur", 0.8f, null, false), ("Durum", 0.8f, null, false)
            , ("Bloat", 0.8f, null, false), ("Teshis", 1f, null, false), ("Altyapi", 0.8f, null, false)
        ];
        for (var i = 0; i < spec.Length; i++)
        {
            var (prop, weight, fmt, right) = spec[i];
            var col = new DataGridViewTextBoxColumn
            {
                HeaderText = cols[i],
                DataPropertyName = prop,
                Name = prop,
                FillWeight = weight * 100f,
                SortMode = DataGridViewColumnSortMode.Programmatic
            };
            col.MinimumWidth = Math.Max(Dp(56), TextRenderer.MeasureText(cols[i], Theme.BodyBold).Width + Dp(34));
            col.DefaultCellStyle.NullValue = "–";
            if (fmt is not null) col.DefaultCellStyle.Format = fmt;
            col.DefaultCellStyle.Alignment = right ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft;
            if (right) col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            g.Columns.Add(col);
        }
        g.ColumnHeaderMouseClick += (_, e) =>
        {
            // Clicking the active column flips the direction. A new column starts ascending,
            // except the date column, which starts descending so the newest tests come first.
            if (e.ColumnIndex == _sortCol) _sortAsc = !_sortAsc;
            else { _sortCol = e.ColumnIndex; _sortAsc = e.ColumnIndex != 0; }
            BindView();
        };
        g.CellFormatting += Grid_CellFormatting;
        // Delete on the grid runs the same confirm-and-delete path as the Delete Selected button.
        g.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Delete) { e.Handled = true; await DeleteSelectedAsync(); } };
        return g;
    }

    public async Task RefreshAsync()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            // The start bound is in UTC, N days before now. For the All range it stays null.
            int? days = RangeDays[_rangeIdx];
            DateTime? since = days.HasValue ? DateTime.UtcNow.AddDays(-days.Value) : null;
            _all = await _db.GetResultsSinceUtcAsync(since, 5000);
            // Kesinti listesi aralığa eşlenir.
            try
            {
                // The outage, alert and success-count lookups each fail on their own: an error
                // empties that list (or resets the count) and the load continues. A failure in the
                // results or network-name queries ends in the warning box instead.
                _outAll = await _db.GetOutagesSinceUtcAsync(since, 5000);
            }
            catch { _outAll = new List<OutageEvent>(); }
            // Uyarı günlüğü
            try { _alertsAll = await _db.GetAlertsSinceUtcAsync(since, 5000); }
            catch { _alertsAll = new List<AlertLogEntry>(); }
            try { _dbSuccessCount = (await _db.GetRecentSuccessfulAsync(1)).Count; }
            catch { _dbSuccessCount = 1; } // hata -> güvenli taraf: kart GÖRÜNMEZ
            // Usage loads with the same day count but works in local calendar dates; see
            // LoadUsageAsync.
            await LoadUsageAsync(days);
            var names = await _db.GetDistinctNetworksAsync();
            // Network names come from three sources: the database's distinct list, the usage rows
            // and the loaded results. They are de-duplicated case-insensitively and sorted in the
            // current culture, so a network seen only in usage data can still be picked.
            names = names.Concat(_usageAll.Select(u => u.Network).Where(n => n.Length > 0)).ToList();
            _netNames = names
                .Concat(_all.Select(r => r.NetworkName).Where(n => !string.IsNullOrWhiteSpace(n))!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Mevcut ağ filtresi artık yoksa (eski kayıtlar silindi) kaldır.
            if (_netFilter is not null && !_netNames.Contains(_netFilter, StringComparer.OrdinalIgnoreCase))
                _netFilter = null;

            // RebuildNetworkItems runs before ApplyNetworkFilter so the selector matches the
            // filter, which may have just been cleared.
            RebuildNetworkItems();
            ApplyNetworkFilter();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, S.DashLoadFailed(ex.Message), S.DashErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // Cleared in finally so a failed load does not block later refreshes.
            _loading = false;
        }
    }

    private void ApplyNetworkFilter()
    {
        // Everything is recomputed from the already-loaded lists, so changing networks needs no
        // database call. With no filter, _data is the _all list itself.
        _data = _netFilter is null
            ? _all
            : _all.Where(r => string.Equals(r.NetworkName, _netFilter, StringComparison.OrdinalIgnoreCase)).ToList();
        _rows = _data.Select(ToRow).ToList();
        // Kesintiler de ayni aga suzulur.
        _outData = (_netFilter is null
                ? _outAll
                : _outAll.Where(o => string.Equals(o.NetworkName, _netFilter, StringComparison.OrdinalIgnoreCase)).ToList())
            .OrderByDescending(o => o.StartUtc).ToList();
        // Kullanım paneli de aynı ağa süzülür.
        _usageData = _netFilter is null
            ? _usageAll
            : _usageAll.Where(u => string.Equals(u.Network, _netFilter, StringComparison.OrdinalIgnoreCase)).ToList();
        _outRows = _outData.Select(ToOutageRow).ToList();
        // All derived lists must be ready before UpdateHeaderAndKpis, the grids and Replot read
        // them.
        UpdateHeaderAndKpis();
        ApplyFilter(); // grid + chart
        BindOutages();
        BindUsage();
        Replot();
    }

    private string NetworkDisplay(string name)
    {
        // Uses the first non-empty connection type among the loaded results with that name. A name
        // Office with a result typed Ethernet shows as Office (Ethernet); a name known only from
        // usage data shows bare.
        var type = _all.Where(r => string.Equals(r.NetworkName, name, StringComparison.OrdinalIgnoreCase))
            .Select(r => r.ConnectionType).FirstOrDefault(t => !string.IsNullOrEmpty(t));
        return type is null ? name : $"{name} ({type})";
    }

    private void RebuildNetworkItems()
    {
        // _net.Items.Clear() SelectedIndexChanged'i tetikler; _netUpdating bunu yok sayar.
        _netUpdating = true;
        try
        {
            _net.Items.Clear();
            _net.Items.Add(S.DashAllNetworks);
            foreach (var n in _netNames) _net.Items.Add(NetworkDisplay(n));
            // FindIndex returns -1 when the filter is not in the list, so idx becomes 0 and the
            // all-networks item is selected. Otherwise the +1 skips past that item.
            var idx = _netFilter is null ? 0 : _netNames.FindIndex(n => string.Equals(n, _netFilter, StringComparison.OrdinalIgnoreCase)) + 1;
            _net.SelectedIndex = Math.Max(0, idx);
        }
        finally { _netUpdating = false; }
    }

    private static string NetText(SpeedTestResult r)
    {
        // Gives the name with the connection type in parentheses, the type alone when there is no
        // name, or an empty string.
        if (!string.IsNullOrWhiteSpace(r.NetworkName))
            return string.IsNullOrWhiteSpace(r.ConnectionType) ? r.NetworkName! : $"{r.NetworkName} ({r.ConnectionType})";
        return r.ConnectionType ?? "";
    }

    /// <summary>Sonuc satirinin Durum hucresi tooltip'i icin hata cumlesi.</summary>
    private static string ErrText(SpeedTestResult r) => r.ErrorKind switch
    {
        SpeedTestErrorKind.CliNotFound => S.RunCliNotFound,
        SpeedTestErrorKind.Timeout => S.RunTimeout,
        SpeedTestErrorKind.Cancelled => S.RunCancelled,
        SpeedTestErrorKind.CliUntrusted => S.RunCliUntrusted,
        SpeedTestErrorKind.ConsentMissing => S.RunConsentMissing,
        SpeedTestErrorKind.ParseError => S.RunParseError,
        SpeedTestErrorKind.Unknown when string.IsNullOrEmpty(r.ErrorMessage) => S.RunUnknown,
        _ => r.ErrorMessage ?? S.DashRowError,
    };

    /// <summary>
    /// Marks the value as UTC whatever its Kind, then converts it, so every stored timestamp is
    /// read as UTC.
    /// </summary>
    private static DateTime ToLocal(DateTime ts) => DateTime.SpecifyKind(ts, DateTimeKind.Utc).ToLocalTime();

    /// <summary>
    /// Failed tests get null metrics, so their cells show dashes and an ascending sort puts them
    /// first. Tur, Durum and Teshis hold translated text, which is why OnLanguage rebuilds the
    /// rows.
    /// </summary>
    private static HistoryRow ToRow(SpeedTestResult r) => new()
    {
        Src = r,
        Tarih = ToLocal(r.Timestamp),
        Ag = NetText(r),
        Indirme = r.IsSuccess ? r.DownloadMbps : null,
        Yukleme = r.IsSuccess ? r.UploadMbps : null,
        Ping = r.IsSuccess ? r.PingMs : null,
        Jitter = r.IsSuccess ? r.JitterMs : null,
        Kayip = r.IsSuccess ? r.PacketLossPct : null,
        Iss = r.Isp ?? "",
        Sunucu = r.ServerName ?? "",
        Konum = r.ServerLocation ?? "",
        Tur = r.IsManual ? S.DashManual : S.DashAuto,
        Durum = r.IsSuccess ? S.DashRowOk : S.DashRowError,
        Bloat = r.IsSuccess && !string.IsNullOrWhiteSpace(r.BufferbloatGrade) ? r.BufferbloatGrade : "–",
        Teshis = r.IsSuccess && r.Diagnosis != DiagnosisCode.None ? S.DiagShort(r.Diagnosis) : "–",
        Altyapi = string.IsNullOrWhiteSpace(r.Backend) ? "–" : r.Backend!,
    };

    private void UpdateHeaderAndKpis()
    {
        // The subtitle uses the first successful test in _data order, falling back to the first
        // test of any kind. With no tests it shows the no-tests text.
        var latest = _data.FirstOrDefault(r => r.IsSuccess) ?? _data.FirstOrDefault();
        _subtitle.Text = latest is null
            ? S.DashNoTests
            : S.DashLastTest(ToLocal(latest.Timestamp).ToString("g", CultureInfo.CurrentCulture))
              + (string.IsNullOrWhiteSpace(latest.Isp) ? "" : $"  ·  {latest.Isp}");
        if (_netFilter is not null) _subtitle.Text += $"  ·  {S.DashNetworkLabel(NetworkDisplay(_netFilter))}";

        var ok = _data.Where(r => r.IsSuccess).ToList();
        // Başarısız test sayısı
        var skipped = _data.Count - ok.Count;
        // The count line reports total, successful and failed tests for the filtered range and
        // network.
        _countInfo.Text = S.DashCount(_data.Count, ok.Count, skipped);

        // Eşikler ayardan okunur.
        var dlT = _settings.SpeedAlertThresholdMbps;
        var ulT = _settings.UploadAlertThresholdMbps;
        // Each speed card shows the average, the min–max range and how many successful tests fell
        // below its alert threshold. Failed tests are left out entirely.
        SetKpi(0, ok.Select(r => r.DownloadMbps).ToList(), "F1", S.DashBelowThreshold(ok.Count(r => r.DownloadMbps < dlT)));
        SetKpi(1, ok.Select(r => r.UploadMbps).ToList(), "F1", S.DashBelowThreshold(ok.Count(r => r.UploadMbps < ulT)));
        SetKpi(2, ok.Select(r => r.PingMs).ToList(), "F0");
        var grade = HealthLevels.MostFrequentGrade(ok.Select(r => r.BufferbloatGrade));
        // Jitter averages only tests that recorded it. The extra text is the most frequent
        // bufferbloat grade, or nothing when none is known.
        SetKpi(3, ok.Where(r => r.JitterMs.HasValue).Select(r => r.JitterMs!.Value).ToList(), "F1", grade is null ? null : S.DashKpiBloat(grade));

        var unit = _kpi[4].Unit;
        var mark = _kpi[4].Minmax;
        _kpi[4].Value.Text = _data.Count.ToString(CultureInfo.CurrentCulture);
        unit.Text = S.DashUnitTest;
        // Success rate as a percentage of all tests: 15 successes out of 20 gives 75, with 5
        // failed. With no tests a dash is shown, avoiding a division by zero.
        mark.Text = _data.Count == 0 ? "–" : S.DashSuccessRate(100.0 * ok.Count / _data.Count, skipped);

        var (outVal, outUnit, outMark, _) = _kpi[5];
        // The no-outage text depends on _outAll, which covers every network in the range, while
        // the count and durations use the filtered _outData. A network filter with no outages
        // therefore shows 0 with an empty unit.
        if (_outAll.Count == 0)
        {
            outVal.Text = "–";
            outUnit.Text = "";
            outMark.Text = S.DashNoOutageYet;
        }
        else
        {
            // Toplam süre, filtreli (_outData) aralık+ağdaki kesintilerden hesaplanır.
            static TimeSpan Toplam(IEnumerable<OutageEvent> l, DateTime now) =>
                TimeSpan.FromSeconds(l.Sum(o => o.Duration(now).TotalSeconds));
            var now = DateTime.UtcNow;
            // Gateway outages count as local and every other kind as internet. Ongoing outages are
            // measured up to now, so recomputing later gives larger totals.
            var internet = Toplam(_outData.Where(o => o.Kind != OutageKind.Gateway), now);
            var local = Toplam(_outData.Where(o => o.Kind == OutageKind.Gateway), now);
            // Kesinti sayısı da aynı kaynaktan.
            outVal.Text = _outData.Count.ToString(CultureInfo.CurrentCulture);
            outUnit.Text = _outData.Count == 0 ? "" : "· " + S.DashDurationShort(internet + local);
            outMark.Text = S.DashOutageSplit(S.DashDurationShort(internet), S.DashDurationShort(local));
        }
    }

    private void SetKpi(int i, List<double> vals, string fmt, string? extra = null)
    {
        // The average goes into the value label and the min–max into the line below, both in the
        // given format. For 40, 50 and 60 with F1 that is 50.0 and 40.0–60.0, using the current
        // culture's decimal separator. An empty list shows a dash and the no-data text, dropping
        // any extra text.
        var (value, _, minmax, _) = _kpi[i];
        if (vals.Count == 0)
        {
            value.Text = "–";
            minmax.Text = S.DashNoData;
        }
        else
        {
            value.Text = vals.Average().ToString(fmt, CultureInfo.CurrentCulture);
            var range = vals.Min().ToString(fmt, CultureInfo.CurrentCulture) + "–" + vals.Max().ToString(fmt, CultureInfo.CurrentCulture);
            minmax.Text = extra is null ? range : $"{range}  ·  {extra}";
        }
    }

    private void ApplyFilter()
    {
        // Status index 0 keeps all tests, 1 only successes and 2 only failures. The trimmed search
        // text matches ISP, network text, server or location, ignoring case under the current
        // culture. An empty query matches everything.
        var q = _search.Text.Trim();
        var st = _status.SelectedIndex;
        _view = _rows.Where(r =>
            (st == 0 || (st == 1 && r.Src.IsSuccess) || (st == 2 && !r.Src.IsSuccess)) &&
            (q.Length == 0 ||
             r.Iss.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
             r.Ag.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
             r.Sunucu.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
             r.Konum.Contains(q, StringComparison.CurrentCultureIgnoreCase))).ToList();
        BindView();
    }

    /// <summary>
    /// Column 11 (status) has no case of its own; it falls to the default, which also returns
    /// Durum. Keys are boxed and compared with the default object comparer: dates chronologically,
    /// strings by culture, and nullable numbers with nulls first when ascending.
    /// </summary>
    private static object? SortKey(HistoryRow r, int col) => col switch
    {
        0 => r.Tarih, 1 => r.Ag, 2 => r.Indirme, 3 => r.Yukleme, 4 => r.Ping,
        5 => r.Jitter, 6 => r.Kayip, 7 => r.Iss, 8 => r.Sunucu, 9 => r.Konum, 10 => r.Tur, 12 => r.Bloat, 13 => r.Teshis, 14 => r.Altyapi,
        _ => r.Durum
    };

    private void BindView()
    {
        // The sort is stable, so rows with equal keys keep their previous order. The sorted list
        // replaces _view, so the export sees the same order as the screen.
        var ordered = _sortAsc
            ? _view.OrderBy(r => SortKey(r, _sortCol))
            : _view.OrderByDescending(r => SortKey(r, _sortCol));
        _view = ordered.ToList();
        _grid.DataSource = _view;
        // Only the active column shows a sort glyph.
        foreach (DataGridViewColumn c in _grid.Columns)
            c.HeaderCell.SortGlyphDirection = c.Index == _sortCol ? (_sortAsc ? SortOrder.Ascending : SortOrder.Descending) : SortOrder.None;
        FitColumnMinimums();
    }

    // Kolon minimumlari baslik + veri genisligine gore olculur (en fazla 200 satir, en fazla 280 dp).
    private void FitColumnMinimums()
    {
        // Each column's minimum is the wider of its bold header and the body-font text of up to
        // the first 200 rows, plus 34 dp, clamped between 56 and 280 dp. At 96 DPI, a widest cell
        // of 300 px gives 334, clamped to 280; a 10 px header with short cells gives 44, raised to
        // 56.
        var pad = Dp(34); var cap = Dp(280);
        var lim = Math.Min(_grid.Rows.Count, 200);
        for (var ci = 0; ci < _grid.Columns.Count; ci++)
        {
            var c = _grid.Columns[ci];
            var w = TextRenderer.MeasureText(c.HeaderText, Theme.BodyBold).Width;
            for (var r = 0; r < lim; r++)
            {
                var txt = _grid.Rows[r].Cells[c.Index].FormattedValue?.ToString();
                if (!string.IsNullOrEmpty(txt)) w = Math.Max(w, TextRenderer.MeasureText(txt, Theme.Body).Width);
            }
            c.MinimumWidth = Math.Clamp(w + pad, Dp(56), cap);
        }
    }

    private void Grid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Only rows bound to a HistoryRow are styled. That row's Src decides the status color,
        // grade color, tooltips and slow-speed warning.
        if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count) return;
        if (_grid.Rows[e.RowIndex].DataBoundItem is not HistoryRow row) return;
        var r = row.Src;
        var name = _grid.Columns[e.ColumnIndex].Name;
        // Failed tests turn red, with the error sentence as the tooltip; successful ones turn
        // green.
        if (name == "Durum")
        {
            if (!r.IsSuccess)
            {
                e.CellStyle!.ForeColor = Theme.Danger;
                _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ToolTipText = ErrText(r);
            }
            else e.CellStyle!.ForeColor = Theme.Success;
        }
        else if (name == "Bloat" && r.IsSuccess && !string.IsNullOrWhiteSpace(r.BufferbloatGrade))
        {
            // The grade color comes from the health level of the bufferbloat grade. The tooltip
            // combines the grade with the download and upload latency values.
            e.CellStyle!.ForeColor = HealthLevels.LevelColor(HealthLevels.GradeLevel(r.BufferbloatGrade));
            e.CellStyle.Font = Theme.BodyBold;
            _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ToolTipText = S.BloatTip(r.BufferbloatGrade!, r.DownloadLatencyMs, r.UploadLatencyMs);
        }
        else if (name == "Teshis" && r.IsSuccess && r.Diagnosis != DiagnosisCode.None)
        {
            // The tooltip is the diagnosis sentence, with the raw detail appended in parentheses
            // when there is one.
            var tip = S.DiagSentence(r.Diagnosis, r.DiagnosisDetail);
            if (!string.IsNullOrWhiteSpace(r.DiagnosisDetail)) tip += "\n(" + r.DiagnosisDetail + ")";
            _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ToolTipText = tip;
        }
        else if ((name == "Indirme" && r.IsSlowDownload(_settings.SpeedAlertThresholdMbps)) || (name == "Yukleme" && r.IsSlowUpload(_settings.UploadAlertThresholdMbps)))
        {
            // Download or upload values that fail the same threshold settings used by the KPI
            // cards are drawn in the warning color.
            e.CellStyle!.ForeColor = Theme.Warning;
        }
    }

    /// <summary>
    /// Converts a WinForms color to ScottPlot's color type.
    /// </summary>
    private static ScottPlot.Color Sp(WinFormsColor c) => ScottPlot.Color.FromColor(c);

    private void Replot()
    {
        if (_plot is null) return;
        // Each call rebuilds the whole plot: clear it, drop the previous legend panel, reapply
        // theme colors, then pick one of four outcomes: the first-test card, the heatmap, usage
        // bars, or the speed or latency chart.
        var plot = _plot.Plot;
        plot.Clear();
        if (_legendPanel is not null) { plot.Axes.Remove(_legendPanel); _legendPanel = null; }

        plot.FigureBackground.Color = Sp(Theme.Surface);
        plot.DataBackground.Color = Sp(Theme.Surface);
        plot.Axes.Color(Sp(Theme.TextMuted));
        plot.Grid.MajorLineColor = Sp(Theme.Border);
        plot.Grid.XAxisStyle.IsVisible = false;
        plot.Legend.BackgroundColor = Sp(Theme.SurfaceAlt);
        plot.Legend.OutlineColor = Sp(Theme.Border);
        plot.Legend.FontColor = Sp(Theme.Text);

        // Hiç başarılı test yoksa ilk-test kartı grafiğin yerini alır; Kullanım görünümü hariç.
        var showFirst = EmptyStates.ShowFirstTestCard(_dbSuccessCount) && _viewIdx != 2;
        _firstHost.Visible = showFirst;
        if (showFirst)
        {
            _plot.Visible = false;
            _heat.Visible = false;
            _chartTitle.Text = S.DashChartSpeedTitle;
            // Resets the first-test button, which its own click disabled while a test was
            // requested.
            _btnFirst.Enabled = true; _btnFirst.Text = S.DashEmptyButton;
            return;
        }

        // The heatmap needs chart mode 2 and any view other than Usage. The heatmap control and
        // the plot are never visible together.
        var heatMode = _chartMode == 2 && _viewIdx != 2;
        _heat.Visible = heatMode;
        _plot.Visible = !heatMode;
        if (heatMode)
        {
            _chartTitle.Text = S.HeatTitle;
            // Built from the network-filtered tests, with times converted by ToLocal and weeks
            // starting on the culture's first day.
            _heat.SetData(HeatmapAggregator.Build(_data, ToLocal, CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek));
            return;
        }

        // Kullanım görünümü grafiği tüketimi çizer.
        if (_viewIdx == 2) { ReplotUsage(plot); return; }

        var showSpeed = _chartMode == 0;
        _chartTitle.Text = showSpeed ? S.DashChartSpeedTitle : S.DashChartLatencyTitle;
        plot.YLabel(showSpeed ? "Mbps" : "ms");

        // Sorted by time so the scatter lines join points in order. Successes become series;
        // failures are marked separately.
        var chronological = _data.OrderBy(r => r.Timestamp).ToList();
        var okPoints = chronological.Where(r => r.IsSuccess).ToList();
        var failedPoints = chronological.Where(r => !r.IsSuccess).ToList();
        // Highest plotted value, raised by each series and threshold line and later used for the Y
        // range.
        double top = 0;

        // Başarısız testler seriye alınmaz; ayrı işaretlenir.
        void AddSeries(IEnumerable<SpeedTestResult> src, Func<SpeedTestResult, double?> sel, WinFormsColor color, string name)
        {
            // Nulls are dropped per series, so a missing jitter value omits only that point. A
            // series with no points is not added at all.
            var points = src.Select(r => (x: PlotX(r), y: sel(r)))
                        .Where(t => t.y.HasValue).ToList();
            if (points.Count == 0) return;
            var s = plot.Add.Scatter(points.Select(t => t.x).ToArray(), points.Select(t => t.y!.Value).ToArray());
            s.Color = Sp(color);
            s.LineWidth = 2;
            s.MarkerSize = 6;
            s.LegendText = name;
            top = Math.Max(top, points.Max(t => t.y!.Value));
        }

        if (showSpeed)
        {
            AddSeries(okPoints, r => r.DownloadMbps, Theme.Download, S.DashDownload);
            AddSeries(okPoints, r => r.UploadMbps, Theme.Upload, S.DashUpload);
            void Thr(double t, WinFormsColor by, string name)
            {
                // A threshold of zero or less counts as off and draws no line.
                if (t <= 0) return;
                var hl = plot.Add.HorizontalLine(t, 2);
                hl.Color = Sp(by);
                hl.LineWidth = 1;
                hl.LineStyle.Pattern = ScottPlot.LinePattern.Dashed;
                hl.LegendText = name;
                top = Math.Max(top, t);
            }
            Thr(_settings.SpeedAlertThresholdMbps, Theme.Download, S.DashDownloadThreshold);
            Thr(_settings.UploadAlertThresholdMbps, Theme.Upload, S.DashUploadThreshold);
        }
        else
        {
            AddSeries(okPoints, r => r.PingMs, Theme.Ping, "Ping");
            AddSeries(okPoints, r => r.JitterMs, Theme.Jitter, "Jitter");
        }

        // Kesinti bantları + başarısız teste işaret.
        var outageYazili = false;
        var now = DateTime.UtcNow;
        foreach (var o in _outData) // zaten filtreli
        {
            // Outage bands are drawn in both speed and latency modes from the filtered outages.
            // Only the first band carries a legend entry, so the legend lists outages once.
            var x1 = ToLocal(o.StartUtc).ToOADate();
            // Devam eden kesinti şimdiye kadar çizilir; en az bir dakika genişlik.
            var x2 = ToLocal(o.EndUtc ?? now).ToOADate();
            // One minute in OADate units is 1/1440 of a day (about 0.000694), so very short
            // outages still get a visible band.
            if (x2 - x1 < 1d / (24 * 60)) x2 = x1 + 1d / (24 * 60);
            var band = plot.Add.HorizontalSpan(x1, x2);
            band.FillStyle.Color = Sp(Theme.Danger).WithAlpha(0.22);
            band.LineStyle.Width = 0;
            if (!outageYazili) { band.LegendText = S.DashOutageLegend; outageYazili = true; }
        }
        if (failedPoints.Count > 0)
        {
            var xs = failedPoints.Select(PlotX).ToArray();
            // Failed tests sit on y = 0 as markers only, since they have no measured value.
            var ys = failedPoints.Select(_ => 0.0).ToArray();
            var f = plot.Add.Scatter(xs, ys);
            f.Color = Sp(Theme.Danger);
            f.LineWidth = 0; // yalnizca marker'lar
            f.MarkerShape = ScottPlot.MarkerShape.Eks;
            f.MarkerSize = 9;
            f.MarkerLineWidth = 2;
            f.LegendText = S.DashFailed;
        }

        if (chronological.Count == 0)
        {
            // Boş aralıkta eksenler sıfırlanır ve ortada bilgi metni gösterilir.
            var ann = plot.Add.Annotation(S.DashNoRangeData, ScottPlot.Alignment.MiddleCenter);
            ann.LabelFontColor = Sp(Theme.TextMuted);
            ann.LabelBackgroundColor = ScottPlot.Colors.Transparent;
            ann.LabelBorderColor = ScottPlot.Colors.Transparent;
            ann.LabelShadowColor = ScottPlot.Colors.Transparent;
            var nowOa = DateTime.Now.ToOADate();
            // For an empty range, X shows the last day and Y runs 0–100, so the centered note has
            // a frame.
            plot.Axes.SetLimits(nowOa - 1, nowOa, 0, 100);
            plot.HideLegend();
        }
        else
        {
            plot.Axes.AutoScale();
            // Y runs from 6% below zero to 12% above the peak: a 100 Mbps peak gives -6 to 112. A
            // zero peak becomes 1 so the range is never empty.
            if (top <= 0) top = 1;
            plot.Axes.SetLimitsY(-top * 0.06, top * 1.12);
            // Tek zaman noktası varsa X ekseni ±12 saat açılır.
            if (chronological.Select(PlotX).Distinct().Count() == 1)
            {
                // When every point has the same time, autoscale would give a zero-width X range,
                // so half a day is added on each side.
                var d = PlotX(chronological[0]);
                plot.Axes.SetLimitsX(d - 0.5, d + 0.5);
            }
            // The returned panel is kept so the next Replot can remove it.
            _legendPanel = plot.ShowLegend(ScottPlot.Edge.Right);
        }
        _plot.Refresh();
    }

    // ---- Kullanım sekmesi ----

    private void ApplyUsageTexts()
    {
        // Guarded because ApplyTexts may reach here before the grid exists. Headers and minimums
        // follow the column order built in BuildUsageGrid.
        if (_usageGrid is null) return;
        _usageGrid.AccessibleName = S.DashUsageGridAcc;
        string[] cols = [S.DashUsageColDate, S.DashUsageColNetwork, S.DashUsageColDown, S.DashUsageColUp, S.DashUsageColTotal];
        for (var i = 0; i < cols.Length && i < _usageGrid.Columns.Count; i++)
        {
            _usageGrid.Columns[i].HeaderText = cols[i];
            _usageGrid.Columns[i].MinimumWidth = Math.Max(Dp(56), TextRenderer.MeasureText(cols[i], Theme.BodyBold).Width + Dp(34));
        }
    }

    private DataGridView BuildUsageGrid()
    {
        var g = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            ReadOnly = true,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            AccessibleName = S.DashUsageGridAcc
        };
        Theme.StyleGrid(g);
        (string Header, string Prop, float Weight, string? Fmt, bool Right)[] cols =
        [
            (S.DashUsageColDate, "Tarih", 1.2f, "d", false),
            (S.DashUsageColNetwork, "Ag", 1.6f, null, false),
            (S.DashUsageColDown, "Indirme", 1f, "F2", true),
            (S.DashUsageColUp, "Yukleme", 1f, "F2", true),
            (S.DashUsageColTotal, "Toplam", 1f, "F2", true),
        ];
        // d is the short date format, and F2 shows two decimals of GB.
        foreach (var (header, prop, weight, fmt, right) in cols)
        {
            var col = new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                DataPropertyName = prop,
                Name = prop,
                FillWeight = weight * 100f,
                SortMode = DataGridViewColumnSortMode.NotSortable // zaten tarih sirasinda gelir
            };
            col.MinimumWidth = Math.Max(Dp(56), TextRenderer.MeasureText(header, Theme.BodyBold).Width + Dp(34));
            col.DefaultCellStyle.NullValue = "–";
            if (fmt is not null) col.DefaultCellStyle.Format = fmt;
            col.DefaultCellStyle.Alignment = right ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft;
            if (right) col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            g.Columns.Add(col);
        }
        return g;
    }

    /// <summary>
    /// Hidden, centered muted label used for the empty outage, alert and app lists.
    /// UpdateEmptyStates or LoadAppsAsync controls its visibility.
    /// </summary>
    private Label NewEmptyLabel() => new()
    {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        Font = Theme.Body,
        ForeColor = Theme.TextMuted,
        Tag = "muted",
        Visible = false,
        AutoSize = false
    };

    // Fill host + içinde ortalanmış kart (Anchor yok). Metinler ApplyEmptyAndAlertTexts'te.
    private Panel BuildFirstTestCard()
    {
        // A one-cell table with 100% row and column lets the card, which is anchored to no edge,
        // stay centered as the chart area resizes.
        var host = new Panel { Dock = DockStyle.Fill, Visible = false, Margin = new Padding(0) };
        var wrap = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1 };
        wrap.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        wrap.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        var card = Theme.Card(new Padding(Dp(28), Dp(22), Dp(28), Dp(24)));
        card.AutoSize = true;
        card.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        card.Anchor = AnchorStyles.None;
        card.Margin = new Padding(0);
        var col = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, RowCount = 4, Margin = new Padding(0) };
        var pic = new PictureBox
        {
            Image = AppIcon.Render(Dp(56)),
            SizeMode = PictureBoxSizeMode.CenterImage,
            Size = new System.Drawing.Size(Dp(60), Dp(60)),
            Anchor = AnchorStyles.None,
            Margin = new Padding(0, 0, 0, Dp(6)),
            BackColor = System.Drawing.Color.Transparent,
            Tag = "keep-color" // tema recoloru atlasın
        };
        _firstTitle = new Label { Font = Theme.Subtitle, AutoSize = true, Anchor = AnchorStyles.None, Margin = new Padding(0, 0, 0, Dp(4)) };
        _firstBody = new Label { Font = Theme.Body, ForeColor = Theme.TextMuted, Tag = "muted", AutoSize = false, Size = new Size(Dp(330), Dp(44)), TextAlign = ContentAlignment.TopCenter, Anchor = AnchorStyles.None, Margin = new Padding(0, 0, 0, Dp(10)) };
        _btnFirst = Theme.PrimaryButton(S.DashEmptyButton, "\uE768");
        _btnFirst.Anchor = AnchorStyles.None;
        _btnFirst.Margin = new Padding(0);
        // The click disables the button and shows the running text before raising
        // RunTestRequested. Replot re-enables it the next time it shows this card, and so does
        // ApplyEmptyAndAlertTexts.
        _btnFirst.Click += (_, _) => { _btnFirst.Enabled = false; _btnFirst.Text = S.TrayTestRunning; RunTestRequested?.Invoke(this, EventArgs.Empty); };
        col.Controls.Add(pic, 0, 0);
        col.Controls.Add(_firstTitle, 0, 1);
        col.Controls.Add(_firstBody, 0, 2);
        col.Controls.Add(_btnFirst, 0, 3);
        card.Controls.Add(col);
        card.AccessibleName = S.DashEmptyTitle;
        wrap.Controls.Add(card, 0, 0);
        host.Controls.Add(wrap);
        return host;
    }

    private void ApplyEmptyAndAlertTexts()
    {
        // Guard for calls made before BuildFirstTestCard has created the labels.
        if (_firstTitle is null) return;
        _firstTitle.Text = S.DashEmptyTitle;
        // The body text names the daily test limit, read from the live store copy when there is
        // one and never below 1.
        _firstBody.Text = S.DashEmptyBody(Math.Max(1, (_store?.GetCopy() ?? _settings).MaxTestsPerDay));
        _btnFirst.Text = S.DashEmptyButton;
        _btnFirst.Enabled = true;
        _outEmpty.Text = S.DashNoOutages;
        _alertEmpty.Text = S.DashNoAlerts;
        _appsEmpty.Text = S.DashAppsNoData;
        _alertGrid.AccessibleName = S.DashAlertGridAcc;
        string[] cols = [S.DashAlertColTime, S.DashAlertColType, S.DashAlertColTitle, S.DashAlertColDetail];
        for (var i = 0; i < cols.Length && i < _alertGrid.Columns.Count; i++) _alertGrid.Columns[i].HeaderText = cols[i];
        _alertRows = _alertsAll.Select(ToAlertRow).ToList();
        // Alert rows carry translated kind labels, so they are rebuilt. The grid is rebound only
        // if it was bound before, which first happens when the Alerts view opens.
        if (_alertGrid.DataSource is not null) BindAlerts(); // bağlıysa grid yeniden kurulur
    }

    private void UpdateEmptyStates()
    {
        if (_outEmpty is null || _alertEmpty is null) return;
        // Within the outage and alert views, the empty label and the grid exclude each other;
        // outside its own view each pair stays hidden.
        var showOut = _viewIdx == 1 && EmptyStates.ShowEmptyMessage(_outRows.Count);
        _outEmpty.Visible = showOut;
        _outGrid.Visible = _viewIdx == 1 && !showOut;
        var showAlert = _viewIdx == 3 && EmptyStates.ShowEmptyMessage(_alertRows.Count);
        _alertEmpty.Visible = showAlert;
        _alertGrid.Visible = _viewIdx == 3 && !showAlert;
    }

    /// <summary>
    /// Tur joins the kind icon and label with two spaces. Line breaks in the body become spaces so
    /// the cell stays on one line.
    /// </summary>
    private static AlertRow ToAlertRow(AlertLogEntry a) => new()
    {
        Src = a,
        Zaman = ToLocal(a.Utc),
        Tur = S.DashAlertKindIcon(a.Kind) + "  " + S.DashAlertKindLabel(a.Kind), // sütunda ikon + etiket
        Baslik = a.Title,
        Ayrinti = a.Body.Replace('\r', ' ').Replace('\n', ' ') // grid hücreleri satır kırmaz; tam gövde ToolTip'te
    };

    private DataGridView BuildAlertGrid()
    {
        var g = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            ReadOnly = true,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            AccessibleName = S.DashAlertGridAcc,
            ShowCellToolTips = true
        };
        Theme.StyleGrid(g);
        (string Header, string Prop, float Weight, string? Fmt)[] cols =
        [
            (S.DashAlertColTime, "Zaman", 1.3f, "g"),
            (S.DashAlertColType, "Tur", 1.2f, null),
            (S.DashAlertColTitle, "Baslik", 2f, null),
            (S.DashAlertColDetail, "Ayrinti", 3.5f, null)
        ];
        foreach (var (header, prop, weight, fmt) in cols)
        {
            var col = new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                DataPropertyName = prop,
                Name = prop,
                FillWeight = weight * 100f,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            col.MinimumWidth = Math.Max(Dp(56), TextRenderer.MeasureText(header, Theme.BodyBold).Width + Dp(34));
            col.DefaultCellStyle.NullValue = "–";
            if (fmt is not null) col.DefaultCellStyle.Format = fmt;
            g.Columns.Add(col);
        }
        // DataGridView satır kırmaz; başlık + tam gövde tooltip olarak gösterilir.
        g.CellToolTipTextNeeded += (_, e) =>
        {
            // The tooltip is built on demand: the title, a newline, then the original multi-line
            // body from Src.
            if (e.RowIndex >= 0 && e.RowIndex < g.Rows.Count && g.Rows[e.RowIndex].DataBoundItem is AlertRow row)
                e.ToolTipText = row.Baslik + "\n" + row.Src.Body;
        };
        return g;
    }

    private void BindAlerts()
    {
        // Rows are rebuilt from _alertsAll on every bind, so newly loaded alerts and a changed
        // language both show.
        _alertRows = _alertsAll.Select(ToAlertRow).ToList();
        _alertGrid.DataSource = _alertRows;
        UpdateEmptyStates();
        // Kolon minimumlari icerik genisligine gore (en fazla 200 satir olculur);
        // son kolon (Ayrinti) arta kalani doldurur.
        var pad = Dp(34); var cap = Dp(220);
        var lim = Math.Min(_alertGrid.Rows.Count, 200);
        foreach (DataGridViewColumn c in _alertGrid.Columns)
        {
            if (c.Index == _alertGrid.Columns.Count - 1) continue; // son kolon (Ayrinti) arta kalani doldurur
            var w = TextRenderer.MeasureText(c.HeaderText, Theme.BodyBold).Width;
            for (var r = 0; r < lim; r++)
            {
                var txt = _alertGrid.Rows[r].Cells[c.Index].FormattedValue?.ToString();
                if (!string.IsNullOrEmpty(txt)) w = Math.Max(w, TextRenderer.MeasureText(txt, Theme.Body).Width);
            }
            c.MinimumWidth = Math.Clamp(w + pad, Dp(56), cap);
        }
    }

    private Panel BuildAppsPanel()
    {
        // A fixed-height panel docked at the bottom, holding a manually positioned title bar and
        // the top-apps grid. It shows only in the Usage view.
        var panel = new Panel { Dock = DockStyle.Bottom, Height = Dp(210), Visible = false, Padding = new Padding(0, Dp(6), 0, 0) };
        // Başlık, aralık seçici ve not aynı satırda.
        _appsTitle = Theme.SectionTitle(string.Empty);
        _appsTitle.Dock = DockStyle.None;
        _appsTitle.AutoSize = true;
        _appsTitle.Location = new System.Drawing.Point(0, Dp(8));
        // These positions are provisional; ApplyAppsTexts moves the selector and the note to
        // follow the title's width.
        _appsRange = new ThemedComboBox { Width = Dp(150), DropDownStyle = ComboBoxStyle.DropDownList, Location = new System.Drawing.Point(Dp(220), Dp(4)) };
        // Ignored while ApplyAppsTexts repopulates the items, so the rebuild does not start a
        // load.
        _appsRange.SelectedIndexChanged += async (_, _) => { if (_appsReady) await LoadAppsAsync(); };
        _appsNote = Theme.MutedLabel(string.Empty);
        _appsNote.AutoSize = true;
        _appsNote.Location = new System.Drawing.Point(Dp(390), Dp(9));
        var bar = new Panel { Dock = DockStyle.Top, Height = Dp(34) };
        bar.Controls.AddRange([_appsTitle, _appsRange, _appsNote]);
        _appsGrid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            ReadOnly = true,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            RowHeadersVisible = false
        };
        Theme.StyleGrid(_appsGrid);
        // An unbound grid: LoadAppsAsync adds rows as value lists in this column order, the fifth
        // being a share from 0 to 1.
        foreach (var (prop, weight, right) in new (string Prop, float Weight, bool Right)[] { ("app", 2.2f, false), ("down", 1f, true), ("up", 1f, true), ("total", 1f, true), ("share", 1.6f, false) })
        {
            var col = new DataGridViewTextBoxColumn { Name = prop, FillWeight = weight * 100f, SortMode = DataGridViewColumnSortMode.NotSortable };
            col.DefaultCellStyle.Alignment = right ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft;
            if (right) col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            _appsGrid.Columns.Add(col);
        }
        // Pay sütunu metin değil doluluk çubuğu
        _appsGrid.CellPainting += (_, e) =>
        {
            // Only the share column (index 4) holding a double is custom-painted.
            if (e.RowIndex < 0 || e.ColumnIndex != 4 || e.Value is not double share) return;
            e.Paint(e.ClipBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border);
            var r = e.CellBounds;
            // The track starts 6 dp in from the left, is 8 dp high and vertically centered. It
            // leaves about 56 dp on the right for the percentage text and is at least 1 px wide.
            var track = new Rectangle(r.X + Dp(6), r.Y + (r.Height - Dp(8)) / 2, Math.Max(1, r.Width - Dp(62)), Dp(8));
            using (var back = new SolidBrush(Theme.BorderSubtle)) e.Graphics!.FillRectangle(back, track);
            // The fill width is the track width times the share clamped to 0–1; a 0.25 share on a
            // 100 px track fills 25 px.
            using (var fill = new SolidBrush(Theme.Accent)) e.Graphics!.FillRectangle(fill, new Rectangle(track.X, track.Y, (int)Math.Round(track.Width * Math.Clamp(share, 0, 1)), track.Height));
            TextRenderer.DrawText(e.Graphics, share.ToString("P0"), Theme.Body, new Rectangle(track.Right + Dp(4), r.Y, Dp(54), r.Height), Theme.TextMuted, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // Marking the cell handled stops the grid from painting the raw double over the bar.
            e.Handled = true;
        };
        _appsEmpty = NewEmptyLabel();
        _appsEmpty.Visible = false;
        panel.Controls.Add(_appsEmpty);
        panel.Controls.Add(_appsGrid);
        panel.Controls.Add(bar);
        ApplyAppsTexts();
        return panel;
    }

    private void ApplyAppsTexts()
    {
        if (_appsPanel is null && _appsTitle is null) return;
        _appsTitle.Text = S.DashTopApps;
        _appsNote.Text = S.DashTopAppsNote;
        _appsGrid.AccessibleName = S.DashTopAppsAcc;
        string[] cols = [S.DashAppsColApp, S.DashAppsColDown, S.DashAppsColUp, S.DashAppsColTotal, S.DashAppsColShare];
        for (var i = 0; i < cols.Length; i++) _appsGrid.Columns[i].HeaderText = cols[i];
        // The selection index is saved across the item rebuild, and _appsReady stays false
        // meanwhile so no load starts.
        var idx = Math.Max(0, _appsRange.SelectedIndex);
        _appsReady = false;
        _appsRange.Items.Clear();
        _appsRange.Items.AddRange([S.DashAppsRangeToday, S.DashAppsRange7, S.DashAppsRange30]);
        _appsRange.SelectedIndex = idx;
        _appsReady = true;

        // Başlık genişliği dile göre değişir; seçici ve not ona göre kaydırılır.
        _appsRange.Left = _appsTitle.Right + Dp(16);
        _appsNote.Left = _appsRange.Right + Dp(12);
    }

    private async Task LoadAppsAsync()
    {
        if (_appsGrid is null) return;
        // The range is the selector index cast to AppUsageRange, so the item order (today, 7 days,
        // 30 days) must line up with that enum's values. An index of -1 becomes 0.
        var seq = ++_appsSeq; var range = (AppUsageRange)Math.Max(0, _appsRange.SelectedIndex);
        _appsGrid.Rows.Clear();
        _appsNote.Text = S.DashAppsLoading;
        List<AppUsageRow> rows;
        // Any failure is treated as no data.
        try { rows = (await _appUsage.GetAsync(range)).ToList(); } catch { rows = new(); }
        // A newer call or a disposed form makes this result stale, so it is dropped without
        // touching the controls.
        if (seq != _appsSeq || IsDisposed) return;
        _appsRows = rows;
        _appsNote.Text = rows.Count == 0 ? S.DashAppsNone : S.DashTopAppsNote;
        _appsEmpty.Visible = EmptyStates.ShowEmptyMessage(rows.Count);
        _appsGrid.Visible = !_appsEmpty.Visible;
        _appsGrid.Rows.Clear();
        // Shares are taken against the total over all returned apps, not just the ten shown: 3 GB
        // of a 12 GB total shows as 25%. Apps with an empty name are listed under the system/other
        // label.
        var total = rows.Sum(r => r.Total);
        foreach (var r in rows.Take(10))
            _appsGrid.Rows.Add(r.Name.Length == 0 ? S.DashAppsSystemOther : r.Name,
                S.DashByteSize(r.BytesIn), S.DashByteSize(r.BytesOut), S.DashByteSize(r.Total),
                total > 0 ? (double)r.Total / total : 0d);
        // The note text may have changed length, so its position is recomputed after the selector.
        _appsNote.Left = _appsRange.Right + Dp(12);
    }

    private async Task LoadUsageAsync(int? days)
    {
        try
        {
            // Works in local calendar days, including today. With 7 days and today being the 10th,
            // since is the 4th, seven days in all. The All range starts at DateOnly.MinValue.
            var today = DateOnly.FromDateTime(DateTime.Now);
            var since = days.HasValue ? today.AddDays(-(days.Value - 1)) : DateOnly.MinValue;
            _usageAll = await _db.GetUsageAsync(since, today);
            // Month-to-date usage is queried separately and ignores both the range and the network
            // filter.
            var monthStart = new DateOnly(today.Year, today.Month, 1);
            var monthRows = await _db.GetUsageAsync(monthStart, today);
            _monthUsedGB = monthRows.Sum(r => r.Total) / GB;
        }
        catch
        {
            // On failure both usage figures are cleared, so the tab and the summary show no usage.
            _usageAll = new();
            _monthUsedGB = 0;
        }
    }

    private void BindUsage()
    {
        if (_usageGrid is null) return;
        // Each row's bytes become decimal GB. The summary then compares month-to-date usage with
        // the quota read from the live store copy.
        var rows = _usageData.Select(u => new UsageRow
        {
            Tarih = u.Date.ToDateTime(TimeOnly.MinValue),
            Ag = u.Network,
            Indirme = u.BytesIn / GB,
            Yukleme = u.BytesOut / GB,
            Toplam = u.Total / GB
        }).ToList();
        _usageGrid.DataSource = rows;
        var contracted = (_store?.GetCopy() ?? _settings).MonthlyDataQuotaGB; // anlik kopya
        _usageSummary.Text = S.DashMonthSummary(_monthUsedGB, contracted);
        // Kolon minimumlari baslik + icerik genisligine gore.
        var pad = Dp(34); var cap = Dp(280);
        var lim = Math.Min(_usageGrid.Rows.Count, 200);
        foreach (DataGridViewColumn c in _usageGrid.Columns)
        {
            var w = TextRenderer.MeasureText(c.HeaderText, Theme.BodyBold).Width;
            for (var r = 0; r < lim; r++)
            {
                var txt = _usageGrid.Rows[r].Cells[c.Index].FormattedValue?.ToString();
                if (!string.IsNullOrEmpty(txt)) w = Math.Max(w, TextRenderer.MeasureText(txt, Theme.Body).Width);
            }
            c.MinimumWidth = Math.Clamp(w + pad, Dp(56), cap);
        }
    }

    // Günlük indirme/yükleme tüketimi yan yana çubuklar olarak çizilir.
    private void ReplotUsage(ScottPlot.Plot plot)
    {
        _chartTitle.Text = S.DashUsageChartTitle;
        plot.YLabel("GB");
        // Days are grouped across networks, so with no filter each bar is that day's total over
        // all networks.
        var daily = _usageData
            .GroupBy(u => u.Date)
            .Select(g => (Date: g.Key, Down: g.Sum(x => x.BytesIn) / GB, Up: g.Sum(x => x.BytesOut) / GB))
            .OrderBy(x => x.Date)
            .ToList();
        // With no usage, a note is placed in the middle of the last seven days on a 0–10 GB scale.
        if (daily.Count == 0)
        {
            var ann = plot.Add.Annotation(S.DashNoUsage, ScottPlot.Alignment.MiddleCenter);
            ann.LabelFontColor = Sp(Theme.TextMuted);
            ann.LabelBackgroundColor = ScottPlot.Colors.Transparent;
            ann.LabelBorderColor = ScottPlot.Colors.Transparent;
            ann.LabelShadowColor = ScottPlot.Colors.Transparent;
            var now = DateTime.Now.ToOADate();
            plot.Axes.SetLimits(now - 7, now, 0, 10);
            plot.HideLegend();
            _plot.Refresh();
            return;
        }
        // Each day's download bar is centered 0.2 day before midnight and its upload bar 0.2
        // after, each 0.38 wide. That leaves a 0.02-day gap between the pair.
        var downBars = daily.Select(d => new ScottPlot.Bar { Position = OADate(d.Date) - 0.2, Value = d.Down, Size = 0.38, FillColor = Sp(Theme.Download) });
        var upBars = daily.Select(d => new ScottPlot.Bar { Position = OADate(d.Date) + 0.2, Value = d.Up, Size = 0.38, FillColor = Sp(Theme.Upload) });
        plot.Add.Bars(downBars.ToList()).LegendText = S.DashDownload;
        plot.Add.Bars(upBars.ToList()).LegendText = S.DashUpload;
        // The Y top is 15% above the largest bar, with a floor of 0.01 GB so days of tiny usage
        // still get a nonzero scale. X adds one day on either side.
        var top = Math.Max(0.01, daily.Max(d => Math.Max(d.Down, d.Up)));
        plot.Axes.AutoScale();
        plot.Axes.SetLimitsY(0, top * 1.15);
        plot.Axes.SetLimitsX(OADate(daily[0].Date) - 1, OADate(daily[^1].Date) + 1);
        _legendPanel = plot.ShowLegend(ScottPlot.Edge.Right);
        _plot.Refresh();
    }

    /// <summary>
    /// Local midnight of the day in OADate units, the same X scale PlotX uses.
    /// </summary>
    private static double OADate(DateOnly d) => d.ToDateTime(TimeOnly.MinValue).ToOADate();

    /// <summary>
    /// Test time as a local OADate, matching the date axis and the outage bands.
    /// </summary>
    private static double PlotX(SpeedTestResult r) => ToLocal(r.Timestamp).ToOADate();

    // ---- Testler sekmesi eylemleri ----

    private async Task DeleteSelectedAsync()
    {
        try
        {
            // Collects the source results of the selected rows, skipping any row not bound to a
            // HistoryRow.
            var sel = _grid.SelectedRows.Cast<DataGridViewRow>()
                .Select(r => (r.DataBoundItem as HistoryRow)?.Src)
                .Where(r => r is not null)
                .Select(r => r!)
                .ToList();
            if (sel.Count == 0)
            {
                MessageBox.Show(this, S.DashSelectRows, S.DashWarnTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this, S.DashConfirmDelete(sel.Count), S.DashConfirmTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Deletes one id at a time and refreshes only after all of them succeed. If one
            // throws, earlier deletions remain and the error box appears without a refresh.
            foreach (var r in sel) await _db.DeleteByIdAsync(r.Id);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, S.DashDeleteFailed(ex.Message), S.DashErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task DeleteAllAsync()
    {
        try
        {
            // The default button is No, so pressing Enter does not clear the history.
            if (MessageBox.Show(this, S.DashConfirmClearAll, S.DashCautionTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            await _db.DeleteAllAsync();
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, S.DashClearFailed(ex.Message), S.DashErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Son altı ay için aylık rapor menüsü; ayın ilk günlerinde önceki ay işaretli gelir.</summary>
    private void ShowReportMenu()
    {
        var now = DateTime.Now;
        // During the first six days of a month the previous month is checked; from the 7th on, the
        // current one. On the 3rd, the previous month is preselected.
        var pick = now.Day < 7 ? new DateTime(now.Year, now.Month, 1).AddMonths(-1) : new DateTime(now.Year, now.Month, 1);
        var menu = new ContextMenuStrip();
        menu.Renderer = Theme.MenuRenderer();
        menu.BackColor = Theme.Surface;
        menu.ForeColor = Theme.Text;
        menu.Font = Theme.Body;
        for (var i = 0; i < 6; i++)
        {
            // Offers the current month and the five before it, each as the first day of its month.
            // m is a fresh variable each iteration, so every click handler keeps its own month.
            var m = new DateTime(now.Year, now.Month, 1).AddMonths(-i);
            var item = new ToolStripMenuItem(S.DashReportMonth(m)) { Checked = m == pick };
            item.Click += async (_, _) => await CreateReportAsync(m.Year, m.Month);
            menu.Items.Add(item);
        }
        // Disposal is deferred with BeginInvoke so the menu is not disposed inside its own Closed
        // event.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        menu.Show(_btnReport, new Point(0, _btnReport.Height));
    }

    private async Task CreateReportAsync(int year, int month)
    {
        // A report needs a contracted download speed. Without one, the user can jump to settings
        // instead.
        if ((_store?.GetCopy() ?? _settings).ContractedDownloadMbps <= 0) // anlik kopya
        {
            if (MessageBox.Show(this, S.DashReportNoContract, S.DashReport, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                SettingsRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        try
        {
            using var dlg = new SaveFileDialog
            {
                Title = S.DashReportSaveTitle,
                Filter = S.DashReportSaveFilter,
                DefaultExt = "pdf",
                FileName = S.DashReportFileName(year, month),
                OverwritePrompt = true
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            var path = dlg.FileName;
            _btnReport.Enabled = false;
            try
            {
                // Generation uses the live settings copy and the current network filter. The
                // service returns the path it actually wrote, which may differ from the chosen
                // one. The button is re-enabled in finally even when generation fails.
                path = await Services.IspReportService.CreateMonthlyPdfAsync(_db, _store?.GetCopy() ?? _settings, year, month, path, _netFilter); // anlik kopya
            }
            finally { _btnReport.Enabled = true; }
            // Rapor PDF olarak yazılamadıysa bilgi verilir.
            if (!string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, S.SecReportNotPdf, S.DashReport, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this, S.DashReportOpenQ, S.DashReport, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (InvalidOperationException inv)
        {
            // An InvalidOperationException is shown as information with its own message, separate
            // from the generic failure text.
            MessageBox.Show(this, inv.Message, S.DashReport, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, S.DashReportFailed(ex.Message), S.DashErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task ExportCsvAsync()
    {
        try
        {
            using var dlg = new SaveFileDialog
            {
                Title = S.DashCsvTitle,
                Filter = S.DashCsvFilter,
                FileName = $"NetworkSpeedMonitor_{DateTime.Now:yyyyMMdd}.csv",
                DefaultExt = "csv",
                OverwritePrompt = true
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // Exports _view, exactly the rows currently filtered and sorted on screen. The header
            // is three localized parts joined by semicolons. Error text is filled only for failed
            // tests; grade and diagnosis only for successful ones.
            var csv = CsvExporter.BuildCsv(S.DashCsvHeader + ";" + S.DashCsvExtraHeader + ";" + S.DashCsvBackend, _view.Select(r =>
            {
                return new CsvRow(r.Tarih, r.Src.NetworkName, r.Src.ConnectionType, r.Src.AdapterName, r.Indirme, r.Yukleme, r.Ping, r.Jitter, r.Kayip, r.Iss, r.Sunucu, r.Konum, r.Tur, r.Durum,
                    r.Src.IsSuccess ? "" : ErrText(r.Src), r.Src.IsSuccess ? (r.Src.BufferbloatGrade ?? "") : "", r.Src.IsSuccess ? S.DiagShort(r.Src.Diagnosis) : "", r.Src.Backend ?? "");
            }), (_store?.GetCopy() ?? _settings).ExcludeNetworkNamesFromExports); // disari aktarimda anlik kopya
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            await File.WriteAllTextAsync(dlg.FileName, csv, new UTF8Encoding(true));
            MessageBox.Show(this, S.DashCsvDone(_view.Count), S.DashCsvTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, S.DashCsvFailed(ex.Message), S.DashErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async void OnFormKeyDown(object? sender, KeyEventArgs e)
    {
        // An async void handler has no caller to observe exceptions, so every branch is wrapped
        // and any error is shown in a warning box.
        try
        {
            if (e.KeyCode == Keys.F5) { e.Handled = true; await RefreshAsync(); }
            else if (e.Control && e.KeyCode == Keys.E) { e.Handled = true; await ExportCsvAsync(); }
            else if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, S.DashErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
