/*
 * Lists network adapters for a picker and picks which adapter to monitor, either the one the user
 * chose or one picked automatically. Both paths compare each adapter's IPv4 index with the OS
 * default-route index from GetBestInterface, and 0 means "unknown" throughout. ListAll builds the
 * flagged AdapterInfo rows. FilterVisible and Sort shape those rows for display; Sort ranks the
 * default route first, then up physical, up virtual and down adapters, each group by description.
 * ResolveAuto and ResolveSelected turn a live adapter into a MonitorTarget, and the Wi-Fi network
 * name is cached for the whole process under a lock.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace NetworkSpeedMonitor.Services;

public static class AdapterCatalog
{
    private static readonly TimeSpan SsidTtl = TimeSpan.FromSeconds(30);
    private static readonly object SsidLock = new();
    private static string? _ssid;
    private static DateTime _ssidAt;
    /// <summary>
    /// List reads this on every call so the chosen adapter stays visible while it is down; volatile
    /// so a write from another thread is seen without a lock.
    /// </summary>
    public static volatile string? SelectedIdHint;

    [System.Runtime.InteropServices.DllImport("iphlpapi.dll")]
    private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

    public static uint DefaultRouteIfIndex()
    {
        try
        {
            // The address bytes are reinterpreted in memory order, so they keep network byte order
            // as GetBestInterface expects; the fixed public address only asks which interface
            // routes outward.
            var dest = BitConverter.ToUInt32(IPAddress.Parse("1.1.1.1").GetAddressBytes(), 0);
            // A zero return means success; any error or exception falls through to 0, which
            // callers read as "no default route known".
            if (GetBestInterface(dest, out uint idx) == 0) return idx;
        }
        catch { }
        return 0;
    }

    private static uint IfIndexOf(NetworkInterface ni)
    {
        // Any failure yields 0, so callers skip the adapter or never match it to the default
        // route.
        try { return (uint)ni.GetIPProperties().GetIPv4Properties().Index; }
        catch { return 0; }
    }

    /// <summary>
    /// ListAll tests Kind against "Wi-Fi" as a string, so that label must not change here.
    /// </summary>
    public static string KindOf(NetworkInterfaceType t) => t switch
    {
        NetworkInterfaceType.Wireless80211 => "Wi-Fi",
        NetworkInterfaceType.Ethernet or NetworkInterfaceType.Ethernet3Megabit
            or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx
            or NetworkInterfaceType.GigabitEthernet => "Ethernet",
        NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => "Mobile",
        _ => "Other",
    };

    // Görünen adaptörler: UP olanlar ve (UP olmasa da) seçili adaptör.
    public static IReadOnlyList<AdapterInfo> List() => FilterVisible(ListAll(), SelectedIdHint);

    /// <summary>
    /// The selected id matches case-insensitively but is not trimmed; a null or empty id keeps only
    /// adapters that are up.
    /// </summary>
    public static IReadOnlyList<AdapterInfo> FilterVisible(IEnumerable<AdapterInfo> all, string? selectedId)
        => Sort(all.Where(a => a.IsUp
            || (!string.IsNullOrEmpty(selectedId) && string.Equals(a.Id, selectedId, StringComparison.OrdinalIgnoreCase))));

    // Loopback dışındaki tüm adaptörler; varsayılan rotadaki adaptör işaretlenir.
    public static IReadOnlyList<AdapterInfo> ListAll()
    {
        var list = new List<AdapterInfo>();
        try
        {
            // Read once before the loop, so every adapter is compared with the same route
            // snapshot.
            uint defIdx = DefaultRouteIfIndex();
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // An adapter that throws is skipped; the outer catch keeps whatever was collected
                // before an enumeration failure.
                try
                {
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    bool up = ni.OperationalStatus == OperationalStatus.Up;
                    bool virt = ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel || AdapterFilter.IsVirtualByName(ni.Name, ni.Description);
                    // Only an up, non-virtual adapter can be flagged, and a 0 default index flags
                    // none.
                    bool def = up && !virt && defIdx != 0 && IfIndexOf(ni) == defIdx;
                    list.Add(new AdapterInfo(ni.Id, ni.Name, ni.Description, KindOf(ni.NetworkInterfaceType), up, virt, def, null));
                }
                catch { }
            }
        }
        catch { }
        // SSID yalnız varsayılan rotadaki Wi-Fi adaptörü için alınır; 30 sn önbelleklidir.
        for (int i = 0; i < list.Count; i++)
            if (list[i].IsDefaultRoute && list[i].Kind == "Wi-Fi")
                list[i] = list[i] with { Ssid = CurrentSsid() };
        return Sort(list);
    }

    private static string? CurrentSsid()
    {
        lock (SsidLock)
        {
            // _ssidAt starts at DateTime's default, so the first call always queries; a failed
            // query caches null for the same 30 seconds.
            if (DateTime.UtcNow - _ssidAt < SsidTtl) return _ssid;
            try { _ssid = NetworkContext.Capture().NetworkName; }
            catch { _ssid = null; }
            _ssidAt = DateTime.UtcNow;
            return _ssid;
        }
    }

    // Seçim listesi sıralaması: rotalanan üstte, sonra up/virtual/down
    public static IReadOnlyList<AdapterInfo> Sort(IEnumerable<AdapterInfo> items)
        => items.OrderBy(a => a.IsDefaultRoute ? 0 : a.IsUp && !a.IsVirtual ? 1 : a.IsUp ? 2 : 3)
                .ThenBy(a => a.Description, StringComparer.OrdinalIgnoreCase).ToList();

    // Kaydedilmiş hedef adaptörü çözümle; artık UP değilse null (otomatiğe dön)
    // Verilen liste içinde arar (liste satırından çağıran için ağ yeniden çekilmez)
    public static AdapterInfo? ChooseSelected(string? selectedId, IEnumerable<AdapterInfo> all)
    {
        if (string.IsNullOrWhiteSpace(selectedId)) return null;
        // The id is trimmed and case is ignored; if the list holds duplicates, the first match
        // wins.
        var a = all.FirstOrDefault(x => string.Equals(x.Id, selectedId.Trim(), StringComparison.OrdinalIgnoreCase));
        return a is { IsUp: true } ? a : null;
    }

    // Otomatik: varsayılan rotadaki uygun adaptör; o yoksa ağ geçidi olan en hızlı uygun adaptör.
    public static MonitorTarget? ResolveAuto()
    {
        try
        {
            uint def = DefaultRouteIfIndex();
            MonitorTarget? faster = null; long fastSpeed = -1;
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (!AdapterFilter.IsEligible(ni)) continue;
                // Adapters with no readable IPv4 index are skipped, which also stops a 0 default
                // index from matching.
                uint idx = IfIndexOf(ni); if (idx == 0) continue;
                var mt = new MonitorTarget(ni.Id, idx, ni.Description);
                // The default-route adapter wins at once, even if a faster gateway adapter was
                // seen earlier.
                if (idx == def) return mt;
                if (ni.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any)) && ni.Speed > fastSpeed) { faster = mt; fastSpeed = ni.Speed; }
            }
            // Null when no eligible adapter has a gateway; any exception also yields null.
            return faster;
        }
        catch { return null; }
    }

    public static string? ResolveAutoAdapterId() => ResolveAuto()?.Id;

    public static MonitorTarget? ResolveSelected(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        try
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (!string.Equals(ni.Id, id.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                // Unlike ResolveAuto, no name or type filter applies, so a chosen virtual adapter
                // stays usable while it is up.
                if (ni.OperationalStatus != OperationalStatus.Up) return null;
                uint idx = IfIndexOf(ni);
                return idx != 0 ? new MonitorTarget(ni.Id, idx, ni.Description) : null;
            }
        }
        catch { }
        // Reached for an unknown id or after an enumeration exception.
        return null;
    }
}
