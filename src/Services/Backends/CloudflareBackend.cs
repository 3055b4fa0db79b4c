/*
 * Runs a speed test against Cloudflare's speed endpoints and fills the result object passed in by
 * BackendRunner.RunGuardedAsync. It first fetches /meta for ISP and location, falling back to the
 * colo code in the CF-RAY header of a zero-byte download when /meta gives none. It then measures
 * latency, download throughput and upload throughput, in that order. Metadata failures leave those
 * fields empty instead of failing the run, while cancellation coming from the caller's token is
 * rethrown. The server and isp locals captured by Report are set after metadata arrives, so every
 * later progress report carries the resolved label.
 */
using Microsoft.Extensions.Logging;
using NetworkSpeedMonitor.Models;

namespace NetworkSpeedMonitor.Services.Backends;

public sealed record CloudflareMeta(string? Isp, string? City, string? Country, string? Colo)
{
    /// <summary>
    /// Blank input, a non-object root and malformed JSON all yield an all-null record, so callers
    /// never get null back.
    /// </summary>
    public static CloudflareMeta Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new CloudflareMeta(null, null, null, null);
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var e = doc.RootElement;
            if (e.ValueKind != System.Text.Json.JsonValueKind.Object) return new CloudflareMeta(null, null, null, null);
            var colo = Str(e, "colo");

            // Str returns null when colo is an object, so this branch reads the nested iata code
            // first and then its city; e.g. {"colo":{"iata":"AMS"}} gives Colo "AMS".
            if (colo is null && e.TryGetProperty("colo", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.Object)
                colo = Str(c, "iata") ?? Str(c, "city");

            
            return new CloudflareMeta(Str(e, "asOrganization"), Str(e, "city"), Str(e, "country"), colo);
        }
        catch (System.Text.Json.JsonException) { return new CloudflareMeta(null, null, null, null); }
    }

    /// <summary>
    /// Only string-valued properties count; the value is trimmed, stripped of control characters
    /// and cut to 80 characters, and a missing, non-string or blank value becomes null.
    /// </summary>
    private static string? Str(System.Text.Json.JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v) || v.ValueKind != System.Text.Json.JsonValueKind.String) return null;
        var s = v.GetString()?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        s = new string(s.Where(ch => !char.IsControl(ch)).ToArray());
        return s.Length > 80 ? s[..80] : s;
    }

    /// <summary>
    /// Accepts the text after the last hyphen only if it is 3–4 uppercase ASCII letters, so
    /// "8a1b2c-FRA" gives "FRA" while "8a1b2c-fra" or a ray with no hyphen gives null.
    /// </summary>
    public static string? ColoFromRay(string? ray)
    {
        if (string.IsNullOrEmpty(ray) || ray.Length > 64) return null; 
        var i = ray.LastIndexOf('-');
        if (i < 0) return null;
        var tail = ray[(i + 1)..];
        return tail.Length is >= 3 and <= 4 && tail.All(ch => ch is >= 'A' and <= 'Z') ? tail : null;
    }

    /// <summary>
    /// Colo wins over City; with neither, the label is just the backend name.
    /// </summary>
    public string ServerLabel => (Colo ?? City) is { } place ? $"Cloudflare – {place}" : "Cloudflare";
    /// <summary>
    /// Joins only non-empty parts, so City "Berlin" with a null Country gives "Berlin", and both
    /// empty gives null rather than "".
    /// </summary>
    public string? Location => string.Join(", ", new[] { City, Country }.Where(x => !string.IsNullOrEmpty(x))) is { Length: > 0 } l ? l : null;
}

public sealed class CloudflareBackend : ISpeedTestBackend
{
    public const string BackendName = "Cloudflare";
    private const string Host = "https://speed.cloudflare.com";

    private readonly ILogger<CloudflareBackend> _logger;
    private readonly HttpClient _http;
    private readonly TransferOptions _opt;
    public string Name => BackendName;

    /// <summary>
    /// Upper limit on the /meta body passed to ReadBoundedAsync.
    /// </summary>
    private const int MaxMetaBytes = 65_536; 
    /// <summary>
    /// Byte count requested per download request, used both in the URL and as the chunk size passed
    /// to RunDownloadAsync.
    /// </summary>
    private const long DownloadChunk = 25_000_000;

    public CloudflareBackend(ILogger<CloudflareBackend> logger)
        : this(logger, BackendHttp.Shared, new TransferOptions()) { }

    public CloudflareBackend(ILogger<CloudflareBackend> logger, HttpClient http, TransferOptions opt)
    { _logger = logger; _http = http; _opt = opt; }

    public async Task<BackendAvailability> CheckAsync(CancellationToken ct)
    {
        // Caller cancellation propagates; any other exception, including a timeout not caused by
        // ct, is reported as Unreachable with its message.
        try { await BackendHttp.ProbeAsync(_http, new Uri($"{Host}/__down?bytes=0"), TimeSpan.FromSeconds(5), ct); return BackendAvailability.Ok; }
        catch (System.OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return BackendAvailability.Unreachable(ex.Message); }
    }

    public Task<SpeedTestResult> RunAsync(CancellationToken ct, bool isManual, IProgress<SpeedTestProgress>? progress)
    => BackendRunner.RunGuardedAsync(BackendName, isManual, ct, _logger, async (result, token) =>
    {
        var transfer = new HttpTransfer(_http, _opt);

        string server = BackendName; string? isp = null;
        // Subscriber exceptions are logged and swallowed so a faulty progress handler cannot abort
        // the measurement.
        void Report(SpeedTestPhase ph, double? mbps, double? ping, double frac, double? loaded = null)
        { try { progress?.Report(new SpeedTestProgress(ph, mbps, ping, frac, server, isp, loaded)); } catch (Exception ex) { _logger.LogDebug(ex, "Progress abonesi hata verdi"); } }
        Report(SpeedTestPhase.Connecting, null, null, 0);

        var meta = await FetchMetaAsync(token); 
        // The CF-RAY request is made only when /meta gave no colo.
        if (meta.Colo is null) meta = meta with { Colo = await FetchColoAsync(token) };

        server = meta.ServerLabel; isp = meta.Isp; result.ServerName = server; result.Isp = meta.Isp; result.ServerLocation = meta.Location;
        // Repeats the Connecting report so listeners see the resolved server label and ISP.
        Report(SpeedTestPhase.Connecting, null, null, 0);

        var pingUrl = new Uri($"{Host}/__down?bytes=0");
        // Progress fraction is i/n, the share of latency samples taken so far.
        var samples = await transfer.MeasureLatencyAsync(pingUrl,
            (i, n, ms) => Report(SpeedTestPhase.Ping, null, ms, (double)i / n), token);
        result.PingMs = LatencyStats.Median(samples); result.JitterMs = LatencyStats.Jitter(samples);
        Report(SpeedTestPhase.Ping, null, result.PingMs, 1);

        var down = await transfer.RunDownloadAsync(
            () => new Uri($"{Host}/__down?bytes={DownloadChunk}&r={Random.Shared.Next()}"),
            DownloadChunk,
            c => BackendHttp.ProbeAsync(_http, pingUrl, TimeSpan.FromSeconds(_opt.ProbeTimeoutSeconds), c),
            (m, f, lat) => Report(SpeedTestPhase.Download, m, null, f, lat), token);
        result.DownloadMbps = down.Mbps; result.DownloadLatencyMs = down.LoadedLatencyMs;

        // The upload payload is built once here, sized by UploadChunkBytes, and handed to
        // RunUploadAsync.
        var noise = HttpTransfer.MakeNoise(_opt.UploadChunkBytes);
        var up = await transfer.RunUploadAsync(
            () => new Uri("https://speed.cloudflare.com/__up"),
            noise,
            c => BackendHttp.ProbeAsync(_http, pingUrl, TimeSpan.FromSeconds(_opt.ProbeTimeoutSeconds), c),
            (m, f, lat) => Report(SpeedTestPhase.Upload, m, null, f, lat), token);
        result.UploadMbps = up.Mbps; result.UploadLatencyMs = up.LoadedLatencyMs;

        Report(SpeedTestPhase.Done, result.DownloadMbps, result.PingMs, 1);
    }, timeout: TimeSpan.FromSeconds(_opt.OverallTimeoutSeconds));

    /// <summary>
    /// Reads headers only, under a 5-second limit linked to ct; failures and that limit yield null,
    /// but cancellation of ct is rethrown.
    /// </summary>
    private async Task<string?> FetchColoAsync(CancellationToken ct)
    {
        try {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(5));
            using var r = await _http.GetAsync(new Uri($"{Host}/__down?bytes=0"), HttpCompletionOption.ResponseHeadersRead, cts.Token);

            return r.Headers.TryGetValues("CF-RAY", out var v) ? CloudflareMeta.ColoFromRay(v.FirstOrDefault()) : null;
        } catch (System.OperationCanceledException) when (ct.IsCancellationRequested) { throw; } catch (Exception ex) { _logger.LogDebug(ex, "CF-RAY okunamadı"); return null; }
    }

    /// <summary>
    /// Any exception from the request, status check, bounded read or decoding is logged at debug
    /// level and yields empty metadata, so the test continues without location details.
    /// </summary>
    private async Task<CloudflareMeta> FetchMetaAsync(CancellationToken ct)
    {
        try {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(5));
            using var resp = await _http.GetAsync(new Uri($"{Host}/meta"), HttpCompletionOption.ResponseHeadersRead, cts.Token);
            BackendHttp.EnsureOk(resp);
            var bytes = await BackendHttp.ReadBoundedAsync(resp.Content, MaxMetaBytes, cts.Token);
            return CloudflareMeta.Parse(System.Text.Encoding.UTF8.GetString(bytes));
        }
        catch (System.OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        { _logger.LogDebug(ex, "Cloudflare /meta alınamadı"); return new CloudflareMeta(null, null, null, null); }
    }
}
