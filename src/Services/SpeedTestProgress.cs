/*
 * Turns single lines of JSON output from a speed-test process into progress records. Classify
 * rejects lines that do not start with '{', parses the rest and switches on the string "type"
 * property to build a SpeedTestProgress for start, ping, download, upload and result lines.
 * Unknown types, non-objects and malformed JSON all yield Other with a null progress. The helpers
 * read nested numbers, drop non-finite values and clamp to fixed ranges, so callers never receive
 * negative or infinite figures.
 */
using System.Text.Json;

namespace NetworkSpeedMonitor.Services;

public sealed record SpeedTestProgress(
    SpeedTestPhase Phase,
    double? Mbps,
    double? PingMs,
    double Fraction,
    string? ServerName,
    string? Isp,
    double? LoadedLatencyMs = null);

public static class SpeedTestProgressParser
{
    public static SpeedTestLineKind Classify(string? line, out SpeedTestProgress? progress)
    {
        progress = null;
        if (string.IsNullOrWhiteSpace(line)) return SpeedTestLineKind.Other;
        ReadOnlySpan<char> trimmed = line.AsSpan().Trim();
        // This cheap check lets plain text lines skip the parser instead of throwing and catching
        // a JsonException.
        if (trimmed.Length == 0 || trimmed[0] != '{') return SpeedTestLineKind.Other;
        try
        {
            using var doc = JsonDocument.Parse(line);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return SpeedTestLineKind.Other;
            if (!root.TryGetProperty("type", out var typeEl) || typeEl.ValueKind != JsonValueKind.String)
                return SpeedTestLineKind.Other;
            switch (typeEl.GetString())
            {
                case "testStart":
                    progress = new SpeedTestProgress(SpeedTestPhase.Connecting, null, null, 0,
                        ServerLabel(root), Str(root, "isp"));
                    return SpeedTestLineKind.Progress;
                case "ping":
                    progress = new SpeedTestProgress(SpeedTestPhase.Ping, null, Ping(root), Frac(root, "ping"), null, null);
                    return SpeedTestLineKind.Progress;
                case "download":
                    progress = new SpeedTestProgress(SpeedTestPhase.Download, Mbps(root, "download"), null,
                        Frac(root, "download"), null, null, LoadedLat(root, "download"));
                    return SpeedTestLineKind.Progress;
                case "upload":
                    progress = new SpeedTestProgress(SpeedTestPhase.Upload, Mbps(root, "upload"), null,
                        Frac(root, "upload"), null, null, LoadedLat(root, "upload"));
                    return SpeedTestLineKind.Progress;
                case "result":
                    // The final record carries only the download speed and ping, with Fraction
                    // forced to 1 and the Result kind, so callers can tell completion apart from
                    // progress.
                    progress = new SpeedTestProgress(SpeedTestPhase.Done, Mbps(root, "download"), Ping(root),
                        1, ServerLabel(root), Str(root, "isp"));
                    return SpeedTestLineKind.Result;
                default:
                    return SpeedTestLineKind.Other;
            }
        }
        catch (JsonException) { return SpeedTestLineKind.Other; }
    }

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    private static string? ServerLabel(JsonElement root)
    {
        if (!root.TryGetProperty("server", out var sEl) || sEl.ValueKind != JsonValueKind.Object) return null;
        string? name = Str(sEl, "name"), loc = Str(sEl, "location");
        // Name "A" with location "B" gives "A – B"; if only one is present it is used alone, and
        // if neither is present the label is null.
        string? raw = name != null ? (loc != null ? name + " – " + loc : name) : loc;
        // Labels longer than 128 characters are cut to their first 128.
        return raw?.Length > 128 ? raw[..128] : raw;
    }

    private static double? Num(JsonElement root, string obj, string prop)
    {
        // Returns null when the object, property or number is missing, of the wrong kind or not
        // finite; otherwise it returns the value floored at 0.
        if (root.TryGetProperty(obj, out var o) && o.ValueKind == JsonValueKind.Object &&
            o.TryGetProperty(prop, out var p) && p.ValueKind == JsonValueKind.Number &&
            p.TryGetDouble(out double v) && double.IsFinite(v)) return Math.Max(v, 0);
        return null;
    }

    private static double? Ping(JsonElement root) =>
        Num(root, "ping", "latency") is { } v ? Math.Min(v, 100_000) : null;

    private static double? Mbps(JsonElement root, string obj) =>
        Num(root, obj, "bandwidth") is { } bw ? Math.Clamp(bw * 8 / 1_000_000, 0, 100_000) : null;

    internal static double? LoadedLat(JsonElement root, string obj)
    {
        // Reads obj.latency.iqm rather than using Num, so it applies its own 0 to 100000 clamp.
        if (root.TryGetProperty(obj, out var o) && o.ValueKind == JsonValueKind.Object &&
            o.TryGetProperty("latency", out var lat) && lat.ValueKind == JsonValueKind.Object &&
            lat.TryGetProperty("iqm", out var iqm) && iqm.ValueKind == JsonValueKind.Number &&
            iqm.TryGetDouble(out double v) && double.IsFinite(v)) return Math.Clamp(v, 0, 100_000);
        return null;
    }

    private static double Frac(JsonElement root, string obj) =>
        Num(root, obj, "progress") is { } v ? Math.Clamp(v, 0, 1) : 0;
}
