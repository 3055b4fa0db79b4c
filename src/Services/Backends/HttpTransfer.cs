/*
 * Measures HTTP latency and throughput. MeasureLatencyAsync times repeated probes, and the
 * download and upload runners each wrap one request in a delegate and hand it to RunAsync.
 * RunAsync runs parallel worker loops that repeat that request and add transferred bytes to one
 * shared counter. It samples that counter at a fixed interval and can probe latency while the
 * transfer runs. Sampling ends at the time limit, when TransferCalculator.IsStable reports true,
 * or when an error occurred and no bytes moved; RunAsync then cancels the workers and computes the
 * final rate.
 */
namespace NetworkSpeedMonitor.Services.Backends;
public sealed record TransferOptions
{
    public int LatencyProbes { get; init; } = 20;
    public int Streams { get; init; } = 5;
    public double DownloadSeconds { get; init; } = 10;
    public double UploadSeconds { get; init; } = 8;
    public double WarmupSeconds { get; init; } = 1.0;
    public double StableMinSeconds { get; init; } = 5.0;
    /// <summary>
    /// Caps the body of each upload request at 10 * 1024 * 1024 = 10,485,760 bytes, and the body is
    /// further capped by the length of the noise buffer.
    /// </summary>
    public int UploadChunkBytes { get; init; } = 10 * 1024 * 1024;
    public int SampleIntervalMs { get; init; } = 120;
    public int ProbeIntervalMs { get; init; } = 400;
    public double ProbeTimeoutSeconds { get; init; } = 5;
    public double OverallTimeoutSeconds { get; init; } = 180;
}
/// <summary>
/// Bytes and Seconds come from the last counter sample, and LoadedLatencyMs is null when no loaded
/// probe succeeded.
/// </summary>
public sealed record TransferOutcome(double Mbps, double? LoadedLatencyMs, long Bytes, double Seconds);
/// <summary>
/// HTTP tabanlı iki yönlü aktarım + gecikme ölçümü.
/// </summary>
public sealed class HttpTransfer
{
    private HttpClient _http;
    private TransferOptions _opt;
    public HttpTransfer(HttpClient http, TransferOptions opt) { _http = http; _opt = opt; }
    /// <summary>Gerçek rastgele bayt kümesi (sıkıştırma alamaması için).</summary>
    public static byte[] MakeNoise(int bytes)
    {
        var b = new byte[bytes];
        // Fills the buffer from a cryptographic generator, so the payload has no pattern that
        // transport compression could shrink.
        using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(b);
        return b;
    }
    public async Task<IReadOnlyList<double>> MeasureLatencyAsync(
        Uri url,
        Action<int, int, double>? onSample, CancellationToken ct)
    {
        var timeout = TimeSpan.FromSeconds(_opt.ProbeTimeoutSeconds);
        // DNS/bağlantı ısındır
        await BackendHttp.ProbeAsync(_http, url, timeout, ct);
        var samples = new List<double>(_opt.LatencyProbes);
        var failures = 0;
        for (int i = 0; i < _opt.LatencyProbes; i++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                double ms = await BackendHttp.ProbeAsync(_http, url, timeout, ct);
                samples.Add(ms); onSample?.Invoke(i + 1, _opt.LatencyProbes, ms);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { failures++; }
            catch (System.Net.Http.HttpRequestException) { failures++; }
            // With 20 probes the limit is 20 / 2 = 10, so the eleventh failure throws.
            if (failures > _opt.LatencyProbes / 2)
                throw new System.Net.Http.HttpRequestException("Gecikme sondaları başarısız.");
        }
        // The list holds only successful probes and may be shorter than LatencyProbes.
        return samples;
    }
    /// <summary>
    /// Eşzamanlı akışlarla indirme; her akış beklenen boyutun iki katına kadar okur.
    /// urlFactory: istek başına yeni URL üretir.
    /// </summary>
    public Task<TransferOutcome> RunDownloadAsync(
        Func<Uri> urlFactory, long expectedBytes,
        Func<CancellationToken, Task<double>>? probe,
        Action<double, double, double?>? onTick, CancellationToken ct) =>
        RunAsync(_opt.DownloadSeconds, probe, onTick, ct,
        async (counter, stop) =>
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, urlFactory());
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, stop);
            BackendHttp.EnsureOk(resp);
            using var s = await resp.Content.ReadAsStreamAsync();
            // Stops one response after twice the expected size; for example, 25,000,000 expected
            // bytes stops after 50,000,000, and the worker loop then sends a new request.
            var buf = new byte[64 * 1024]; long got = 0; long limit = expectedBytes * 2;
            int n;
            while ((n = await s.ReadAsync(buf, stop)) > 0)
            {
                counter(n); got += n;
                if (got >= limit) break;
            }
        });
    /// <summary>
    /// Rastgele bayt gövdesiyle POST istemi + toplama.
    /// urlFactory: istek başına yükleme hedefi URL'si üretir.
    /// </summary>
    public Task<TransferOutcome> RunUploadAsync(
        Func<Uri> urlFactory, byte[] noise,
        Func<CancellationToken, Task<double>>? probe,
        Action<double, double, double?>? onTick, CancellationToken ct) =>
        RunAsync(_opt.UploadSeconds, probe, onTick, ct,
        async (counter, stop) =>
        {
            // Bytes are counted as they are written to the request stream, before the server has
            // answered.
            var content = new CountingContent(noise, Math.Min(_opt.UploadChunkBytes, noise.Length), counter);
            using var req = new HttpRequestMessage(HttpMethod.Post, urlFactory()) { Content = content };
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, stop);
            BackendHttp.EnsureOk(resp);
            using var s = await resp.Content.ReadAsStreamAsync();
            var buf = new byte[1024]; int total = 0; int n;
            while (total < 4096 && (n = await s.ReadAsync(buf, stop)) > 0) total += n; // yanıtın girişini oku
        });
    private sealed class CountingContent : HttpContent
    {
        private byte[] _noise; private int _len; private Action<int> _ctr;
        public CountingContent(byte[] noise, int length, Action<int> ctr)
        { _noise = noise; _len = length; _ctr = ctr; }
        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context)
        { await WriteAsync(stream, CancellationToken.None); }
        private async Task WriteAsync(Stream stream, CancellationToken ct)
        {
            int sent = 0;
            while (sent < _len)
            {
                // Writes 32 KiB slices and reports each slice to the counter after it is written,
                // so progress moves during a large body.
                int n = Math.Min(32 * 1024, _len - sent);
                await stream.WriteAsync(_noise.AsMemory(sent, n), ct);
                sent += n; _ctr(n);
            }
        }
        /// <summary>
        /// Returning a known length lets HttpClient send a Content-Length header instead of chunked
        /// encoding.
        /// </summary>
        protected override bool TryComputeLength(out long l) { l = _len; return true; }
    }
    private async Task<TransferOutcome> RunAsync(
        double seconds,
        Func<CancellationToken, Task<double>>? probe,
        Action<double, double, double?>? onTick,
        CancellationToken ct, Func<Action<int>, CancellationToken, Task> request)
    {
        // The stop token fires on caller cancellation or when sampling finishes, and it ends both
        // the workers and the prober.
        using var stopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var stop = stopCts.Token;
        Exception? firstError = null;
        long total = 0;
        var loaded = new List<double>();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The (0, 0) seed gives rate windows a starting point at time zero.
        var samples = new List<TransferSample> { new(0, 0) };
        var workers = Enumerable.Range(0, Math.Max(1, _opt.Streams)).Select(_ => Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                try { await request(n => Interlocked.Add(ref total, n), stop); }
                catch (OperationCanceledException) { break; }
                catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException)
                {
                    // Keeps only the first error; later errors do not replace it.
                    Interlocked.CompareExchange(ref firstError, e, null);
                    // If no worker has moved any bytes yet, this worker exits; otherwise it
                    // retries after 100 ms. ContinueWith absorbs a cancelled delay.
                    if (Interlocked.Read(ref total) == 0) return;
                    await Task.Delay(100, stop).ContinueWith(_ => { });
                }
            }
        })).ToList();
        var prober = Task.Run(async () =>
        {
            if (probe is null) return;
            // Waits max(300, WarmupSeconds * 500) ms, which is 500 ms at the default 1.0, before
            // taking loaded-latency samples.
            await Task.Delay((int)Math.Max(300, _opt.WarmupSeconds * 500), stop).ContinueWith(_ => { });
            while (!stop.IsCancellationRequested)
            {
                try { double ms = await probe(stop); lock (loaded) loaded.Add(ms); }
                catch (OperationCanceledException) { break; }
                catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException) { }
                await Task.Delay(_opt.ProbeIntervalMs, stop).ContinueWith(_ => { });
            }
        });
        try
        {
            do
            {
                // This delay uses the caller's token, so caller cancellation leaves the loop by
                // exception and still runs the finally block.
                await Task.Delay(_opt.SampleIntervalMs, ct);
                var t = sw.Elapsed.TotalSeconds;
                samples.Add(new TransferSample(t, Interlocked.Read(ref total)));
                double? latency;
                lock (loaded) latency = loaded.Count > 0 ? LatencyStats.Median(loaded) : null;
                // Progress is elapsed time over the time limit, clamped to 0..1; 5 s of a 10 s run
                // reports 0.5.
                onTick?.Invoke(TransferCalculator.WindowMbps(samples, 1.0), Math.Clamp(t / seconds, 0, 1), latency);
                if (t >= seconds) break;
                // Ends early when an error was recorded and the counter is still zero.
                if (firstError is not null && samples[^1].Bytes == 0) break;
            } while (!TransferCalculator.IsStable(samples, _opt.WarmupSeconds, _opt.StableMinSeconds, 3, 0.08));
        }
        finally
        {
            stopCts.Cancel();
            // Waits for every worker and the prober to finish before the counter and the latency
            // list are read, and swallows their exceptions.
            try { await Task.WhenAll(workers.Append(prober)); } catch { }
        }
        // Rethrows caller cancellation, which takes precedence over any transfer result.
        ct.ThrowIfCancellationRequested();
        // With no bytes moved, the first recorded error is surfaced; only without such an error is
        // the generic error raised.
        if (samples[^1].Bytes == 0 && firstError is not null) throw firstError;
        if (samples[^1].Bytes == 0) throw new InvalidDataException("Hiç veri aktarılmadı.");
        // FinalMbps receives the warm-up seconds along with the samples.
        double finalMbps = TransferCalculator.FinalMbps(samples, _opt.WarmupSeconds);
        double? latencySummary;
        lock (loaded) latencySummary = loaded.Count > 0 ? LatencyStats.Median(loaded) : null;
        return new(finalMbps, latencySummary, samples[^1].Bytes, samples[^1].T);
    }
}
