using System.Diagnostics;
using Serilog;

namespace NetworkSpeedMonitor.UI;

/// <summary>http/https bağlantısını varsayılan tarayıcıda açar; başka şema açılmaz, hata günlüğe yazılır.</summary>
public static class ExternalLink
{
    public static void Open(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            Log.Warning("Bağlantı açılmadı (http/https değil): {Url}", url);
            return;
        }
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { Log.Warning(ex, "Bağlantı açılamadı: {Url}", url); }
    }
}
