/*
 * Builds a printable monthly PDF from an IspReport with QuestPDF, using one A4 page template that
 * repeats its header and footer while the content flows onto as many pages as needed. The static
 * constructor sets process-wide QuestPDF settings once, before Create first runs. Create lays out
 * the header, KPI cards, statistics, chart and tables, and delegates to small helpers that style
 * sections, cards and cells. Timestamps arrive in UTC and are shown in the report's time zone. The
 * outage and test tables are capped, and a trailing line reports how many rows were left out.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.UI;

namespace NetworkSpeedMonitor.Services;

/// <summary>ISP evidence packet as a PDF (QuestPDF, Community licence).
/// Layout: header → headline KPIs → test counts → speed stats → daily chart →
/// outage list → full test list.</summary>
public static class IspReportPdf
{
    /// <summary>
    /// Upper bounds on rendered table rows; any rows beyond these are summarised by a single "and N
    /// more" line instead of being drawn.
    /// </summary>
    const int MaxOutageRows = 50;
    const int MaxTestRows = 200;

    /// <summary>
    /// Runs once, before the first use of the class, so these global settings are in place before
    /// Create builds any document; they also affect any other QuestPDF document in the process.
    /// </summary>
    static IspReportPdf()
    {
        QuestPDF.Settings.License = LicenseType.Community;
        QuestPDF.Settings.UseSystemFonts = true;
        // The document must still open when a font family is unavailable.
        QuestPDF.Settings.ThrowOnMissingFontFamilies = false;
    }

    /// <summary>
    /// ConvertTimeFromUtc rejects values whose Kind is Local, so every non-UTC value is relabelled
    /// as UTC without shifting its clock time.
    /// </summary>
    static DateTime AsUtc(DateTime d) =>
        d.Kind == DateTimeKind.Utc ? d : DateTime.SpecifyKind(d, DateTimeKind.Utc);

    /// <summary>
    /// Any kind other than Internet or Dns, including an undefined enum value, falls through to the
    /// gateway label.
    /// </summary>
    static string KindName(NetworkSpeedMonitor.Models.OutageKind k) => k switch
    {
        NetworkSpeedMonitor.Models.OutageKind.Internet => S.RepKindInternet,
        NetworkSpeedMonitor.Models.OutageKind.Dns => S.RepKindDns,
        _ => S.RepKindGateway,
    };

    const string Accent = "#1F5FBF";
    const string Muted = "#667085";
    const string Line = "#D0D5DD";

    /// <summary>
    /// The culture is captured when Create is called and is used for every date in the document;
    /// hideNetwork replaces only the network name with a dash.
    /// </summary>
    public static Document Create(IspReport r, DateTime generatedLocal,
                                  bool hideNetwork = false)
    {
        var cul = System.Globalization.CultureInfo.CurrentCulture;
        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(32);
                // The font families are tried in order, so Arial is used where Segoe UI is not
                // installed.
                page.DefaultTextStyle(t => t.FontFamily("Segoe UI", "Arial").FontSize(9.5f).FontColor("#101828"));

                page.Header().Column(h =>
                {
                    h.Item().Row(row =>
                    {
                        row.RelativeItem().Text(S.RepAppName).FontSize(9).FontColor(Muted);
                        row.AutoItem().Text(S.RepGenerated + ": " + generatedLocal.ToString("g", cul)).FontSize(9).FontColor(Muted);
                    });
                    // The title is formatted from the first day of the report month, so r.Year and
                    // r.Month must form a valid date or the DateTime constructor throws.
                    h.Item().PaddingTop(2).Text(S.RepTitle(new DateTime(r.Year, r.Month, 1))).FontSize(20).Bold().FontColor(Accent);
                    h.Item().PaddingTop(2).Text(t =>
                    {
                        t.Span(S.RepNetwork + ": ").FontColor(Muted);
                        // ?? binds tighter than ?:, so a hidden network always shows the dash, and
                        // a null name shows the all-networks label.
                        t.Span(hideNetwork ? "—" : r.NetworkName ?? S.RepAllNetworks).SemiBold();
                        if (!string.IsNullOrWhiteSpace(r.Isp))
                        {
                            t.Span("   " + S.RepIsp + ": ").FontColor(Muted);
                            t.Span(r.Isp!).SemiBold();
                        }
                        t.Span("   " + S.RepContracted + ": ").FontColor(Muted);
                        // "0.##" prints up to two decimals with no trailing zeros, e.g. 100 gives
                        // "100" and 52.50 gives "52.5".
                        t.Span($"↓ {r.ContractedDown:0.##} / ↑ {r.ContractedUp:0.##} Mbps").SemiBold();
                    });
                    h.Item().PaddingTop(6).LineHorizontal(1).LineColor(Line);
                });

                page.Content().PaddingVertical(8).Column(c =>
                {
                    c.Spacing(10);
                    var d = r.Download;
                    var o = r.Outages;

                    // --- KPIs --------------------------------------------
                    c.Item().Row(row =>
                    {
                        row.Spacing(8);
                        // Green at 90% of contract or more, amber from 70%, red below that; for
                        // example, a mean of 85% is shown in amber.
                        Kpi(row.RelativeItem(), S.RepKpiAvgPct,
                            $"{d.PctOfContract:F0}%",
                            $"{d.Mean:F1} / {r.ContractedDown:0.##} Mbps",
                            d.PctOfContract >= 90 ? "#067647" : d.PctOfContract >= 70 ? "#B54708" : "#B42318");
                        // The count is rebuilt from the percentage, e.g. 12.5% of 40 tests gives
                        // 5; Math.Round rounds midpoints to even. The colour scale is inverted
                        // here because a lower share is better.
                        Kpi(row.RelativeItem(), S.RepKpiBelow70,
                            $"{d.ShareBelow70:F0}%",
                            S.RepKpiBelow70Sub((int)Math.Round(d.ShareBelow70 * d.Count / 100.0), d.Count),
                            d.ShareBelow70 <= 10 ? "#067647" : d.ShareBelow70 <= 30 ? "#B54708" : "#B42318");
                        Kpi(row.RelativeItem(), S.RepKpiOutage,
                            S.RepMin(o.TotalMinutes),
                            S.RepKpiOutageSub(o.Count),
                            Accent);
                    });

                    c.Item().Text(S.RepCounts(r.SuccessCount, r.ManualCount, r.FailedCount)).FontSize(8.5f).FontColor(Muted);

                    // --- Speed statistics table ----------------------------
                    c.Item().Element(e => Section(e, S.RepSecStats, s =>
                    {
                        s.Item().Table(t =>
                        {
                            t.ColumnsDefinition(cd =>
                            {
                                // Eleven columns in total: a wider label column plus ten value
                                // columns, matching the eleven header titles and the name plus ten
                                // cells that StatRow emits per row.
                                cd.RelativeColumn(1.6f);
                                for (int i = 0; i < 10; i++) cd.RelativeColumn();
                            });
                            t.Header(hd =>
                            {
                                foreach (var h in new[] { S.RepColMetric, S.RepColCount, S.RepColMean, S.RepColMin, S.RepColMax,
                                                          "P10", "P50", "P90", S.RepColPctContract, S.RepCol70, S.RepColBelow50 })
                                    hd.Cell().Element(HeadCell).Text(h).SemiBold().FontSize(8.5f);
                            });
                            StatRow(t, S.RepDownload, d);
                            StatRow(t, S.RepUpload, r.Upload!);
                        });
                        s.Item().PaddingTop(4).Text(S.RepLatency(r.PingMean, r.PingP90, r.JitterMean, r.JitterP90)).FontSize(8.5f).FontColor(Muted);
                    }));

                    // --- Daily averages chart --------------------------------
                    c.Item().Element(e => Section(e, S.RepSecDaily, s => s.Item().Element(x => DailyChart(x, r))));

                    // --- Outages ------------------------------------------
                    c.Item().Element(e => Section(e, S.RepSecOutages, s =>
                    {
                        s.Item().Text(S.RepOutageNote).FontSize(8.5f).FontColor(Muted);
                        // With no outages the return leaves only the note and the no-outages text,
                        // so no summary and no empty table are drawn.
                        if (o.Count == 0) { s.Item().Text(S.RepNoOutages); return; }
                        s.Item().Text(S.RepOutageSummary(new NetworkSpeedMonitor.UI.OutageSummaryText(o.Count, o.TotalMinutes, o.LongestMinutes, o.IspAttributableMinutes, o.GatewayMinutes))).SemiBold();
                        s.Item().Table(t =>
                        {
                            t.ColumnsDefinition(cd => { cd.RelativeColumn(2); cd.RelativeColumn(2); cd.RelativeColumn(1); cd.RelativeColumn(1.5f); });
                            t.Header(hd =>
                            {
                                foreach (var h in new[] { S.RepColStart, S.RepColEnd, S.RepColDuration, S.RepColKind })
                                    hd.Cell().Element(HeadCell).Text(h).SemiBold().FontSize(8.5f);
                            });
                            // For example, 63 outage rows render 50 rows here, and the check below
                            // adds a line for the remaining 13.
                            foreach (var row in r.OutageRows.Take(MaxOutageRows))
                            {
                                var ls = TimeZoneInfo.ConvertTimeFromUtc(row.StartUtc, r.Zone);
                                var le = TimeZoneInfo.ConvertTimeFromUtc(row.EndUtc, r.Zone);
                                t.Cell().Element(BodyCell).Text(ls.ToString("g", cul));
                                t.Cell().Element(BodyCell).Text(le.ToString("g", cul) + (row.Ongoing ? $" ({S.RepOngoing})" : ""));
                                // The duration is taken from the UTC endpoints, so a
                                // daylight-saving change in the report zone does not distort it.
                                t.Cell().Element(BodyCell).Text(S.RepMin((row.EndUtc - row.StartUtc).TotalMinutes));
                                t.Cell().Element(BodyCell).Text(KindName(row.Kind));
                            }
                        });
                        if (r.OutageRows.Count > MaxOutageRows)
                            s.Item().Text(S.RepAndMore(r.OutageRows.Count - MaxOutageRows)).FontColor(Muted);
                    }));

                    // --- Full test log ----------------------------------------
                    c.Item().PageBreak();
                    c.Item().Element(e => Section(e, S.RepSecTests, s =>
                    {
                        s.Item().Table(t =>
                        {
                            t.ColumnsDefinition(cd => { cd.RelativeColumn(2); cd.RelativeColumn(1); cd.RelativeColumn(1); cd.RelativeColumn(0.8f); cd.RelativeColumn(3); cd.RelativeColumn(0.8f); });
                            t.Header(hd =>
                            {
                                foreach (var h in new[] { S.RepColDate, S.RepColDown, S.RepColUp, S.RepColPing, S.RepColServer, S.RepColManual })
                                    hd.Cell().Element(HeadCell).Text(h).SemiBold().FontSize(8.5f);
                            });
                            foreach (var x in r.Tests.Take(MaxTestRows))
                            {
                                // Test timestamps pass through AsUtc first, because their Kind may
                                // not be UTC.
                                var ts = TimeZoneInfo.ConvertTimeFromUtc(AsUtc(x.Timestamp), r.Zone);
                                t.Cell().Element(BodyCell).Text(ts.ToString("g", cul)).FontSize(8.5f);
                                t.Cell().Element(BodyCell).Text($"{x.DownloadMbps:F1}").FontSize(8.5f);
                                t.Cell().Element(BodyCell).Text($"{x.UploadMbps:F1}").FontSize(8.5f);
                                t.Cell().Element(BodyCell).Text($"{x.PingMs:F0}").FontSize(8.5f);
                                // A missing server name shows an en dash, which keeps the row's
                                // cells aligned.
                                t.Cell().Element(BodyCell).Text(x.ServerName ?? "–").FontSize(8.5f);
                                t.Cell().Element(BodyCell).Text(x.IsManual ? S.RepYes : "").FontSize(8.5f);
                            }
                        });
                        if (r.Tests.Count > MaxTestRows)
                            s.Item().Text(S.RepAndMore(r.Tests.Count - MaxTestRows)).FontColor(Muted);
                    }));
                });

                page.Footer().Column(f =>
                {
                    f.Item().LineHorizontal(1).LineColor(Line);
                    f.Item().PaddingTop(3).Row(row =>
                    {
                        row.RelativeItem().Text(S.RepDisclaimer).FontSize(7.5f).FontColor(Muted);
                        // The fixed 60-point width keeps the page counter from squeezing the
                        // disclaimer; QuestPDF fills in the current and total page numbers when it
                        // renders.
                        row.ConstantItem(60).AlignRight().Text(t =>
                        {
                            t.DefaultTextStyle(x => x.FontSize(8).FontColor(Muted));
                            t.Span(S.RepPage + " ");
                            t.CurrentPageNumber();
                            t.Span(" / ");
                            t.TotalPages();
                        });
                    });
                });
            });
        });
    }

    /// <summary>
    /// The body lambda appends its items to the same column as the title, so everything inside a
    /// section shares its 4-point spacing.
    /// </summary>
    static void Section(IContainer c, string title, Action<ColumnDescriptor> body) =>
        c.Column(col =>
        {
            col.Spacing(4);
            col.Item().Text(title).FontSize(12).Bold().FontColor(Accent);
            body(col);
        });

    static void Kpi(IContainer c, string label, string value, string sub, string color)
    {
        c.Border(1).BorderColor(Line).Background("#F9FAFB").Padding(8).Column(k =>
        {
            k.Item().Text(label).FontSize(8.5f).FontColor(Muted);
            k.Item().Text(value).FontSize(22).Bold().FontColor(color);
            k.Item().Text(sub).FontSize(8.5f).FontColor(Muted);
        });
    }

    /// <summary>
    /// These return the styled container so callers can chain them through Element(...) before
    /// adding text.
    /// </summary>
    static IContainer HeadCell(IContainer c) =>
        c.BorderBottom(1).BorderColor(Line).Background("#F2F4F7").PaddingVertical(3).PaddingHorizontal(4);

    static IContainer BodyCell(IContainer c) =>
        c.BorderBottom(0.5f).BorderColor("#EAECF0").PaddingVertical(2).PaddingHorizontal(4);

    /// <summary>
    /// The cell order must match the statistics table header: count, mean, min, max, P10, P50, P90,
    /// percent of contract, share at least 70%, share below 50%.
    /// </summary>
    static void StatRow(TableDescriptor t, string name, SpeedStats s)
    {
        var cells = new[]
        {
            s.Count.ToString(), $"{s.Mean:F1}", $"{s.Min:F1}", $"{s.Max:F1}",
            $"{s.P10:F1}", $"{s.P50:F1}", $"{s.P90:F1}", $"{s.PctOfContract:F0}%",
            $"{s.ShareAtLeast70:F0}%", $"{s.ShareBelow50:F0}%",
        };
        t.Cell().Element(BodyCell).Text(name).SemiBold();
        foreach (var v in cells) t.Cell().Element(BodyCell).Text(v);
    }

    static void DailyChart(IContainer c, IspReport r)
    {
        var days = r.Daily;
        // With no daily data nothing is drawn, but Section has already written the chart's title.
        if (days.Count == 0) return;
        // The scale covers the contract and the highest daily mean plus 5% headroom, so neither
        // touches the top edge. Example: contract 100 and best day 80 give max 105, and a day
        // averaging 52.5 gets a 45-point bar.
        var max = Math.Max(r.ContractedDown, days.Max(d => d.MeanDownloadMbps)) * 1.05;
        // Bars are at least 1 point tall, so days with a near-zero mean still show a visible
        // sliver.
        float Bar(double v) => (float)Math.Max(1, v / max * 90);

        c.Column(col =>
        {
            // The primary layer holds the bars. The second layer draws the contract line, lifted
            // from the bottom by the contract's bar height so it lines up on the same scale.
            col.Item().Height(90).Layers(l =>
            {
                l.PrimaryLayer().Row(row =>
                {
                    row.Spacing(1.5f);
                    foreach (var d in days)
                    {
                        // Bars use the same 90%/70% thresholds as the KPI card; when no contract
                        // speed is set, the fraction defaults to 1 and every bar is green.
                        var frac = r.ContractedDown > 0 ? d.MeanDownloadMbps / r.ContractedDown : 1;
                        var color = frac >= 0.9 ? "#2E9E6B" : frac >= 0.7 ? "#E0A33A" : "#D1493F";
                        row.RelativeItem()
                            .AlignBottom()
                            .Height(Bar(d.MeanDownloadMbps))
                            .Background(color);
                    }
                });
                l.Layer()
                    .PaddingBottom(Bar(r.ContractedDown))
                    .AlignBottom()
                    .LineHorizontal(0.8f)
                    .LineColor("#101828");
            });
            // The label row uses the same spacing and one relative item per day, so each day
            // number sits centred under its bar.
            col.Item().Row(row =>
            {
                row.Spacing(1.5f);
                foreach (var d in days)
                    row.RelativeItem().AlignCenter().Text(d.Day.Day.ToString()).FontSize(6.5f).FontColor(Muted);
            });
            // The caption gives the contract speed and the highest daily mean, which is the value
            // the chart scale is based on.
            col.Item().PaddingTop(2)
                .Text($"— {S.RepContractLine}: {r.ContractedDown:0.##} Mbps   (max {days.Max(d => d.MeanDownloadMbps):F1})")
                .FontSize(8).FontColor(Muted);
        });
    }
}
