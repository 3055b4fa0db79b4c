using System.Net.Security;
using System.Text;
using System.Text.Json;
using Serilog;

namespace NetworkSpeedMonitor.Services;

/// <summary>
/// Güncelleme denetimi: manifest izinli bir adresten https ile çekilir, UpdateLogic ile değerlendirilir.
/// Yalnızca sertifika adı uyuşmazlığında http'ye düşülür; o zaman minSupported yok sayılır (zorunlu güncelleme
/// olmaz). Yok sayılan/ertelenen sürüm ve son başarılı denetim update-state.json'da (veri klasörü) tutulur.
/// </summary>
public sealed class UpdateChecker
{
    public const string ManifestUrl = "https://fenneria.com/updates/network-speed-monitor.json";
    public const string StateFileName = "update-state.json";

    private readonly Uri _manifest;
    private readonly Version _current;
    private readonly string _statePath;
    private readonly object _lock = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly UpdateState _state;

    public UpdateChecker() : this(new Uri(ManifestUrl), UpdateLogic.CurrentVersion()) { }

    internal UpdateChecker(Uri manifest, Version current)
    {
        _manifest = manifest;
        _current = current;
        _statePath = Path.Combine(UserSettingsStore.FolderPath, StateFileName);
        _state = Load(_statePath);
    }

    /// <summary>Son başarılı denetimde bulunan yeni sürüm (ertelenmiş/atlanmış olsa da).</summary>
    public UpdateInfo? Available { get; private set; }

    /// <summary>Bildirilecek sürüm: Available, ertelenmedi ve atlanmadıysa (zorunluysa her zaman).</summary>
    public UpdateInfo? Pending { get; private set; }

    /// <summary>Son başarılı denetim (UTC); yeniden başlatmadan sonra da korunur.</summary>
    public DateTime? LastCheckUtc { get { lock (_lock) return _state.LastCheckUtc; } }

    /// <summary>Pending değişti (iş parçacığı havuzundan çağrılabilir).</summary>
    public event Action? PendingChanged;

    /// <summary>Açıksa ve süresi geldiyse denetler; bildirilecek bir sürüm varsa onu döndürür.</summary>
    public async Task<UpdateInfo?> CheckIfDueAsync(bool enabled, TimeSpan minInterval)
    {
        if (!enabled) return null;
        lock (_lock)
            if (!UpdateLogic.IsCheckDue(_state, DateTime.UtcNow, minInterval)) return null;
        var (status, _) = await CheckNowAsync().ConfigureAwait(false);
        return status == UpdateCheckStatus.UpdateAvailable ? Pending : null;
    }

    /// <summary>Hemen denetler. Ulaşılamayan, 16 KiB'ı aşan veya geçersiz manifest Failed verir.</summary>
    public async Task<(UpdateCheckStatus, UpdateInfo?)> CheckNowAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var (manifest, secure) = await FetchAsync().ConfigureAwait(false);
            if (manifest is null) return (UpdateCheckStatus.Failed, null);
            var info = UpdateLogic.Evaluate(manifest, _current, secure);
            Available = info;
            lock (_lock) _state.LastCheckUtc = DateTime.UtcNow;
            SaveAndRefresh(info);
            return info is null ? (UpdateCheckStatus.UpToDate, null) : (UpdateCheckStatus.UpdateAvailable, info);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            Log.Warning(ex, "Güncelleme denetlenemedi: {Url}", _manifest);
            return (UpdateCheckStatus.Failed, null);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>"Şimdi değil": bu sürüm 24 saat bildirilmez.</summary>
    public void Snooze(UpdateInfo info)
    {
        lock (_lock)
        {
            _state.SnoozedVersion = info.VersionText;
            _state.SnoozeUntilUtc = DateTime.UtcNow + UpdateLogic.SnoozeDuration;
        }
        SaveAndRefresh(Available);
    }

    /// <summary>"Bu sürümü atla": bu sürüm (ve altı) bir daha bildirilmez.</summary>
    public void Skip(UpdateInfo info)
    {
        lock (_lock) _state.LastIgnoredVersion = info.VersionText;
        SaveAndRefresh(Available);
    }

    private void SaveAndRefresh(UpdateInfo? info)
    {
        UpdateInfo? pending;
        lock (_lock)
        {
            pending = info is not null && UpdateLogic.ShouldNotify(info, _state, DateTime.UtcNow) ? info : null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
                var tmp = _statePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(_state));
                if (File.Exists(_statePath)) File.Replace(tmp, _statePath, null); else File.Move(tmp, _statePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warning(ex, "update-state.json yazılamadı");
            }
        }
        if (pending == Pending) return;
        Pending = pending;
        PendingChanged?.Invoke();
    }

    private static UpdateState Load(string path)
    {
        try
        {
            if (File.Exists(path)) return JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "update-state.json okunamadı; boş durumla devam");
        }
        return new();
    }

    /// <summary>
    /// Manifesti https ile çeker. Yalnızca ad uyuşmazlığında aynı adres http ile denenir (secure = false);
    /// başka sertifika hatası, yönlendirme, HTTP hatası, sınırı aşan veya geçersiz gövde null verir.
    /// </summary>
    private async Task<(UpdateManifest?, bool secure)> FetchAsync()
    {
        if (_manifest.Scheme != Uri.UriSchemeHttps || !UpdateLogic.IsAllowedManifestHost(_manifest)) return (null, true);
        SslPolicyErrors? captured = null;
        using var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = (_, _, _, errors) => { captured = errors; return errors == SslPolicyErrors.None; },
        };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        try
        {
            return (await GetManifestAsync(http, _manifest).ConfigureAwait(false), true);
        }
        catch (HttpRequestException ex) when (UpdateLogic.IsCertificateNameMismatch(ex, captured))
        {
            Log.Warning("Manifest sertifikası adla uyuşmuyor; http ile deneniyor (zorunlu güncelleme yok sayılır)");
            var plain = new UriBuilder(_manifest) { Scheme = Uri.UriSchemeHttp, Port = -1 }.Uri;
            return (await GetManifestAsync(http, plain).ConfigureAwait(false), false);
        }
    }

    private static async Task<UpdateManifest?> GetManifestAsync(HttpClient http, Uri url)
    {
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode || resp.Content.Headers.ContentLength > UpdateLogic.MaxBodyBytes)
        {
            Log.Warning("Manifest alınamadı: HTTP {Status}, {Length} bayt", (int)resp.StatusCode, resp.Content.Headers.ContentLength);
            return null;
        }
        using var body = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
        var buf = new byte[UpdateLogic.MaxBodyBytes + 1];
        int n = 0, r;
        while (n < buf.Length && (r = await body.ReadAsync(buf, n, buf.Length - n).ConfigureAwait(false)) > 0) n += r;
        if (n > UpdateLogic.MaxBodyBytes) { Log.Warning("Manifest 16 KiB sınırını aşıyor"); return null; }
        return UpdateLogic.ParseManifest(Encoding.UTF8.GetString(buf, 0, n).TrimStart('\uFEFF'));
    }
}
