using System.Globalization;
using System.Text;

namespace NetworkSpeedMonitor.Services;

public static class CsvExporter
{
    public static string BuildCsv(string header, IEnumerable<CsvRow> rows, bool excludeNetworkNames = false)
    {
        var inv = CultureInfo.InvariantCulture;
        // At most two decimals with '.', whatever the locale (93.456 → "93.46"); null gives an
        // empty cell.
        string Num(double? v) => v.HasValue ? v.Value.ToString("0.##", inv) : "";
        var b = new StringBuilder();
        b.AppendLine(header);
        // Field order must match the header; blanked names still write "—" so the column count
        // stays the same.
        foreach (var r in rows)
            b.AppendLine(string.Join(';',
                Cell(r.Date.ToString("yyyy-MM-dd'T'HH:mm:sszzz", inv)),
                excludeNetworkNames ? "—" : Cell(r.NetworkName ?? ""),
                Cell(r.ConnectionType ?? ""),
                Cell(r.AdapterName ?? ""),
                Num(r.Download),
                Num(r.Upload),
                Num(r.Ping),
                Num(r.Jitter),
                Num(r.Loss),
                Cell(r.Isp),
                Cell(r.Server),
                Cell(r.Location),
                Cell(r.Type),
                Cell(r.Status),
                Cell(r.Error),
                Cell(r.Bufferbloat),
                Cell(r.Diagnosis),
                Cell(r.Backend)));
        return b.ToString();
    }

    // Guard against CSV injection: a field that starts with Tab/CR or (after leading
    // spaces) with a formula sign gets a ' in front, so that spreadsheet programs do
    // not evaluate it as a formula. Fields with the separator `;`, quotes or a line
    // break are put in quotes.
    public static string Cell(string s)
    {
        if (s.Length == 0) return "";
        var trimmed = s.TrimStart(' ');
        var c = trimmed.Length > 0 ? trimmed[0] : '\0';
        // Tab and CR are checked on the raw first character, formula signs only after leading
        // spaces; a blank-only field stays unprefixed.
        var needsQuote = s[0] is '\t' or '\r' || c is '+' or '-' or '=' or '@';
        // The apostrophe goes in before quoting, so it ends up inside the quotes.
        if (needsQuote) s = "'" + s;
        if (s.IndexOfAny(new[] { ';', '"', '\n', '\r' }) >= 0)
            s = "\"" + s.Replace("\"", "\"\"") + "\"";
        return s;
    }
}
