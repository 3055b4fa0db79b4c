using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace NetworkSpeedMonitor.Services.Backends;

/// <summary>
/// Arka uç istemcileri için ortak HTTP yardımcıları.
///
///  • <see cref="Shared"/> — paylaşılan, uzun ömürlü <see cref="HttpClient"/>: sınırsız zaman aşımı
///    (testler kendi sürelerini yönetir), bağlantı havuzu, otomatik sıkıştırma çözme kapalı, <c>User-Agent</c>.
///  • Yanıt gövdesi boyut-sınırlı okunur (bellek tüketimine karşı).
/// </summary>
public static class BackendHttp
{
    /// <summary>Paylaşılan istemci (tembel; ilk kullanımda kurulur). <b>Dispose edilmez.</b></summary>
    public static HttpClient Shared => _shared.Value;

    /// <summary>
    /// The default Lazy mode is thread-safe, so Create runs once even on concurrent first access.
    /// </summary>
    private static readonly Lazy<HttpClient> _shared = new(Create);

    private static HttpClient Create() => CreateClient(null);

    /// <summary>
    /// Uygulama sürüm dizgisi; assembly'nin bilgi sürümünden (derleme üst verisi çıkarılarak),
    /// yoksa assembly sürüm numarasından türetilir.
    /// </summary>
    public static string AppVersion()
    {
        try
        {
            var info = typeof(BackendHttp).Assembly.GetCustomAttributes(
                typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault();
            var v = info?.InformationalVersion;
            // Drops build metadata: "1.2.3+abc" becomes "1.2.3".
            if (v is not null) v = v.Split('+')[0]; // build metadata çıkar
            if (!string.IsNullOrWhiteSpace(v)) return v;
            return typeof(BackendHttp).Assembly.GetName().Version?.ToString(3) ?? "0";
        }
        catch { return "0"; }
    }

    /// <summary>Test/özel isteyenler için ayrı, tek kullanımlık istemci (sahibi Dispose eder). <paramref name="connectCheck"/>
    /// verilirse bağlanmadan hemen önce her uzak adresle çağrılır; fırlatırsa o adrese bağlanılmaz.</summary>
    public static HttpClient CreateClient(BindIPEndPoint? connectCheck)
    {
        // net48 has no SocketsHttpHandler. Mono's HttpClientHandler runs Mono's own SocketsHttpHandler, which
        // has no connect hook; WebRequestHandler runs HttpWebRequest, which calls the ServicePoint's
        // BindIPEndPointDelegate with each resolved address just before connecting (see ServicePointSettings).
        // ConnectTimeout has no counterpart in either: every caller's token bounds the connect.
        HttpClientHandler handler = connectCheck is null ? new HttpClientHandler { MaxConnectionsPerServer = 16 } : new WebRequestHandler();
        // Redirects are not followed, so a 3xx reaches EnsureOk as a failure. With decompression
        // off, bodies are read exactly as sent.
        handler.AllowAutoRedirect = false;
        handler.UseCookies = false;
        handler.AutomaticDecompression = DecompressionMethods.None;
        // The timeout is infinite; every request must be bounded by its caller's token, as
        // ProbeAsync and RunGuardedAsync do.
        return new HttpClient(connectCheck is null ? handler : new ServicePointSettings(handler, connectCheck), disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan,
            DefaultRequestHeaders = { UserAgent = { new ProductInfoHeaderValue("NetworkSpeedMonitor", AppVersion()) }, CacheControl = new CacheControlHeaderValue { NoCache = true } },
        };
    }

    /// <summary>HttpWebRequest'in ayarları host'un ServicePoint'inde durur: her istekten önce oraya yazılır.</summary>
    private sealed class ServicePointSettings(HttpMessageHandler inner, BindIPEndPoint connectCheck) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var sp = ServicePointManager.FindServicePoint(request.RequestUri);
            sp.ConnectionLimit = 16;                    // MaxConnectionsPerServer
            sp.ConnectionLeaseTimeout = 5 * 60 * 1000;  // PooledConnectionLifetime
            sp.BindIPEndPointDelegate = connectCheck;   // ConnectCallback
            return base.SendAsync(request, ct);
        }
    }

    /// <summary>
    /// Başarılı değilse <see cref="HttpRequestException"/> + <see cref="HttpResponseMessage.StatusCode"/>
    /// ile fırlatır: hata sınıflandırması 403/5xx/çevrimdışını bunlardan ayırt eder.
    /// </summary>
    public static void EnsureOk(HttpResponseMessage resp)
    {
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"HTTP {(int)resp.StatusCode}") { Data = { ["StatusCode"] = resp.StatusCode } };
    }

    /// <summary>Yanıt gövdesini belleğe <paramref name="maxBytes"/> sınırıyla oku (kötüye kullanım/DoS önlemi).</summary>
    public static async Task<byte[]> ReadBoundedAsync(HttpContent content, int maxBytes, CancellationToken ct)
    {
        using var s = await content.ReadAsStreamAsync();
        using var ms = new MemoryStream();
        var buf = new byte[8192];
        int read;
        while ((read = await s.ReadAsync(buf, ct)) > 0)
        {
            // Checked before writing. With maxBytes 10000, chunks of 8192 + 1808 are accepted, and
            // one more byte throws.
            if (ms.Length + read > maxBytes) throw new InvalidDataException("Yanıt gövdesi sınırı aştı.");
            ms.Write(buf, 0, read);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Tek bir isteğin gecikmesini ölçer: <c>Server-Timing</c> başlığı varsa sunucu işlem süresi
    /// düşülür (en az 0,5 ms). Başlık yoksa ham başlık-alma süresi döner.
    /// </summary>
    public static async Task<double> ProbeAsync(HttpClient http, Uri url, System.TimeSpan timeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Bounds only the wait for headers, because the body is never read here.
        cts.CancelAfter(timeout);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
        // Measured to the arrival of headers, including any connection setup the pool needs.
        double first = sw.Elapsed.TotalMilliseconds;
        // Timing is taken first, but a non-success status still throws.
        EnsureOk(resp);
        if (resp.Headers.TryGetValues("Server-Timing", out var tv))
            return System.Math.Max(0.5, first - ServerTiming.ProcessingMs(tv));
        return first;
    }
}

/// <summary>
/// <c>Server-Timing</c> başlığından sunucu işlem süresini çözümler. <b>Hiçbir ağ çağrısı yapmaz</b> (saf ayrıştırma).
/// </summary>
public static class ServerTiming
{
    // Yalnız bu metrik adları sayılır; diğerleri yok sayılır.
    private static readonly string[] Names = { "cfspeededge", "cfspeedworker", "cfrequestduration" };

    /// <summary>Server-Timing başlığından sunucu işlem süresini (ms) toplar. Hiç yoksa 0 döner.</summary>
    /// <example><c>cfspeededge;dur=0.45, cfspeedworker;dur=0.40 → 0.85</c></example>
    public static double ProcessingMs(IEnumerable<string> headerValues)
    {
        // Values are split on commas across all header lines, and metric names match
        // case-insensitively. Each dur must parse with invariant culture and lie within 0–5000 to
        // count.
        double total = 0;
        foreach (var headerItem in headerValues)
        foreach (var item in headerItem.Split(','))
        {
            var parts = item.Split(';').Select(p => p.Trim()).ToArray();
            // Entries without parameters or with other names, such as "app;dur=3", add nothing.
            if (parts.Length < 2 || !Names.Contains(parts[0].ToLowerInvariant())) continue;
            foreach (var dur in parts.Skip(1))
                if (dur.StartsWith("dur=", System.StringComparison.OrdinalIgnoreCase)
                    && double.TryParse(System.MemoryExtensions.AsSpan(dur, 4),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var ms)
                    && double.IsFinite(ms) && ms >= 0 && ms <= 5000) total += ms;
        }
        return total;
    }
}
