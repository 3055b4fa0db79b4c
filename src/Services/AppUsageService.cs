/*
 * Reports bytes received and sent per application for today, the last 7 days or the last 30 days,
 * using the Windows connection-profile attribution API. GetAsync serves results from a cache kept
 * per range and otherwise runs QueryAsync on the thread pool. Merge folds the raw entries into one
 * row per display name, largest total first. DisplayName derives a readable name from the id when
 * no name is given.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;

namespace NetworkSpeedMonitor.Services;

public sealed record AppUsageRow(string Name, long BytesIn, long BytesOut)
{
    public long Total => BytesIn + BytesOut;
}

// Uygulama bazlı ağ kullanımı (Windows bağlantı profili verisi), aralık başına 60 sn önbellekli.
public sealed class AppUsageService
{
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(60);
    private readonly object _lock = new();
    private readonly Dictionary<AppUsageRange, (DateTime At, IReadOnlyList<AppUsageRow> Rows)> _cache = new();

    public async Task<IReadOnlyList<AppUsageRow>> GetAsync(AppUsageRange range)
    {
        // The lock covers only cache reads and writes, not the query, so two callers that miss at
        // once both query and the later write wins.
        lock (_lock)
            if (_cache.TryGetValue(range, out var c) && DateTime.UtcNow - c.At < CacheFor) return c.Rows;
        IReadOnlyList<AppUsageRow> rows;
        // Task.Run moves the start of the WinRT call off the caller's thread; any failure becomes
        // an empty list.
        try { rows = await Task.Run(() => QueryAsync(range)); }
        catch { rows = Array.Empty<AppUsageRow>(); }
        // Hatalı (boş) sonuç da önbelleğe alınır: süre dolana kadar sorgu tekrarlanmaz.
        lock (_lock) _cache[range] = (DateTime.UtcNow, rows);
        return rows;
    }

    private static async Task<IReadOnlyList<AppUsageRow>> QueryAsync(AppUsageRange range)
    {
        // Falls back to the first known profile when there is no internet profile; with no profile
        // at all the result is empty.
        var profile = NetworkInformation.GetInternetConnectionProfile()
            ?? NetworkInformation.GetConnectionProfiles().FirstOrDefault();
        if (profile == null) return Array.Empty<AppUsageRow>();
        var now = DateTimeOffset.Now;
        // Today starts at local midnight with the current offset; any range other than Today and
        // Days7 means 30 days.
        var floor = range switch
        {
            AppUsageRange.Today => new DateTimeOffset(now.Date, now.Offset),
            AppUsageRange.Days7 => now.AddDays(-7),
            _ => now.AddDays(-30),
        };
        // DoNotCare counts usage whether or not it was roaming or shared.
        var states = new NetworkUsageStates { Roaming = TriStates.DoNotCare, Shared = TriStates.DoNotCare };
        var usage = await profile.GetAttributedNetworkUsageAsync(floor, now, states);
        // The counters arrive unsigned and are cast to long before merging.
        return Merge(usage.Select(a => (a.AttributionName, a.AttributionId, (long)a.BytesReceived, (long)a.BytesSent)));
    }

    /// <summary>
    /// Entries with a zero total are dropped, grouping ignores case, and the first name seen
    /// becomes the row name, e.g. ("App",10,5) and ("app",1,0) give one row "App" with 11 in, 5 out
    /// and total 16.
    /// </summary>
    public static IReadOnlyList<AppUsageRow> Merge(IEnumerable<(string? Name, string? Id, long In, long Out)> items)
        => items.Where(i => i.In + i.Out > 0)
            .GroupBy(i => DisplayName(i.Name, i.Id), StringComparer.OrdinalIgnoreCase)
            .Select(g => new AppUsageRow(g.Key, g.Sum(x => x.In), g.Sum(x => x.Out)))
            .OrderByDescending(r => r.Total)
            .ToList();

    // Ad varsa o; yoksa kimlikten okunur bir ad türetilir.
    public static string DisplayName(string? name, string? id)
    {
        if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
        // Entries with neither a name nor an id all merge under the empty name.
        if (string.IsNullOrWhiteSpace(id)) return "";
        id = id.Trim();
        if (id.Contains('\\') || id.Contains('/'))
        {
            // Path-like ids keep only the part after the last separator, so "C:\Tools\sync.exe"
            // gives "sync" once the four-character ".exe" is cut.
            var file = id[(id.LastIndexOfAny(new[] { '\\', '/' }) + 1)..];
            return file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? file[..^4] : file;
        }
        // Paket kimliklerinde son '_' ve sonrası atılır.
        var u = id.LastIndexOf('_');
        // For example, "Sample.App_abc123" gives "Sample.App"; an id whose only underscore is at
        // position 0 is kept whole.
        return u > 0 ? id[..u] : id;
    }
}
