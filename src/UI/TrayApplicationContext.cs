/*
 * Runs the app's tray presence: a notify icon with a themed context menu, a taskbar indicator
 * host, periodic update checks, a global hotkey, and the history, settings, wizard and about
 * windows. Events from the scheduler, the update checker, the options monitor and the runner can
 * arrive off the UI thread, so they reach menu items through RunOnUi or BeginInvoke on a hidden
 * control. UpdateStatusItem is the hub that refreshes the header card, the tooltip and the tray
 * icon from scheduler state. UpdateIcon chooses the icon and, when the status kind changes, has
 * RefreshMenuIcons redraw every glyph bitmap registered through AddIcon. Menu texts are re-read
 * from _staticTexts when the language changes, and Dispose detaches from the long-lived services
 * and frees timers, forms and bitmaps.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;
using NetworkSpeedMonitor.UI.Taskbar;

namespace NetworkSpeedMonitor.UI;

/// <summary>
/// An ApplicationContext keeps the message loop running without a main form; the loop ends only
/// when ExitApp calls Application.Exit.
/// </summary>
public sealed class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _trayIcon;
    /// <summary>
    /// Supplies the tray icon for each state, with or without the update dot, and raises
    /// ThemeChanged when its icon set must be rebuilt.
    /// </summary>
    private readonly TrayIcons _icons = new();
    /// <summary>
    /// Advances _animFrame through four frames while a test runs; only UpdateIcon turns it on or
    /// off, following whether the scheduler is in the Running state.
    /// </summary>
    private readonly System.Windows.Forms.Timer _animTimer = new() { Interval = 220 };
    private readonly System.Windows.Forms.Timer _headerTimer = new() { Interval = 1000 };   // canlı hız — sadece menü açıkken çalışır
    /// <summary>
    /// These bitmaps are disposed and replaced each time the adapter submenu is rebuilt, and again
    /// in Dispose.
    /// </summary>
    private readonly List<Bitmap> _adapterBitmaps = new();                                      // 'Ağ Kartı' alt menüsünün ikon bitmap'leri
    /// <summary>
    /// The first tick fires 15 seconds after start; OnUpdateTick then raises Interval to 30 minutes
    /// for every later tick.
    /// </summary>
    private readonly System.Windows.Forms.Timer _updateTimer = new() { Interval = 15_000 };
    /// <summary>
    /// Lets OnUpdateTick pass the startup minimum interval on the first check only.
    /// </summary>
    private bool _firstUpdateTick = true;
    /// <summary>
    /// Glyph and colour are getters rather than values, so RefreshMenuIcons can redraw each icon
    /// with the current theme and the current pause state.
    /// </summary>
    private readonly List<(ToolStripItem Item, Func<string> Glyph, Func<Color> Color)> _iconSpecs = new();
    /// <summary>
    /// Holds the bitmaps now assigned to the items in _iconSpecs, so they can be disposed once
    /// replacements are in place.
    /// </summary>
    private readonly List<Bitmap> _menuBitmaps = new();
    /// <summary>
    /// Pairs each menu item with a getter for its text; OnLanguageChanged reapplies all of them,
    /// and BuildContextMenu clears the list before filling it.
    /// </summary>
    private readonly List<(ToolStripItem Item, Func<string> Text)> _staticTexts = new();

    private readonly SpeedTestSchedulerService _scheduler;
    private readonly DatabaseService _db;
    private readonly IOptionsMonitor<MonitorSettings> _monitor;
    private readonly UserSettingsStore _store;
    private readonly CliLocator _locator;
    private readonly SpeedTestRunner _runner;
    private readonly ILogger<TrayApplicationContext> _logger;
    private readonly Control _invokeTarget; // BeginInvoke ile UI iş parçacığına dönüş için

    private int _animFrame;
    /// <summary>
    /// The icon state last applied; null makes the next UpdateIcon call reapply the icon even if
    /// the computed state is unchanged.
    /// </summary>
    private TrayIconState? _currentIcon;
    private SettingsForm? _settingsForm;
    /// <summary>
    /// Re-entry guard for the modal wizard, which runs a nested message loop during which the menu
    /// can still be clicked.
    /// </summary>
    private bool _wizardOpen;
    private ToolStripMenuItem? _runItem;
    private MenuHeaderItem? _header;
    private ContextMenuStrip? _menu;
    private ToolStripMenuItem? _pauseItem;
    private readonly IThroughputSource _throughput;
    private readonly ILatencySource _latency;
    private readonly TaskbarDisplayHost _taskbarHost;
    /// <summary>
    /// These stay null until BuildTaskbarMenu runs; UpdateTaskbarMenu returns early while the mode
    /// items are missing.
    /// </summary>
    private ToolStripMenuItem? _tbMenuItem, _tbEmbeddedItem, _tbFloatingItem, _tbOffItem, _tbFallbackInfo;
    private ToolStripMenuItem? _tbPingItem, _tbSparkItem, _tbUnitMenu, _tbAdapterMenu;
    private readonly UpdateChecker _updates;
    /// <summary>
    /// Subscription returned by the options monitor's OnChange; disposing it in Dispose stops
    /// further callbacks.
    /// </summary>
    private readonly IDisposable? _optionsSub;
    /// <summary>
    /// The update tick handler is async void, so a later tick can fire while a check is still
    /// awaiting; this flag makes that tick return.
    /// </summary>
    private bool _updateCheckRunning;
    private ToolStripMenuItem? _updateItem;
    private bool _updateDialogOpen;
    /// <summary>
    /// Decides whether a click on the balloon currently shown opens the update dialog.
    /// </summary>
    private bool _balloonOpensUpdate;
    private bool _mandatoryShown;       // zorunlu güncelleme penceresini bu oturumda bir kez göster
    private string? _toastedVersion;     // aynı sürüm için bildirim balonunu bir kez göster
    /// <summary>
    /// Whether the current tray icon carries the update dot; UpdateIcon compares it with the
    /// pending-update state to decide whether to swap icons.
    /// </summary>
    private bool _iconDot;
    private AboutForm? _aboutForm;
    /// <summary>
    /// Read by OnLanguageChanged to pick the run item's text, since that item is not in
    /// _staticTexts.
    /// </summary>
    private bool _testRunning;
    private HistoryForm? _historyForm;
    /// <summary>
    /// The scheduler and update handlers are stored as fields so Dispose can unsubscribe the same
    /// delegate instances it subscribed.
    /// </summary>
    private readonly Action _onSchedulerStatus;
    private readonly Action _onUpdatesPending;
    private GlobalHotkey? _hotkey;
    /// <summary>
    /// Holds the normalized combo last applied, so ApplyHotkey re-registers only when the wanted
    /// combo differs.
    /// </summary>
    private string? _hotkeyApplied; // null = kayıtlı değil
    private int _menuIconSize;      // mevcut ekran DPI'sine göre ölçeklenmiş ikon boyutu
    private bool _lastPaused;       // duraklatma geçişinde menü ikonları yeniden çizilir

    /// <summary>
    /// Reads CurrentValue on every access, so each use sees the latest options; UpdateIcon copies
    /// it into a local so one pass works on a single snapshot.
    /// </summary>
    private MonitorSettings _settings => _monitor.CurrentValue;

    /// <summary>
    /// Order matters here: the invoke target comes first so RunOnUi works, theme and language are
    /// set before the menu is built so items start with the right texts and colours, and the
    /// taskbar host is created after the scheduler subscription.
    /// </summary>
    public TrayApplicationContext(SpeedTestSchedulerService scheduler, DatabaseService db,
        IOptionsMonitor<MonitorSettings> options, UserSettingsStore store, CliLocator locator,
        SpeedTestRunner runner, IThroughputSource throughput, IWifiInfoProvider wifi, ILatencySource latency,
        UpdateChecker updates, ILogger<TrayApplicationContext> logger)
    {
        _updates = updates;
        _scheduler = scheduler;
        _db = db;
        _monitor = options;
        _store = store;
        _locator = locator;
        _runner = runner;
        _logger = logger;
        _throughput = throughput;
        _latency = latency;

        // Arka plan iş parçacıklarının UI'ye dönebilmesi için gizli denetim; tutamağı burada zorla oluşturulur.
        _invokeTarget = new Control();
        // Without a created handle, RunOnUi and the scheduler callback would drop every action,
        // since both check IsHandleCreated before invoking.
        _invokeTarget.CreateControl();
        _ = _invokeTarget.Handle;

        // Applied before BuildContextMenu runs, so the first menu is built with the configured
        // theme and language.
        Theme.SetMode(_settings.Theme);
        Theme.Changed += OnThemeChanged;
        S.SetLanguage(_settings.Language);
        S.Changed += OnLanguageChanged;
        _runner.UnsignedCliWarning += OnUnsignedCliWarning;

        // Harici ayar değişikliği: dili, temayı ve kısayolu yenile.
        _optionsSub = _monitor.OnChange(s =>
        {
            // The change callback may run on any thread, so the refresh is marshalled; ApplyHotkey
            // re-registers only if the normalized combo actually changed.
            RunOnUi(() => { S.SetLanguage(s.Language); Theme.SetMode(s.Theme); ApplyHotkey(); });
        });

        // BuildContextMenu runs inside this initializer and sets _menu, _header, _runItem,
        // _pauseItem and the taskbar items that later code relies on.
        _trayIcon = new NotifyIcon
        {
            Icon = _icons.Get(TrayIconState.Idle),
            Text = "Network Speed Monitor",
            Visible = true,
            ContextMenuStrip = BuildContextMenu()
        };

        _trayIcon.MouseClick += (_, e) =>
        {
            // Sol tık: geçmiş penceresi. Menüyü sağ tık açar.
            if (e.Button == MouseButtons.Left) ShowHistoryWindow();
        };

        _animTimer.Tick += (_, _) =>
        {
            // The frame wraps through 0 to 3; from frame 3, (3 + 1) % 4 gives 0 and the animation
            // returns to the first Testing icon.
            _animFrame = (_animFrame + 1) % 4;
            UpdateIcon();
        };

        // Tray ikon teması değişince ikonu yeniden kur.
        _icons.ThemeChanged += () => RunOnUi(() =>
        {
            _currentIcon = null; // UpdateIcon'un erken dönmesini engelle
            UpdateIcon();
        });

        // Runs on the scheduler's thread; the disposed and handle checks keep BeginInvoke from
        // being called on a control that shutdown has already destroyed.
        _onSchedulerStatus = () =>
        {
            try
            {
                if (!_invokeTarget.IsDisposed && _invokeTarget.IsHandleCreated)
                {
                    // One UI callback refreshes both the tray header or tooltip and the taskbar
                    // panel, so the two stay in step.
                    _invokeTarget.BeginInvoke(new Action(() => { UpdateStatusItem(); PushFlyoutStatus(); }));
                }
            }
            catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
            {
                // kapatılırken sessiz geç — bilinen kapanış yarışı
            }
        };
        // Subscribed before _taskbarHost exists, so an early status event can reach
        // PushFlyoutStatus while the host is still null; its null-conditional call covers that.
        _scheduler.StatusChanged += _onSchedulerStatus;
        // Fills the header and icon at once instead of leaving the menu on its starting text until
        // the first scheduler event.
        UpdateStatusItem();

        // Görev çubuğu göstergesi (Gömülü / Kayan / Kapalı)
        _taskbarHost = new TaskbarDisplayHost(throughput, wifi, _monitor, _logger, latency);
        _taskbarHost.Clicked += (_, _) => ShowHistoryWindow();
        _taskbarHost.MenuRequested += (_, p) => ShowMenuAt(p);
        _taskbarHost.FellBack += (_, _) =>
            ShowBalloon(S.TbFallbackTitle, S.TbFallbackBody, ToolTipIcon.Warning);
        _taskbarHost.ModeChanged += (_, _) => UpdateTaskbarMenu();
        // RunItem_Click disables _runItem for the whole test, so a request during a running test
        // is ignored here.
        _taskbarHost.RunTestRequested += (s, e) => { if (_runItem is { Enabled: true }) RunItem_Click(s, e); };
        _taskbarHost.SettingsRequested += (_, _) => ShowSettings();
        PushFlyoutStatus(); // ilk durumu panele ver
        try
        {
            // A failed Start is only logged; the app keeps running without the indicator.
            _taskbarHost.Start();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Görev çubuğu göstergesi başlatılamadı");
        }
        // Synced after Start because the fallback notice depends on the host's ActiveMode.
        UpdateTaskbarMenu();

        // Pending can change off the UI thread, so the refresh is marshalled.
        _onUpdatesPending = () => RunOnUi(RefreshUpdateUi);
        _updates.PendingChanged += _onUpdatesPending;
        _updateTimer.Tick += OnUpdateTick;
        _updateTimer.Start();
        // The flag is read at click time; ShowBalloon sets it for each balloon, so only a balloon
        // raised with opensUpdate opens the dialog.
        _trayIcon.BalloonTipClicked += (_, _) => { if (_balloonOpensUpdate) ShowUpdateDialog(); };

        try
        {
            // If the constructor throws, _hotkey stays null and every later ApplyHotkey call
            // returns immediately.
            _hotkey = new GlobalHotkey();
            _hotkey.Triggered += () =>
            {
                // The same Enabled guard as the other run triggers, so the hotkey cannot start a
                // second test while one is running.
                if (_runItem is { Enabled: true }) RunItem_Click(null, EventArgs.Empty);
            };
            ApplyHotkey();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Genel kısayol başlatılamadı");
        }
    }

    /// <summary>
    /// Timer handler for update checks. The first tick switches to a 30-minute interval and passes
    /// StartupMinInterval, later ticks pass CheckInterval. A null result ends the tick quietly. A
    /// found version logs an alert and shows a balloon once per version text, and a mandatory
    /// update opens the dialog at most once per session.
    /// </summary>
    private async void OnUpdateTick(object? sender, EventArgs e)
    {
        // Captured before the flag is cleared so this tick still knows it was the first one.
        var wasFirst = _firstUpdateTick;
        if (wasFirst)
        {
            _firstUpdateTick = false;
            _updateTimer.Interval = 30 * 60 * 1000; // ilk denetimden sonra 30 dakikada bir
        }
        if (_updateCheckRunning) return;
        _updateCheckRunning = true;
        try
        {
            var found = await _updates.CheckIfDueAsync(_settings.UpdateCheckEnabled,
                wasFirst ? UpdateLogic.StartupMinInterval : UpdateLogic.CheckInterval);
            if (found is null) return;
            // A later check that finds the same version text skips the alert and balloon; a
            // different version text resets and shows them again.
            if (_toastedVersion != found.VersionText)
            {
                _toastedVersion = found.VersionText;
                LogAlert(AlertKind.Update, S.UpdToastTitle, S.UpdToastBody(found.VersionText));
                ShowBalloon(S.UpdToastTitle, S.UpdToastBody(found.VersionText), ToolTipIcon.Info, opensUpdate: true);
            }
            if (found.IsMandatory && !_mandatoryShown) { _mandatoryShown = true; ShowUpdateDialog(); }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Güncelleme denetimi hatası");
        }
        finally
        {
            // Cleared in finally, so an exception or the early return on a null result never
            // blocks later checks.
            _updateCheckRunning = false;
        }
    }

    /// <summary>
    /// Shows the update item only while an update is pending and updates its text; UpdateIcon then
    /// adds or removes the tray dot.
    /// </summary>
    private void RefreshUpdateUi()
    {
        var pending = _updates.Pending;
        if (_updateItem is not null)
        {
            _updateItem.Visible = pending is not null;
            if (pending is not null) _updateItem.Text = S.TrayUpdate(pending.VersionText);
        }
        UpdateIcon();
    }

    private void ShowUpdateDialog()
    {
        if (_updateDialogOpen) return;
        // Prefers the pending update and falls back to the available one; with neither there is
        // nothing to show.
        var info = _updates.Pending ?? _updates.Available;
        if (info is null) return;
        // Set before showing and cleared in finally, so a balloon click or menu click while the
        // dialog is up returns at the guard above.
        _updateDialogOpen = true;
        try
        {
            UpdateDialog.ShowAndApply(null, _updates, info);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Güncelleme penceresi açılamadı");
        }
        finally
        {
            _updateDialogOpen = false;
        }
    }

    // Menüdeki "Hakkında": açık pencere yeniden kullanılır, kapanınca elden çıkarılır.
    private void ShowAbout()
    {
        try
        {
            // The FormClosed handler disposes the form and clears the field, so the next call
            // after closing builds a new window.
            if (_aboutForm is { IsDisposed: false })
            {
                _aboutForm.Activate();
                return;
            }
            _aboutForm = new AboutForm(_updates);
            _aboutForm.FormClosed += (_, _) => { _aboutForm?.Dispose(); _aboutForm = null; };
            _aboutForm.Show();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Hakkında penceresi açılamadı");
        }
    }

    /// <summary>Genel kısayolu ayarlarla uyumlu hâle getirir (ayar değiştiyse yeniden kaydeder).</summary>
    private void ApplyHotkey()
    {
        if (_hotkey is null) return;
        // A disabled hotkey maps to null, which the comparison below treats as the unregistered
        // state.
        string? want = _settings.GlobalHotkeyEnabled ? HotkeyParser.Normalize(_settings.GlobalHotkey) : null;
        if (want == _hotkeyApplied) return;
        // Recorded before Register, so a combo that failed to register is not tried again until
        // the settings produce a different combo.
        _hotkeyApplied = want;
        if (want is null)
        {
            _hotkey.Unregister();
            return;
        }
        if (!_hotkey.Register(want))
        {
            _logger.LogWarning("Genel kısayol kaydedilemedi (başka uygulama kullanıyor olabilir): {Combo}", want);
            ShowBalloon(S.TrayHotkeyTitle, S.TrayHotkeyBusy, ToolTipIcon.Warning);
        }
    }

    /// <summary>Görev çubuğu gösterge alt menüsü (Gömülü / Kayan / Kapalı).</summary>
    private ToolStripMenuItem BuildTaskbarMenu()
    {
        _tbEmbeddedItem = new ToolStripMenuItem(S.TbModeEmbedded);
        _tbFloatingItem = new ToolStripMenuItem(S.TbModeFloating);
        _tbOffItem = new ToolStripMenuItem(S.TbModeOff);
        // Disabled and hidden at first; only UpdateTaskbarMenu makes it visible.
        _tbFallbackInfo = new ToolStripMenuItem(S.TbFallbackActive) { Enabled = false, Visible = false };
        _tbEmbeddedItem.Click += (_, _) => SetTaskbarMode("Embedded");
        _tbFloatingItem.Click += (_, _) => SetTaskbarMode("Floating");
        _tbOffItem.Click += (_, _) => SetTaskbarMode("Off");
        // CheckOnClick is off because the check marks are set from stored settings by
        // UpdateTaskbarMenu after each toggle.
        _tbPingItem = new ToolStripMenuItem(S.TbMenuShowPing) { CheckOnClick = false };
        _tbSparkItem = new ToolStripMenuItem(S.TbMenuSparkline) { CheckOnClick = false };
        _tbPingItem.Click += (_, _) => ToggleTaskbarPing();
        _tbSparkItem.Click += (_, _) => ToggleTaskbarSparkline();
        _tbMenuItem = new ToolStripMenuItem(S.TbMenu);
        // Must run before AddRange, because it assigns _tbUnitMenu and _tbAdapterMenu, which the
        // array uses with null-forgiving operators.
        BuildUnitAndAdapterMenus();
        _tbMenuItem.DropDownItems.AddRange(new ToolStripItem[] { _tbEmbeddedItem, _tbFloatingItem, _tbOffItem, new ToolStripSeparator(), _tbPingItem, _tbSparkItem, _tbUnitMenu!, _tbAdapterMenu!, _tbFallbackInfo });
        Theme.ApplyMenuChrome(_tbMenuItem.DropDown);
        // Refreshing the checks on each opening picks up settings changed elsewhere, such as in
        // the settings window.
        _tbMenuItem.DropDownOpening += (_, _) => UpdateTaskbarMenu();
        // These entries are added after BuildContextMenu has cleared _staticTexts, because
        // BuildContextMenu calls this method only after the clear.
        _staticTexts.Add((_tbMenuItem, () => S.TbMenu));
        _staticTexts.Add((_tbEmbeddedItem, () => S.TbModeEmbedded));
        _staticTexts.Add((_tbFloatingItem, () => S.TbModeFloating));
        _staticTexts.Add((_tbOffItem, () => S.TbModeOff));
        _staticTexts.Add((_tbFallbackInfo, () => S.TbFallbackActive));
        _staticTexts.Add((_tbPingItem, () => S.TbMenuShowPing));
        _staticTexts.Add((_tbSparkItem, () => S.TbMenuSparkline));

        // Segoe MDL2 Assets kod noktaları (çizim anında temaya göre renklendirilir).
        AddIcon(_tbEmbeddedItem, () => "\uE7F4", () => Theme.Text);
        AddIcon(_tbFloatingItem, () => "\uE8A7", () => Theme.Text);
        AddIcon(_tbOffItem, () => "\uE711", () => Theme.Text);
        AddIcon(_tbPingItem, () => "\uE916", () => Theme.Text); // Stopwatch
        AddIcon(_tbSparkItem, () => "\uE9D9", () => Theme.Text);
        AddIcon(_tbUnitMenu!, () => "\uEC4A", () => Theme.Text);
        AddIcon(_tbAdapterMenu!, () => "\uE839", () => Theme.Text);
        AddIcon(_tbFallbackInfo, () => "\uE7BA", () => Theme.Warning); // Warning
        return _tbMenuItem;
    }

    // Hız birimi + izlenen ağ kartı alt menüleri.
    private void BuildUnitAndAdapterMenus()
    {
        _tbUnitMenu = new ToolStripMenuItem(S.TbMenuUnit);
        // One item per speed mode; the mode string goes into Tag, which UpdateUnitChecks compares
        // against and the text getters below read back.
        foreach (var mode in SpeedFormatter.Modes)
        {
            var item = new ToolStripMenuItem(S.TbUnitLabel(mode)) { Tag = mode };
            item.Click += (_, _) => SetSpeedUnit(mode);
            _tbUnitMenu.DropDownItems.Add(item);
        }

        _tbAdapterMenu = new ToolStripMenuItem(S.TbMenuAdapter);
        // A disabled placeholder gives the submenu an item so it can open; RebuildAdapterMenu
        // replaces it on every DropDownOpening.
        _tbAdapterMenu.DropDownItems.Add(new ToolStripMenuItem("…") { Enabled = false });
        Theme.ApplyMenuChrome(_tbUnitMenu.DropDown);
        Theme.ApplyMenuChrome(_tbAdapterMenu.DropDown);
        _tbAdapterMenu.DropDownOpening += (_, _) => RebuildAdapterMenu();

        _staticTexts.Add((_tbUnitMenu, () => S.TbMenuUnit));
        _staticTexts.Add((_tbAdapterMenu, () => S.TbMenuAdapter));
        // Each mode is copied into a local inside the loop, so each text getter keeps its own
        // item's mode.
        foreach (var item in _tbUnitMenu.DropDownItems.OfType<ToolStripMenuItem>())
        {
            var mode = (string)item.Tag!;
            _staticTexts.Add((item, () => S.TbUnitLabel(mode)));
        }
    }

    /// <summary>
    /// Checks the item whose Tag equals the normalized setting with an ordinal comparison; if no
    /// Tag matches, every item ends up unchecked.
    /// </summary>
    private void UpdateUnitChecks()
    {
        if (_tbUnitMenu is null) return;
        var current = SpeedFormatter.Normalize(_settings.SpeedUnit);
        foreach (var item in _tbUnitMenu.DropDownItems.OfType<ToolStripMenuItem>())
            item.Checked = string.Equals((string)item.Tag!, current, StringComparison.Ordinal);
    }

    /// <summary>
    /// Even when saving fails, the checks are recomputed from _settings rather than from mode, so
    /// the menu shows whatever the options monitor currently holds.
    /// </summary>
    private void SetSpeedUnit(string mode)
    {
        try
        {
            _store.Update(s => s.SpeedUnit = mode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Hız birimi kaydedilemedi");
        }
        UpdateUnitChecks();
    }

    /// <summary>
    /// Rebuilt on each opening, so adapters plugged in or removed show up; if enumeration throws,
    /// the list is empty and only the automatic entry appears.
    /// </summary>
    private void RebuildAdapterMenu()
    {
        if (_tbAdapterMenu is null) return;
        IReadOnlyList<AdapterInfo> adapters;
        try
        {
            adapters = AdapterCatalog.List();
        }
        catch
        {
            adapters = Array.Empty<AdapterInfo>();
        }

        // A null or whitespace-only stored id trims to length zero, which checks the automatic
        // entry below.
        var manual = _settings.MonitoredAdapterId?.Trim() ?? "";
        _tbAdapterMenu.DropDownItems.Clear();
        // İkon ve dolgu menünün DPI'sine göre boyutlandırılır.
        foreach (var leftover in _adapterBitmaps) leftover.Dispose();
        _adapterBitmaps.Clear();
        // _menuIconSize is zero until RefreshMenuIcons first runs, so the 16-pixel floor keeps the
        // icons from collapsing.
        var iconSize = Math.Max(16, _menuIconSize);
        var dpi = Math.Max(96, Theme.DpiOf(_menu));
        // Padding scales 4 and 7 pixels from 96 dpi; at 144 dpi that gives 6 horizontally and 10
        // vertically, because Math.Round sends 10.5 to the even value.
        var pad = new Padding((int)Math.Round(4 * dpi / 96d), (int)Math.Round(7 * dpi / 96d),
            (int)Math.Round(4 * dpi / 96d), (int)Math.Round(7 * dpi / 96d));
        // Local function sharing iconSize and pad across all rows; each bitmap it draws is tracked
        // in _adapterBitmaps for later disposal.
        void StyleIcon(ToolStripMenuItem it, string glyph)
        {
            var b = RenderGlyph(glyph, Theme.Text, iconSize);
            _adapterBitmaps.Add(b);
            it.Image = b;
            it.ImageScaling = ToolStripItemImageScaling.None;
            it.Padding = pad;
            it.ForeColor = Theme.Text;
        }

        // Checked only when no manual adapter is stored.
        var defaultItem = new ToolStripMenuItem(AdapterLabels.BuildAuto(AdapterLabels.CurrentDefault(adapters)))
        {
            Checked = manual.Length == 0
        };
        StyleIcon(defaultItem, "");
        defaultItem.Click += (_, _) => SetAdapter("");
        _tbAdapterMenu.DropDownItems.Add(defaultItem);
        _tbAdapterMenu.DropDownItems.Add(new ToolStripSeparator());
        foreach (var a in adapters)
        {
            // The id is compared with the stored value ignoring case, so a stored id that differs
            // only in letter case still marks its row.
            var id = a.Id;
            var item = new ToolStripMenuItem(AdapterLabels.Build(a))
            {
                Checked = string.Equals(manual, id, StringComparison.OrdinalIgnoreCase)
            };
            // A Kind containing "Wi" in any case, or "802", gets the first glyph; every other
            // adapter gets the second.
            StyleIcon(item, a.Kind.Contains("Wi", StringComparison.OrdinalIgnoreCase)
                            || a.Kind.Contains("802", StringComparison.Ordinal)
                ? "\uE701" /* Wifi */
                : "\uE839");
            item.Click += (_, _) => SetAdapter(id);
            _tbAdapterMenu.DropDownItems.Add(item);
        }
    }

    /// <summary>
    /// Only persists the choice; the check marks are recomputed the next time the submenu opens.
    /// </summary>
    private void SetAdapter(string id)
    {
        try
        {
            _store.Update(s => s.MonitoredAdapterId = id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "İzlenen ağ kartı kaydedilemedi");
        }
    }

    /// <summary>
    /// The mode strings written here become "embedded", "floating" and "off" after the lower-casing
    /// in UpdateTaskbarMenu.
    /// </summary>
    private void SetTaskbarMode(string mode)
    {
        try
        {
            _store.Update(s => s.TaskbarDisplayMode = mode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Görev çubuğu gösterge ayarı kaydedilemedi");
        }
        UpdateTaskbarMenu();
    }

    // Görev çubuğu göstergesinde ping gösterimini aç/kapat.
    private void ToggleTaskbarPing()
    {
        // The new value is taken from the current setting before the write, so each click flips
        // the stored state.
        var on = !_settings.ShowPingInTaskbar;
        try
        {
            _store.Update(s => s.ShowPingInTaskbar = on);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ping gösterge ayarı kaydedilemedi");
        }
        UpdateTaskbarMenu();
    }

    // Görev çubuğu göstergesinde hız sparkline'ını aç/kapat.
    private void ToggleTaskbarSparkline()
    {
        // Same flip-then-save pattern as the ping toggle, applied to the sparkline setting.
        var on = !_settings.ShowBandSparkline;
        try
        {
            _store.Update(s => s.ShowBandSparkline = on);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sparkline ayarı kaydedilemedi");
        }
        UpdateTaskbarMenu();
    }

    /// <summary>
    /// Syncs every taskbar submenu check with the stored settings and the host's actual mode.
    /// </summary>
    private void UpdateTaskbarMenu()
    {
        if (_tbEmbeddedItem is null || _tbFloatingItem is null || _tbOffItem is null || _tbFallbackInfo is null)
            return;
        // A null mode counts as embedded, and the value is trimmed and lower-cased, so " FLOATING
        // " matches "floating"; any unrecognized value also checks the embedded item.
        var mode = (_settings.TaskbarDisplayMode ?? "Embedded").Trim().ToLowerInvariant();
        _tbEmbeddedItem.Checked = mode is not ("floating" or "off");
        _tbFloatingItem.Checked = mode == "floating";
        _tbOffItem.Checked = mode == "off";
        if (_tbPingItem is not null) _tbPingItem.Checked = _settings.ShowPingInTaskbar;
        if (_tbSparkItem is not null) _tbSparkItem.Checked = _settings.ShowBandSparkline;
        UpdateUnitChecks();
        // The notice appears when embedded is requested but the host is actually running the
        // floating mode.
        _tbFallbackInfo.Visible = _tbEmbeddedItem.Checked && _taskbarHost?.ActiveMode == TaskbarDisplayKind.Floating;
    }

    /// <summary>Görev çubuğu göstergesindeki sağ tık — tray ile aynı ana menüyü verilen noktada açar.</summary>
    private void ShowMenuAt(Point screen)
    {
        try
        {
            // The main menu opens above and to the left of the given screen point; a failure is
            // logged only at debug level.
            _menu?.Show(screen, ToolStripDropDownDirection.AboveLeft);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Menü açılamadı");
        }
    }

    /// <summary>
    /// Builds the main menu, registers the texts and icon specs, builds the taskbar submenu, and
    /// hooks the opening, opened and closed events that drive icon size and the live header.
    /// </summary>
    private ContextMenuStrip BuildContextMenu()
    {
        var menu = new ContextMenuStrip
        {
            ShowImageMargin = true
        };
        // Assigned before anything else, because ApplyMenuTheme, RefreshMenuIcons and Theme.DpiOf
        // read _menu.
        _menu = menu;
        Theme.ApplyMenuChrome(menu);
        _header = new MenuHeaderItem { Live = S.TrayStarting };
        _header.Click += (_, _) => { _menu?.Close(); ShowHistoryWindow(); };

        _runItem = new ToolStripMenuItem(S.TrayRunTest);
        _runItem.Click += RunItem_Click;

        var historyItem = new ToolStripMenuItem(S.TrayShowHistory);
        historyItem.Click += (_, _) => ShowHistoryWindow();

        // Speedtest sitesini varsayılan tarayıcıda açar.
        var browserItem = new ToolStripMenuItem(S.TrayOpenSpeedtest);
        browserItem.Click += (_, _) =>
        {
            try
            {
                // Shell execute hands the address to the system's default handler; failures are
                // only logged.
                Process.Start(new ProcessStartInfo { FileName = "https://www.speedtest.net", UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Tarayıcı açılamadı");
            }
        };

        // Windows ile birlikte başlat.
        var startupItem = new ToolStripMenuItem(S.TrayStartWithWindows)
        {
            CheckOnClick = true,
            Checked = StartupHelper.IsEnabled(),
        };
        startupItem.CheckedChanged += (_, _) =>
        {
            // If enabling fails, the box is unchecked again; that raises CheckedChanged with false
            // and calls SetEnabled(false), and the Checked test then stops any further loop
            // whatever that call returns.
            if (!StartupHelper.SetEnabled(startupItem.Checked) && startupItem.Checked)
                startupItem.Checked = false; // yazılamadı → tıklama sessizce yutulmasın
        };

        _pauseItem = new ToolStripMenuItem(S.TrayPause);
        _pauseItem.Click += (_, _) =>
        {
            try
            {
                // The flip happens inside the update lambda, so it inverts whatever value is
                // stored at that moment.
                _store.Update(s => s.MonitoringPaused = !s.MonitoringPaused);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Duraklatma ayarı kaydedilemedi");
            }
            // ayar bildirimi gecikebilir; etiketi doğrudan güncelle
            UpdateStatusItem();
        };

        var settingsItem = new ToolStripMenuItem(S.TraySettings);
        settingsItem.Click += (_, _) => ShowSettings();

        var logsItem = new ToolStripMenuItem(S.TrayOpenLogs);
        logsItem.Click += (_, _) => OpenLogs();

        var wizardItem = new ToolStripMenuItem(S.TraySetupWizard);
        wizardItem.Click += (_, _) => ShowWizard();

        var aboutItem = new ToolStripMenuItem(S.TrayAbout);
        aboutItem.Click += (_, _) => ShowAbout();

        // Hidden until RefreshUpdateUi sees a pending update.
        _updateItem = new ToolStripMenuItem(S.TrayUpdate("")) { Visible = false, Font = Theme.BodyBold };
        _updateItem.Click += (_, _) => ShowUpdateDialog();

        var exitItem = new ToolStripMenuItem(S.TrayExit);
        exitItem.Click += (_, _) => ExitApp();

        // Cleared before this build's entries; BuildTaskbarMenu adds its own entries further down,
        // so they are not lost.
        _staticTexts.Clear();
        _staticTexts.Add((historyItem, () => S.TrayShowHistory));
        _staticTexts.Add((browserItem, () => S.TrayOpenSpeedtest));
        _staticTexts.Add((startupItem, () => S.TrayStartWithWindows));
        _staticTexts.Add((settingsItem, () => S.TraySettings));
        _staticTexts.Add((logsItem, () => S.TrayOpenLogs));
        _staticTexts.Add((wizardItem, () => S.TraySetupWizard));
        _staticTexts.Add((exitItem, () => S.TrayExit));
        _staticTexts.Add((aboutItem, () => S.TrayAbout));
        // The getter checks Pending when the language changes, so the version text stays current.
        _staticTexts.Add((_updateItem, () => _updates.Pending is { } pv ? S.TrayUpdate(pv.VersionText) : S.TrayUpdate("")));

        historyItem.Font = Theme.BodyBold;

        // Segoe MDL2 ikonları (renk + boyut RefreshMenuIcons'ta temaya göre yeniden çizilir).
        _iconSpecs.Clear();
        // Registration order only affects drawing order; the layout comes from the AddRange list
        // below.
        AddIcon(_runItem, () => "\uE768" /* Play */, () => Theme.Accent);
        // The glyph depends on the pause state, which is why UpdateStatusItem redraws the icons
        // when the pause flag flips.
        AddIcon(_pauseItem, () => _settings.MonitoringPaused ? "\uE768" /* Play */ : "\uE769" /* Pause */, () => Theme.Text);
        AddIcon(historyItem, () => "\uE9D2", () => Theme.Text);
        AddIcon(browserItem, () => "\uE774" /* Globe */, () => Theme.Text);
        AddIcon(settingsItem, () => "\uE713" /* Settings */, () => Theme.Text);
        AddIcon(logsItem, () => "\uE838" /* FolderOpen */, () => Theme.Text);
        AddIcon(wizardItem, () => "\uE82F", () => Theme.Text);
        AddIcon(startupItem, () => "\uE7E8" /* PowerButton */, () => Theme.Text);
        // Called here, after both lists were cleared above, so the taskbar submenu's texts and
        // icons survive.
        ToolStripMenuItem taskbarSub = BuildTaskbarMenu();
        AddIcon(taskbarSub, () => "\uE7F4", () => Theme.Text);
        AddIcon(aboutItem, () => "\uE946" /* Info */, () => Theme.Text);
        AddIcon(_updateItem, () => "\uE896" /* Download */, () => Theme.Accent);
        AddIcon(exitItem, () => "\uE8BB" /* ChromeClose */, () => Theme.Danger);

        // Üç mantıksal grup başlığı: Test / Gösterge / Uygulama.
        var groupTest = new MenuCaptionItem(S.TrayGroupTest);
        var groupDisplay = new MenuCaptionItem(S.TrayGroupDisplay);
        var groupApp = new MenuCaptionItem(S.TrayGroupApp);
        _staticTexts.Add((groupTest, () => S.TrayGroupTest));
        _staticTexts.Add((groupDisplay, () => S.TrayGroupDisplay));
        _staticTexts.Add((groupApp, () => S.TrayGroupApp));

        // The order of this array is the order of the visible menu.
        menu.Items.AddRange(new ToolStripItem[]
        {
            _header,
            _updateItem,
            groupTest,
            _runItem,
            _pauseItem,
            historyItem,
            browserItem,
            new ToolStripSeparator(),
            groupDisplay,
            taskbarSub,
            new ToolStripSeparator(),
            groupApp,
            settingsItem,
            startupItem,
            wizardItem,
            logsItem,
            aboutItem,
            new ToolStripSeparator(),
            exitItem
        });
        // Draws every registered icon for the first time and sets _menuIconSize, which the Opening
        // handler later compares against.
        ApplyMenuTheme();
        // Menü açılırken ikon boyutu ekran DPI'sine göre yeniden hesaplanır; değişmediyse dokunulmaz.
        menu.Opening += (_, _) =>
        {
            // Moving the menu to a screen with a different DPI changes the computed size, which
            // triggers a full redraw; otherwise the bitmaps are reused.
            if (CalcIconSize() != _menuIconSize) RefreshMenuIcons();
            UpdateHeaderLive();
            // Menü en az başlık kartı kadar geniş olsun
            if (_header is not null) menu.MinimumSize = new Size(_header.GetPreferredSize(Size.Empty).Width, 0);
        };
        // Canlı hız satırı yalnızca menü açıkken saniyede bir yenilenir
        _headerTimer.Tick += (_, _) => UpdateHeaderLive();
        // Opening already refreshed the line once; the timer then repeats it every second until
        // the menu closes.
        menu.Opened += (_, _) => _headerTimer.Start();
        menu.Closed += (_, _) => _headerTimer.Stop();
        return menu;
    }

    /// <summary>Başlık kartındaki canlı hız satırını (indirme · yükleme · ping) ve durum noktasını günceller.</summary>
    private void UpdateHeaderLive()
    {
        // Uses the throughput sample only if it is less than ten seconds old; otherwise the speeds
        // are passed as null, while latency is always passed.
        if (_header is null) return;
        var now = _throughput.Latest;
        var recent = now is not null && DateTime.UtcNow - now.Value.Utc < TimeSpan.FromSeconds(10);
        _header.Live = SnapAndHeaderLines.LiveLine(recent ? now!.Value.DownBytesPerSec : null, recent ? now!.Value.UpBytesPerSec : null, _settings.SpeedUnit, _latency.LatestInternetLatencyMs);
        _header.DotColor = StatusColor();
        _header.Invalidate();
    }

    /// <summary>Menüye ve alt menülere tema renklerini, yazı tipini ve çiziciyi uygular.</summary>
    private void ApplyMenuTheme()
    {
        // Each submenu's drop-down has its own renderer, font and colours, so it is themed
        // separately from the main strip.
        if (_menu is null) return;
        _menu.Renderer = Theme.MenuRenderer();
        _menu.Font = Theme.Body;
        _menu.BackColor = Theme.Surface;
        _menu.ForeColor = Theme.Text;
        foreach (ToolStripItem item in _menu.Items)
        {
            item.ForeColor = Theme.Text;
        }
        // Alt menüler de aynı şekilde temalanır
        foreach (var sub in new[] { _tbMenuItem, _tbUnitMenu, _tbAdapterMenu })
        {
            if (sub is null) continue;
            var d = sub.DropDown;
            d.Renderer = Theme.MenuRenderer();
            d.Font = Theme.Body;
            d.BackColor = Theme.Surface;
            d.ForeColor = Theme.Text;
            foreach (ToolStripItem it in d.Items) it.ForeColor = Theme.Text;
        }
        // Icon colours come from theme getters, so a theme change needs the bitmaps redrawn.
        RefreshMenuIcons();
        _menu.Invalidate();
    }

    /// <summary>Menü öğesi için ikon tanımı kaydeder; çizim RefreshMenuIcons'ta yapılır.</summary>
    private void AddIcon(ToolStripItem item, Func<string> glyph, Func<Color> color)
    {
        // Only records the spec; nothing is drawn until the next RefreshMenuIcons.
        _iconSpecs.Add((item, glyph, color));
    }

    /// <summary>Durum türü: 0 hazır, 1 yavaş, 2 hata, 3 duraklatıldı, 4 onay bekliyor, 5 test sürüyor.</summary>
    private static int StatusKind(TrayIconState? s) => s switch
    {
        null => 0,
        TrayIconState.Idle => 0,
        TrayIconState.Slow => 1,
        TrayIconState.Error => 2,
        TrayIconState.Paused => 3,
        TrayIconState.AwaitingConsent => 4,
        _ => 5 // Testing / TestingAlt / Testing3 / Testing4
    };

    /// <summary>Duruma göre başlık kartındaki durum noktasının rengi.</summary>
    private Color StatusColor() => StatusKind(_currentIcon) switch
    {
        1 => Color.FromArgb(0xF7, 0x63, 0x0C), // yavaş — turuncu
        2 => Color.FromArgb(0xE5, 0x32, 0x2D), // hata — kırmızı
        3 => Color.FromArgb(0x8A, 0x8A, 0x8A), // duraklatıldı — gri
        4 => Color.FromArgb(0xFF, 0xB9, 0x00), // onay bekliyor — sarı
        5 => Theme.Accent,                                  // test sürüyor — tema vurgu rengi
        _ => Theme.IsDark ? Color.FromArgb(0x6C, 0xCB, 0x5F) : Color.FromArgb(0x0F, 0x7B, 0x0F) // hazır — yeşil
    };

    /// <summary>Menü ikon boyutu: menünün DPI'sine göre ölçeklenir (%100 → 16 px, %150 → 24 px).</summary>
    private int CalcIconSize()
    {
        // Scales the system small-icon width by menu DPI over system DPI; with a 96 dpi system and
        // a 16-pixel small icon, a 144 dpi menu gives 16 × 144 / 96 = 24, and the result never
        // drops below 16.
        var dpi = Math.Max(96, Theme.DpiOf(_menu));
        double baseDpi;
        // A graphics context for the null window handle reads the screen's DPI, which serves as
        // the base that SmallIconSize is already scaled to.
        using (var g = Graphics.FromHwnd(IntPtr.Zero))
            baseDpi = Math.Max(96f, g.DpiX); // SmallIconSize zaten sistem DPI'sine göre ölçekli; iki kez büyütmemek için
        return Math.Max(16, (int)Math.Round(SystemInformation.SmallIconSize.Width * dpi / baseDpi));
    }

    // Menü ikonlarını mevcut boyut ve temaya göre yeniden çizer; eski bitmap'ler yenileri atandıktan sonra bırakılır.
    private void RefreshMenuIcons()
    {
        if (_menu is null) return;
        // The scale factor from the menu's DPI, never below 1.0, used for the header logo and the
        // item padding.
        var scale = Math.Max(96, Theme.DpiOf(_menu)) / 96.0;
        var size = CalcIconSize();
        // Stored before drawing, so the Opening handler's comparison sees the new size.
        _menuIconSize = size;
        _menu.ImageScalingSize = new Size(size, size);
        foreach (var sub in new[] { _tbMenuItem, _tbUnitMenu, _tbAdapterMenu })
        {
            if (sub is not null) sub.DropDown.ImageScalingSize = new Size(size, size);
        }
        // At a scale of 1.5, pad becomes 6 and padV becomes 10, since Math.Round rounds 10.5 to
        // the even value.
        var pad = (int)Math.Round(4 * scale);
        var padV = (int)Math.Round(7 * scale);
        if (_header is not null)
        {
            // The old logo is disposed only after the new one has been assigned to the header.
            var oldLogo = _header.Logo;
            _header.Logo = AppIcon.Render((int)Math.Round(24 * scale));
            oldLogo?.Dispose();
        }
        var old = _menuBitmaps.ToArray();
        _menuBitmaps.Clear();
        foreach (var (item, glyph, color) in _iconSpecs)
        {
            // Glyph and colour getters are evaluated now, so the pause state and theme at this
            // moment decide the image.
            var bmp = RenderGlyph(glyph(), color(), size);
            _menuBitmaps.Add(bmp);
            item.Image = bmp;
            item.ImageScaling = ToolStripItemImageScaling.None;
            item.Padding = new Padding(pad, padV, pad, padV);
        }
        foreach (var b in old) b.Dispose();
    }

    /// <summary>Segoe MDL2 ikon glifini verilen renk ve boyutta bitmap'e çizer.</summary>
    private static Bitmap RenderGlyph(string glyph, Color color, int size)
    {
        // The caller owns the returned bitmap; the glyph is drawn at 80 percent of the square, so
        // a 24-pixel icon uses a 19.2-pixel font.
        var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.Transparent);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using var font = new Font(Theme.Icons.FontFamily, size * 0.8f, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(color);
        // Typographic format drops GDI+'s extra side spacing so centering lands in the middle of
        // the square, and NoClip keeps glyph edges that spill past the box.
        using var fmt = new StringFormat(StringFormat.GenericTypographic)
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip
        };
        g.DrawString(glyph, font, brush, new RectangleF(0, 0, size, size), fmt);
        return bmp;
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // The theme event may be raised from any thread, so the repaint is marshalled.
        RunOnUi(ApplyMenuTheme);
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        RunOnUi(() =>
        {
            // Reapplies every registered text; the run item is set separately from _testRunning,
            // and UpdateStatusItem rebuilds the header and tooltip texts.
            foreach (var (item, text) in _staticTexts) item.Text = text();
            if (_runItem is not null) _runItem.Text = _testRunning ? S.TrayTestRunning : S.TrayRunTest;
            UpdateStatusItem();
        });
    }

    /// <summary>
    /// Runs the action inline when already on the UI thread and posts it otherwise; actions
    /// arriving before the handle exists or after disposal are dropped.
    /// </summary>
    private void RunOnUi(Action action)
    {
        try
        {
            if (_invokeTarget.IsDisposed || !_invokeTarget.IsHandleCreated) return;
            if (_invokeTarget.InvokeRequired)
                _invokeTarget.BeginInvoke(action);
            else
                action();
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
        {
            // kapatılırken sessiz geç — bilinen kapanış yarışı
        }
    }

    /// <summary>
    /// Async void click handler; the item is disabled for the whole run, which the hotkey, taskbar
    /// and history triggers all check, and finally restores it however the test ends.
    /// </summary>
    private async void RunItem_Click(object? sender, EventArgs e)
    {
        // _runItem is set by BuildContextMenu during construction, before any trigger can reach
        // this handler.
        _runItem!.Enabled = false;
        _testRunning = true;
        _runItem.Text = S.TrayTestRunning;
        try
        {
            await _scheduler.RunManualAsync();
            var last = _scheduler.LastResult;
            if (last is not null && !last.IsSuccess)
            {
                // A blank error message falls back to the generic not-completed text.
                ShowBalloon(S.TrayTestFailed,
                    string.IsNullOrWhiteSpace(last.ErrorMessage) ? S.TrayTestNotCompleted : last.ErrorMessage,
                    ToolTipIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Manuel test hatası");
            ShowBalloon(S.TrayTestFailed, S.TrayTestUnexpected, ToolTipIcon.Warning);
        }
        finally
        {
            _testRunning = false;
            _runItem.Enabled = true;
            _runItem.Text = S.TrayRunTest;
            UpdateStatusItem();
        }
    }

    private void OnUnsignedCliWarning(object? sender, EventArgs e)
    {
        // İmzasız CLI uyarısı: uyarı kaydına yaz ve balon göster.
        RunOnUi(() =>
        {
            LogAlert(AlertKind.CliUntrusted, S.SecUnsignedTitle, S.SecUnsignedBody);
            ShowBalloon(S.SecUnsignedTitle, S.SecUnsignedBody, ToolTipIcon.Warning);
        });
    }

    /// <summary>Uyarıyı arka planda veritabanına kaydeder; hatalar yutulur.</summary>
    private void LogAlert(AlertKind kind, string title, string body)
    {
        // The entry is built on the caller's thread with the current UTC time; the insert runs on
        // the thread pool and is not awaited, so a slow or failing database never holds up the
        // caller.
        AlertLogEntry entry;
        try
        {
            entry = new AlertLogEntry
            {
                Utc = DateTime.UtcNow,
                Kind = kind,
                Title = title,
                Body = body
            };
            _ = Task.Run(async () =>
            {
                try { await _db.InsertAlertAsync(entry); } catch { }
            });
        }
        catch
        {
        }
    }

    private void ShowBalloon(string title, string text, ToolTipIcon icon = ToolTipIcon.Warning, bool opensUpdate = false)
    {
        _balloonOpensUpdate = opensUpdate;   // son gösterilen balonun bayrağı geçerlidir; eski bayrak tıklamada yanlış pencereyi açmaz
        try
        {
            // The balloon is requested with a 5000 ms timeout; a failure is logged and the app
            // carries on.
            _trayIcon.ShowBalloonTip(5000, title, text, icon);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Balon bildirimi gösterilemedi");
        }
    }

    /// <summary>
    /// Rebuilds the pause label, header card, tooltip and tray icon from scheduler state.
    /// </summary>
    private void UpdateStatusItem()
    {
        if (_header is null) return;
        var last = _scheduler.LastResult;
        var todayCount = _scheduler.TodayCount;
        var maxPerDay = _settings.MaxTestsPerDay;

        if (_pauseItem is not null)
        {
            _pauseItem.Text = _settings.MonitoringPaused ? S.TrayResume : S.TrayPause;
        }

        // WaitingForInterval without an ETA, and any state not listed, fall through to the
        // starting text; WaitingForNetwork uses the timed variant only when WaitingSince is known.
        var status = _scheduler.State switch
        {
            SchedulerState.Running => S.TrayTestRunning,
            SchedulerState.DoneForToday => S.TrayDoneForToday,
            SchedulerState.WaitingForInterval when _scheduler.NextTestEta is not null =>
                S.TrayNextTest(_scheduler.NextTestEta.Value),
            SchedulerState.WaitingForNetwork when _scheduler.WaitingSince is not null =>
                S.TrayWaitingQuietSince(_scheduler.WaitingSince.Value, _scheduler.LastNetworkMbps),
            SchedulerState.WaitingForNetwork => S.TrayWaitingQuiet(_scheduler.LastNetworkMbps),
            SchedulerState.Paused => S.TrayPaused,
            SchedulerState.AwaitingConsent => S.TrayAwaitingConsent,
            _ => S.TrayStarting
        };

        var detailText = status;
        var skipReason = _scheduler.SkipReasonText;
        // A skip reason, when present, replaces the status text in both the header detail and the
        // tooltip.
        if (!string.IsNullOrEmpty(skipReason))
        {
            detailText = skipReason;
        }

        // Başlık kartı: son test özeti, durum satırı ve durum noktası.
        _header.Summary = SnapAndHeaderLines.SummaryLine(
            last is { IsSuccess: true } ? last.Timestamp.ToLocalTime() : null,
            last is { IsSuccess: true } ? last.DownloadMbps : null,
            last is { IsSuccess: true } ? last.UploadMbps : null,
            todayCount, maxPerDay, S.TraySummaryLastTest, S.TraySummaryToday);
        // The summary above uses the last result only when it succeeded, so a failed test leaves
        // the last-test part empty.
        _header.Detail = detailText;
        _header.DotColor = StatusColor();
        _header.Invalidate();

        // Tray ipucu: atlama nedeni ya da son başarılı sonuç (en fazla 63 karakter)
        var tipText = string.IsNullOrEmpty(_scheduler.SkipReasonText)
            ? (last is null || !last.IsSuccess
                ? $"NSM · {detailText}"
                : $"NSM · ↓{last.DownloadMbps:F0} ↑{last.UploadMbps:F0} Mbps · {last.Timestamp.ToLocalTime():HH:mm}")
            : $"NSM · {detailText}";
        // Longer tooltips are cut to their first 63 characters, so a 70-character text loses its
        // last 7.
        if (tipText.Length > 63) tipText = tipText[..63];
        try
        {
            // The setter is guarded because NotifyIcon rejects texts past its length limit by
            // throwing.
            _trayIcon.Text = tipText;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Tray ipucu ayarlanamadı");
        }
        UpdateIcon();

        // Duraklatma geçişinde duraklat/devam ikonu yeniden çizilir.
        if (_lastPaused != _settings.MonitoringPaused)
        {
            // _lastPaused starts false, so the first call made while paused also redraws the pause
            // glyph.
            _lastPaused = _settings.MonitoringPaused;
            RefreshMenuIcons();
        }
    }

    /// <summary>
    /// Picks the icon by priority: consent pending, then paused, then running (animated), then a
    /// failed result that was not cancelled, then slow, then idle; it also shows or hides the
    /// update dot.
    /// </summary>
    private void UpdateIcon()
    {
        var state = _scheduler.State;
        var last = _scheduler.LastResult;
        var settings = _settings;

        var isRunning = state == SchedulerState.Running;
        // Ties the animation timer to the Running state, so it stops ticking as soon as a test
        // ends.
        if (_animTimer.Enabled != isRunning)
        {
            _animTimer.Enabled = isRunning;
        }

        TrayIconState icon;
        bool hasUpdate;
        if (!settings.LicenseAccepted || state == SchedulerState.AwaitingConsent)
        {
            icon = TrayIconState.AwaitingConsent;
        }
        else if (settings.MonitoringPaused || state == SchedulerState.Paused)
        {
            icon = TrayIconState.Paused;
        }
        else if (isRunning)
        {
            // 4 kareli test animasyonu — _animTimer 220 ms'de bir ilerletir
            icon = _animFrame switch
            {
                0 => TrayIconState.Testing,
                1 => TrayIconState.TestingAlt,
                2 => TrayIconState.Testing3,
                _ => TrayIconState.Testing4
            };
        }
        else if (last is { IsSuccess: false } && last.ErrorKind != SpeedTestErrorKind.Cancelled)
        {
            icon = TrayIconState.Error;
        }
        else if (last is { IsSuccess: true } &&
                 (last.DownloadMbps < settings.SpeedAlertThresholdMbps ||
                  last.UploadMbps < settings.UploadAlertThresholdMbps))
        {
            icon = TrayIconState.Slow;
        }
        else
        {
            icon = TrayIconState.Idle;
        }
        hasUpdate = _updates.Pending is not null;
        // Returns when neither the state nor the dot changed; _icons.ThemeChanged gets past this
        // by nulling _currentIcon first.
        if (icon == _currentIcon && _iconDot == hasUpdate) return;
        // All animation frames share kind 5, so frame changes swap only the tray icon, while a
        // change of kind also redraws the menu icons.
        var colorChanged = StatusKind(_currentIcon) != StatusKind(icon);
        _currentIcon = icon;
        _iconDot = hasUpdate;
        if (colorChanged) RefreshMenuIcons(); // durum türü değişti: menü ikonlarını yenile
        try
        {
            _trayIcon.Icon = _icons.Get(icon, hasUpdate);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Tray ikonu değiştirilemedi");
        }
    }

    /// <summary>Görev çubuğu göstergesine son test durumunu iletir.</summary>
    private void PushFlyoutStatus()
    {
        try
        {
            // The host may still be null if a status event arrives during construction, before the
            // host exists.
            _taskbarHost?.UpdateStatus(
                _scheduler.LastResult,
                _scheduler.NextTestEta,
                _scheduler.TodayCount,
                _monitor.CurrentValue.MaxTestsPerDay);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Panel durumu güncellenemedi");
        }
    }

    private void ShowSettings()
    {
        try
        {
            // Reuses an open window; on close the form is disposed and the status refreshed, so
            // the header reflects any changed settings.
            if (_settingsForm is { IsDisposed: false })
            {
                _settingsForm.Activate();
                return;
            }

            _settingsForm = new SettingsForm(_store, _locator, _db);
            _settingsForm.FormClosed += (_, _) =>
            {
                _settingsForm?.Dispose();
                _settingsForm = null;
                UpdateStatusItem();
            };
            _settingsForm.Show();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ayarlar penceresi açılamadı");
            // A failure to open the window is both logged and shown as a balloon.
            ShowBalloon(S.TrayError, S.TraySettingsOpenFailed, ToolTipIcon.Warning);
        }
    }

    private void ShowWizard()
    {
        // ShowDialog runs a nested loop, so without this guard a second menu click could open
        // another wizard on top.
        if (_wizardOpen) return;
        _wizardOpen = true;
        try
        {
            using var wizard = new FirstRunWizardForm(_store, _locator);
            wizard.ShowDialog();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sihirbaz açılamadı");
        }
        finally
        {
            _wizardOpen = false;
            // Refreshed in finally, so the header reflects settings the wizard may have saved,
            // even after an error.
            UpdateStatusItem();
        }
    }

    private void OpenLogs()
    {
        try
        {
            var logFolder = Path.Combine(UserSettingsStore.FolderPath, "logs");
            // CreateDirectory does nothing if the folder already exists, so the explorer call
            // always has a folder to open.
            Directory.CreateDirectory(logFolder);
            // explorer.exe mutlak yoluyla başlatılır (PATH'e güvenilmez)
            var explorer = Path.Combine(Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows", "explorer.exe");
            Process.Start(new ProcessStartInfo
            {
                FileName = explorer,
                UseShellExecute = false,
                Arguments = "\"" + logFolder + "\""
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Log klasörü açılamadı");
        }
    }

    /// <summary>
    /// Async void; an open window is restored if minimized and brought forward instead of creating
    /// a second one.
    /// </summary>
    private async void ShowHistoryWindow()
    {
        try
        {
            if (_historyForm is { IsDisposed: false })
            {
                if (_historyForm.WindowState == FormWindowState.Minimized)
                    _historyForm.WindowState = FormWindowState.Normal;
                _historyForm.Activate();
                return;
            }

            // Options.Create wraps the settings object current at this moment, not the monitor, so
            // the form does not follow later settings changes through it.
            _historyForm = new HistoryForm(_db, Options.Create(_settings), _store);
            _historyForm.SettingsRequested += (_, _) => ShowSettings();
            _historyForm.RunTestRequested += (s, e) =>
            {
                if (_runItem is { Enabled: true })
                    RunItem_Click(s, e);
            };

            // Test bitince açık geçmiş penceresini yenile.
            Action<SpeedTestResult> onFinished = res =>
            {
                RunOnUi(() =>
                {
                    if (_historyForm is { IsDisposed: false } f) _ = f.RefreshAsync();
                });
            };
            _scheduler.TestFinished += onFinished;
            // Detached on close, so the scheduler stops calling into a closed form.
            _historyForm.FormClosed += (_, _) => _scheduler.TestFinished -= onFinished;

            _historyForm.FormClosed += (_, _) => _historyForm = null;
            _historyForm.Show();
            // The first load is awaited after Show; any failure lands in the catch and is reported
            // by balloon.
            await _historyForm.RefreshAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Geçmiş penceresi açılamadı");
            ShowBalloon(S.TrayError, S.TrayHistoryOpenFailed, ToolTipIcon.Warning);
        }
    }

    private void ExitApp()
    {
        // The host is disposed and the tray icon hidden before the loop ends, so neither lingers
        // on screen after exit.
        try { _taskbarHost.Dispose(); }
        catch (Exception ex) { _logger.LogDebug(ex, "Gösterge kapatılamadı"); }
        _trayIcon.Visible = false;
        _historyForm?.Close();
        // Ends the message loop; Dispose runs afterwards and disposes the host again inside its
        // own try.
        Application.Exit();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Each detach below targets a service that can outlive this context, so no handler
            // reaches disposed controls after shutdown.
            try { _taskbarHost.Dispose(); } catch { }
            _runner.UnsignedCliWarning -= OnUnsignedCliWarning;
            _scheduler.StatusChanged -= _onSchedulerStatus;
            _updates.PendingChanged -= _onUpdatesPending;
            Theme.Changed -= OnThemeChanged;
            S.Changed -= OnLanguageChanged;
            _optionsSub?.Dispose();
            _updateTimer.Dispose();
            _hotkey?.Dispose();
            _aboutForm?.Close();
            _trayIcon.Visible = false;
            _animTimer.Dispose();
            _settingsForm?.Close();
            _trayIcon.Dispose();
            _icons.Dispose();
            foreach (var b in _menuBitmaps) b.Dispose();
            _menuBitmaps.Clear();
            foreach (var b in _adapterBitmaps) b.Dispose();
            _adapterBitmaps.Clear();
            _headerTimer.Dispose();
            _header?.Logo?.Dispose();
            // Disposed last, so any RunOnUi or scheduler callback arriving later sees IsDisposed
            // and drops its action.
            _invokeTarget.Dispose();
        }
        base.Dispose(disposing);
    }
}
