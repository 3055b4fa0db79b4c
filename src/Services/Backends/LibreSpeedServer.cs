using System.Text.Json;

namespace NetworkSpeedMonitor.Services.Backends;

/// <summary>Bir LibreSpeed sunucusu (bakın <c>speedtest-servers.json</c>). URL'ler mutlak; her biri sunucu taban URL'sine
/// aynı host'ta çözümlenmiştir (başka host'a çözümlenen yol reddedilir; <see cref="HostGuard.IsAllowedServerUri"/>).</summary>
public sealed record LibreSpeedServer(string Name, Uri PingUrl, Uri DownloadUrl, Uri UploadUrl, Uri? GetIpUrl)
{
    /// <summary>JSON metninden sunucuları ayrıştırır; izin dışı host/şema reddedilir, en çok <paramref name="max"/> alır
    /// (sınırsız sunucu/uzunluk girdisi ⇒ kaynak tüketimi/DoS engeli). Geçersiz JSON ⇒ boş liste.</summary>
    public static List<LibreSpeedServer> ParseList(string json, int max = 300)
    {
        var list = new List<LibreSpeedServer>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                // The cap counts accepted servers, not array entries, so rejected entries do not
                // use it up.
                if (list.Count >= max) break;
                if (e.ValueKind != JsonValueKind.Object) continue;
                string? name = Str(e, "name"), server = Str(e, "server"), dl = Str(e, "dlURL"), ul = Str(e, "ulURL"), ping = Str(e, "pingURL");
                if (name is null || server is null || dl is null || ul is null || ping is null) continue;
                if (server.StartsWith("//")) server = "https:" + server;
                if (!Uri.TryCreate(server, UriKind.Absolute, out var baseUri) || !HostGuard.IsAllowedServerUri(baseUri)) continue;
                name = StripControl(name);                              // sunucu adı → log/Logs/tray (log enjeksiyonu)
                // A name made only of control characters or whitespace is dropped.
                if (name.Length == 0) continue;
                var baseCanon = new Uri(baseUri.AbsoluteUri.EndsWith('/') ? baseUri.AbsoluteUri : baseUri.AbsoluteUri + "/");
                var download = Join(baseCanon, dl); var upload = Join(baseCanon, ul); var pingU = Join(baseCanon, ping);
                if (download is null || upload is null || pingU is null) continue;
                // getIpURL is optional. If it is present but rejected, the server is still kept
                // with a null GetIpUrl.
                Uri? getIp = Str(e, "getIpURL") is { } gi ? Join(baseCanon, gi) : null;
                list.Add(new LibreSpeedServer(name.Length > 80 ? name[..80] : name, pingU, download, upload, getIp));
            }
        }
        catch (JsonException) { }
        return list;
    }

    /// <summary>Addan tüm <c>Char.IsControl</c> karakterleri (CR/LF/TAB/ESC dahil) silinir ve baş/son boşluk
    /// kırpılır ⇒ log/Logs/tray'e yazıldığında CR/LF/ESC üretilemez.</summary>
    public static string StripControl(string s) => new string(s.Where(c => !char.IsControl(c)).ToArray()).Trim();

    /// <summary>
    /// A missing, non-string, empty or longer-than-512 value gives null, which makes the caller
    /// skip the entry.
    /// </summary>
    private static string? Str(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 and <= 512 } s ? s : null;

    /// <summary>Görece yolu taban URL'e çözümler ve sonucun izinli olduğunu ve aynı host'ta kaldığını denetler.</summary>
    private static Uri? Join(Uri baseUri, string rel)
    {
        // An absolute rel replaces the base entirely, which is why the host is compared next.
        if (!Uri.TryCreate(baseUri, rel, out var u)) return null;
        if (!HostGuard.IsAllowedServerUri(u) || !string.Equals(u.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase)) return null;
        return u;
    }

    /// <summary>Ön eleme: adı <paramref name="countryHints"/> ipuçlarından biriyle (en az 2 karakter,
    /// büyük/küçük harf duyarsız) eşleşen sunucular karıştırılıp öne alınır; geri kalanlar da karıştırılıp arkaya eklenir.
    /// Sonuç en çok <paramref name="max"/> sunucudur.</summary>
    public static List<LibreSpeedServer> Prefilter(IReadOnlyList<LibreSpeedServer> all, IReadOnlyCollection<string> countryHints, int max, Random rng)
    {
        // One-character and empty hints are ignored. The near and other sets are disjoint, so no
        // server appears twice.
        var near = all.Where(s => countryHints.Any(h => h.Length > 1 && s.Name.Contains(h, StringComparison.OrdinalIgnoreCase))).OrderBy(_ => rng.Next()).ToList();
        var other = all.Where(s => !countryHints.Any(h => h.Length > 1 && s.Name.Contains(h, StringComparison.OrdinalIgnoreCase))).OrderBy(_ => rng.Next());
        // Near servers fill the cap first. If there are max or more of them, no others are
        // included.
        return near.Concat(other).Take(max).ToList();
    }

    /// <summary>En iyi sunucuyu seçer (saf politika): gecikmesi ölçülmemiş ya da pozitif olmayan satırları eler,
    /// kalanları gecikmeye göre artan sıralar; kazanan ilk satırdır, yoksa null.</summary>
    public static LibreSpeedServer? PickBest(IEnumerable<(LibreSpeedServer server, double? lat)> measured) =>
        measured.Where(m => m.lat is > 0).OrderBy(m => m.lat).Select(m => m.server).FirstOrDefault();
}
