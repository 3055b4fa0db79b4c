/*
 * Shows user notifications from any thread. Every Show logs the text, wraps ToastForm.Open in an
 * action, and either queues that action in _pending while no UI control exists or posts it to the
 * UI thread with BeginInvoke. BindToUiThread supplies the control and drains the queue. Alert-type
 * messages are also written to the database as AlertLogEntry rows on a background task that the
 * caller does not wait for. _lock guards _ui and _pending, so a notification arriving during
 * binding is either queued and drained or posted, never lost.
 */
using Microsoft.Extensions.Logging;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.UI;

namespace NetworkSpeedMonitor.Services;

/// <summary>
/// Hizmetlerin bildirimleri: metinler S'den, gösterim UI iş parçacığında tepsi köşesindeki küçük
/// pencereyle (<see cref="ToastForm"/>). Uyarılar (düşük hız, kesinti, kota, doğrulanamayan CLI)
/// ayrıca AlertLog tablosuna yazılır. Her iş parçacığından çağrılabilir.
/// </summary>
public sealed class ToastNotifier
{
    private const string SpeedtestUrl = "https://www.speedtest.net";
    private const string CliDownloadUrl = "https://www.speedtest.net/apps/cli";

    private readonly DatabaseService _db;
    private readonly ILogger<ToastNotifier> _logger;
    private readonly object _lock = new();
    private readonly List<Action> _pending = new();
    /// <summary>
    /// Null until BindToUiThread; once set it is never cleared.
    /// </summary>
    private Control? _ui;

    public ToastNotifier(DatabaseService db, ILogger<ToastNotifier> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Program, barındırıcı başladıktan sonra UI iş parçacığında çağırır (önce çağrılsa hizmet döngüleri
    /// WinForms eşitleme bağlamını yakalardı). O ana dek gelen bildirimler sırayla gösterilir.
    /// </summary>
    public void BindToUiThread()
    {
        var ui = new Control();
        // Forces handle creation so BeginInvoke posts to the thread running this method.
        _ = ui.Handle;
        Action[] queued;
        lock (_lock)
        {
            _ui = ui;
            queued = _pending.ToArray();
            _pending.Clear();
        }
        // Posted outside the lock, in the order they were queued.
        foreach (var a in queued) ui.BeginInvoke(a);
    }

    public void ShowTestResult(SpeedTestResult r)
    {
        // Ping has no decimals, jitter and loss one each; jitter and loss are left out when null.
        var details = $"{S.DashColPing}: {r.PingMs:F0} ms"
            + (r.JitterMs is { } j ? $" · {S.DashColJitter}: {j:F1} ms" : "")
            + (r.PacketLossPct is { } l ? $" · {S.ToastLoss}: {l:F1}%" : "");
        var lines = new List<string> { S.ToastResultLine(r.DownloadMbps, r.UploadMbps), details };
        if (!string.IsNullOrWhiteSpace(r.BufferbloatGrade)) lines.Add(S.ToastBufferbloat(r.BufferbloatGrade!));
        // ISP and server name are joined with blanks dropped; the line is skipped when both are
        // empty.
        var where = string.Join(" · ", new[] { r.Isp, r.ServerName }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (where.Length > 0) lines.Add(where);
        // The report button appears only when a result URL exists.
        Show(S.ToastTestDone, string.Join("\n", lines), string.IsNullOrWhiteSpace(r.ResultUrl) ? null : (S.ToastViewReport, r.ResultUrl!));
    }

    public void ShowError(string message) => Show(S.ToastTestFailed, message);

    public void ShowCliMissing() => Show(S.ToastCliMissingTitle, S.ToastCliMissingBody, (S.ToastOpenDownloadPage, CliDownloadUrl));

    public void ShowCliUntrusted() => Alert("cliUntrusted", S.ToastCliUntrustedTitle, S.SchedCliUntrustedToast);

    /// <summary>Eşiğin altına düşen yön(ler) başlıkta, son ortalamalar ve varsa muhtemel neden altında.</summary>
    public void ShowSpeedAlert(double avgDown, double avgUp, double thDown, double thUp, string? hint)
    {
        bool down = avgDown < thDown, up = avgUp < thUp;
        var head = down && up ? S.ToastBothBelow(thDown, thUp) : down ? S.ToastDownBelow(thDown) : S.ToastUpBelow(thUp);
        var body = head + "\n" + S.ToastLatestAvg(avgDown, avgUp) + (string.IsNullOrWhiteSpace(hint) ? "" : "\n" + hint);
        Alert("alert", S.ToastLowSpeedTitle, body, (S.ToastOpenSpeedtest, SpeedtestUrl));
    }

    public void ShowOutageEnded(OutageEvent ev) =>
        Alert("outage", S.OutToastTitle, S.OutToastBody(ev.Duration(DateTime.UtcNow), ev.Kind));

    public void ShowWeeklySummary(WeeklySummary w)
    {
        var lines = new List<string>
        {
            w.TestCount > 0 ? S.ToastWeeklySpeed(w.AvgDown, w.MinDown, w.AvgUp, w.MinUp, w.TestCount) : S.ToastWeeklyNoTests,
            S.ToastWeeklyOutages(w.OutageCount, w.OutageMinutes, w.IspMinutes, w.LocalMinutes),
            S.ToastWeeklyData(w.DownGB, w.UpGB),
        };
        // The best/worst line needs both days.
        if (w.BestDay is { } best && w.WorstDay is { } worst) lines.Add(S.ToastWeeklyBestWorst(best, w.BestMbps, worst, w.WorstMbps));
        Show(S.ToastWeeklyTitle(w.From, w.To), string.Join("\n", lines));
    }

    public void ShowDataQuotaAlert(double usedGB, double quotaGB, int pct) =>
        Alert("quota", S.ToastQuotaTitle(pct), S.ToastQuotaBody(usedGB, quotaGB));

    /// <summary>Uyarıyı AlertLog'a (arka planda, hata yutulur) yazar ve gösterir.</summary>
    private void Alert(string tag, string title, string body, (string Text, string Url)? action = null)
    {
        // Title and body are clipped to the stored column limits.
        var entry = new AlertLogEntry
        {
            Utc = DateTime.UtcNow,
            Kind = AlertKinds.FromTag(tag),
            Title = AlertKinds.Clip(title, AlertKinds.MaxTitle),
            Body = AlertKinds.Clip(body, AlertKinds.MaxBody),
        };
        // Not awaited, so the toast is never delayed by the database; write errors are only
        // logged.
        _ = Task.Run(async () =>
        {
            try { await _db.InsertAlertAsync(entry); }
            catch (Exception ex) { _logger.LogWarning(ex, "Uyarı kaydedilemedi"); }
        });
        Show(title, body, action);
    }

    private void Show(string title, string body, (string Text, string Url)? action = null)
    {
        // Logged before display, so the text is kept even if the form fails to open.
        _logger.LogInformation("Bildirim: {Title} | {Body}", title, body);
        Action show = () =>
        {
            try { ToastForm.Open(title, body, action); }
            catch (Exception ex) { _logger.LogWarning(ex, "Bildirim gösterilemedi"); }
        };
        Control? ui;
        lock (_lock)
        {
            ui = _ui;
            // Before binding, the action waits in _pending, and BindToUiThread replays it.
            if (ui is null) { _pending.Add(show); return; }
        }
        // Called outside the lock; errors while the control is shutting down are ignored.
        try { ui.BeginInvoke(show); }
        catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException) { /* kapanıyor */ }
    }
}
