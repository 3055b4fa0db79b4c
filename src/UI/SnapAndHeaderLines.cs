using System.Globalization;
using NetworkSpeedMonitor.UI.Taskbar;

namespace NetworkSpeedMonitor.UI;

/// <summary>Arayüz kuralları: piksel hizalama ve tepsi menüsü başlık kartının satırları.</summary>
public static class SnapAndHeaderLines
{
    /// <summary>En yakın tam piksele yuvarlar (yarımlar yukarı), çizgiler bulanıklaşmasın.</summary>
    public static float Snap(float v) => (float)Math.Floor(v + 0.5f);

    /// <summary>
    /// Canlı satır: "↓ 12.5 Mbps · ↑ 1.0 Mbps · 15 ms". Hızlar bayt/sn verilir ve görev çubuğunun
    /// birimiyle biçimlenir; eksik hız "–", eksik ping yazılmaz. İki hız da yoksa "Veri bekleniyor…".
    /// </summary>
    public static string LiveLine(double? downBytesPerSec, double? upBytesPerSec, string speedUnit, double? pingMs)
    {
        if (downBytesPerSec is null && upBytesPerSec is null) return S.TbWaiting;
        string Speed(double? bps) => bps is { } v && SpeedFormatter.Format(v, speedUnit) is var f ? f.Value + " " + f.Unit : "–";
        var line = "↓ " + Speed(downBytesPerSec) + " · ↑ " + Speed(upBytesPerSec);
        return pingMs is { } p && p >= 0 ? line + " · " + Math.Round(p).ToString("0", CultureInfo.CurrentCulture) + " ms" : line;
    }

    /// <summary>
    /// Özet satırı: "Son test 14:05 · ↓ 95.2 ↑ 20.1 Mbps · Bugün 2/4". Son test bugünden değilse
    /// tarihi de yazılır; başarılı test yoksa yalnız bugünün sayısı.
    /// </summary>
    public static string SummaryLine(DateTime? lastLocal, double? downMbps, double? upMbps, int todayCount, int maxPerDay,
        string lastLabel, string todayLabel)
    {
        var today = $"{todayLabel} {todayCount}/{maxPerDay}";
        if (lastLocal is not { } t) return today;
        var when = t.Date == DateTime.Now.Date ? t.ToString("HH:mm", CultureInfo.CurrentCulture) : t.ToString("dd.MM HH:mm", CultureInfo.CurrentCulture);
        return $"{lastLabel} {when} · ↓ {downMbps ?? 0:F1} ↑ {upMbps ?? 0:F1} Mbps · {today}";
    }
}
