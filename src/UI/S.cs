/*
 * Holds the app's user-visible strings, mostly as Turkish/English pairs, and picks one at read
 * time through T and the IsTurkish flag. Only SetLanguage writes Mode and IsTurkish: it normalizes
 * the requested mode, resolves "System" against the current UI culture, and raises Changed when
 * either value moves, so open windows can re-read their text. Members are computed properties and
 * small formatters rather than cached fields, so each read reflects the language at that moment.
 * Helpers turn durations, byte counts, percentages and diagnosis detail strings into display text,
 * and some reuse each other: DashDurationShort calls DashDuration, and OutToastBody calls
 * OutDuration and OutKindText.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using NetworkSpeedMonitor.Models;

namespace NetworkSpeedMonitor.UI;

/// <summary>
/// Language strings (Turkish / English / system).
/// </summary>
public static class S
{
    /// <summary>
    /// Raised by SetLanguage only after Mode or IsTurkish has actually changed, with a null sender
    /// because the class is static. Handlers run synchronously on the thread that called
    /// SetLanguage, before that call returns. Strings are rebuilt on every property read, so a
    /// subscriber only needs to read again the properties it displays. Text already copied into
    /// controls keeps the old language until that happens.
    /// </summary>
    public static event EventHandler? Changed;

    /// <summary>
    /// Normalized language choice, always exactly "tr", "en" or "System". Only SetLanguage writes
    /// it. It starts as "System", so a fresh process follows the UI culture until a stored setting
    /// is applied.
    /// </summary>
    public static string Mode { get; private set; } = "System";
    /// <summary>
    /// The flag T consults on every call. The initializer runs ResolveTurkish("System") once, at
    /// type initialization, so it captures the UI culture of the thread that first touches S. It is
    /// not re-evaluated when the culture changes later, unless SetLanguage is called again.
    /// </summary>
    public static bool IsTurkish { get; private set; } = ResolveTurkish("System");

    /// <summary>
    /// Applies a language choice. Callers may pass any string. Anything other than the exact,
    /// case-sensitive "tr" or "en" is treated as "System", including "TR", "english" or a null
    /// reference, because the pattern test fails for all of them.
    /// </summary>
    public static void SetLanguage(string mode)
    {
        string normalized = mode is "tr" or "en" ? mode : "System";
        // Resolving before the comparison matters for "System". If Mode is already "System" but
        // the UI culture has since moved to or from Turkish, tr differs from IsTurkish. The early
        // return is then skipped and Changed fires, so calling SetLanguage("System") again
        // refreshes the choice.
        bool tr = ResolveTurkish(normalized);
        // A no-op when neither value moves, so calling SetLanguage("en") twice raises Changed
        // once. Both values are compared because switching from "tr" to "System" on a Turkish UI
        // changes Mode but not IsTurkish, and it still notifies.
        if (normalized == Mode && tr == IsTurkish) return;
        Mode = normalized;
        IsTurkish = tr;
        // Fires only after both properties are updated, so a handler that reads strings through T
        // already sees the new language. The null-conditional call makes this a no-op when no one
        // has subscribed.
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Maps a normalized mode to the Turkish flag. "System" checks the two-letter ISO code of
    /// CurrentUICulture at call time: "tr-TR" gives "tr" and thus Turkish, while any other culture,
    /// including the invariant one, yields English.
    /// </summary>
    private static bool ResolveTurkish(string mode) => mode switch
    {
        "tr" => true,
        "en" => false,
        _ => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr",
    };

    /// <summary>
    /// Returns one of two strings that are already built. Both arguments are evaluated before the
    /// choice, so an interpolated pair formats both languages on each call. Every argument
    /// expression runs whatever IsTurkish is. Nothing is cached, so properties built on T are
    /// recomputed on each read.
    /// </summary>
    public static string T(string tr, string en) => IsTurkish ? tr : en;

    // ---- Dashboard header ----------------------------------------------------------
    public static string DashSettings => T("Ayarlar", "Settings");
    public static string DashSettingsAcc => T("Ayarlar penceresini aç", "Open settings");
    public static string DashToLight => T("Açık temaya geç", "Switch to light theme");
    public static string DashToDark => T("Koyu temaya geç", "Switch to dark theme");

    public static string DashLangAcc => T("Dil seçimi", "Language");

    // ---- Outage timeline: KPI card + row -------------------------------------------
    public static string DashKpiOutages => T("Kesintiler", "Outages");
    public static string DashNoOutageYet => T("henüz kayıt yok", "no records yet");
    /// <summary>
    /// iss and local are inserted verbatim into both variants. This method supplies only the
    /// prefixes ("ISS"/"ISP", "Yerel"/"Local") and the middle-dot separator, so callers must pass
    /// the figures already formatted.
    /// </summary>
    public static string DashOutageSplit(string iss, string local) =>
        T($"ISS {iss} · Yerel {local}", $"ISP {iss} · Local {local}");
    public static string DashOutageLegend => T("Kesinti", "Outage");
    public static string DashTabTests => T("Testler", "Tests");
    public static string DashTabOutages => T("Kesintiler", "Outages");
    public static string DashViewAcc => T("Tablo görünümü", "Table view");
    public static string DashOutageGridAcc => T("Kesinti tablosu", "Outage table");
    public static string DashOutageColStart => T("Başlangıç", "Start");
    public static string DashOutageColEnd => T("Bitiş", "End");
    public static string DashOutageColDuration => T("Süre", "Duration");
    public static string DashOutageColKind => T("Tür", "Type");
    public static string DashOutageColNetwork => T("Ağ", "Network");
    public static string DashOutageOngoing => T("sürüyor", "ongoing");
    public static string DashOutageKindGateway => T("Yerel ağ / modem", "Local network / modem");
    public static string DashOutageKindInternet => T("İnternet (ISS)", "Internet (ISP)");
    /// <summary>
    /// Same text in both languages, so it is a plain constant rather than a T call. OutKindDns,
    /// DashColPing and DashColJitter follow the same pattern.
    /// </summary>
    public static string DashOutageKindDns => "DNS";

    /// <summary>
    /// Formats a span as at most two units, largest first, and leaves out a trailing zero unit. For
    /// example, 90 s gives "1 m 30 s", 3600 s gives "1 h", and 0 s gives "0 s". Hours are not
    /// capped at 24, so 90000 s reads "25 h".
    /// </summary>
    public static string DashDuration(TimeSpan d)
    {
        // Negative spans clamp to zero before rounding. Math.Round with no mode rounds halves to
        // even, so 2.5 s becomes 2 and 3.5 s becomes 4. Working in whole long seconds keeps the
        // integer divisions below exact.
        long t = (long)Math.Round(Math.Max(0, d.TotalSeconds));
        // Splits the total seconds. For t = 3725: h = 1, m = (3725 % 3600) / 60 = 2, and s = 5.
        long h = t / 3600, m = (t % 3600) / 60, s = t % 60;
        // All three unit labels are resolved in the same call, so they always match the current
        // language. Turkish uses "sa", "dk" and "sn".
        string hs = T("sa", "h"), ms = T("dk", "m"), ss = T("sn", "s");
        // Once hours are present, seconds are not printed, even when m is zero and s is not. For
        // example, 3605 s gives "1 h" and 3725 s gives "1 h 2 m".
        if (h > 0) return m > 0 ? $"{h} {hs} {m} {ms}" : $"{h} {hs}";
        // Under an hour, minutes and seconds are shown together unless the seconds are zero: 60 s
        // gives "1 m" and 61 s gives "1 m 1 s".
        if (m > 0) return s > 0 ? $"{m} {ms} {s} {ss}" : $"{m} {ms}";
        return $"{s} {ss}";
    }

    /// <summary>
    /// Below one minute this defers to DashDuration, so 43 s shows "43 s" and 59.6 s rounds up to "1
    /// m". Negative spans also take that branch and print "0 s". From one minute on, seconds are
    /// dropped by rounding to whole minutes, with halves going to even: 125 s gives "2 m", 150 s
    /// (2.5 min) also gives "2 m", and 3725 s (62.08 min) gives "1 h 2 m".
    /// </summary>
    public static string DashDurationShort(TimeSpan d)
    {
        if (d.TotalSeconds < 60) return DashDuration(d); // <1 dk: "43 sn"
        // At least 60 s is needed to reach this line, so total is at least 1. Rounding can carry
        // into the next hour: a span of 59.6 minutes rounds to 60 here and reports "1 h", not "59
        // m".
        long total = (long)Math.Round(d.TotalMinutes);
        long h = total / 60;
        // Under an hour, the rounded minute count is printed directly with the same "dk"/"m" label
        // that DashDuration uses. For example, 1000 s is 16.67 min, rounds to 17, and gives "17
        // m".
        if (h <= 0) return $"{total} {T("dk", "m")}";
        // From one hour on, the rounded minutes go back to DashDuration as a whole-minute span.
        // Its seconds part is then zero, so minutes are printed only when non-zero: 7200 s gives
        // "2 h" and 7260 s gives "2 h 1 m".
        return DashDuration(TimeSpan.FromMinutes(h * 60 + total % 60));
    }

    // ---- ISS report ----------------------------------------------------------------
    public static string DashReport => T("Rapor", "Report");
    public static string DashReportAcc => T("Aylık ISS raporu oluştur", "Create monthly ISP report");
    /// <summary>
    /// The month name and year come from CurrentCulture, which SetLanguage does not change. They
    /// therefore follow the system's format settings, not the app language chosen here. RepTitle
    /// uses the same pattern.
    /// </summary>
    public static string DashReportMonth(DateTime m) => m.ToString("MMMM yyyy", CultureInfo.CurrentCulture);
    public static string DashReportSaveTitle => T("Raporu kaydet", "Save report");
    /// <summary>
    /// Windows file-dialog filter syntax: a description and a pattern, separated by '|'. Only the
    /// description is translated; the *.pdf pattern is the same in both variants.
    /// </summary>
    public static string DashReportSaveFilter => T("PDF dosyası (*.pdf)|*.pdf", "PDF file (*.pdf)|*.pdf");
    /// <summary>
    /// {m:00} pads the month to two digits, so 3 becomes "03" and saved reports sort by month
    /// within a year. The name differs by language, but the extension stays .pdf to match
    /// DashReportSaveFilter.
    /// </summary>
    public static string DashReportFileName(int y, int m) =>
        T($"ISS_Raporu_{y}-{m:00}.pdf", $"ISP_Report_{y}-{m:00}.pdf");
    public static string DashReportOpenQ => T("Rapor oluşturuldu. Raporu açmak ister misiniz?",
                                         "Report created. Open it now?");
    public static string DashReportNoContract => T("Rapor için sözleşme hızı (indirme/yükleme) tanımlı değil. Ayarlar açılsın mı?",
                                              "The contracted speed (download/upload) is not set. Open Settings?");
    /// <summary>
    /// The caller's message is appended inside each variant. The msg text itself is therefore shown
    /// untranslated in both languages, after the translated lead-in.
    /// </summary>
    public static string DashReportFailed(string msg) =>
        T("Rapor oluşturulamadı: " + msg, "Could not create the report: " + msg);

    // ---- Hız testi çalıştırma / zamanlayıcı ------------------------------------------
    public static string RunConsentMissing => T("Ookla lisans onayı bekleniyor.", "Waiting for Ookla license consent.");
    public static string RunCliNotFound => T("Speedtest CLI bulunamadı.", "Speedtest CLI not found.");
    public static string RunCliUntrusted => T("speedtest.exe doğrulanamadı (imza veya güvenilen özet eşleşmiyor).",
                                              "speedtest.exe could not be verified (signature or trusted hash does not match).");
    /// <summary>
    /// The three-minute figure is fixed text. Changing the actual test timeout leaves this string
    /// as it is, so the two have to be edited together.
    /// </summary>
    public static string RunTimeout => T("Test zaman aşımına uğradı (3 dk).", "The test timed out (3 min).");
    public static string RunCancelled => T("Test iptal edildi.", "The test was cancelled.");
    /// <summary>
    /// The exit code is interpolated as a plain integer in both variants. For example, code 2 gives
    /// "Speedtest CLI exited with an error (code 2)."
    /// </summary>
    public static string RunCliFailed(int code) =>
        T($"Speedtest CLI hata ile sonlandı (kod {code}).", $"Speedtest CLI exited with an error (code {code}).");
    public static string RunParseError => T("CLI çıktısı ayrıştırılamadı.", "The CLI output could not be parsed.");
    public static string RunUnknown => T("Hız testi başarısız oldu.", "The speed test failed.");
    /// <summary>
    /// The en dash separator is part of the text. SchedSkipMetered and SchedSkipOutsideWindow share
    /// the same "reason – test postponed" shape, so the reasons read alike in the tray.
    /// </summary>
    public static string SchedSkipBattery => T("Pilde – test ertelendi", "On battery – test postponed");
    public static string SchedSkipMetered => T("Ölçülü bağlantı – test ertelendi", "Metered connection – test postponed");
    public static string SchedUnknownError => T("Bilinmeyen hata", "Unknown error");
    /// <summary>
    /// The \" escapes inside these regular string literals produce literal quote characters around
    /// the quoted menu label.
    /// </summary>
    public static string SchedCliUntrustedToast => T("speedtest.exe doğrulanamadı ve güvenlik nedeniyle çalıştırılmadı. CLI güncellendiyse tepsi menüsünden \"İlk Kurulum Sihirbazı\" ile yeniden onaylayın.",
        "speedtest.exe could not be verified and was not run for security reasons. If the CLI was updated, re-approve it via the tray menu \"Setup Wizard\".");

    // ---- Dashboard -----------------------------------------------------------------
    public static string DashWindowTitle => T("Network Speed Monitor  ·  Ağ Hızı Geçmişi", "Network Speed Monitor  ·  Speed History");
    public static string DashTitle => T("Ağ Hızı Geçmişi", "Speed History");
    public static string DashLoading => T("Yükleniyor…", "Loading…");
    public static string DashRefresh => T("Yenile", "Refresh");
    /// <summary>
    /// The F5 and Ctrl+E hints in these accessible names are text only. No key binding is set up in
    /// this class, so changing a shortcut means editing these strings as well.
    /// </summary>
    public static string DashRefreshAcc => T("Yenile (F5)", "Refresh (F5)");
    public static string DashExport => T("CSV Dışa Aktar", "Export CSV");
    public static string DashExportAcc => T("CSV dışa aktar (Ctrl+E)", "Export CSV (Ctrl+E)");
    public static string DashRange7 => T("7 gün", "7 days");
    public static string DashRange30 => T("30 gün", "30 days");
    public static string DashRange90 => T("90 gün", "90 days");
    public static string DashRangeAll => T("Tümü", "All");
    public static string DashRangeAcc => T("Tarih aralığı", "Date range");
    public static string DashAllNetworks => T("Tüm ağlar", "All networks");
    public static string DashNetworkAcc => T("Ağ filtresi", "Network filter");
    /// <summary>
    /// A prefix plus the name. n is inserted as given, so an empty name yields just "Network: ".
    /// </summary>
    public static string DashNetworkLabel(string n) => T("Ağ: " + n, "Network: " + n);
    public static string DashColNetwork => T("Ağ", "Network");
    public static string DashKpiDownload => T("İndirme ort.", "Avg. download");
    public static string DashKpiUpload => T("Yükleme ort.", "Avg. upload");
    public static string DashKpiPing => T("Ping ort.", "Avg. ping");
    public static string DashKpiJitter => T("Jitter ort.", "Avg. jitter");
    public static string DashKpiTests => T("Testler", "Tests");
    public static string DashUnitTest => T("test", "tests");
    public static string DashNoData => T("veri yok", "no data");
    /// <summary>
    /// Word order differs by language. Turkish puts the count after a label ("eşik altı: 3"), while
    /// English puts it first ("3 below limit").
    /// </summary>
    public static string DashBelowThreshold(int n) => T($"eşik altı: {n}", $"{n} below limit");
    /// <summary>
    /// pct is printed with no decimals, and the percent sign is placed per language. For example,
    /// 96.4 and 3 give "Success: 96%  ·  3 failed" in English and "Başarı: %96  ·  3 hata" in
    /// Turkish, since Turkish writes the sign before the number.
    /// </summary>
    public static string DashSuccessRate(double pct, int fail) =>
        T($"Başarı: %{pct:F0}  ·  {fail} hata", $"Success: {pct:F0}%  ·  {fail} failed");
    public static string DashChartSpeedTitle => T("Hız trendi (Mbps)", "Speed trend (Mbps)");
    public static string DashChartLatencyTitle => T("Gecikme trendi (ms)", "Latency trend (ms)");
    public static string DashChartModeSpeed => T("Hız", "Speed");
    public static string DashChartModeLatency => T("Ping / Jitter (ms)", "Ping / Jitter (ms)");
    public static string DashChartModeAcc => T("Grafik türü", "Chart type");
    public static string DashChartAcc => T("Hız grafiği", "Speed chart");
    public static string DashDownload => T("İndirme", "Download");
    public static string DashUpload => T("Yükleme", "Upload");
    public static string DashDownloadThreshold => T("İndirme eşiği", "Download threshold");
    public static string DashUploadThreshold => T("Yükleme eşiği", "Upload threshold");
    public static string DashFailed => T("Başarısız", "Failed");
    public static string DashNoRangeData => T("Seçili aralıkta veri yok", "No data in the selected range");
    public static string DashNoTests => T("Seçili aralıkta test yok", "No tests in the selected range");
    public static string DashLastTest(string when) => T("Son test: " + when, "Last test: " + when);
    /// <summary>
    /// The three counts are printed as given. Nothing here relates total to ok and fail.
    /// </summary>
    public static string DashCount(int total, int ok, int fail) =>
        T($"{total} kayıt  ·  {ok} başarılı  ·  {fail} hata", $"{total} records  ·  {ok} succeeded  ·  {fail} failed");
    public static string DashSearchPlaceholder => T("ISS, sunucu veya konum ara…", "Search ISP, server or location…");
    public static string DashSearchAcc => T("Ara", "Search");
    public static string DashStatusAcc => T("Durum filtresi", "Status filter");
    public static string DashStatusAll => T("Tümü", "All");
    public static string DashStatusOk => T("Başarılı", "Succeeded");
    public static string DashStatusFail => T("Başarısız", "Failed");
    public static string DashDeleteSel => T("Seçileni Sil", "Delete Selected");
    public static string DashDeleteAll => T("Tümünü Temizle", "Clear All");
    public static string DashGridAcc => T("Test geçmişi tablosu", "Test history table");

    // ---- Hata/Uyarı pencereleri başlığı --------------------------------------------
    public static string DashErrorTitle => T("Hata", "Error");
    public static string DashWarnTitle => T("Uyarı", "Warning");
    public static string DashConfirmTitle => T("Onay", "Confirm");
    public static string DashCautionTitle => T("Dikkat", "Caution");
    public static string DashSelectRows => T("Lütfen silmek istediğiniz satırları seçin.",
                                             "Please select the rows you want to delete.");
    /// <summary>
    /// English covers both singular and plural with "record(s)" instead of branching on n, so 1
    /// gives "1 record(s) will be deleted. Are you sure?".
    /// </summary>
    public static string DashConfirmDelete(int n) =>
        T($"{n} kayıt silinecek. Emin misiniz?", $"{n} record(s) will be deleted. Are you sure?");
    /// <summary>
    /// T chooses only the heading, and msg is added after a blank line outside T. The same
    /// untranslated detail therefore follows either heading. DashClearFailed, DashCsvFailed and
    /// DashLoadFailed have the same shape.
    /// </summary>
    public static string DashDeleteFailed(string msg) =>
        T("Kayıtlar silinemedi.\n\n", "Could not delete records.\n\n") + msg;
    public static string DashConfirmClearAll =>
        T("Tüm test geçmişi kalıcı olarak silinecek. Emin misiniz?",
          "The entire test history will be permanently deleted. Are you sure?");
    public static string DashClearFailed(string msg) =>
        T("Geçmiş temizlenemedi.\n\n", "Could not clear history.\n\n") + msg;

    public static string DashCsvTitle => T("CSV Dışa Aktar", "Export CSV");
    public static string DashCsvFilter => T("CSV dosyası (*.csv)|*.csv", "CSV file (*.csv)|*.csv");
    /// <summary>
    /// Builds the CSV header row from fifteen titles joined by ';'. Eight titles come from the
    /// DashCol* properties and seven are inline pairs, so renaming one of those DashCol* properties
    /// also changes this header. It is evaluated on each read, so the header language matches the
    /// language at export time. None of the titles contains ';', so no quoting is needed.
    /// </summary>
    public static string DashCsvHeader => string.Join(';',
        DashColDate, DashColNetwork, T("Bağlantı türü", "Connection type"), T("Ağ kartı", "Adapter"),
        T("İndirme (Mbps)", "Download (Mbps)"), T("Yükleme (Mbps)", "Upload (Mbps)"),
        T("Ping (ms)", "Ping (ms)"), T("Jitter (ms)", "Jitter (ms)"), T("Kayıp (%)", "Loss (%)"),
        DashColIsp, DashColServer, DashColLocation, DashColType, DashColStatus, DashColError);
    /// <summary>
    /// n is the row count supplied by the caller. English uses "row(s)" for any n, including 0.
    /// </summary>
    public static string DashCsvDone(int n) => T($"{n} satır dışa aktarıldı.", $"{n} row(s) exported.");
    public static string DashCsvFailed(string msg) =>
        T("Dosya dışa aktarılamadı.\n\n", "Could not export the file.\n\n") + msg;
    /// <summary>
    /// Also the first column title of the CSV header through DashCsvHeader, so changing it changes
    /// both places.
    /// </summary>
    public static string DashColDate => T("Tarih", "Date");
    public static string DashColDownload => T("İndirme", "Download");
    public static string DashColUpload => T("Yükleme", "Upload");
    public static string DashColPing => "Ping";
    public static string DashColJitter => "Jitter";
    public static string DashColLoss => T("Kayıp %", "Loss %");
    public static string DashColIsp => T("ISS", "ISP");
    public static string DashColServer => T("Sunucu", "Server");
    public static string DashColLocation => T("Konum", "Location");
    public static string DashColType => T("Tür", "Type");
    public static string DashColStatus => T("Durum", "Status");
    public static string DashColError => T("Hata", "Error");
    public static string DashManual => T("Manuel", "Manual");
    public static string DashAuto => T("Otomatik", "Automatic");
    public static string DashRowOk => T("Başarılı", "Succeeded");
    public static string DashRowError => T("Hata", "Error");
    /// <summary>
    /// Same shape as DashDeleteFailed: a translated heading and a blank line, then the raw message
    /// outside T.
    /// </summary>
    public static string DashLoadFailed(string msg) =>
        T("Geçmiş verileri yüklenemedi.\n\n", "Could not load history data.\n\n") + msg;

    // ---- Kesinti zaman çizelgesi ---------------------------------------------------
    public static string OutKindIsp => T("ISS tarafı", "ISP side");
    public static string OutKindGateway => T("yerel ağ / modem", "local network / router");
    public static string OutKindDns => "DNS";
    /// <summary>
    /// Only Gateway and Dns have their own text. Every other value, including any undeclared number
    /// cast to OutageKind, falls through to the ISP-side text.
    /// </summary>
    public static string OutKindText(OutageKind k) => k switch
    {
        OutageKind.Gateway => OutKindGateway,
        OutageKind.Dns => OutKindDns,
        _ => OutKindIsp,
    };

    /// <summary>
    /// Unlike DashDuration, the second unit is always printed, even when it is zero, and minutes read
    /// "min". So 3600 s gives "1 h 0 min", 61 s gives "1 min 1 s" and 3725 s gives "1 h 2 min".
    /// Negative spans are clamped to "0 s", and rounding goes halves-to-even as in DashDuration.
    /// </summary>
    public static string OutDuration(TimeSpan d)
    {
        // Clamps after rounding, whereas DashDuration clamps first; both give 0 for a negative
        // span. The result is cast to int, so the rest of the method works in whole seconds.
        int s = (int)Math.Max(0, Math.Round(d.TotalSeconds));
        // Same split as DashDuration: 3725 s gives h = 1, m = 2 and sec = 5.
        int h = s / 3600, m = (s % 3600) / 60, sec = s % 60;
        // With hours present, minutes are always printed, even when zero, and seconds are dropped.
        // For example, 7205 s gives "2 h 0 min".
        if (h > 0) return T($"{h} sa {m} dk", $"{h} h {m} min");
        // Under an hour, both units are printed even when the seconds are zero: 61 s gives "1 min
        // 1 s" and 120 s gives "2 min 0 s".
        if (m > 0) return T($"{m} dk {sec} sn", $"{m} min {sec} s");
        return T($"{sec} sn", $"{sec} s");
    }

    public static string OutToastTitle => T("Bağlantı kesintisi", "Connection outage");
    /// <summary>
    /// Combines OutDuration and OutKindText into one sentence. For example, 125 s with
    /// OutageKind.Gateway gives "Internet connection was down for 2 min 5 s (local network /
    /// router)". OutDuration is called separately in each variant.
    /// </summary>
    public static string OutToastBody(TimeSpan d, OutageKind k) =>
        T($"İnternet bağlantısı {OutDuration(d)} kesildi ({OutKindText(k)})",
          $"Internet connection was down for {OutDuration(d)} ({OutKindText(k)})");
    // Uygulama kapanırken devam eden, yarım kalmış kesinti için durum notu.
    public static string OutDanglingDetails => "uygulama kapanırken açık kaldı";

    // ---- Ayarlar — Kesinti izleme bölümü -------------------------------------------
    public static string SetOutage => T("Kesinti izleme", "Outage monitoring");
    public static string SetOutageDesc => T("Testler arasında bağlantıyı hafifçe denetler ve kesintileri kaydeder.",
                                             "Lightly checks connectivity between tests and logs outages.");
    public static string SetCheckEvery => T("Kontrol aralığı", "Check interval");
    /// <summary>
    /// The 15–300 s range is only stated in the text. This class does not validate the interval.
    /// </summary>
    public static string SetCheckEveryDesc => T("Bağlantı kontrolleri arasındaki süre (15–300 sn).",
                                                 "Time between connectivity checks (15–300 s).");
    public static string SetUnitSec => T("sn", "sec");
    public static string SetContractDl => T("Taahhüt edilen indirme", "Contracted download");
    /// <summary>
    /// The text tells users that entering 0 leaves the contracted download speed undefined.
    /// SetContractUlDesc says the same for upload.
    /// </summary>
    public static string SetContractDlDesc => T("0 = tanımsız.", "0 = not set.");
    public static string SetContractUl => T("Taahhüt edilen yükleme", "Contracted upload");
    public static string SetContractUlDesc => T("0 = tanımsız.", "0 = not set.");
    public static string SetContractHint => T("ISS taahhüt raporu için", "For the ISP commitment report");

    // ---- Canlı hız testi penceresi -------------------------------------------------
    public static string LiveConnecting => T("Bağlanıyor…", "Connecting…");
    public static string LivePing => T("Ping", "Ping");
    public static string LiveDownload => T("İndirme", "Download");
    public static string LiveUpload => T("Yükleme", "Upload");
    public static string LiveDone => T("Tamamlandı", "Completed");
    public static string LiveFailed => T("Test başarısız", "Test failed");
    public static string LiveClose => T("Kapat", "Close");
    public static string LiveTitle => T("Canlı hız testi", "Live speed test");

    // ---- Canlı gösterge ayarı ------------------------------------------------------
    public static string LiveSetManual => T("Manuel testte canlı göstergeyi aç", "Open live gauge on manual tests");
    public static string LiveSetManualDesc => T("\"Şimdi Test Et\" ile başlattığınızda animasyonlu hız göstergesi görünür.",
                                                "An animated speed gauge appears when you start a test with \"Test Now\".");
    public static string LiveSetScheduled => T("Otomatik testlerde de canlı göstergeyi aç", "Also open live gauge on automatic tests");
    public static string LiveSetScheduledDesc => T("Zamanlanmış testler çalışırken de gösterge penceresi açılır.",
                                                   "The gauge window also opens while scheduled tests run.");

    // ---- ISS raporu metinleri ------------------------------------------------------
    public static string RepAppName => T("Ağ Hız İzleyici", "Network Speed Monitor");
    /// <summary>
    /// Only the prefix is translated. The month text uses the "MMMM yyyy" pattern of CurrentCulture
    /// and then passes through Cap, which matters for cultures whose month names are lower-case:
    /// Turkish "mart" becomes "Mart".
    /// </summary>
    public static string RepTitle(DateTime monthStart) =>
        T("ISS Taahhüt Raporu – " + Cap(monthStart.ToString("MMMM yyyy", CultureInfo.CurrentCulture)),
          "ISP Commitment Report – " + Cap(monthStart.ToString("MMMM yyyy", CultureInfo.CurrentCulture)));

    /// <summary>
    /// Uppercases only the first character, using CurrentCulture, so under a Turkish culture a
    /// leading 'i' becomes dotted 'İ'. An empty string is returned unchanged because s[0] would
    /// throw on it. The range s[1..] supplies the rest of the string.
    /// </summary>
    private static string Cap(string s) =>
        s.Length == 0 ? s : char.ToUpper(s[0], CultureInfo.CurrentCulture) + s[1..];

    public static string RepNoContract => T("Rapor için önce Ayarlar'dan ISS taahhüt (indirme) hızını girin.",
                                            "Enter your ISP contracted download speed in Settings first.");
    public static string RepNoData => T("Bu ay için başarılı hız testi bulunamadı.",
                                        "No successful speed tests were found for this month.");
    public static string RepNetwork => T("Ağ", "Network");
    public static string RepAllNetworks => T("Tüm ağlar", "All networks");
    public static string RepIsp => T("ISS", "ISP");
    public static string RepContracted => T("Taahhüt edilen hız", "Contracted speed");
    public static string RepGenerated => T("Oluşturulma", "Generated");
    public static string RepKpiAvgPct => T("Ort. indirme / taahhüt", "Avg. download / contract");
    public static string RepKpiBelow70 => T("Taahhüdün %70'i altı", "Below 70% of contract");
    /// <summary>
    /// Shows n out of total, for example 4 and 30 give "4 of 30 tests". The ratio itself is not
    /// computed here.
    /// </summary>
    public static string RepKpiBelow70Sub(int n, int total) => T($"{n} / {total} test", $"{n} of {total} tests");
    public static string RepKpiOutage => T("Kesinti süresi", "Outage time");
    public static string RepKpiOutageSub(int n) => T($"{n} kesinti", $"{n} outage(s)");
    /// <summary>
    /// Minutes are printed with no decimals, so 12.6 gives "13 min". The value passed in is
    /// expected to be in minutes already.
    /// </summary>
    public static string RepMin(double m) => T($"{m:F0} dk", $"{m:F0} min");
    public static string RepSecStats => T("Hız istatistikleri", "Speed statistics");
    public static string RepDownload => T("İndirme (Mbps)", "Download (Mbps)");
    public static string RepUpload => T("Yükleme (Mbps)", "Upload (Mbps)");
    public static string RepColMetric => T("Ölçü", "Metric");
    public static string RepColCount => T("Adet", "Count");
    public static string RepColMean => T("Ortalama", "Mean");
    public static string RepColMin => T("En düşük", "Min");
    public static string RepColMax => T("En yüksek", "Max");
    public static string RepColPctContract => T("Taahhüt %", "% of contract");
    /// <summary>
    /// Bucket headings for the percent-of-contract columns. Turkish writes the percent sign before
    /// the number, while English writes it after.
    /// </summary>
    public static string RepCol100 => T("≥ %100", "≥ 100%");
    public static string RepCol70 => T("≥ %70", "≥ 70%");
    public static string RepColBelow50 => T("< %50", "< 50%");

    /// <summary>
    /// Ping mean and P90 are printed with one decimal in both variants. Only jm decides whether the
    /// jitter clause is added. For example, 12.34, 20, null and null give "Latency (ping): mean
    /// 12.3 ms, P90 20.0 ms".
    /// </summary>
    public static string RepLatency(double pm, double p90, double? jm, double? j90) =>
        T($"Gecikme (ping): ort. {pm:F1} ms, P90 {p90:F1} ms" + (jm is null ? "" : $" · Jitter: ort. {jm:F1} ms, P90 {j90:F1} ms"),
          $"Latency (ping): mean {pm:F1} ms, P90 {p90:F1} ms" + (jm is null ? "" : $" · Jitter: mean {jm:F1} ms, P90 {j90:F1} ms"));

    /// <summary>
    /// Prints the three counts as given. The parenthetical presents manual as part of ok, not in
    /// addition to it, and failed is reported separately.
    /// </summary>
    public static string RepCounts(int ok, int manual, int failed) =>
        T($"{ok} başarılı test (bunlardan {manual} manuel; planlı ve manuel testlerin ikisi de dahildir). Başarısız test: {failed}.",
          $"{ok} successful tests ({manual} manual; both scheduled and manual tests are included). Failed tests: {failed}.");

    public static string RepSecDaily => T("Günlük ortalama indirme hızı (Mbps)", "Daily mean download speed (Mbps)");
    public static string RepContractLine => T("Taahhüt", "Contract");

    public static string RepSecOutages => T("Bağlantı kesintileri", "Connection outages");
    public static string RepOutageNote => T("Yalnızca \"İnternet\" ve \"DNS\" türleri ISS'e atfedilebilir; \"Yerel ağ\" kesintisi modem/Wi-Fi tarafındadır.",
                                            "Only \"Internet\" and \"DNS\" outages are attributable to the ISP; \"Local network\" outages are on the modem/Wi-Fi side.");
    /// <summary>
    /// Count is printed without a format, and the other four OutageSummaryText values use F0 and
    /// are labelled as minutes. For example, Count 3, Total 47.4, Longest 30, Isp 40 and Gateway
    /// 7.4 give "3 outage(s), 47 min total (longest 30 min). ISP-attributable: 40 min · Local
    /// network: 7 min."
    /// </summary>
    public static string RepOutageSummary(OutageSummaryText t) => T(
        $"Toplam {t.Count} kesinti, {t.Total:F0} dk (en uzun {t.Longest:F0} dk). ISS'e atfedilebilir: {t.Isp:F0} dk · Yerel ağ: {t.Gateway:F0} dk.",
        $"{t.Count} outage(s), {t.Total:F0} min total (longest {t.Longest:F0} min). ISP-attributable: {t.Isp:F0} min · Local network: {t.Gateway:F0} min.");
    public static string RepNoOutages => T("Bu ay kayıtlı kesinti yok.", "No outages recorded this month.");
    public static string RepColStart => T("Başlangıç", "Start");
    public static string RepColEnd => T("Bitiş", "End");
    public static string RepColDuration => T("Süre", "Duration");
    public static string RepColKind => T("Tür", "Kind");
    public static string RepOngoing => T("sürüyor", "ongoing");
    public static string RepKindInternet => T("İnternet (ISS)", "Internet (ISP)");
    public static string RepKindDns => T("DNS (ISS)", "DNS (ISP)");
    public static string RepKindGateway => T("Yerel ağ", "Local network");
    /// <summary>
    /// n is the number of rows left out of a truncated table. The leading ellipsis character is
    /// part of both variants.
    /// </summary>
    public static string RepAndMore(int n) => T($"… ve {n} satır daha", $"… and {n} more");

    public static string RepSecTests => T("Ek: Test kayıtları", "Appendix: test records");
    public static string RepColDate => T("Tarih", "Date");
    public static string RepColDown => T("İndirme", "Download");
    public static string RepColUp => T("Yükleme", "Upload");
    public static string RepColPing => T("Ping", "Ping");
    public static string RepColServer => T("Sunucu", "Server");
    public static string RepColManual => T("Manuel", "Manual");
    public static string RepYes => T("evet", "yes");

    public static string RepDisclaimer => T("Ölçümler kullanıcının cihazında Ookla Speedtest CLI ile yapılmıştır. Sonuçlar Wi-Fi ve ev ağı koşullarından etkilenir. Bu belge resmi bir BTK ölçümü değildir.",
                                            "Measurements were taken with the Ookla Speedtest CLI on the user's device. Results depend on Wi-Fi and home network conditions. This is not an official BTK measurement.");
    public static string RepPage => T("Sayfa", "Page");

    // ---- Güvenlik uyarıları --------------------------------------------------------
    public static string SecUnsignedTitle => T("Güvenlik uyarısı", "Security warning");
    public static string SecUnsignedBody => T("İmza doğrulaması kapalı: speedtest.exe imzası denetlenmeden çalıştırılıyor. Ayarlardan açmanız önerilir.",
                                              "Signature verification is off: speedtest.exe is being run without checking its signature. Turning it back on in Settings is recommended.");
    public static string SecAutostartRefused => T("Geliştirme/derleme klasöründen (bin veya obj) çalışan bir kopya için Windows ile başlatma açılamaz. Uygulamayı kalıcı bir klasöre kurun.",
                                                  "Start with Windows can't be enabled for a copy running from a build folder (bin or obj). Install the app to a permanent folder first.");
    public static string SecReportNotPdf => T("Yalnızca PDF raporu açılabilir.", "Only a PDF report can be opened.");

    // ---- Ayarlar penceresi ---------------------------------------------------------
    public static string SetTitle => T("Ayarlar", "Settings");
    public static string SetSecGeneral => T("Genel", "General");
    public static string SetSecSchedule => T("Zamanlama", "Schedule");
    public static string SetSecAlerts => T("Uyarılar", "Alerts");
    public static string SetSecData => T("Veri ve Gizlilik", "Data and privacy");
    public static string SetSecAppearance => T("Görünüm", "Appearance");
    public static string SetNavName => T("Ayar bölümleri", "Settings sections");
    public static string SetStartup => T("Windows ile başlat", "Start with Windows");
    public static string SetStartupDesc => T("Oturum açıldığında uygulama tepside otomatik başlar.", "The app starts in the tray when you sign in.");
    public static string SetToast => T("Test sonucu bildirimi", "Test result notification");
    public static string SetToastDesc => T("Her test bittiğinde sonuç bildirimi göster.", "Show a notification when each test finishes.");
    public static string SetPause => T("İzlemeyi duraklat", "Pause monitoring");
    public static string SetPauseDesc => T("Zamanlanmış testler durur; elle test yine yapılabilir.", "Scheduled tests stop. You can still run a test manually.");
    public static string SetIdle => T("Boşta kalma süresi", "Idle time");
    public static string SetIdleDesc => T("Bilgisayar bu kadar süre kullanılmazsa test başlayabilir.", "A test can start once the PC has been idle this long.");
    public static string SetQuiet => T("Ağ sessizlik eşiği", "Network quiet threshold");
    public static string SetQuietDesc => T("Trafik bu değerin altındaysa hat müsait sayılır.", "The connection counts as free when traffic is below this.");
    public static string SetMaxDay => T("Günlük en fazla test", "Max tests per day");
    public static string SetMaxDayDesc => T("Bir günde yapılacak en çok test sayısı.", "The most tests that can run in one day.");
    public static string SetInterval => T("Testler arası süre", "Time between tests");
    public static string SetIntervalDesc => T("Ardışık testler arasındaki en az süre (0 = sınır yok).", "Minimum time between tests (0 = no limit).");
    public static string SetMetered => T("Ölçülü bağlantıda atla", "Skip on metered connections");
    public static string SetMeteredDesc => T("Ölçülü (kotalı) bağlantıdayken zamanlanmış test yapılmaz.", "Scheduled tests don't run on a metered (data-capped) connection.");
    public static string SetBattery => T("Pilde atla", "Skip on battery");
    public static string SetBatteryDesc => T("Dizüstü pilde çalışırken zamanlanmış test yapılmaz.", "Scheduled tests don't run while on battery power.");
    public static string SetDlThr => T("İndirme uyarı eşiği", "Download alert threshold");
    public static string SetDlThrDesc => T("Ortalama indirme hızı bunun altına düşerse uyarı verilir.", "You'll be alerted when average download speed falls below this.");
    public static string SetUlThr => T("Yükleme uyarı eşiği", "Upload alert threshold");
    public static string SetUlThrDesc => T("Ortalama yükleme hızı bunun altına düşerse uyarı verilir.", "You'll be alerted when average upload speed falls below this.");
    public static string SetAvg => T("Ortalama için örnek sayısı", "Samples for average");
    public static string SetAvgDesc => T("Ortalama, son bu kadar testten hesaplanır.", "The average is calculated from this many recent tests.");
    public static string SetUnitMin => T("dk", "min");
    public static string SetUnitTests => T("test", "tests");
    public static string SetUnitHours => T("saat", "hr");
    public static string SetUnitDays => T("gün", "days");
    public static string SetCliPath => T("Speedtest CLI yolu", "Speedtest CLI path");
    public static string SetBrowse => T("Gözat…", "Browse…");
    public static string SetBrowseAcc => T("CLI dosyası seç", "Choose CLI file");
    public static string SetCheck => T("Kontrol Et", "Check");
    public static string SetCheckAcc => T("CLI kontrol et", "Check CLI");
    public static string SetCliStatus => T("CLI durumu", "CLI status");
    public static string SetHashAcc => T("SHA-256 özeti", "SHA-256 hash");
    public static string SetTrust => T("Bu dosyaya güven (SHA-256 sabitle)", "Trust this file (pin SHA-256)");
    public static string SetTrustAcc => T("Bu dosyaya güven ve SHA-256 özetini sabitle", "Trust this file and pin its SHA-256 hash");
    public static string SetRequireSigned => T("İmzalı (Ookla Authenticode) CLI zorunlu", "Require signed CLI (Ookla Authenticode)");
    public static string SetRequireSignedDesc => T("Yalnızca geçerli imzalı veya sabitlenmiş özetli speedtest.exe çalıştırılır.", "Only a validly signed speedtest.exe, or one with a pinned hash, will run.");
    public static string SetSignedWarn => T("Uyarı: İmza doğrulaması kapalıyken değiştirilmiş veya sahte bir speedtest.exe çalıştırılabilir.", "Warning: with signature checking off, a modified or fake speedtest.exe could run.");
    public static string SetRetention => T("Veri saklama süresi", "Data retention");
    public static string SetRetentionDesc => T("Bu günden eski kayıtlar silinir (0 = hiç silme).", "Records older than this are deleted (0 = never delete).");
    public static string SetOpenData => T("Veri klasörünü aç", "Open data folder");
    public static string SetDataFolder => T("Veri klasörü", "Data folder");
    public static string SetLicenseDate => T("Lisans onay tarihi", "License accepted on");
    public static string SetLicenseDateDesc => T("Ookla lisansı ve gizlilik politikası onayı.", "Acceptance of the Ookla license and privacy policy.");
    /// <summary>
    /// A null value means no acceptance is recorded. A non-null value goes through ToLocalTime,
    /// which treats Unspecified kinds as UTC and leaves Local kinds unchanged. It is then printed
    /// in the fixed day.month.year HH:mm pattern in both languages, not in the culture's date
    /// order.
    /// </summary>
    public static string OoklaLicenseStatus(DateTime? d) =>
        d is DateTime t
            ? T($"Ookla lisansı: kabul edildi ({t.ToLocalTime():dd.MM.yyyy HH:mm})",
                $"Ookla license: accepted ({t.ToLocalTime():dd.MM.yyyy HH:mm})")
            : T("Ookla lisansı: kabul edilmedi", "Ookla license: not accepted");
    public static string OoklaConsentTitle => T("Ookla lisans onayı", "Ookla license consent");
    public static string OoklaConsentText => T("Ookla ile hız testi yapmak için Ookla Lisans Sözleşmesi ve Gizlilik Politikası'nı kabul etmeniz gerekir.",
                                               "To run speed tests with Ookla you must accept the Ookla License Agreement and Privacy Policy.");
    public static string OoklaConsentAccept => T("Kabul et", "Accept");
    public static string OoklaConsentCancel => T("İptal", "Cancel");
    public static string SetNotAccepted => T("Henüz onaylanmadı", "Not accepted yet");
    public static string SetTheme => T("Tema", "Theme");
    public static string SetThemeDesc => T("Seçim anında önizlenir; İptal ile geri alınır.", "Previews instantly. Cancel reverts it.");
    public static string SetLangTitle => T("Dil", "Language");
    public static string SetLangTitleDesc => T("Uygulama arayüzünün dili.", "Language of the app interface.");
    public static string SetLangTitleNote => T("Bazı pencereler yeniden açıldığında güncellenir.", "Some windows update after reopening.");
    public static string SetLangSystem => T("Sistem", "System");
    public static string SetThemeLight => T("Açık", "Light");
    public static string SetThemeDark => T("Koyu", "Dark");
    public static string SetSave => T("Kaydet", "Save");
    public static string SetCancel => T("İptal", "Cancel");
    /// <summary>
    /// Ends with ": ", so a message added after it reads "Couldn't open the folder:
    /// &lt;message&gt;". SetCheckFailed, SetSaveFail, WizSaveFail, WizWingetFail, SetDeleteFail,
    /// BackupFail and BackupRestoreFail are built the same way.
    /// </summary>
    public static string SetFolderFail => T("Klasör açılamadı: ", "Couldn't open the folder: ");
    public static string SetChooseCli => T("Speedtest CLI seç", "Choose Speedtest CLI");
    /// <summary>
    /// Two filter entries. The first matches only files named exactly speedtest.exe and the second
    /// matches any .exe file. Only the second entry's description differs by language.
    /// </summary>
    public static string SetExeFilter => T("speedtest.exe|speedtest.exe|Çalıştırılabilir dosyalar (*.exe)|*.exe",
                                           "speedtest.exe|speedtest.exe|Executable files (*.exe)|*.exe");
    /// <summary>
    /// Starts with a space and is wrapped in parentheses so it can be appended directly after a
    /// status line. SetPinPendingFull is the stand-alone sentence with the same meaning.
    /// </summary>
    public static string SetPinPending => T(" (SHA-256 sabitlenecek; Kaydet ile uygulanır)", " (SHA-256 will be pinned; applied on Save)");
    public static string SetCheckFailed => T("Kontrol başarısız: ", "Check failed: ");
    public static string SetPinPendingFull => T("Bu dosyanın SHA-256 özeti sabitlenecek (Kaydet ile uygulanır).", "This file's SHA-256 hash will be pinned (applied on Save).");
    public static string SetInvalid => T("Bazı değerler geçerli aralıkların dışında.", "Some values are outside the allowed range.");
    public static string SetSaveFail => T("Ayarlar kaydedilemedi: ", "Couldn't save settings: ");

    // ---- İlk Kurulum Sihirbazı -----------------------------------------------------
    public static string WizTitle => T("Network Speed Monitor – İlk Kurulum", "Network Speed Monitor – First-time setup");
    public static string WizHashAcc => T("SHA-256 özeti", "SHA-256 hash");
    public static string WizRecheck => T("Yeniden Kontrol Et", "Check Again");
    public static string WizWinget => T("winget ile Kur", "Install with winget");
    public static string WizBrowse => T("Elle Seç…", "Choose Manually…");
    public static string WizDownload => T("İndirme Sayfası", "Download Page");
    public static string WizAccept => T("Ookla Lisans Sözleşmesi'ni ve Gizlilik Politikası'nı okudum ve kabul ediyorum.",
                                        "I have read and accept the Ookla License Agreement and Privacy Policy.");
    public static string WizTrustHash => T("Bu dosyaya güveniyorum (SHA-256 özetini sabitle)", "I trust this file (pin its SHA-256 hash)");
    public static string WizTrustHashAcc => T("İmzasız speedtest.exe dosyasına güven ve özetini sabitle", "Trust the unsigned speedtest.exe and pin its hash");
    public static string WizDlAcc => T("İndirme uyarı eşiği (Mbps)", "Download alert threshold (Mbps)");
    public static string WizUlAcc => T("Yükleme uyarı eşiği (Mbps)", "Upload alert threshold (Mbps)");
    public static string WizBack => T("Geri", "Back");
    public static string WizNext => T("İleri", "Next");
    public static string WizCancel => T("İptal", "Cancel");
    public static string WizFinish => T("Bitir", "Finish");
    public static string WizLicenseAcc => T("Lisans ve gizlilik onayı", "License and privacy acceptance");
    public static string WizStatusAcc => T("Speedtest CLI durumu", "Speedtest CLI status");
    public static string WizRecheckAcc => T("Yeniden kontrol et", "Check again");
    public static string WizWingetAcc => T("winget ile kur", "Install with winget");
    public static string WizBrowseAcc => T("speedtest.exe dosyasını elle seç", "Choose speedtest.exe manually");
    public static string WizDownloadAcc => T("İndirme sayfasını aç", "Open the download page");
    public static string WizUseCloudflare => T("Ookla olmadan devam et (Cloudflare, kurulum gerekmez)", "Continue without Ookla (Cloudflare, no install needed)");
    public static string WizCloudflareChosen => T("Cloudflare hız testi seçildi; Ookla Speedtest CLI gerekmez. Devam edebilirsiniz.",
                                                  "Cloudflare speed test selected; Ookla Speedtest CLI is not required. You can continue.");
    public static string WizInfo2Cf => T("Hız testleri Cloudflare'in sunucuları (speed.cloudflare.com) üzerinden yapılır. Cloudflare, kendi gizlilik politikası uyarınca IP adresinizi görebilir. Devam etmek için aşağıdan onaylayın.",
                                         "Speed tests run on Cloudflare's servers (speed.cloudflare.com). Under its own privacy policy, Cloudflare can see your IP address. Confirm below to continue.");
    public static string WizAcceptCf => T("Hız testlerinin Cloudflare sunucularında yapılmasını kabul ediyorum.",
                                          "I agree to speed tests being run on Cloudflare's servers.");
    public static string WizIntro => T("Bu uygulama hız ölçümü için Ookla Speedtest CLI (speedtest.exe) gerektirir.",
                                       "This app needs the Ookla Speedtest CLI (speedtest.exe) to measure speed.");
    public static string WizEula => T("Ookla Lisans Sözleşmesi (EULA)", "Ookla License Agreement (EULA)");
    public static string WizPrivacy => T("Ookla Gizlilik Politikası", "Ookla Privacy Policy");
    public static string WizEulaAcc => T("Ookla Lisans Sözleşmesi bağlantısı", "Ookla License Agreement link");
    public static string WizPrivacyAcc => T("Ookla Gizlilik Politikası bağlantısı", "Ookla Privacy Policy link");
    public static string WizDlLabel => T("İndirme eşiği (Mbps):", "Download threshold (Mbps):");
    public static string WizUlLabel => T("Yükleme eşiği (Mbps):", "Upload threshold (Mbps):");
    public static string WizStep1 => T("Adım 1/3 – Speedtest CLI", "Step 1 of 3 – Speedtest CLI");
    public static string WizStep2 => T("Adım 2/3 – Lisans ve Gizlilik", "Step 2 of 3 – License and privacy");
    public static string WizStep3 => T("Adım 3/3 – Uyarı eşikleri", "Step 3 of 3 – Alert thresholds");
    public static string WizDot1 => T("1 CLI", "1 CLI");
    public static string WizDot2 => T("2 Lisans", "2 License");
    public static string WizDot3 => T("3 Eşikler", "3 Thresholds");
    /// <summary>
    /// Ends with a space, so appending a step number gives "Step 2" or "Adım 2".
    /// </summary>
    public static string WizDotAcc => T("Adım ", "Step ");
    public static string WizInfo2 => T("Hız testleri Ookla'nın sunucuları tarafından gerçekleştirilir. Ookla, kendi lisans sözleşmesi ve gizlilik politikası uyarınca IP adresinizi, internet servis sağlayıcınızı ve yaklaşık konumunuzu toplayabilir. Devam etmek için aşağıdaki belgeleri okuyup onaylamanız gerekir.",
                                       "Speed tests run on Ookla's servers. Under its own license agreement and privacy policy, Ookla may collect your IP address, internet service provider, and approximate location. To continue, read and accept the documents below.");
    public static string WizInfo3 => T("Ortalama hız bu değerlerin altına düşerse bildirim alırsınız. Bunları daha sonra Ayarlar'dan değiştirebilirsiniz.",
                                       "You'll get a notification if the average speed drops below these values. You can change them later in Settings.");
    public static string WizSaveFail => T("Ayarlar kaydedilemedi: ", "Couldn't save settings: ");

    public static string WizSigOff => T("İmza doğrulaması ayarlarda kapalı; devam edebilirsiniz.", "Signature checking is off in settings. You can continue.");
    public static string WizPickCli => T("speedtest.exe seçin", "Select speedtest.exe");
    public static string WizNoWinget => T("winget bulunamadı. Lütfen indirme sayfasından kurun veya dosyayı elle seçin.",
                                          "winget wasn't found. Install the CLI from the download page, or choose the file manually.");
    public static string WizWingetFail => T("winget çalıştırılamadı: ", "Couldn't run winget: ");
    public static string WizLangAcc => T("Dil", "Language");

    // ---- Tepsi bağlam menüsü -------------------------------------------------------
    public static string TrayStarting => T("Başlatılıyor…", "Starting…");
    public static string TrayRunTest => T("Hız Testi Çalıştır", "Run Speed Test");
    public static string TrayTestRunning => T("Test çalışıyor…", "Test running…");
    public static string TrayShowHistory => T("Geçmişi Göster", "Show History");
    public static string TrayOpenSpeedtest => T("Speedtest.net'i Aç", "Open Speedtest.net");
    public static string TrayStartWithWindows => T("Windows ile Başlat", "Start with Windows");
    public static string TrayPause => T("Duraklat", "Pause");
    public static string TrayResume => T("Devam Et", "Resume");
    public static string TraySettings => T("Ayarlar…", "Settings…");
    public static string TrayOpenLogs => T("Logları Aç", "Open Logs");
    public static string TraySetupWizard => T("İlk Kurulum Sihirbazı…", "First-time Setup…");
    public static string TrayExit => T("Çıkış", "Exit");
    public static string TrayTestFailed => T("Hız testi başarısız", "Speed test failed");
    public static string TrayTestNotCompleted => T("Test tamamlanamadı.", "The test couldn't be completed.");
    public static string TrayTestUnexpected => T("Test sırasında beklenmeyen bir hata oluştu.", "An unexpected error occurred during the test.");
    public static string TrayError => T("Hata", "Error");
    public static string TraySettingsOpenFailed => T("Ayarlar penceresi açılamadı.", "Couldn't open Settings.");
    public static string TrayHistoryOpenFailed => T("Geçmiş penceresi açılamadı.", "Couldn't open History.");
    public static string TrayDoneForToday => T("Bugünkü testler tamamlandı", "Done for today");
    public static string TrayPaused => T("Duraklatıldı", "Paused");
    public static string TrayAwaitingConsent => T("Lisans onayı bekleniyor", "Waiting for license acceptance");
    /// <summary>
    /// Both counts are printed as given, for example 2 and 4 give "Today: 2/4 tests". FlyToday is
    /// the shorter form without the unit.
    /// </summary>
    public static string TrayTodayHeader(int n, int max) => T($"Bugün: {n}/{max} test", $"Today: {n}/{max} tests");
    /// <summary>
    /// HH:mm is a 24-hour pattern in both languages. The Turkish variant puts the word for "after"
    /// behind the time, while English puts it in front.
    /// </summary>
    public static string TrayNextTest(DateTime t) => T($"Sonraki test: {t:HH:mm} sonrası", $"Next test: after {t:HH:mm}");
    /// <summary>
    /// mbps is printed with one decimal, so 3.46 gives "now 3.5 Mbps".
    /// </summary>
    public static string TrayWaitingQuiet(double mbps) =>
        T($"Network trafiği azaldığında yapılacak (şu an {mbps:F1} Mbps)", $"Will run when network traffic drops (now {mbps:F1} Mbps)");
    /// <summary>
    /// since is shown as HH:mm only, with no date, so a wait that crosses midnight shows only the
    /// clock time at which it began.
    /// </summary>
    public static string TrayWaitingQuietSince(DateTime since, double mbps) =>
        T($"Network trafiği azaldığında yapılacak ({since:HH:mm}'den beri bekleniyor, şu an {mbps:F1} Mbps)", $"Will run when network traffic drops (waiting since {since:HH:mm}, now {mbps:F1} Mbps)");
    /// <summary>
    /// Speeds use one decimal and the same arrows in both variants. Only the label and the position
    /// of the time differ.
    /// </summary>
    public static string TrayLastTest(DateTime t, double dl, double ul) =>
        T($"Son test ({t:HH:mm}):  ↓ {dl:F1}  ↑ {ul:F1} Mbps", $"Last test ({t:HH:mm}):  ↓ {dl:F1}  ↑ {ul:F1} Mbps");

    // ---- Toast'lar -----------------------------------------------------------------
    public static string ToastLowSpeedTitle => T("Düşük İnternet Hızı Uyarısı", "Low Internet Speed");
    public static string ToastOpenSpeedtest => T("Speedtest.net'i Aç", "Open Speedtest.net");
    public static string ToastTestDone => T("Hız Testi Tamamlandı", "Speed Test Complete");
    public static string ToastViewReport => T("Raporu Gör", "View Report");
    public static string ToastLoss => T("Kayıp", "Loss");
    public static string ToastTestFailed => T("Hız Testi Başarısız", "Speed Test Failed");
    public static string ToastCliMissingTitle => T("Speedtest CLI Bulunamadı", "Speedtest CLI Not Found");
    public static string ToastCliMissingBody => T("Ookla Speedtest CLI kurulu değil veya PATH'te değil.",
                                                  "The Ookla Speedtest CLI isn't installed or isn't in PATH.");
    public static string ToastOpenDownloadPage => T("İndirme Sayfasını Aç", "Open Download Page");
    /// <summary>
    /// Both figures are printed with no decimals. For example, 50 and 10 give "Download fell below
    /// 50 Mbps and upload below 10 Mbps!". ToastDownBelow and ToastUpBelow cover the
    /// single-direction cases.
    /// </summary>
    public static string ToastBothBelow(double dl, double ul) =>
        T($"İndirme {dl:F0} Mbps, yükleme {ul:F0} Mbps eşiğinin altına düştü!", $"Download fell below {dl:F0} Mbps and upload below {ul:F0} Mbps!");
    public static string ToastDownBelow(double dl) =>
        T($"Ortalama indirme {dl:F0} Mbps eşiğinin altına düştü!", $"Average download fell below {dl:F0} Mbps!");
    public static string ToastUpBelow(double ul) =>
        T($"Ortalama yükleme {ul:F0} Mbps eşiğinin altına düştü!", $"Average upload fell below {ul:F0} Mbps!");
    /// <summary>
    /// Unlike the alert lines above, these figures use one decimal, so 48.26 gives "48.3".
    /// </summary>
    public static string ToastLatestAvg(double dl, double ul) =>
        T($"Son {dl:F1} Mbps indirme | {ul:F1} Mbps yükleme", $"Latest {dl:F1} Mbps down | {ul:F1} Mbps up");
    public static string ToastResultLine(double dl, double ul) =>
        T($"↓ İndirme: {dl:F1} Mbps  |  ↑ Yükleme: {ul:F1} Mbps", $"↓ Download: {dl:F1} Mbps  |  ↑ Upload: {ul:F1} Mbps");

    // ---- CLI denetimi --------------------------------------------------------------
    public static string CliNotFound => T("Speedtest CLI bulunamadı.", "Speedtest CLI not found.");
    /// <summary>
    /// signer is inserted verbatim inside the parentheses of both variants.
    /// </summary>
    public static string CliSigned(string signer) => T("Speedtest CLI bulundu ve imzası doğrulandı (imzalayan: " + signer + ").",
                                                       "Speedtest CLI found and its signature is verified (signed by " + signer + ").");
    public static string CliHashMatches => T("Speedtest CLI bulundu; dosya özeti (SHA-256) güvenilen özetle eşleşiyor.",
                                             "Speedtest CLI found; its SHA-256 hash matches the trusted hash.");
    public static string CliHashMismatch => T("UYARI: speedtest.exe güvenilen sürümden FARKLI (dosya değişmiş). Dosyayı doğrulayın.",
                                              "WARNING: speedtest.exe differs from the trusted version (the file has changed). Verify the file.");
    public static string CliUnsigned => T("Speedtest CLI bulundu ancak imzasız (Ookla Windows CLI'ı imzalamıyor). Güvenmek için özetini sabitleyin.",
                                          "Speedtest CLI found but unsigned (Ookla doesn't sign the Windows CLI). Pin its hash to trust it.");

    // ---- Uygulama başlatma / yakalanan istisnalar ----------------------------------
    public static string AppUnexpectedError => T("Beklenmeyen bir hata oluştu. Ayrıntılar günlük dosyasına yazıldı.",
                                                 "An unexpected error occurred. Details were written to the log file.");
    public static string AppErrorTitle => T("Hata", "Error");
    /// <summary>
    /// The \n line break puts the tray hint on its own line in the message box.
    /// </summary>
    public static string AppAlreadyRunning => T("Network Speed Monitor zaten çalışıyor.\nSistem tepsisini kontrol edin.",
                                                "Network Speed Monitor is already running.\nCheck the system tray.");
    public static string AppInfoTitle => T("Bilgi", "Information");
    public static string AppStartFailed => T("Uygulama başlatılamadı. Ayrıntılar günlük dosyasına yazıldı.",
                                             "The app couldn't start. Details were written to the log file.");

    // ---- Görev çubuğu göstergesi ---------------------------------------------------
    public static string TbMenu => T("Görev çubuğu göstergesi", "Taskbar display");

    public static string TbModeEmbedded => T("Gömülü (deneysel)", "Embedded (experimental)");
    public static string TbModeFloating => T("Yüzen çubuk", "Floating bar");
    public static string TbModeOff => T("Kapalı", "Off");
    public static string TbFallbackActive => T("Şu an yüzen çubuk kullanılıyor", "Currently using the floating bar");
    public static string TbFallbackTitle => T("Görev çubuğu göstergesi", "Taskbar display");
    public static string TbFallbackBody => T("Gösterge görev çubuğuna yerleştirilemedi; yüzen çubuğa geçildi. Görev çubuğu düzeni değişince yeniden denenecek.",
                                             "The display couldn't be placed in the taskbar, so the floating bar is used instead. It will retry when the taskbar layout changes.");

    public static string TbLast60s => T("Son 60 sn", "Last 60 s");

    public static string TbUnknownAdapter => T("Ağ bağdaştırıcısı", "Network adapter");

    public static string TbWaiting => T("Veri bekleniyor…", "Waiting for data…");
    public static string TbNow => T("Şimdi", "Now");
    public static string TbPeak => T("Tepe", "Peak");
    public static string TbAvg => T("Ortalama", "Average");
    public static string TbDownload => T("İndirme", "Download");
    public static string TbUpload => T("Yükleme", "Upload");
    public static string TbLinkRate => T("Bağlantı", "Link");
    /// <summary>
    /// The channel number is printed as given, with no range check.
    /// </summary>
    public static string TbChannel(int ch) => T($"Kanal {ch}", $"Channel {ch}");

    // ---- Sessiz saatler ------------------------------------------------------------
    public static string SetTestWindow => T("Sessiz saatler (yalnızca izinli aralıkta test)",
                                            "Quiet hours (test only inside allowed window)");
    public static string SetTestWindowDesc => T("Zamanlanmış testler yalnızca seçilen saat aralığında yapılır; manuel test etkilenmez.",
                                                "Scheduled tests run only inside the chosen time window; manual tests are not affected.");
    public static string SetWindowStart => T("İzinli aralık başlangıcı", "Allowed window start");
    public static string SetWindowStartDesc => T("Gece yarısını aşan aralıklar desteklenir (ör. 22:00–07:00).",
                                                 "Windows that cross midnight are supported (e.g. 22:00–07:00).");
    public static string SetWindowEnd => T("İzinli aralık bitişi", "Allowed window end");
    public static string SetWindowEndDesc => T("Bu saatten itibaren zamanlanmış test yapılmaz.",
                                               "Scheduled tests stop at this time.");
    public static string SetShowPing => T("Görev çubuğunda ping göster", "Show ping in taskbar");
    public static string SetShowPingDesc => T("Canlı ↓/↑ göstergesinin yanında anlık gecikmeyi (ms) gösterir.",
                                              "Shows the current latency (ms) next to the live ↓/↑ display.");
    public static string SetWindowSame => T("İzinli aralığın başlangıcı ile bitişi aynı olamaz.",
                                            "Window start and end cannot be the same.");

    // ---- Zamanlayıcı nedenleri -----------------------------------------------------
    public static string SchedSkipOutsideWindow => T("İzinli saatlerin dışında – test ertelendi", "Outside allowed hours – test postponed");

    // ---- Uyarıların 'muhtemel neden' satırı ----------------------------------------
    public static string DiagCauseWifi(int signalPct) =>
        T($"Muhtemel neden: Wi-Fi bağlantısı zayıf (sinyal %{signalPct})", $"Likely cause: weak Wi-Fi link (signal {signalPct}%)");
    public static string DiagCauseLocal => T("Muhtemel neden: modem/yönlendirici veya yerel ağ",
                                           "Likely cause: router or local network");
    public static string DiagCauseConcurrent => T("Muhtemel neden: test sırasında başka bir uygulama ağı kullanıyordu",
                                                "Likely cause: other traffic was using the connection");
    public static string DiagCauseIsp => T("Muhtemel neden: internet servis sağlayıcısı (yerel ağ sağlıklı görünüyor)",
                                         "Likely cause: your ISP (local network looks healthy)");
    public static string DiagCauseUnknown => T("Neden belirlenemedi", "Cause could not be determined");

    /// <summary>
    /// Turns a diagnosis code and its detail text into the alert's "likely cause" line. For
    /// WifiLink, detail is searched for "signal=&lt;digits&gt;%", so text containing "signal=42%"
    /// gives "Likely cause: weak Wi-Fi link (signal 42%)". If detail is null, lacks that pattern,
    /// or has digits too large for int.TryParse, the sentence without a percentage is used.
    /// Unlisted codes return an empty string.
    /// </summary>
    public static string DiagCauseSentence(DiagnosisCode code, string detail) => code switch
    {
        DiagnosisCode.WifiLink => detail is not null
                                  && Regex.Match(detail, @"signal=(\d+)%") is { Success: true } m
                                  && int.TryParse(m.Groups[1].Value, out int pct)
            ? DiagCauseWifi(pct)
            : T("Muhtemel neden: Wi-Fi bağlantısı zayıf", "Likely cause: weak Wi-Fi link"),
        DiagnosisCode.LocalNetwork => DiagCauseLocal,
        DiagnosisCode.ConcurrentTraffic => DiagCauseConcurrent,
        DiagnosisCode.Isp => DiagCauseIsp,
        DiagnosisCode.Unknown => DiagCauseUnknown,
        _ => "",
    };

    // ---- Bufferbloat notu -----------------------------------------------------------
    public static string ToastBufferbloat(string grade) => T("Bufferbloat: " + grade, "Bufferbloat: " + grade);

    /// <summary>
    /// Same pair as SetShowPing. The two are separate properties, so changing one does not change
    /// the other.
    /// </summary>
    public static string TbMenuShowPing => T("Görev çubuğunda ping göster", "Show ping in taskbar");

    /// <summary>
    /// The template is identical in both languages. ping and gateway arrive already formatted, and
    /// this method only adds the labels and the separator.
    /// </summary>
    public static string TbPopupPing(string ping, string gateway) =>
        T("Ping: " + ping + " · Modem: " + gateway, "Ping: " + ping + " · Modem: " + gateway);

    public static string LiveBloatLabel => T("Bufferbloat", "Bufferbloat");

    /// <summary>
    /// Latency under load is printed with no decimals, so 182.6 gives "Under load: 183 ms".
    /// </summary>
    public static string LiveLoadedLat(double ms) => T($"Yükte: {ms:F0} ms", $"Under load: {ms:F0} ms");

    /// <summary>
    /// Tooltip for the bufferbloat grade: a heading with the grade, a fixed explanation, and then
    /// an optional line with the loaded latencies.
    /// </summary>
    public static string BloatTip(string grade, double? dl, double? ul)
    {
        // The extra line is left out only when both values are null. If just one is present, the
        // other shows an en dash: dl 45.2 and ul null give "\nWhile downloading: 45 ms  ·  While
        // uploading: –".
        string extra = dl is null && ul is null
            ? ""
            : "\n" + T("İndirirken", "While downloading") + (dl is double d ? $": {d:F0} ms" : ": –")
              + "  ·  " + T("Yüklerken", "While uploading") + (ul is double u ? $": {u:F0} ms" : ": –");
        // grade is inserted as given in both variants. The explanation names A+ and F as the ends
        // of the scale, but nothing here checks the grade against that scale.
        return T("Bufferbloat notu: " + grade + "\nYük altında gecikme: hat doluyken ping ne kadar artıyor? A+ en iyi, F en kötü; düşük not, indirme/yükleme sırasında görüntülü görüşme ve oyunun takılabileceği anlamına gelir." + extra,
                 "Bufferbloat grade: " + grade + "\nLatency under load: how much does ping rise while the line is busy? A+ is best, F is worst; a low grade means calls and games may lag during downloads/uploads." + extra);
    }

    public static string DashKpiBloat(string grade) => T("Bufferbloat " + grade, "Bufferbloat " + grade);

    public static string DashColBloat => T("Bufferbloat", "Bufferbloat");

    public static string DashColDiag => T("Teşhis", "Diagnosis");

    /// <summary>
    /// Uses the same ';' separator as DashCsvHeader and gives "Bufferbloat;Diagnosis" in English.
    /// </summary>
    public static string DashCsvExtraHeader => string.Join(';', DashColBloat, DashColDiag);

    /// <summary>
    /// Short labels for the diagnosis column. Codes outside the five listed return an empty string,
    /// as DiagCauseSentence and DiagSentence also do.
    /// </summary>
    public static string DiagShort(DiagnosisCode c) => c switch
    {
        DiagnosisCode.WifiLink => T("Wi-Fi bağlantısı", "Wi-Fi link"),
        DiagnosisCode.LocalNetwork => T("Yerel ağ / modem", "Local network"),
        DiagnosisCode.ConcurrentTraffic => T("Başka trafik", "Other traffic"),
        DiagnosisCode.Isp => T("ISS", "ISP"),
        DiagnosisCode.Unknown => T("Belirsiz", "Unclear"),
        _ => "",
    };

    /// <summary>
    /// Longer one-line explanation per code. The three branches that take detail get a number from
    /// it through DetailNumber and fall back to a generic sentence without one. "link=72Mbps" gives
    /// "Low Wi-Fi link rate (72 Mbps)", "gateway=35ms" gives "High router latency (35 ms): local
    /// network", and "background=12.5Mbps" gives "Other traffic during the test (~12.5 Mbps)". Isp
    /// and Unknown ignore detail.
    /// </summary>
    public static string DiagSentence(DiagnosisCode c, string detail) => c switch
    {
        DiagnosisCode.WifiLink => DetailNumber(detail, "link", "Mbps") is string ld
            ? T("Wi-Fi bağlantı hızı düşük (" + ld + " Mbps)", "Low Wi-Fi link rate (" + ld + " Mbps)")
            : T("Wi-Fi bağlantısı zayıf; modeme yaklaşın", "Weak Wi-Fi link; move closer to the router"),
        DiagnosisCode.LocalNetwork => DetailNumber(detail, "gateway", "ms") is string g
            ? T("Modem gecikmesi yüksek (" + g + " ms): yerel ağ", "High router latency (" + g + " ms): local network")
            : T("Modem gecikmesi yüksek; yerel ağ sorunu olabilir", "High router latency; local network issue"),
        DiagnosisCode.ConcurrentTraffic => DetailNumber(detail, "background", "Mbps") is string b
            ? T("Test sırasında başka trafik vardı (~" + b + " Mbps)", "Other traffic during the test (~" + b + " Mbps)")
            : T("Test sırasında başka trafik vardı", "Other traffic during the test"),
        DiagnosisCode.Isp => T("Yerel ağ sağlıklı; sorun ISS tarafında olabilir", "Local network is healthy; likely an ISP issue"),
        DiagnosisCode.Unknown => T("Yavaşlığın nedeni belirlenemedi", "Cause of the slowdown unclear"),
        _ => "",
    };

    /// <summary>
    /// Extracts the number that follows "key=" and is immediately followed by unit. It returns the
    /// matched text as it appears, so "12.5" keeps its dot whatever the culture, or null when there
    /// is no match. There must be no space between the number and the unit, and the match is not
    /// anchored, so the key may appear anywhere in detail.
    /// </summary>
    private static string? DetailNumber(string? detail, string key, string unit)
    {
        // A null or empty detail returns null at once, which sends DiagSentence to its generic
        // sentence.
        if (string.IsNullOrEmpty(detail)) return null;
        // key and unit are joined into the pattern without escaping, and the callers pass plain
        // words with no regex metacharacters. The number part accepts digits with an optional
        // fraction but no sign or exponent, so "gateway=-5ms" does not match.
        var m = Regex.Match(detail, key + @"=(\d+(?:\.\d+)?)" + unit, RegexOptions.CultureInvariant);
        // Groups[1] is the captured number only, without the key or the unit.
        return m.Success ? m.Groups[1].Value : null;
    }

    // ---- Çevrimdışı / test altyapısı -----------------------------------------------
    public static string RunOffline => T("İnternet bağlantısına ulaşılamadı.", "Could not reach the internet.");

    public static string SetSecBackend => T("Test altyapısı", "Test backend");

    public static string SetBackendLabel => T("Hız testi altyapısı", "Speed test backend");
    public static string SetBackendDesc => T("Testin hangi servisle yapılacağını seçer.", "Chooses which service performs the test.");
    public static string SetBackendAuto => T("Otomatik (önerilen)", "Auto (recommended)");
    /// <summary>
    /// Service names are the same in every language, so these three are constants and are not
    /// passed through T.
    /// </summary>
    public static string SetBackendOokla => "Ookla";
    public static string SetBackendCf => "Cloudflare";
    public static string SetBackendLs => "LibreSpeed";
    /// <summary>
    /// One paragraph per language. The Auto rule it states, Ookla when ready and otherwise
    /// Cloudflare, is text shown to the user and is not applied by this class.
    /// </summary>
    public static string SetBackendNote => T(
        "Gizlilik: Ookla seçilirse trafik Ookla/Speedtest sunucularına, Cloudflare seçilirse speed.cloudflare.com'a, LibreSpeed seçilirse herkese açık bir LibreSpeed sunucusuna gider (IP adresiniz o servis tarafından görülür). Otomatik: Ookla hazırsa Ookla, değilse Cloudflare. Cloudflare ve LibreSpeed ek kurulum veya lisans onayı gerektirmez.",
        "Privacy: Ookla sends traffic to Ookla/Speedtest servers, Cloudflare to speed.cloudflare.com, LibreSpeed to a public LibreSpeed server (that service sees your IP address). Auto: Ookla when it is ready, otherwise Cloudflare. Cloudflare and LibreSpeed need no extra install or license consent.");

    // Seçilen altyapı Cloudflare/LibreSpeed iken Ookla CLI ayarlarının üzerindeki tek satırlık ipucu.
    public static string SetOoklaSettingsNote => T("Aşağıdaki Ookla CLI ayarları yalnızca Otomatik veya Ookla seçiliyken kullanılır.",
                                                   "The Ookla CLI settings below apply only when Auto or Ookla is selected.");

    /// <summary>
    /// Same pair as DashCsvBackend. The two are separate properties, so renaming the grid column
    /// leaves the CSV label unchanged.
    /// </summary>
    public static string DashColBackend => T("Altyapı", "Backend");

    public static string DashCsvBackend => T("Altyapı", "Backend");

    // ---- Hız birimi + ağ kartı seçimi ----------------------------------------------
    public static string SetUnitAutoBits => T("Otomatik (Kbps/Mbps/Gbps)", "Auto (Kbps/Mbps/Gbps)");
    public static string SetUnitAutoBytes => T("Otomatik (KB/s/MB/s/GB/s)", "Auto (KB/s/MB/s/GB/s)");
    public static string SetSpeedUnitDesc => T("Görev çubuğundaki ve açılır kartlardaki hız birimi.",
                                               "Unit for the taskbar and hover card speeds.");
    public static string SetAdapter => T("İzlenen ağ kartı", "Monitored network adapter");
    public static string SetAdapterDesc => T("Canlı hızı hangi kartın gösterdiği. Otomatik: internet trafiğinin geçtiği kart.",
                                             "Which adapter the live speed shows. Auto: the adapter carrying internet traffic.");
    public static string SetAdapterNote => T("Veri kullanımı sayacı da izlenen kartın trafiğini sayar.",
                                             "The data usage counter also counts the monitored adapter's traffic.");
    public static string AdapterAutoRecommended => T("Otomatik (önerilen)", "Automatic (recommended)");
    public static string AdapterNowPrefix => T("şu an:", "now:");
    public static string AdapterDefaultMark => T("★ varsayılan", "★ default");
    public static string AdapterVirtual => T("sanal", "virtual");
    public static string AdapterNotConnected => T("bağlı değil", "not connected");
    public static string SetAdapterRefresh => T("Listeyi yenile", "Refresh list");
    public static string TbMenuUnit => T("Birim", "Unit");
    public static string TbMenuAdapter => T("Ağ kartı", "Network adapter");

    public static string SetAdapterFallbackNote => T("Seçili kart bağlı değil, otomatik kullanılıyor",
                                              "Selected adapter is not connected, using automatic");
    /// <summary>
    /// Maps the unit setting to its menu label, with exact, case-sensitive matching. "Kbps" and
    /// "Mbps" are returned as they are, "KBps" and "MBps" become "KB/s" and "MB/s", and "AutoBytes"
    /// gets its translated label. Anything else, including null or an unknown mode, shows the
    /// automatic bits label.
    /// </summary>
    public static string TbUnitLabel(string mode) => mode switch
    {
        "AutoBytes" => SetUnitAutoBytes,
        "Kbps" => "Kbps",
        "Mbps" => "Mbps",
        "KBps" => "KB/s",
        "MBps" => "MB/s",
        _ => SetUnitAutoBits,
    };

    // ---- En çok kullanan uygulamalar -----------------------------------------------
    public static string DashTopApps => T("En çok kullanan uygulamalar", "Top apps");
    public static string DashTopAppsNote => T("Windows tarafından ölçülür; tüm ağlar.",
                                             "Measured by Windows; all networks.");
    public static string DashTopAppsAcc => T("En çok veri kullanan uygulamalar", "Apps using the most data");
    public static string DashAppsRangeToday => T("Bugün", "Today");
    public static string DashAppsRange7 => T("Son 7 gün", "Last 7 days");
    public static string DashAppsRange30 => T("Son 30 gün", "Last 30 days");
    public static string DashAppsColApp => T("Uygulama", "App");
    public static string DashAppsColDown => T("↓ İndirme", "↓ Download");
    public static string DashAppsColUp => T("↑ Yükleme", "↑ Upload");
    public static string DashAppsColTotal => T("Toplam", "Total");
    public static string DashAppsColShare => T("Pay", "Share");
    public static string DashAppsLoading => T("Yükleniyor…", "Loading…");
    public static string DashAppsNone => T("Uygulama verisi alınamadı veya kayıt yok.",
                                          "No per-app data available.");
    public static string DashAppsSystemOther => T("Sistem / diğer", "System / other");

    /// <summary>Bayt → okunaklı "12.3 MB" gösterimi.</summary>
    public static string DashByteSize(long bytes)
    {
        // Negative counts clamp to zero. The thresholds are decimal powers of 1000, not 1024, and
        // each band uses its own precision.
        double b = Math.Max(0, bytes);
        // Examples: 999 gives "999 B", 12_345_678 gives "12.3 MB", and 1_234_567_890 gives "1.23
        // GB". 2_000_000_000 gives "2 GB" because "0.##" drops trailing zeros. The decimal
        // separator follows CurrentCulture, so under a Turkish culture the MB example reads "12,3
        // MB". The unit suffixes are not translated.
        return b switch
        {
            >= 1_000_000_000 => (b / 1_000_000_000).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " GB",
            >= 1_000_000   => (b / 1_000_000).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " MB",
            >= 1_000       => (b / 1000).ToString("0", System.Globalization.CultureInfo.CurrentCulture) + " KB",
            _              => ((long)b).ToString(System.Globalization.CultureInfo.CurrentCulture) + " B",
        };
    }

    // ---- Haftalık özet bildirimi ---------------------------------------------------
    public static string ToastWeeklyTitle(DateOnly from, DateOnly to) =>
        T("📊 Haftalık özet", "📊 Weekly summary") + " · " + from.ToString("d MMM", CultureInfo.CurrentCulture) + " – " + to.ToString("d MMM", CultureInfo.CurrentCulture);

    /// <summary>
    /// "0.#" prints at most one decimal and none for whole values. For example, 45.67, 12, 10.04, 3
    /// and 20 give "↓ avg 45.7 (min 12) · ↑ avg 10 (min 3) Mbps · 20 tests".
    /// </summary>
    public static string ToastWeeklySpeed(double avgDown, double minDown, double avgUp, double minUp, int tests) =>
        T($"↓ ort {avgDown:0.#} (min {minDown:0.#}) · ↑ ort {avgUp:0.#} (min {minUp:0.#}) Mbps · {tests} test",
          $"↓ avg {avgDown:0.#} (min {minDown:0.#}) · ↑ avg {avgUp:0.#} (min {minUp:0.#}) Mbps · {tests} tests");

    public static string ToastWeeklyNoTests => T("Bu hafta başarılı test yok.", "No successful tests last week.");

    /// <summary>
    /// A count of zero returns the "No outages" text and ignores the minute arguments. Otherwise
    /// minutes print with no decimals, so 2, 14.6, 10.2 and 4.4 give "2 outages, 15 min (ISP 10
    /// min, local 4 min)".
    /// </summary>
    public static string ToastWeeklyOutages(int count, double totalMin, double ispMin, double localMin) =>
        count == 0 ? T("Kesinti yok", "No outages")
                   : T($"{count} kesinti, {totalMin:0} dk (ISS {ispMin:0} dk, yerel {localMin:0} dk)",
                       $"{count} outages, {totalMin:0} min (ISP {ispMin:0} min, local {localMin:0} min)");

    /// <summary>
    /// GB values use at most two decimals and drop trailing zeros, so 12.3456 gives "12.35" and 0.5
    /// gives "0.5".
    /// </summary>
    public static string ToastWeeklyData(double downGB, double upGB) =>
        T($"Veri: ↓ {downGB:0.##} GB · ↑ {upGB:0.##} GB", $"Data: ↓ {downGB:0.##} GB · ↑ {upGB:0.##} GB");

    public static string ToastWeeklyBestWorst(DateOnly best, double bestMbps, DateOnly worst, double worstMbps)
    {
        // CurrentCulture is read once into ci and used for both abbreviated "ddd" weekday names.
        // Like DashReportMonth, the day names follow the system's format culture, not IsTurkish.
        var ci = CultureInfo.CurrentCulture;
        return T($"En iyi gün {best.ToString("ddd", ci)} ({bestMbps:0.#}), en kötü {worst.ToString("ddd", ci)} ({worstMbps:0.#}) Mbps",
                 $"Best day {best.ToString("ddd", ci)} ({bestMbps:0.#}), worst {worst.ToString("ddd", ci)} ({worstMbps:0.#}) Mbps");
    }

    // ---- Kesintiler / veri / gizlilik / silme --------------------------------------
    public static string SetSecConditions => T("Koşullar ve kesintiler", "Conditions and outages");

    public static string SetSecDataShort => T("Veri", "Data");
    public static string SetSecPrivacy => T("Gizlilik", "Privacy");
    public static string SetWindowRange => T("İzinli aralık", "Allowed window");
    public static string SetWindowRangeDesc => T("Başlangıç – bitiş (gece yarısını geçebilir, ör. 22:00 – 07:00).",
                                                  "Start – end (may cross midnight, e.g. 22:00 – 07:00).");
    public static string SetExcludeSsid => T("Dışa aktarımlarda ağ adını (SSID) gizle", "Hide network name (SSID) in exports");
    public static string SetExcludeSsidDesc => T("CSV ve PDF dosyalarında Wi-Fi ağ adları yazılmaz; paylaşmadan önce gizliliğinizi korur.",
                                                  "Wi-Fi network names are left out of CSV and PDF files, protecting your privacy when you share them.");
    public static string SetWeeklySummary => T("Haftalık özet bildirimi", "Weekly summary notification");
    public static string SetWeeklySummaryDesc => T("Haftada bir kez ortalama hız, kesinti süresi ve kullanılan veriyi özetler.",
                                             "Once a week, summarizes average speed, outage time and data used.");
    public static string SetDeleteAll => T("Tüm verileri sil…", "Delete all data…");
    public static string SetDeleteAllTitle => T("Tüm verileri sil", "Delete all data");
    public static string SetDeleteAllDesc => T("Test geçmişi, kesinti kayıtları ve veri kullanımı kalıcı olarak silinir. Ayarlarınız korunur.",
                                                "Test history, outage records and data usage are permanently deleted. Your settings are kept.");
    /// <summary>
    /// The \n\n sequences split the text into paragraphs in the dialog. SetDeleteAllConfirm2 is the
    /// shorter second confirmation with the same layout.
    /// </summary>
    public static string SetDeleteAllConfirm1 => T("Tüm hız testi geçmişi, kesinti kayıtları ve veri kullanımı istatistikleri bu bilgisayardan kalıcı olarak silinecek.\n\nAyarlarınız ve lisans onayınız korunur.\n\nDevam etmek istiyor musunuz?",
                                           "All speed test history, outage records and data usage statistics will be permanently deleted from this computer.\n\nYour settings and license acceptance are kept.\n\nDo you want to continue?");
    public static string SetDeleteAllConfirm2 => T("Son onay: bu işlem geri alınamaz.\n\nTüm veriler şimdi silinsin mi?", "Final confirmation: this cannot be undone.\n\nDelete all data now?");
    public static string SetDeleting => T("Siliniyor…", "Deleting…");
    public static string SetDeleted => T("Tüm veriler silindi.", "All data has been deleted.");
    public static string SetDeleteFail => T("Veriler silinemedi: ", "Could not delete data: ");
    public static string SetDeleteUnavailable => T("Veri silme şu anda kullanılamıyor.", "Deleting data is not available right now.");

    // ---- Tepsi bağlam menüsü gruplar -----------------------------------------------
    public static string TrayGroupTest => T("Test", "Test");
    public static string TrayGroupDisplay => T("Görünüm", "Display");
    public static string TrayGroupApp => T("Uygulama", "App");

    public static string TraySummaryLastTest => T("Son test", "Last test");

    public static string TraySummaryToday => T("Bugün", "Today");

    // ---- Rakamların arkasında silik grafik -----------------------------------------
    public static string SetSparkline => T("Rakamların arkasında silik grafik", "Faint graph behind the digits");

    public static string SetSparklineDesc => T("Son 30 saniyeyi rakamların arkasında silik bir grafikle gösterir.",
                                                        "Shows the last 30 s as a faint graph behind the digits.");

    public static string TbMenuSparkline => T("30 sn'lik silik grafik", "Faint 30 s graph");

    // ---- Boş haller ----------------------------------------------------------------
    public static string DashEmptyTitle => T("Henüz test yok", "No tests yet");

    /// <summary>
    /// perDay is inserted as given. The sentence describes a daily cap but does not read the cap
    /// itself.
    /// </summary>
    public static string DashEmptyBody(int perDay) => T(
        $"Uygulama siz boştayken günde en fazla {perDay} test yapar. İsterseniz şimdi başlatın.",
        $"While you are idle, the app runs at most {perDay} tests a day. You can start one now if you like.");

    public static string DashEmptyButton => T("İlk testi başlat", "Run your first test");

    /// <summary>Seçili aralıkta hiç kesinti kaydı yok.</summary>
    public static string DashNoOutages => T("Kesinti kaydı yok — bağlantınız sağlıklı görünüyor",
                                            "No outages recorded — your connection looks healthy");

    /// <summary>İndirme/yükleme için hiç veri noktası yok.</summary>
    public static string DashAppsNoData => T("Veri yok", "No data");

    // ---- Uyarılar ------------------------------------------------------------------
    public static string DashAlertColTime => T("Zaman", "Time");

    public static string DashAlertColType => T("Tür", "Type");

    public static string DashAlertColTitle => T("Başlık", "Title");

    public static string DashAlertColDetail => T("Ayrıntı", "Details");

    public static string DashNoAlerts => T("Uyarı kaydı yok — şimdilik sessiz", "No alerts recorded — all quiet so far");

    public static string DashTabAlerts => T("Uyarılar", "Alerts");

    public static string DashAlertGridAcc => T("Uyarı geçmişi tablosu", "Alert history table");

    /// <summary>AlertKind → kullanıcıya görünen Türkçe/İngilizce etiket.</summary>
    public static string DashAlertKindLabel(AlertKind k) => k switch
    {
        AlertKind.LowSpeed => T("Düşük hız", "Low speed"),
        AlertKind.Outage => T("Kesinti", "Outage"),
        AlertKind.Quota => T("Kota", "Quota"),
        AlertKind.Update => T("Güncelleme", "Update"),
        AlertKind.CliUntrusted => T("Güvenlik", "Security"),
        _ => T("Diğer", "Other"),
    };

    /// <summary>
    /// Values without an entry fall back to the bell, matching the "Other" label in DashAlertKindLabel.
    /// </summary>
    public static string DashAlertKindIcon(AlertKind k) => k switch
    {
        AlertKind.LowSpeed => "⚠️",
        AlertKind.Outage => "📡",
        AlertKind.Quota => "📶",
        AlertKind.Update => "⬇️",
        AlertKind.CliUntrusted => "🔒",
        _ => "🔔",
    };

    /// <summary>Uyarı sayısı özeti ("49 uyarı" şeklinde).</summary>
    public static string DashAlertCount(int n) => T($"{n} uyarı", $"{n} alert(s)");

    public static string UpdAlertTitle => T("Yeni sürüm hazır", "New version available");

    public static string ToastCliUntrustedTitle => T("speedtest.exe doğrulanamadı", "speedtest.exe could not be verified");

    // ---- Düzeltme bildirimleri -----------------------------------------------------
    public static string AppTitle => T("Network Speed Monitor", "Network Speed Monitor");

    public static string AppSettingsReset => T("Ayar dosyanız okunamadı veya geçersiz değerler içeriyordu. Ayarlar varsayılanlara döndürüldü; eski dosya yedek olarak saklandı (usersettings.json.bad-…).",
                                                   "Your settings file could not be read or contained invalid values. Settings were reset to defaults; the old file was kept as a backup (usersettings.json.bad-…).");

    public static string AppDbReset => T("Veritabanı dosyası bozuktu. Bozuk dosya yedek olarak saklandı (speedtest.db.corrupt-…) ve yeni bir veritabanı oluşturuldu. Eski test geçmişi bu yedekte kalır.",
                                              "The database file was damaged. It was kept as a backup (speedtest.db.corrupt-…) and a new database was created. Your previous history stays in that backup.");

    /// <summary>
    /// path is placed on its own line between \n breaks, so a long folder path is not run into the
    /// sentence.
    /// </summary>
    public static string AppFolderNotWritable(string path) => T($"Uygulama verileri klasörüne yazılamıyor:\n{path}\n\nKlasörün izinlerini ve disk durumunu denetleyin, sonra yeniden başlatın.",
        $"The app cannot write to its data folder:\n{path}\n\nCheck the folder permissions and the disk, then restart.");

    public static string SchedSaveFailed => T("Sonuç kaydedilemedi (disk dolu veya dosya kilitli olabilir).",
                                                "The result could not be saved (the disk may be full or the file locked).");

    public static string BackupRestoreSecurityNote => T("\n\nGüvenlik ayarları (hız testi aracının yolu, imza/güven ayarları, lisans onayları) bu bilgisayarınkiler korunarak geri yüklenecek.",
                                                         "\n\nSecurity settings (speed test tool path, signature/trust settings, license consents) will be kept as they are on this computer.");

    public static string BackupRestoreSettingsSkipped => T("\n\nYedekteki ayar dosyası geçersiz olduğu için atlanacak; yalnızca veriler geri yüklenecek.",
                                                            "\n\nThe settings file in the backup is invalid, so it will be skipped; only the data will be restored.");

    public static string BackupPrivacy => T("\n\nNot: Yedek dosyası ağ adlarınızı (Wi-Fi) ve test geçmişinizi içerir. Güvenli bir yerde saklayın.",
                                                   "\n\nNote: The backup file contains your network names (Wi-Fi) and test history. Keep it somewhere safe.");

    public static string BackupErrDisk => T("Geri yükleme için diskte yeterli boş alan yok.", "There is not enough free disk space to restore.");

    public static string BackupErrDbContent => T("Yedekteki veritabanı beklenmeyen nesneler içeriyor.", "The database in the backup contains unexpected objects.");

    /// <summary>
    /// http is the numeric status code, so 503 gives "Server unavailable (HTTP 503)." in English.
    /// </summary>
    public static string RunServerUnavailable(int http) => T($"Sunucu kullanılamıyor (HTTP {http}).", $"Server unavailable (HTTP {http}).");

    // ---- Menü / güncelleme bildirimi / kısayol -------------------------------------
    public static string TrayAbout => T("Hakkında…", "About…");
    /// <summary>
    /// Adds "v" before the version, so callers pass the version without it; a version already
    /// starting with "v" would show "vv". UpdToastBody does the same.
    /// </summary>
    public static string TrayUpdate(string v) => T("Güncelleme var: v" + v, "Update available: v" + v);
    public static string UpdToastTitle => T("Yeni sürüm var", "New version available");
    public static string UpdToastBody(string v) => T("Network Speed Monitor v" + v + " yayınlandı. Ayrıntılar için tıklayın.",
                                                      "Network Speed Monitor v" + v + " is out. Click for details.");
    public static string TrayHotkeyTitle => T("Genel kısayol", "Global hotkey");
    public static string TrayHotkeyBusy => T("Kısayol başka bir uygulama tarafından kullanılıyor", "The hotkey is already used by another application");

    // ---- Güncelleme penceresi ------------------------------------------------------
    public static string UpdWindow => T("Güncelleme", "Update");
    /// <summary>
    /// Unlike TrayUpdate, no "v" is added to either version, and both are inserted as given.
    /// </summary>
    public static string UpdTitle(string latest, string current) => T($"Yeni sürüm: {latest} (sizdeki: {current})",
                                                                           $"New version: {latest} (yours: {current})");
    public static string UpdNoNotes => T("Bu sürüm için not yok.", "No release notes for this version.");
    public static string UpdMandatory => T("Bu sürüm artık desteklenmiyor; kullanmaya devam etmek için güncelleyin.",
                                               "This version is no longer supported; please update to keep using the app.");
    public static string UpdDownload => T("İndir", "Download");
    public static string UpdLater => T("Şimdi değil", "Not now");
    public static string UpdSkip => T("Bu sürümü atla", "Skip this version");
    public static string UpdOpensBlog => T("“İndir” blog sayfasını tarayıcıda açar; hiçbir şey otomatik indirilmez veya çalıştırılmaz.",
                                               "“Download” opens the blog page in your browser; nothing is downloaded or run automatically.");

    // ---- Hakkında penceresi --------------------------------------------------------
    public static string AboutWindow => T("Hakkında", "About");
    public static string AboutName => "Network Speed Monitor";
    /// <summary>
    /// In English this shows the English name followed by the Turkish one in parentheses. In
    /// Turkish it shows only the Turkish name.
    /// </summary>
    public static string AboutNameTr => T("Ağ Hızı İzleyici", "Network Speed Monitor (Turkish: Ağ Hızı İzleyici)");
    public static string AboutVersion => T("Sürüm", "Version");
    public static string AboutArch => T("Mimari", "Architecture");
    public static string AboutRuntime => T(".NET sürümü", ".NET version");
    public static string AboutDesc => T("Görev çubuğunda canlı hız gösterir, siz yokken gerçek internet hızını ölçer, düştüğünde uyarır ve servis sağlayıcınıza gösterebileceğiniz kanıt biriktirir.",
                                            "Shows live speed on the taskbar, measures your real internet speed while you are away, warns you when it drops and builds evidence you can show your ISP.");
    public static string AboutBlog => T("Blog sayfası", "Blog page");
    public static string AboutPortfolio => T("Portfolyo (portfolio.example)", "Portfolio (portfolio.example)");
    public static string AboutLicenses => T("Üçüncü parti lisanslar", "Third-party licenses");
    public static string AboutDataFolder => T("Veri klasörünü aç", "Open data folder");
    public static string AboutCheck => T("Güncellemeleri denetle", "Check for updates");
    public static string AboutCopyright => "© 2026 Network Speed Monitor";
    public static string AboutClose => T("Kapat", "Close");
    public static string AboutChecking => T("Denetleniyor…", "Checking…");
    public static string AboutUpToDate => T("Güncelsiniz.", "You are up to date.");
    /// <summary>
    /// Adds "v" before the version, whereas AboutNewVersionShort shows the version exactly as
    /// passed.
    /// </summary>
    public static string AboutNewVersion(string v) => T("Yeni sürüm var: v" + v, "New version available: v" + v);
    public static string AboutCheckFailed => T("Denetlenemedi. İnternet bağlantınızı kontrol edip tekrar deneyin.",
                                              "Could not check. Check your internet connection and try again.");

    // ---- Üçüncü parti lisanslar ----------------------------------------------------
    public static string AboutLicWindow => T("Üçüncü parti lisanslar", "Third-party licenses");
    /// <summary>
    /// Uses \r\n line breaks. Both languages list the same components and licence names; only the
    /// connecting words and the closing note are translated.
    /// </summary>
    public static string AboutLicSummary => T(
        "Network Speed Monitor aşağıdaki açık kaynak bileşenleri kullanır:\r\n\r\n"
        + "• Microsoft.Extensions.* (Hosting, Options, Logging) — MIT\r\n"
        + "• Microsoft.Data.Sqlite ve SQLitePCLRaw — MIT / Apache-2.0\r\n"
        + "• Serilog, Serilog.Extensions.Hosting, Serilog.Sinks.File — Apache-2.0\r\n"
        + "• ScottPlot — MIT\r\n"
        + "• QuestPDF — QuestPDF Community (MIT) lisansı\r\n"
        + "• Microsoft.Toolkit.Uwp.Notifications — MIT\r\n\r\n"
        + "Ookla Speedtest CLI bu uygulamayla birlikte dağıtılmaz; kullanıcı tarafından ayrıca kurulur ve kendi lisans/gizlilik şartlarına tabidir.",
        "Network Speed Monitor uses the following open-source components:\r\n\r\n"
        + "• Microsoft.Extensions.* (Hosting, Options, Logging) — MIT\r\n"
        + "• Microsoft.Data.Sqlite and SQLitePCLRaw — MIT / Apache-2.0\r\n"
        + "• Serilog, Serilog.Extensions.Hosting, Serilog.Sinks.File — Apache-2.0\r\n"
        + "• ScottPlot — MIT\r\n"
        + "• QuestPDF — QuestPDF Community (MIT) license\r\n"
        + "• Microsoft.Toolkit.Uwp.Notifications — MIT\r\n\r\n"
        + "The Ookla Speedtest CLI is not bundled with this app; it is installed separately by the user and is subject to its own license and privacy terms.");

    // ---- Hızlı bakış paneli --------------------------------------------------------
    public static string FlyLastTest => T("Son test", "Last test");
    public static string FlyNoTest => T("Henüz test yapılmadı", "No test yet");
    public static string FlyRunNow => T("Şimdi test et", "Test now");
    public static string FlyDash => T("Pano", "Dashboard");
    public static string FlySettings => T("Ayarlar", "Settings");
    public static string FlyLive => T("Canlı", "Live");
    /// <summary>
    /// n and max are printed as given, for example 2 and 4 give "Today: 2/4". TrayTodayHeader is
    /// the longer form that adds "tests".
    /// </summary>
    public static string FlyToday(int n, int max) => T($"Bugün: {n}/{max}", $"Today: {n}/{max}");
    /// <summary>
    /// hhmm arrives already formatted. FlyNextNone covers the case with no scheduled test and shows
    /// an en dash instead.
    /// </summary>
    public static string FlyNext(string hhmm) => T("Sonraki test " + hhmm, "Next test " + hhmm);
    public static string FlyNextNone => T("Sonraki test: –", "Next test: –");
    public static string FlyAcc => T("Hızlı bakış paneli", "Quick look panel");

    // ---- Isı haritası --------------------------------------------------------------
    public static string HeatMode => T("Isı haritası", "Heatmap");
    public static string HeatTitle => T("Haftalık hız ısı haritası (ort. indirme, Mbps)", "Weekly speed heatmap (avg. download, Mbps)");
    public static string HeatAcc => T("Gün ve saate göre ortalama indirme hızı ısı haritası", "Average download speed heatmap by weekday and hour");

    /// <summary>
    /// Tooltip for one heatmap cell: the weekday label, a one-hour slot, the average speed and the
    /// sample count.
    /// </summary>
    public static string HeatTip(string day, int hour, double mbps, int n)
    {
        // Speeds of 100 or more show no decimals, and smaller ones show at most one: 123.4 gives
        // "123", 87.24 gives "87.2" and 60 gives "60". The decimal separator follows
        // CurrentCulture.
        string m = mbps >= 100 ? mbps.ToString("0", System.Globalization.CultureInfo.CurrentCulture)
                                : mbps.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
        // {hour:00} pads single digits, and the end of the slot wraps with % 24, so hour 23 shows
        // "23:00–00:00". For example, "Mon", 9, 87.24 and 4 give "Mon 09:00–10:00 · avg 87.2 Mbps
        // (n=4)".
        return T($"{day} {hour:00}:00–{(hour + 1) % 24:00}:00 · ort. {m} Mbps (n={n})",
                 $"{day} {hour:00}:00–{(hour + 1) % 24:00}:00 · avg {m} Mbps (n={n})");
    }

    /// <summary>
    /// Same hour wrap as HeatTip: hour 23 ends at "00:00".
    /// </summary>
    public static string HeatTipEmpty(string day, int hour) => T($"{day} {hour:00}:00–{(hour + 1) % 24:00}:00 · veri yok",
                                                                      $"{day} {hour:00}:00–{(hour + 1) % 24:00}:00 · no data");

    // ---- Yedekleme / geri yükleme --------------------------------------------------
    public static string BackupButton => T("Yedekle…", "Back up…");
    public static string BackupRestoreButton => T("Geri yükle…", "Restore…");
    public static string BackupRow => T("Yedek", "Backup");
    public static string BackupRowDesc => T("Test geçmişini ve ayarlarınızı tek bir ZIP dosyasına yedekleyin veya önceki bir yedekten geri yükleyin.",
                                                 "Back up your test history and settings into one ZIP file, or restore them from an earlier backup.");
    public static string BackupTitle => T("Yedekle", "Back up");
    public static string BackupRestoreTitle => T("Geri yükle", "Restore");
    public static string BackupZipFilter => T("Yedek dosyası (*.zip)|*.zip", "Backup file (*.zip)|*.zip");
    public static string BackupDone(string path) => T("Yedek oluşturuldu:\n" + path, "Backup created:\n" + path);
    public static string BackupFail => T("Yedek oluşturulamadı: ", "Could not create the backup: ");
    public static string BackupRestoreFail => T("Geri yükleme yapılamadı: ", "Could not restore: ");
    /// <summary>
    /// created is inserted verbatim. The uppercase REPLACE, and YERİNE in Turkish, is part of the
    /// text, and \n\n separates the paragraphs.
    /// </summary>
    public static string BackupRestoreConfirm(string created, int schema) => T(
        $"Bu yedek ({created}) geçerli verilerinizin ve ayarlarınızın YERİNE geçecek.\n\nMevcut veriler önce .bak olarak saklanır. İşlem sonunda uygulama yeniden başlatılır.\n\nDevam etmek istiyor musunuz?",
        $"This backup ({created}) will REPLACE your current data and settings.\n\nCurrent data is kept first as .bak. The app restarts when finished.\n\nDo you want to continue?");
    public static string BackupRestoreDone => T("Geri yükleme tamamlandı. Uygulama yeniden başlatılıyor.", "Restore complete. The app is restarting.");
    public static string BackupErrNotBackup => T("Bu dosya geçerli bir Network Speed Monitor yedeği değil.", "This file is not a valid Network Speed Monitor backup.");
    /// <summary>
    /// schema is printed after "v", so 5 gives "schema v5".
    /// </summary>
    public static string BackupErrNewer(int schema) => T($"Bu yedek daha yeni bir sürümle (şema v{schema}) oluşturulmuş; önce uygulamayı güncelleyin.",
                                                       $"This backup was made by a newer version (schema v{schema}); update the app first.");
    public static string BackupErrTooBig => T("Yedek dosyası beklenenden büyük.", "The backup file is larger than expected.");
    public static string BackupErrUnsafe => T("Yedek dosyasında güvenli olmayan bir yol var.", "The backup contains an unsafe path.");
    public static string BackupErrBusy => T("Veritabanı şu anda meşgul; biraz sonra yeniden deneyin.", "The database is busy; try again shortly.");
    public static string BackupErrDb => T("Yedekteki veritabanı bozuk.", "The database in the backup is damaged.");

    // ---- Ayarlar: güncelleme ve kısayol --------------------------------------------
    public static string SetSecUpdates => T("Güncelleme ve kısayol", "Updates and hotkeys");

    public static string SetUpdateCheck => T("Güncellemeleri denetle", "Check for updates");

    public static string SetUpdateCheckDesc => T("Yeni sürüm olup olmadığına arka planda bakılır; hiçbir şey otomatik indirilmez veya çalıştırılmaz.",
                                                   "Looks for a new version in the background; nothing is downloaded or run automatically.");

    public static string SetHotkeyOn => T("Genel kısayol ile test başlat", "Start a test with a global hotkey");

    public static string SetHotkeyOnDesc => T("Kısayola basınca hız testi hemen başlar (varsayılan kapalı).",
                                                "Pressing the shortcut starts a speed test right away (off by default).");

    public static string SetHotkeyKey => T("Kısayol tuşları", "Shortcut keys");

    public static string SetHotkeyKeyDesc => T("Kutuya tıklayıp tuşlara basın; en az bir değiştirici (Ctrl/Alt/Shift/Win) gerekir.",
                                                "Click the box and press the keys; at least one modifier (Ctrl/Alt/Shift/Win) is required.");

    public static string SetHotkeyPrompt => T("Tuşlara basın…", "Press keys…");

    public static string SetHotkeyNeedMod => T("Kısayol en az bir değiştirici tuş (Ctrl, Alt, Shift veya Win) içermelidir.",
                                                "The shortcut must include at least one modifier key (Ctrl, Alt, Shift or Win).");

    public static string SetBandClick => T("Göstergeye tıklayınca", "When clicking the indicator");

    public static string SetBandClickDesc => T("Görev çubuğundaki göstergeye sol tıklamanın ne açacağı.",
                                                 "What a left click on the taskbar indicator opens.");

    public static string SetBandFlyout => T("Hızlı bakış paneli", "Quick look panel");

    public static string SetBandDashboard => T("Pano", "Dashboard");

    // ---- Hakkında penceresi (kısa etiketler) ---------------------------------------
    public static string AboutSubtitle => T("Ağ Hızı İzleyici", "Internet speed, always in view");

    public static string AboutBlogShort => T("Blog", "Blog");

    public static string AboutPortfolioShort => T("Portfolyo", "Portfolio");

    public static string AboutLicensesShort => T("Lisanslar", "Licenses");

    public static string AboutDataFolderKey => T("Veri klasörü", "Data folder");

    public static string AboutOpen => T("Aç", "Open");

    public static string AboutUpdateStatus => T("Güncelleme", "Updates");

    public static string AboutNeverChecked => T("Henüz denetlenmedi", "Not checked yet");

    /// <summary>
    /// when arrives already formatted and is appended after the fixed prefix.
    /// </summary>
    public static string AboutUpToDateAt(string when) => T("Güncel · son kontrol " + when, "Up to date · last checked " + when);

    public static string AboutNewVersionShort(string v) => T("Yeni sürüm var: " + v, "New version: " + v);

    /// <summary>
    /// The text is the same in both languages but still goes through T. The flag alone chooses
    /// between the 64-bit and 32-bit text.
    /// </summary>
    public static string AboutBitness(bool is64) => is64 ? T("64-bit", "64-bit") : T("32-bit", "32-bit");

    // ---- Görev çubuğu, hız birimi, veri kotası, veri kullanımı ---------------------
    public static string SetSecTaskbar => T("Görev çubuğu", "Taskbar");
    public static string SetTbMode => T("Canlı hız gösterimi", "Live speed display");
    public static string SetTbModeDesc => T("Anlık indirme/yükleme hızının görev çubuğunda nasıl gösterileceği.",
                                           "How live download/upload speed is shown on the taskbar.");
    public static string SetTbEmbedded => T("Gömülü (deneysel)", "Embedded (experimental)");
    public static string SetTbFloating => T("Yüzen çubuk", "Floating bar");
    public static string SetTbOff => T("Kapalı", "Off");
    public static string SetSpeedUnit => T("Hız birimi", "Speed unit");
    public static string SetLiveSpeedUnitDesc => T("Canlı hızın gösterileceği birim.", "Unit used for the live speed.");
    public static string SetUnitMbps => T("Mbps (bit)", "Mbps (bits)");
    public static string SetUnitMBps => T("MB/s (bayt)", "MB/s (bytes)");
    public static string SetQuota => T("Aylık veri kotası", "Monthly data quota");
    public static string SetQuotaDesc => T("0 = kota yok. Aylık toplam bu değere yaklaşınca uyarılır.",
                                          "0 = no quota. You are warned as the monthly total approaches this value.");
    public static string SetQuotaAlert => T("Kota uyarı eşiği", "Quota alert threshold");
    public static string SetQuotaAlertDesc => T("Kotanın yüzde kaçında uyarılsın (50–100).",
                                               "Percentage of the quota at which to warn (50–100).");
    public static string SetUnitGB => "GB";
    public static string SetUnitPct => "%";
    public static string TbWifiLocationHint => T("Kanal, bant ve RSSI için Windows ayarlarında 'Masaüstü uygulamalarının konumunuza erişmesine izin ver' seçeneğini açın.",
                                                 "Enable 'Let desktop apps access your location' in Windows settings to see channel, band and RSSI.");
    /// <summary>
    /// Below 100 percent the number is shown; at 100 or more the title says the quota is reached,
    /// with no number. For example, 80 gives "80% of the monthly data quota used", while 100 and
    /// 130 both give "Monthly data quota reached".
    /// </summary>
    public static string ToastQuotaTitle(int percent) =>
        percent < 100
            ? T($"Aylık veri kotasının %{percent}'i kullanıldı", $"{percent}% of the monthly data quota used")
            : T("Aylık veri kotası doldu", "Monthly data quota reached");
    /// <summary>
    /// Used data is shown to one decimal and the quota as set (one decimal at most), so 81.27 and 100
    /// give "81.3 GB of 100 GB", 3.7 and 3.5 "3.7 GB of 3.5 GB".
    /// </summary>
    public static string ToastQuotaBody(double usedGB, double quotaGB) =>
        T($"Bu ay {usedGB:F1} GB / {quotaGB:0.#} GB kullanıldı.", $"{usedGB:F1} GB of {quotaGB:0.#} GB used this month.");
    public static string DashTabUsage => T("Veri kullanımı", "Data usage");
    public static string DashUsageColDate => T("Tarih", "Date");
    public static string DashUsageColNetwork => T("Ağ", "Network");
    public static string DashUsageColDown => T("İndirme (GB)", "Download (GB)");
    public static string DashUsageColUp => T("Yükleme (GB)", "Upload (GB)");
    public static string DashUsageColTotal => T("Toplam (GB)", "Total (GB)");
    public static string DashUsageGridAcc => T("Günlük veri kullanımı tablosu", "Daily data usage table");
    public static string DashUsageChartTitle => T("Günlük veri kullanımı (GB)", "Daily data usage (GB)");
    public static string DashNoUsage => T("Bu aralıkta veri kullanımı kaydı yok.", "No data usage recorded in this range.");
    /// <summary>
    /// The percentage is computed only when quotaGB &gt; 0, so a zero or negative quota never
    /// divides. Used 42.3 with a quota of 100 gives "This month: 42.30 GB / 100 GB (42%)", and
    /// usage above the quota prints more than 100, so 120 of 100 gives 120%. Otherwise the no-quota
    /// variant shows the used GB with two decimals.
    /// </summary>
    public static string DashMonthSummary(double usedGB, double quotaGB) =>
        quotaGB > 0
            ? T($"Bu ay: {usedGB:F2} GB / {quotaGB:0.#} GB (%{usedGB / quotaGB * 100:F0})",
                $"This month: {usedGB:F2} GB / {quotaGB:0.#} GB ({usedGB / quotaGB * 100:F0}%)")
            : T($"Bu ay: {usedGB:F2} GB (kota tanımlı değil)", $"This month: {usedGB:F2} GB (no quota set)");
}
