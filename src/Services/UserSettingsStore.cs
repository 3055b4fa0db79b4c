using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using NetworkSpeedMonitor.Models;

namespace NetworkSpeedMonitor.Services;

/// <summary>
/// usersettings.json'un tek yazarı. Dosya {"MonitorSettings": {...}} biçimindedir ve yapılandırmanın
/// "MonitorSettings" bölümü olarak IOptionsMonitor'a bağlanır. Update yazdıktan sonra yapılandırmayı
/// aynı iş parçacığında yeniden yükler: dönüşte CurrentValue yeni değeri verir ve OnChange çalışmıştır.
/// </summary>
public sealed class UserSettingsStore
{
    /// <summary>The data folder: the DB, state files, usersettings.json, logs/ and bin/ live here.</summary>
    public static string FolderPath { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NetworkSpeedMonitor");

    public static string FilePath => Path.Combine(FolderPath, BackupService.SettingsName);

    private readonly IConfigurationRoot _config;
    private readonly IOptionsMonitor<MonitorSettings> _monitor;
    private readonly object _lock = new();

    public UserSettingsStore(IConfiguration config, IOptionsMonitor<MonitorSettings> monitor)
    {
        _config = (IConfigurationRoot)config;
        _monitor = monitor;
    }

    /// <summary>
    /// Runs before the configuration reads the file. A file that can't be parsed or holds invalid values
    /// is renamed to usersettings.json.bad-&lt;yyyyMMddHHmmss&gt;, so the app starts with defaults. True
    /// when that happened (the start shows S.AppSettingsReset).
    /// </summary>
    public static bool SetAsideIfInvalid()
    {
        if (!File.Exists(FilePath)) return false;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(FilePath),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            // A file without the section is valid: every setting keeps its default.
            if (!doc.RootElement.TryGetProperty("MonitorSettings", out var section)) return false;
            if (SettingsGuard.IsValid(section.Deserialize<MonitorSettings>(SettingsGuard.Json))) return false;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or IOException) { }
        File.Move(FilePath, FilePath + ".bad-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
        return true;
    }

    /// <summary>A detached copy of the current settings; changing it changes nothing until Update.</summary>
    public MonitorSettings GetCopy() =>
        JsonSerializer.Deserialize<MonitorSettings>(JsonSerializer.Serialize(_monitor.CurrentValue, SettingsGuard.Json), SettingsGuard.Json)!;

    /// <summary>Applies <paramref name="change"/> to a copy, writes the whole file in one step and reloads.</summary>
    public void Update(Action<MonitorSettings> change)
    {
        lock (_lock)
        {
            var s = GetCopy();
            change(s);
            Directory.CreateDirectory(FolderPath);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new Dictionary<string, MonitorSettings> { ["MonitorSettings"] = s }, SettingsGuard.Json));
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null); else File.Move(tmp, FilePath);
            _config.Reload();
        }
    }
}
