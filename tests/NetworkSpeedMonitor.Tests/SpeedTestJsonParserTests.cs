/*
 * Checks SpeedTestJsonParser.Apply, which reads line-delimited JSON output and fills a
 * SpeedTestResult from the line whose type is "result". It returns true when such a line is found
 * and false when none is, including on empty input. Malformed JSON throws JsonException, and a
 * missing or wrongly typed required field throws InvalidDataException. The sample output mixes
 * "\n" and "\r\n" endings, so both must be handled.
 */
using System.Text.Json;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;

namespace NetworkSpeedMonitor.Tests;

public class SpeedTestJsonParserTests
{
    // Lines as the speedtest stand-in writes them (stubs/speedtest).
    private const string Output =
        "{\"type\":\"testStart\",\"timestamp\":\"2026-12-13T18:09:31Z\",\"isp\":\"vm\",\"server\":{\"id\":0,\"host\":\"127.0.0.1\",\"port\":38097,\"name\":\"loopback\",\"location\":\"vm\",\"ip\":\"127.0.0.1\"}}\n" +
        "{\"type\":\"ping\",\"timestamp\":\"2026-12-13T18:09:31Z\",\"ping\":{\"jitter\":0,\"latency\":1.109,\"progress\":0.1}}\r\n" +
        "{\"type\":\"upload\",\"timestamp\":\"2026-12-13T18:09:34Z\",\"upload\":{\"bandwidth\":5829425733,\"bytes\":874413860,\"elapsed\":150,\"progress\":0.06,\"latency\":{\"iqm\":0.033}}}\n" +
        "{\"type\":\"result\",\"timestamp\":\"2026-12-13T18:09:36Z\",\"ping\":{\"jitter\":0.132,\"latency\":0.125,\"low\":0.097,\"high\":1.109}," +
        "\"download\":{\"bandwidth\":5505626931,\"bytes\":13764067328,\"elapsed\":2500,\"latency\":{\"iqm\":0.065,\"low\":0.045,\"high\":5.469,\"jitter\":0.439}}," +
        "\"upload\":{\"bandwidth\":5133251379,\"bytes\":12833128448,\"elapsed\":2500,\"latency\":{\"iqm\":0.069,\"low\":0.028,\"high\":0.442,\"jitter\":0.026}}," +
        "\"packetLoss\":0,\"isp\":\"vm\",\"interface\":{\"internalIp\":\"127.0.0.1\",\"name\":\"lo\"}," +
        "\"server\":{\"id\":0,\"host\":\"127.0.0.1\",\"port\":38097,\"name\":\"loopback\",\"location\":\"vm\",\"ip\":\"127.0.0.1\"}," +
        "\"result\":{\"id\":\"055aa6a2-655c-4d69-bda7-839787362208\",\"persisted\":false}}\n";

    [Fact]
    public void ResultLine_FillsTheResult()
    {
        var r = new SpeedTestResult();
        Assert.True(SpeedTestJsonParser.Apply(Output, r));
        // Bandwidth is bytes per second, and times 8 over 1e6 gives Mbps: 5505626931 becomes
        // 44045.015448.
        Assert.Equal(5505626931 * 8 / 1e6, r.DownloadMbps, 6);
        Assert.Equal(5133251379 * 8 / 1e6, r.UploadMbps, 6);
        // Ping and jitter come from the result line (0.125, 0.132), not the earlier ping line's
        // 1.109; the per-direction latencies are the latency.iqm values.
        Assert.Equal((0.125, 0.132, 0d, "vm", "loopback", "vm", 0.065, 0.069),
            (r.PingMs, r.JitterMs!.Value, r.PacketLossPct!.Value, r.Isp, r.ServerName, r.ServerLocation, r.DownloadLatencyMs!.Value, r.UploadLatencyMs!.Value));
        // The result is not persisted and has no url, so ResultUrl stays null.
        Assert.Null(r.ResultUrl);

        // Adding a country makes the parser join location and country with a comma; a persisted
        // result carries a url.
        var withUrl = Output.Replace("\"location\":\"vm\",\"ip\"", "\"location\":\"Ankara\",\"country\":\"Turkey\",\"ip\"")
            .Replace("\"persisted\":false", "\"url\":\"https://www.speedtest.net/result/c/1\",\"persisted\":true");
        // The same result object is reused, so Apply overwrites the earlier values.
        Assert.True(SpeedTestJsonParser.Apply(withUrl, r));
        Assert.Equal(("Ankara, Turkey", "https://www.speedtest.net/result/c/1"), (r.ServerLocation, r.ResultUrl));
    }

    [Fact]
    public void MissingFields_OptionalStayNull_RequiredThrow()
    {
        var r = new SpeedTestResult();
        // The smallest accepted result line: 12500000 bytes/s is 100 Mbps, 1250000 is 10 Mbps, and
        // latency 12 is the ping.
        Assert.True(SpeedTestJsonParser.Apply("{\"type\":\"result\",\"ping\":{\"latency\":12},\"download\":{\"bandwidth\":12500000},\"upload\":{\"bandwidth\":1250000}}", r));
        Assert.Equal((100d, 10d, 12d), (r.DownloadMbps, r.UploadMbps, r.PingMs));
        Assert.True(r.JitterMs is null && r.PacketLossPct is null && r.Isp is null && r.ServerName is null && r.ServerLocation is null
                    && r.ResultUrl is null && r.DownloadLatencyMs is null && r.UploadLatencyMs is null);

        // Without upload bandwidth the line is rejected.
        Assert.Throws<InvalidDataException>(() => SpeedTestJsonParser.Apply("{\"type\":\"result\",\"ping\":{\"latency\":12},\"download\":{\"bandwidth\":12500000}}", r));
        // A latency given as a string is rejected too, rather than converted.
        Assert.Throws<InvalidDataException>(() => SpeedTestJsonParser.Apply("{\"type\":\"result\",\"ping\":{\"latency\":\"12\"},\"download\":{\"bandwidth\":1},\"upload\":{\"bandwidth\":1}}", r));
    }

    [Fact]
    public void BadJson_Throws_AndNoResultLine_IsFalse()
    {
        // Cutting the text partway through the result line leaves unfinished JSON.
        var cut = Output.Substring(0, Output.IndexOf("\"packetLoss\"", StringComparison.Ordinal));
        Assert.ThrowsAny<JsonException>(() => SpeedTestJsonParser.Apply(cut, new SpeedTestResult()));
        // The lines before the result line hold no result, so Apply returns false even though they
        // parse.
        Assert.False(SpeedTestJsonParser.Apply(Output.Substring(0, Output.IndexOf("{\"type\":\"result\"", StringComparison.Ordinal)), new SpeedTestResult()));
        Assert.False(SpeedTestJsonParser.Apply("", new SpeedTestResult()));
    }
}
