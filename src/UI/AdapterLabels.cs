using NetworkSpeedMonitor.Services;

namespace NetworkSpeedMonitor.UI;

/// <summary>Ağ kartı seçicisinin (menü ve ayarlar) satır metinleri.</summary>
public static class AdapterLabels
{
    /// <summary>İnternet trafiğinin geçtiği (varsayılan rotadaki) kart; yoksa null.</summary>
    public static AdapterInfo? CurrentDefault(IEnumerable<AdapterInfo> adapters) => adapters.FirstOrDefault(a => a.IsDefaultRoute);

    /// <summary>"Otomatik (önerilen) — şu an: Wi-Fi (Ev)"; varsayılan kart yoksa yalnız "Otomatik (önerilen)".</summary>
    public static string BuildAuto(AdapterInfo? current) =>
        current is null ? S.AdapterAutoRecommended : $"{S.AdapterAutoRecommended} — {S.AdapterNowPrefix} {NameOf(current)}";

    /// <summary>
    /// "Wi-Fi (Ev) — Intel AX201 · ★ varsayılan": ad (varsa SSID), addan farklıysa açıklama, sonra
    /// varsayılan / sanal / bağlı değil işaretleri. Adı boş kart "Ağ bağdaştırıcısı" diye yazılır.
    /// </summary>
    public static string Build(AdapterInfo a)
    {
        var text = NameOf(a);
        var name = a.Name?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(a.Description) && !string.Equals(a.Description.Trim(), name, StringComparison.OrdinalIgnoreCase))
            text += " — " + a.Description.Trim();
        var marks = new List<string>();
        if (a.IsDefaultRoute) marks.Add(S.AdapterDefaultMark);
        if (a.IsVirtual) marks.Add(S.AdapterVirtual);
        if (!a.IsUp) marks.Add(S.AdapterNotConnected);
        return marks.Count == 0 ? text : text + " · " + string.Join(" · ", marks);
    }

    private static string NameOf(AdapterInfo a)
    {
        var name = string.IsNullOrWhiteSpace(a.Name) ? S.TbUnknownAdapter : a.Name.Trim();
        return string.IsNullOrWhiteSpace(a.Ssid) ? name : $"{name} ({a.Ssid!.Trim()})";
    }
}
