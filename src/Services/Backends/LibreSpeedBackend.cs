/*
 * Runs a speed test against public LibreSpeed servers. It fetches the server list with a 1 MiB
 * read cap and prefilters it by country hints to at most 10 candidates. It pings those in
 * parallel, picks the best responder, and then reads the ISP. Latency samples, a timed download
 * and a timed upload follow, each reporting progress with the chosen server name. RunGuardedAsync
 * wraps the whole run with the overall timeout, while CheckAsync only probes the list URL.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NetworkSpeedMonitor.Models;

namespace NetworkSpeedMonitor.Services.Backends;

/// <summary>
/// Herkese açık LibreSpeed sunucuları: liste → ön eleme (bölge ipuçları) → en düşük gecikmeli sunucu →
/// gecikme, indirme (garbage.php), yükleme (empty.php), yük altında gecikme; ISP getIP.php'den.
/// Her istek <see cref="HostGuard.CreateGuardedClient"/> üzerinden gider (https/443, yalnız genel adresler).
/// </summary>
public sealed class LibreSpeedBackend : ISpeedTestBackend
{
    public const string BackendName = "LibreSpeed";
    /// <summary>LibreSpeed istemcilerinin kullandığı herkese açık sunucu listesi.</summary>
    public static readonly Uri DefaultListUrl = new("https://librespeed.org/backend-servers/servers.php");

    /// <summary>
    /// Upper bounds on bytes read from the server list and from the ISP reply.
    /// </summary>
    private const int MaxListBytes = 1_048_576, MaxIpBytes = 65_536;
    private const int Candidates = 10;      // pinglenen sunucu sayısı
    /// <summary>
    /// Also sets the expected download size: 25 × 1,048,576 = 26,214,400 bytes.
    /// </summary>
    private const int DownloadMiB = 25;     // garbage.php?ckSize=N: N adet 1 MiB

    private readonly ILogger<LibreSpeedBackend> _logger;
    private readonly HttpClient _http;
    private readonly TransferOptions _opt;
    private readonly Uri _listUrl;
    public string Name => BackendName;

    /// <summary>
    /// The default wiring uses the guarded client, default transfer options and the public list;
    /// the second constructor lets each of these be supplied.
    /// </summary>
    public LibreSpeedBackend(ILogger<LibreSpeedBackend> logger)
        : this(logger, HostGuard.CreateGuardedClient(), new TransferOptions(), DefaultListUrl) { }

    public LibreSpeedBackend(ILogger<LibreSpeedBackend> logger, HttpClient http, TransferOptions opt, Uri listUrl)
    { _logger = logger; _http = http; _opt = opt; _listUrl = listUrl; }

    public async Task<BackendAvailability> CheckAsync(CancellationToken ct)
    {
        // Only the caller's cancellation propagates; any other failure, including the 5 s timeout,
        // becomes Unreachable with its message.
        try { await BackendHttp.ProbeAsync(_http, _listUrl, TimeSpan.FromSeconds(5), ct); return BackendAvailability.Ok; }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return BackendAvailability.Unreachable(ex.Message); }
    }

    public Task<SpeedTestResult> RunAsync(CancellationToken ct, bool isManual, IProgress<SpeedTestProgress>? progress)
    => BackendRunner.RunGuardedAsync(BackendName, isManual, ct, _logger, async (result, token) =>
    {
        var transfer = new HttpTransfer(_http, _opt);
        string server = BackendName; string? isp = null;
        // Subscriber exceptions are logged and swallowed so a faulty progress listener cannot
        // abort the test; server and isp are captured, so later reports carry the updated values.
        void Report(SpeedTestPhase ph, double? mbps, double? ping, double frac, double? loaded = null)
        { try { progress?.Report(new SpeedTestProgress(ph, mbps, ping, frac, server, isp, loaded)); } catch (Exception ex) { _logger.LogDebug(ex, "Progress abonesi hata verdi"); } }
        Report(SpeedTestPhase.Connecting, null, null, 0);

        var all = await FetchListAsync(token);
        var candidates = LibreSpeedServer.Prefilter(all, CountryHints(), Candidates, Random.Shared);
        // All candidates are pinged at once; each yields null on failure instead of throwing.
        var pinged = await Task.WhenAll(candidates.Select(async s => (s, await PingOnceAsync(s, token))));
        // If every ping is null, no server is usable and the run fails with this error.
        var best = LibreSpeedServer.PickBest(pinged)
                   ?? throw new HttpRequestException($"LibreSpeed: {candidates.Count} sunucudan hiçbiri yanıt vermedi.");
        _logger.LogInformation("LibreSpeed sunucusu: {Server} ({Count} aday)", best.Name, candidates.Count);

        // The ISP is optional: no GetIpUrl or a failed lookup leaves it null.
        isp = best.GetIpUrl is { } ipUrl ? await FetchIspAsync(ipUrl, token) : null;
        server = best.Name; result.ServerName = best.Name; result.Isp = isp;
        // Reported again so listeners see the chosen server and ISP before measuring starts.
        Report(SpeedTestPhase.Connecting, null, null, 0);

        // Progress fraction is sample index over count, e.g. sample 3 of 10 reports 0.3.
        var samples = await transfer.MeasureLatencyAsync(best.PingUrl, (i, n, ms) => Report(SpeedTestPhase.Ping, null, ms, (double)i / n), token);
        result.PingMs = LatencyStats.Median(samples); result.JitterMs = LatencyStats.Jitter(samples);
        Report(SpeedTestPhase.Ping, null, result.PingMs, 1);

        // Probes the ping URL while a transfer runs, giving latency under load.
        Task<double> Loaded(CancellationToken c) => BackendHttp.ProbeAsync(_http, best.PingUrl, TimeSpan.FromSeconds(_opt.ProbeTimeoutSeconds), c);
        // Each call builds a fresh URL with a new random value so no cache can answer the request.
        var down = await transfer.RunDownloadAsync(
            () => new Uri(best.DownloadUrl, $"?ckSize={DownloadMiB}&r={Random.Shared.Next()}"), DownloadMiB * 1_048_576L,
            Loaded, (m, f, lat) => Report(SpeedTestPhase.Download, m, null, f, lat), token);
        result.DownloadMbps = down.Mbps; result.DownloadLatencyMs = down.LoadedLatencyMs;

        // The upload body is a noise buffer of UploadChunkBytes.
        var up = await transfer.RunUploadAsync(
            () => new Uri(best.UploadUrl, $"?r={Random.Shared.Next()}"), HttpTransfer.MakeNoise(_opt.UploadChunkBytes),
            Loaded, (m, f, lat) => Report(SpeedTestPhase.Upload, m, null, f, lat), token);
        result.UploadMbps = up.Mbps; result.UploadLatencyMs = up.LoadedLatencyMs;

        Report(SpeedTestPhase.Done, result.DownloadMbps, result.PingMs, 1);
    }, timeout: TimeSpan.FromSeconds(_opt.OverallTimeoutSeconds));

    /// <summary>Bölge ipuçları: geçerli kültürün ülkesinin İngilizce ve yerel adı (sunucu adları "Şehir, Ülke (Sağlayıcı)").</summary>
    private static string[] CountryHints()
    {
        // Both English and native country names are used, since server names may use either.
        var r = RegionInfo.CurrentRegion;
        return new[] { r.EnglishName, r.NativeName };
    }

    private async Task<List<LibreSpeedServer>> FetchListAsync(CancellationToken ct)
    {
        using var resp = await _http.GetAsync(_listUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        BackendHttp.EnsureOk(resp);
        // The body is read up to the cap first and only then decoded as UTF-8.
        var list = LibreSpeedServer.ParseList(System.Text.Encoding.UTF8.GetString(await BackendHttp.ReadBoundedAsync(resp.Content, MaxListBytes, ct)));
        // An empty parse result is an error, which ends the run.
        return list.Count > 0 ? list : throw new InvalidDataException("LibreSpeed sunucu listesi boş ya da geçersiz.");
    }

    /// <summary>Bağlantıyı ısıtan bir sondadan sonra tek ölçüm; ulaşılamayan sunucu null (PickBest eler).</summary>
    private async Task<double?> PingOnceAsync(LibreSpeedServer s, CancellationToken ct)
    {
        var timeout = TimeSpan.FromSeconds(_opt.ProbeTimeoutSeconds);
        // The first probe warms the connection (DNS, TLS), so only the second, returned value
        // measures the round trip.
        try { await BackendHttp.ProbeAsync(_http, s.PingUrl, timeout, ct); return await BackendHttp.ProbeAsync(_http, s.PingUrl, timeout, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { _logger.LogDebug(ex, "LibreSpeed sunucusu yanıt vermedi: {Server}", s.Name); return null; }
    }

    /// <summary>getIP.php?isp=true → <c>rawIspInfo.org</c> (ipinfo biçimi; baştaki AS numarası atılır). Alınamazsa null; test sürer.</summary>
    private async Task<string?> FetchIspAsync(Uri url, CancellationToken ct)
    {
        try
        {
            // The linked source adds a 5 s limit; when only that fires, ct is not cancelled, so
            // the generic catch returns null.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(5));
            // The relative "?isp=true" keeps the path of url and replaces its query.
            using var resp = await _http.GetAsync(new Uri(url, "?isp=true"), HttpCompletionOption.ResponseHeadersRead, cts.Token);
            BackendHttp.EnsureOk(resp);
            using var doc = JsonDocument.Parse(await BackendHttp.ReadBoundedAsync(resp.Content, MaxIpBytes, cts.Token));
            // Any other JSON shape yields null rather than an error.
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("rawIspInfo", out var raw)
                || raw.ValueKind != JsonValueKind.Object || !raw.TryGetProperty("org", out var org) || org.ValueKind != JsonValueKind.String) return null;
            // A leading AS number is removed, e.g. "AS64500 Example Net" becomes "Example Net",
            // and the rest goes through StripControl.
            var isp = LibreSpeedServer.StripControl(System.Text.RegularExpressions.Regex.Replace(org.GetString()!, @"^AS\d+\s+", ""));
            // Empty becomes null, and text longer than 80 characters is cut to its first 80.
            return isp.Length == 0 ? null : isp.Length > 80 ? isp[..80] : isp;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { _logger.LogDebug(ex, "LibreSpeed ISP bilgisi alınamadı"); return null; }
    }
}
