/*
 * Starts the tray app: it checks that the data folder is writable, takes a single-instance file
 * lock, sets up daily Serilog files, then hands off to Run. Run builds the host, initializes the
 * database, migrates consent, starts the hosted services, shows any startup warnings and runs the
 * tray message loop on this thread. The host and the message loop are tied both ways: stopping the
 * host posts ExitThread to the UI thread, and leaving the loop stops the host. BuildHost registers
 * several singletons both as an interface and as a hosted service, so one instance serves both
 * roles.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;
using NetworkSpeedMonitor.Services.Backends;
using NetworkSpeedMonitor.UI;
using Serilog;

namespace NetworkSpeedMonitor;

internal static class Program
{
    /// <summary>
    /// Başlangıç: tek kopya, veri klasörü, günlük, ayarlar, barındırıcı (host) ve hizmetleri, veritabanı,
    /// onay geçişi, başlangıç bildirimleri; ardından UI iş parçacığında tepsi uygulaması.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Veri klasörü yazılabilir olmalı: DB, ayarlar ve günlük orada.
        try
        {
            // Creating the "logs" subfolder also creates the data folder itself. The probe file is
            // written and deleted so that a read-only folder is caught here, before the lock, log,
            // settings and database all fail inside it.
            Directory.CreateDirectory(Path.Combine(UserSettingsStore.FolderPath, "logs"));
            var probe = Path.Combine(UserSettingsStore.FolderPath, ".write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The logger is not configured yet, so this failure appears only in the message box.
            MessageBox.Show(S.AppFolderNotWritable(UserSettingsStore.FolderPath), S.AppTitle,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Tek kopya: veri klasöründeki kilit dosyasının ilk baytı süreç yaşadıkça kilitli kalır.
        var instanceLock = new FileStream(Path.Combine(UserSettingsStore.FolderPath, "app.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.ReadWrite);
        // FileShare.ReadWrite lets a second instance open the file, so the clash surfaces here as
        // an IOException from Lock rather than at open.
        try { instanceLock.Lock(0, 1); }
        catch (IOException)
        {
            MessageBox.Show(S.AppAlreadyRunning, S.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Configured only after the lock, so a second instance that exits never writes to the log;
        // Serilog inserts the date into "app-.log" and keeps 14 files.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(UserSettingsStore.FolderPath, "logs", "app-.log"),
                rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
            .CreateLogger();
        // Disposing the stream releases the lock, and only after CloseAndFlush has run in the
        // inner finally.
        using (instanceLock)
        {
            // The exception is rethrown after logging, so a crash still ends the process, but the
            // log is flushed first.
            try { Run(); }
            catch (Exception ex) { Log.Fatal(ex, "Uygulama beklenmedik biçimde sonlandı"); throw; }
            finally { Log.CloseAndFlush(); }
        }
    }

    private static void Run()
    {
        // Checked before the host reads the settings file; the warning box waits until after
        // startup.
        bool settingsReset = UserSettingsStore.SetAsideIfInvalid();
        if (settingsReset) Log.Warning("Ayar dosyası okunamadı; kenara alındı, varsayılanlar kullanılıyor");

        using var host = BuildHost();
        var store = host.Services.GetRequiredService<UserSettingsStore>();
        var settings = host.Services.GetRequiredService<IOptionsMonitor<MonitorSettings>>();
        // Set before any message box or form, so all later UI text uses the saved language.
        S.SetLanguage(settings.CurrentValue.Language);

        var db = host.Services.GetRequiredService<DatabaseService>();
        // Blocks until the database is ready, so hosted services started below find it
        // initialized; RecoveredFromCorruption is read later.
        db.InitializeAsync().GetAwaiter().GetResult();

        // Runs before host.Start, while no hosted service has yet read the consent values.
        MigrateOoklaConsent(host);

        host.Start();
        Log.Information("Uygulama başladı | Veri klasörü: {Folder} | Şema: {Schema}", UserSettingsStore.FolderPath, DatabaseService.SchemaVersion);

        if (settingsReset)
            MessageBox.Show(S.AppSettingsReset, S.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        if (db.RecoveredFromCorruption)
            MessageBox.Show(S.AppDbReset, S.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);

        // Barındırıcı durursa (ör. bir hizmet çökerse) ileti döngüsü de biter.
        var ui = new Control();
        // Reading Handle creates the window on this thread; BeginInvoke needs it to post back here
        // and throws InvalidOperationException without it, which the catch below absorbs.
        _ = ui.Handle;
        host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.Register(() =>
        {
            try { ui.BeginInvoke(new Action(Application.ExitThread)); } catch (InvalidOperationException) { }
        });
        // Bildirimler bu (UI) iş parçacığına taşınır.
        host.Services.GetRequiredService<ToastNotifier>().BindToUiThread();
        // Onay verilmemişse (tepsinin AwaitingConsent durumu) ilk kurulum sihirbazı açılır.
        if (!settings.CurrentValue.LicenseAccepted)
            using (var wizard = new FirstRunWizardForm(store, host.Services.GetRequiredService<CliLocator>())) wizard.ShowDialog();
        // Tepsi uygulaması ve canlı gösterge UI iş parçacığında; Çıkış ileti döngüsünü bitirir, ardından barındırıcı durur.
        using (new LiveGaugeController(host.Services.GetRequiredService<SpeedTestSchedulerService>(), settings))
        using (var tray = ActivatorUtilities.CreateInstance<TrayApplicationContext>(host.Services))
            Application.Run(tray);

        // Reached after the message loop ends and the gauge and tray have been disposed; hosted
        // services stop here.
        host.StopAsync().GetAwaiter().GetResult();
        Log.Information("Uygulama kapandı");
    }

    /// <summary>
    /// Genel lisansı kabul etmiş ve CLI'yi sabitlemiş eski kullanıcının Ookla onayı taşınır; yalnızca Ookla onayı
    /// olmayan bir sürümün yazdığı dosyada (değer yok: UserSettingsStore.Update onu hep yazar). True: taşındı.
    /// </summary>
    internal static bool MigrateOoklaConsent(IHost host)
    {
        // Returns false without writing when the file already has the Ookla key or ShouldMigrate
        // rejects the current settings.
        if (host.Services.GetRequiredService<IConfiguration>()["MonitorSettings:OoklaLicenseAccepted"] is not null
            || !OoklaConsentMigration.ShouldMigrate(host.Services.GetRequiredService<IOptionsMonitor<MonitorSettings>>().CurrentValue)) return false;
        // The acceptance time reuses the general license time, or now if that is missing.
        host.Services.GetRequiredService<UserSettingsStore>()
            .Update(m => { m.OoklaLicenseAccepted = true; m.OoklaLicenseAcceptedAtUtc = m.LicenseAcceptedAtUtc ?? DateTime.UtcNow; });
        Log.Information("Ookla onayı önceki kabulden taşındı");
        return true;
    }

    /// <summary>Barındırıcı ve kayıtları: ayarlar usersettings.json'un "MonitorSettings" bölümünden okunur.</summary>
    internal static IHost BuildHost()
    {
        // The folder must exist before it is used as the content root.
        Directory.CreateDirectory(UserSettingsStore.FolderPath);
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = UserSettingsStore.FolderPath });
        // Optional, so a missing file gives defaults; reloadOnChange lets
        // IOptionsMonitor.CurrentValue follow saves made by UserSettingsStore.
        builder.Configuration.AddJsonFile(UserSettingsStore.FilePath, optional: true, reloadOnChange: true);
        builder.Services.Configure<MonitorSettings>(builder.Configuration.GetSection("MonitorSettings"));
        // Routes every injected ILogger<T> to the static Log.Logger configured in Main.
        builder.Services.AddSerilog();
        var s = builder.Services;
        s.AddSingleton(TimeProvider.System);
        s.AddSingleton<UserSettingsStore>();
        s.AddSingleton<DatabaseService>();
        s.AddSingleton<CliLocator>();
        s.AddSingleton<IWifiInfoProvider, WifiInfoProvider>();
        s.AddSingleton<ThroughputMonitor>();
        // The factory lambdas resolve the existing singleton, so the interface and the hosted
        // service get the same instance rather than a second one.
        s.AddSingleton<IThroughputSource>(sp => sp.GetRequiredService<ThroughputMonitor>());
        s.AddHostedService(sp => sp.GetRequiredService<ThroughputMonitor>());
        // Three registrations under one interface: resolving IEnumerable<ISpeedTestBackend> yields
        // all three in this order, while a single resolve yields the last.
        s.AddSingleton<ISpeedTestBackend, OoklaBackend>();
        s.AddSingleton<ISpeedTestBackend, CloudflareBackend>();
        s.AddSingleton<ISpeedTestBackend, LibreSpeedBackend>();
        s.AddSingleton<SpeedTestRunner>();
        s.AddSingleton<SpeedTestSchedulerService>();
        s.AddHostedService(sp => sp.GetRequiredService<SpeedTestSchedulerService>());
        s.AddSingleton<UpdateChecker>();
        s.AddSingleton<ToastNotifier>();
        s.AddSingleton<ConnectivityMonitorService>();
        s.AddSingleton<ILatencySource>(sp => sp.GetRequiredService<ConnectivityMonitorService>());
        s.AddHostedService(sp => sp.GetRequiredService<ConnectivityMonitorService>());
        s.AddSingleton<DataUsageService>();
        s.AddHostedService(sp => sp.GetRequiredService<DataUsageService>());
        s.AddSingleton<WeeklySummaryService>();
        s.AddHostedService(sp => sp.GetRequiredService<WeeklySummaryService>());
        return builder.Build();
    }
}
