// Stand-in for the outside servers the program talks to, for runs and tests on this machine (which
// reaches no outside server): speed.cloudflare.com (/meta, /__down, /__up), a LibreSpeed server list
// and a classic LibreSpeed test server (garbage.php, empty.php, getIP.php), the update manifest hosts
// fenneria.com / blog.fenneria.com (static files) and the captive-portal check www.msftconnecttest.com.
// up.sh points those host names here through /etc/hosts. It routes by Host header and moves real
// bytes: downloads stream fresh random bytes, uploads are read and counted whole, Server-Timing holds
// the real time spent before the answer.
//
// Usage: SpeedServer --certs DIR [--www DIR] [--http IP:PORT]... [--https IP:PORT]...
//                    [--test-host NAME] [--list-host NAME]
// With no --http/--https it only makes the CA (DIR/ca.crt, DIR/ca.key) and exits. Every start signs a
// new server certificate with that CA for all the host names (written to DIR/server.crt).
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.StaticFiles;

string Opt(string name, string def) { int i = Array.LastIndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : def; }
List<IPEndPoint> Eps(string name) => args.Select((a, i) => (a, i)).Where(p => p.a == name && p.i + 1 < args.Length)
    .Select(p => IPEndPoint.Parse(args[p.i + 1])).ToList();

const string Cf = "speed.cloudflare.com", Msft = "www.msftconnecttest.com";
// Labels of this stand-in "network", shown where the real servers name their site and provider.
const string Colo = "LCL", Org = "SpeedServer stand-in network", City = "Loopback", Country = "ZZ";

var certDir = Path.GetFullPath(Opt("--certs", "/tmp/speedserver/certs"));
var www = Path.GetFullPath(Opt("--www", "/tmp/speedserver/www"));
var testHost = Opt("--test-host", "librespeed-test.example.net").ToLowerInvariant();
var listHost = Opt("--list-host", "librespeed.org").ToLowerInvariant();
var names = new[] { Cf, "fenneria.com", "blog.fenneria.com", Msft, testHost, listHost }.Distinct().ToArray();
List<IPEndPoint> http = Eps("--http"), https = Eps("--https");

var ca = LoadOrMakeCa(certDir);
if (http.Count + https.Count == 0) return;
var serverCert = MakeServerCert(ca, names);
File.WriteAllText(Path.Combine(certDir, "server.crt"), serverCert.ExportCertificatePem() + "\n" + ca.ExportCertificatePem() + "\n");

var builder = WebApplication.CreateBuilder();
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning).AddFilter("Microsoft.Hosting", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Limits.MaxRequestBodySize = null; // uploads of any size are read whole
    foreach (var ep in http) k.Listen(ep);
    foreach (var ep in https) k.Listen(ep, l => l.UseHttps(serverCert));
});
var app = builder.Build();
var types = new FileExtensionContentTypeProvider();

app.Run(async ctx =>
{
    var sw = Stopwatch.StartNew();
    var (req, res, ct) = (ctx.Request, ctx.Response, ctx.RequestAborted);
    var host = req.Host.Host.ToLowerInvariant();
    var path = req.Path.Value ?? "/";
    var ip = ctx.Connection.RemoteIpAddress is { } a ? (a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a).ToString() : "";
    res.Headers.CacheControl = "no-store";
    void Timing() => res.Headers["Server-Timing"] = "cfRequestDuration;dur=" + sw.Elapsed.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture);

    if (host == Cf)
    {
        res.Headers["CF-RAY"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)) + "-" + Colo;
        switch (path)
        {
            case "/meta":
                Timing();
                await res.WriteAsJsonAsync(new { clientIp = ip, asOrganization = Org, colo = Colo, city = City, country = Country, httpProtocol = req.Protocol }, ct);
                return;
            case "/__down":
                if (!long.TryParse(req.Query["bytes"], NumberStyles.None, CultureInfo.InvariantCulture, out var n)) { res.StatusCode = 400; return; }
                Timing();
                await SendRandom(res, n, ct);
                return;
            case "/__up" when HttpMethods.IsPost(req.Method):
                var got = await Drain(req, ct);
                Timing();
                await res.WriteAsync(got.ToString(CultureInfo.InvariantCulture), ct);
                return;
        }
    }
    if (host == testHost)
    {
        // The classic backend's files, also when the list puts them under a folder (backend/garbage.php).
        var file = path[(path.LastIndexOf('/') + 1)..];
        if (file == "garbage.php")
        {
            // ckSize: count of 1 MiB chunks, 4 by default, at most 1024 (as the classic backend).
            var mib = int.TryParse(req.Query["ckSize"], NumberStyles.None, CultureInfo.InvariantCulture, out var c) ? Math.Min(c, 1024) : 4;
            res.Headers.ContentDisposition = "attachment; filename=random.dat";
            await SendRandom(res, mib * 1048576L, ct);
            return;
        }
        if (file == "empty.php") { await Drain(req, ct); return; }
        if (file == "getIP.php")
        {
            var isp = req.Query["isp"] == "true";
            await res.WriteAsJsonAsync(new { processedString = isp ? $"{ip} - {Org}, {Country}" : ip, rawIspInfo = isp ? (object)new { ip, org = Org, city = City, country = Country } : "" }, ct);
            return;
        }
    }
    if (host == listHost && path is "/servers.json" or "/backend-servers/servers.php")
    {
        await res.WriteAsJsonAsync(new[] { new { id = 1, name = $"{testHost} (stand-in)", server = $"https://{testHost}/",
            dlURL = "garbage.php", ulURL = "empty.php", pingURL = "empty.php", getIpURL = "getIP.php" } }, ct);
        return;
    }
    if (host is "fenneria.com" or "blog.fenneria.com")
    {
        var file = Path.GetFullPath(Path.Combine(www, path.TrimStart('/')));
        if (file.StartsWith(www + "/", StringComparison.Ordinal) && File.Exists(file))
        {
            res.ContentType = types.TryGetContentType(file, out var type) ? type : "application/octet-stream";
            res.ContentLength = new FileInfo(file).Length;
            await res.SendFileAsync(file, ct);
            return;
        }
    }
    if (host == Msft && path == "/connecttest.txt")
    {
        res.ContentType = "text/plain";
        res.ContentLength = 22;
        await res.WriteAsync("Microsoft Connect Test", ct);
        return;
    }
    res.StatusCode = 404;
});

Console.WriteLine($"SpeedServer: {string.Join(", ", http.Select(e => "http://" + e).Concat(https.Select(e => "https://" + e)))} for {string.Join(", ", names)}");
app.Run();

static async Task SendRandom(HttpResponse res, long n, CancellationToken ct)
{
    res.ContentType = "application/octet-stream";
    res.ContentLength = n;
    var buf = new byte[64 * 1024];
    for (long left = n; left > 0; left -= buf.Length)
    {
        Random.Shared.NextBytes(buf);
        await res.Body.WriteAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, left)), ct);
    }
}

static async Task<long> Drain(HttpRequest req, CancellationToken ct)
{
    var buf = new byte[64 * 1024];
    long total = 0;
    int n;
    while ((n = await req.Body.ReadAsync(buf, ct)) > 0) total += n;
    return total;
}

static X509Certificate2 LoadOrMakeCa(string dir)
{
    string crt = Path.Combine(dir, "ca.crt"), key = Path.Combine(dir, "ca.key");
    if (File.Exists(crt) && File.Exists(key)) return X509Certificate2.CreateFromPemFile(crt, key);
    Directory.CreateDirectory(dir);
    var rsa = RSA.Create(2048);
    var req = new CertificateRequest("CN=SpeedServer stand-in CA", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
    req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
    var ca = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
    File.WriteAllText(key, "");
    if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(key, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    File.WriteAllText(key, rsa.ExportPkcs8PrivateKeyPem());
    File.WriteAllText(crt, ca.ExportCertificatePem());
    return ca;
}

static X509Certificate2 MakeServerCert(X509Certificate2 ca, string[] names)
{
    var rsa = RSA.Create(2048);
    var req = new CertificateRequest("CN=" + names[0], rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    foreach (var n in names) san.AddDnsName(n);
    req.CertificateExtensions.Add(san.Build());
    req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
    req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
    req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
    req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
    var serial = RandomNumberGenerator.GetBytes(16);
    serial[0] &= 0x7f;
    var notAfter = DateTimeOffset.UtcNow.AddYears(2);
    using var cert = req.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), notAfter < ca.NotAfter ? notAfter : ca.NotAfter, serial);
    return cert.CopyWithPrivateKey(rsa);
}
