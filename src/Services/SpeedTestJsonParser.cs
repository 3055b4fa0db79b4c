using System.IO;
using System.Text.Json;
using NetworkSpeedMonitor.Models;

namespace NetworkSpeedMonitor.Services;

/// <summary>
/// Speedtest CLI'nin <c>--format=jsonl</c> çıktısındaki son <c>result</c> satırını sonuca işler.
/// Bant genişliği bayt/sn'dir: Mbps = bandwidth × 8 / 1 000 000.
/// </summary>
public static class SpeedTestJsonParser
{
    /// <summary>
    /// False when the output holds no result line. A line that is not valid JSON throws
    /// <see cref="JsonException"/>; a result without download/upload bandwidth or ping latency throws
    /// <see cref="InvalidDataException"/>. Other fields are optional and stay null when absent.
    /// </summary>
    public static bool Apply(string stdout, SpeedTestResult result)
    {
        JsonElement? found = null;
        foreach (var raw in stdout.Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith("{", StringComparison.Ordinal)) continue;
            using var doc = JsonDocument.Parse(line);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String &&
                type.GetString() == "result")
                found = doc.RootElement.Clone();
        }
        if (found is not { } r) return false;

        result.DownloadMbps = Required(r, "download", "bandwidth") * 8 / 1_000_000;
        result.UploadMbps = Required(r, "upload", "bandwidth") * 8 / 1_000_000;
        result.PingMs = Required(r, "ping", "latency");
        result.JitterMs = Number(Child(r, "ping"), "jitter");
        result.PacketLossPct = Number(r, "packetLoss");
        result.Isp = Text(r, "isp");
        var server = Child(r, "server");
        result.ServerName = Text(server, "name");
        string? location = Text(server, "location"), country = Text(server, "country");
        result.ServerLocation = country is null ? location : location is null ? country : location + ", " + country;
        result.ResultUrl = Text(Child(r, "result"), "url");
        result.DownloadLatencyMs = SpeedTestProgressParser.LoadedLat(r, "download");
        result.UploadLatencyMs = SpeedTestProgressParser.LoadedLat(r, "upload");
        return true;
    }

    private static double Required(JsonElement r, string obj, string prop) =>
        Number(Child(r, obj), prop) ?? throw new InvalidDataException($"result.{obj}.{prop} missing or invalid");

    private static JsonElement? Child(JsonElement e, string name) =>
        e.TryGetProperty(name, out var c) && c.ValueKind == JsonValueKind.Object ? c : null;

    /// <summary>A finite, non-negative number, or null.</summary>
    private static double? Number(JsonElement? e, string name) =>
        e is { } o && o.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number &&
        p.TryGetDouble(out var v) && double.IsFinite(v) && v >= 0 ? v : null;

    private static string? Text(JsonElement? e, string name) =>
        e is { } o && o.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String &&
        p.GetString() is { Length: > 0 } s ? s : null;
}
