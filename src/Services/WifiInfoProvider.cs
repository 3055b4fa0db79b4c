/*
 * Reads the current Wi-Fi connection's SSID, signal, link rates, channel, band, PHY name and
 * adapter from the operating system. Native WiFi calls via P/Invoke are tried first, and the WinRT
 * connection profile is used when they yield nothing. GetCurrent serialises refreshes under a lock
 * and caches the result, null included, for two seconds. During a refresh, QueryInterface records
 * an access-denied reply in _denied, which GetCurrent then publishes as
 * LocationPermissionLikelyRequired. WifiBand turns a frequency, a channel or a PHY code into
 * display labels; QueryInterface uses the frequency first and falls back to the channel.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using Windows.Networking.Connectivity;
using NetworkSpeedMonitor.Models;

namespace NetworkSpeedMonitor.Services;

/// <summary>
/// Frekans (kHz) → Wi-Fi bandı. Tanımsız değer <c>null</c> döner: zorlanmadan bilinmiyoruz.
/// </summary>
public static class WifiBand
{
    /// <summary>
    /// The ranges are in kHz. For example, 5_180_000 gives "5 GHz", while exactly 5_900_000 gives
    /// "6 GHz" because the 5 GHz range excludes its upper bound.
    /// </summary>
    public static string? FromFrequencyKHz(uint kHz) => kHz switch
    {
        >= 2_300_000 and < 2_600_000 => "2.4 GHz",
        >= 4_900_000 and < 5_900_000 => "5 GHz",
        >= 5_900_000 and <= 7_200_000 => "6 GHz",
        _ => null,
    };

    /// <summary>Kanaldan bant tahmini (OS frekansı vermezse yedek). phy verilmişse 6E doğrulanır.</summary>
    public static string? FromChannel(int channel, string? phyType = null) => channel switch
    {
        >= 1 and <= 14 => "2.4 GHz",
        >= 32 and <= 177 => "5 GHz",
        >= 178 and <= 233 when phyType is not null
            && (phyType.Contains("802.11ax") || phyType.Contains("802.11be")) => "6 GHz",
        _ => null,
    };

    /// <summary>PHY tipi adı kullanıcı diliyle. 6 GHz bandı + ax ⇒ Wi-Fi 6E.</summary>
    public static string? PhyName(int phy, string? band = null) => phy switch
    {
        4 => "802.11a",
        5 => "802.11b",
        6 => "802.11g",
        7 => "802.11n (Wi-Fi 4)",
        8 => "802.11ac (Wi-Fi 5)",
        10 => band == "6 GHz" ? "802.11ax (Wi-Fi 6E)" : "802.11ax (Wi-Fi 6)",
        11 => "802.11be (Wi-Fi 7)",
        _ => null,
    };
}

/// <summary>
/// Aktif Wi-Fi bilgisi: Native WiFi (wlanapi.dll), gerekirse WinRT yedeği. OS API'leri üzerinden; ağa/veriye dokunmaz.
///
/// Konum izni notu: Windows 10/11'de SSID bilgisi konum-hizmeti iznine bağlı. İzin yoksa
/// WlanQueryInterface erişim reddi döndürebilir. Bu durumda <see cref="LocationPermissionLikelyRequired"/> true olur.
/// </summary>
/// <remarks>
/// Durum erişimi kilitle korunur; sonuç kısa süre (2 sn) önbellekte tutulur.
/// </remarks>
public sealed class WifiInfoProvider : IWifiInfoProvider
{
    /// <summary>
    /// Injected clock that the cache age is measured against.
    /// </summary>
    private readonly TimeProvider _time;
    private WifiStatus? _cached;
    private readonly object _lock = new();
    /// <summary>
    /// MinValue makes the first GetCurrent call always refresh.
    /// </summary>
    private DateTimeOffset _cachedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Set only by QueryInterface during the current refresh and cleared at its start, so a denial
    /// from an earlier refresh does not carry over.
    /// </summary>
    private bool _denied;
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(2);

    private const int ErrorSuccess = 0;
    private const int ErrorAccessDenied = 5;
    private const int StateConnected = 1; // wlan_interface_state_connected
    /// <summary>
    /// Matches the offsets read in Query: 16-byte GUID + 256 UTF-16 chars (512 bytes) + 4-byte
    /// state = 532.
    /// </summary>
    private const int InfoSize = 532; // WLAN_INTERFACE_INFO
    private const int BssEntrySize = 360; // WLAN_BSS_ENTRY

    public bool LocationPermissionLikelyRequired { get; private set; }

    public WifiInfoProvider() : this(TimeProvider.System) { }
    public WifiInfoProvider(TimeProvider time) => _time = time;

    public WifiStatus? GetCurrent()
    {
        lock (_lock)
        {
            var now = _time.GetUtcNow();
            // Within the TTL the cached value is returned as is, even when it is null. For
            // example, calls at 0 s and 1.5 s share one query, and a call at 2 s refreshes.
            if (now - _cachedAt < CacheTtl) return _cached;
            _denied = false;
            try { _cached = Query(); }
            catch { _cached = null; }
            // Native WiFi sonuç vermezse WinRT yedeğine düş.
            if (_cached is null)
            {
                try { _cached = QueryWinRt(); }
                catch { _cached = null; }
            }
            // Reflects only the latest refresh. The flag stays true when the native query was
            // denied, even if the WinRT fallback then returned a status.
            LocationPermissionLikelyRequired = _denied;
            _cachedAt = now;
            return _cached;
        }
    }

    private static WifiStatus? QueryWinRt()
    {
        var profile = NetworkInformation.GetInternetConnectionProfile();
        // Returns null unless the internet connection profile is a WLAN profile.
        if (profile is not { IsWlanConnectionProfile: true }) return null;
        string? ssid = null;
        try { ssid = profile.WlanConnectionProfileDetails?.GetConnectedSsid(); } catch { /* İzin/WinRT */ }
        var rssi = 0;
        // For example, 3 bars gives 60. The value goes in the same argument position that Query
        // fills with signal quality.
        try { rssi = System.Math.Clamp((profile.GetSignalBars() ?? 0) * 20, 0, 100); } catch { }
        double? link = null;
        string? name = null;
        try
        {
            // The braced "B" GUID form is compared case-insensitively against NetworkInterface.Id
            // to find the adapter.
            var adapterId = profile.NetworkAdapter?.NetworkAdapterId.ToString("B");
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => string.Equals(n.Id, adapterId, StringComparison.OrdinalIgnoreCase));
            if (nic is not null)
            {
                name = nic.Description;
                // Speed is in bits per second; the same Mbps value is used for both receive and
                // transmit.
                if (nic.Speed > 0) link = nic.Speed / 1_000_000.0;
            }
        }
        catch { }
        return new WifiStatus(string.IsNullOrWhiteSpace(ssid) ? null : ssid, rssi, null,
            link, link, null, null, null, name);
    }

    // WLAN_INTF_OPCODE değerleri (wlanapi). Bağlıyken sorgulanabilir.
    private const int OpChannel = 0x08; // wlan_intf_opcode_channel_number
    private const int OpCurrentConnection = 0x07; // wlan_intf_opcode_current_connection
    private const int OpRssi = 0x10000102; // wlan_intf_opcode_rssi

    private WifiStatus? Query()
    {
        // The handle is closed in the outer finally on every return path after a successful open.
        var rc = WlanOpenHandle(2, IntPtr.Zero, out _, out var h);
        if (rc != ErrorSuccess) return null;
        try
        {
            rc = WlanEnumInterfaces(h, IntPtr.Zero, out var list);
            if (rc != ErrorSuccess || list == IntPtr.Zero) return null;
            try
            {
                // The entry count sits at offset 0, and entries start at byte 8, spaced InfoSize
                // apart.
                var count = Marshal.ReadInt32(list, 0);
                for (var i = 0; i < count; i++)
                {
                    var info = IntPtr.Add(list, 8 + (i * InfoSize));
                    var guid = Marshal.PtrToStructure<Guid>(info);
                    var name = Marshal.PtrToStringUni(info + 16, 256)?.TrimEnd('\0');
                    var state = Marshal.ReadInt32(info, 16 + (256 * 2));
                    if (state != StateConnected) continue; // 1=connected
                    // The first connected interface that yields a status wins; disconnected ones
                    // are skipped without being queried.
                    var st = QueryInterface(h, guid, name);
                    if (st is not null) return st;
                }
            }
            finally { WlanFreeMemory(list); }
            return null;
        }
        finally { WlanCloseHandle(h, IntPtr.Zero); }
    }

    private WifiStatus? QueryInterface(IntPtr h, Guid guid, string? adapter)
    {
        // Geçerli bağlantı: SSID + BSSID + PHY tipi + sinyal kalitesi + alma/gönderme hızları.
        var rc = WlanQueryInterface(h, ref guid, OpCurrentConnection, IntPtr.Zero, out _, out var cc, IntPtr.Zero);
        // The denial is recorded before returning null, so GetCurrent can report it even when the
        // result is null.
        if (rc == ErrorAccessDenied) _denied = true; // Konum izni — dürüst raporla, hata yutma.
        if (rc != ErrorSuccess || cc == IntPtr.Zero) return null;
        byte[] bssid = new byte[6];
        string? ssid;
        int phy, quality;
        double rx, tx;
        try
        {
            // WLAN_CONNECTION_ATTRIBUTES: ilişkilendirme öznitelikleri 520. bayttan başlar:
            // SSID uzunluğu (ULONG) 520, SSID[32] 524, BSSID 560, PHY tipi 568, sinyal kalitesi 576, hızlar 580/584.
            var ssidLen = Marshal.ReadInt32(cc, 520);
            // The clamp keeps Marshal.Copy within the 32-byte SSID field, and a negative length
            // becomes 0.
            ssidLen = System.Math.Clamp(ssidLen, 0, 32);
            var ssidBytes = new byte[ssidLen];
            if (ssidLen > 0) Marshal.Copy(cc + 524, ssidBytes, 0, ssidLen);
            // A zero length gives a null SSID instead of an empty string.
            ssid = ssidLen == 0 ? null : System.Text.Encoding.UTF8.GetString(ssidBytes);
            Marshal.Copy(cc + 560, bssid, 0, 6);
            phy = Marshal.ReadInt32(cc, 568); // dot11PhyType
            quality = System.Math.Clamp(Marshal.ReadInt32(cc, 576), 0, 100); // wlanSignalQuality (0–100)
            // For example, 866700 gives 866.7 Mbps. A zero rate later becomes null in the returned
            // status.
            rx = Marshal.ReadInt32(cc, 580) / 1000.0; // kb/s → Mbps
            tx = Marshal.ReadInt32(cc, 584) / 1000.0;
        }
        finally { WlanFreeMemory(cc); }
        int? rssi = null;
        // RSSI is optional: any failure leaves it null without affecting the other fields.
        rc = WlanQueryInterface(h, ref guid, OpRssi, IntPtr.Zero, out _, out var rd, IntPtr.Zero);
        if (rc == ErrorSuccess && rd != IntPtr.Zero) { try { rssi = Marshal.ReadInt32(rd); } finally { WlanFreeMemory(rd); } }
        int? channel = null;
        rc = WlanQueryInterface(h, ref guid, OpChannel, IntPtr.Zero, out _, out var cd, IntPtr.Zero);
        if (rc == ErrorSuccess && cd != IntPtr.Zero)
        {
            try
            {
                var val = Marshal.ReadInt32(cd);
                // Only a positive channel is kept; 0 or negative leaves it null.
                if (val > 0) channel = val;
            }
            finally { WlanFreeMemory(cd); }
        }
        string? band = null;
        // A frequency from the BSS list takes precedence over the channel-based guess.
        if (TryGetFrequencyKHz(h, guid, bssid) is { } fk)
            band = WifiBand.FromFrequencyKHz(fk);
        // PHY tipinden ad çıkar: 6 GHz + ax ⇒ Wi-Fi 6E.
        var phyName = WifiBand.PhyName(phy, band);
        // phyName is computed here with band still null, so for PHY 10 it is "802.11ax (Wi-Fi 6)".
        // That satisfies FromChannel's ax check for channels 178–233.
        if (band is null && channel is { } ch) band = WifiBand.FromChannel(ch, phyName);
        // Recomputes the name once 6 GHz is known, so PHY 10 with channel 37 ends up as "802.11ax
        // (Wi-Fi 6E)".
        if (phy == 10 && band == "6 GHz") phyName = WifiBand.PhyName(phy, band);
        return new WifiStatus(ssid, quality, rssi, rx > 0 ? rx : null, tx > 0 ? tx : null, channel, band, phyName, adapter);
    }

    /// <summary>BSS listesinde BSSID'si eşleşen girişin merkez frekansı (kHz).</summary>
    private static uint? TryGetFrequencyKHz(IntPtr h, Guid guid, byte[] bssid)
    {
        try
        {
            // Any failure here, including an exception, yields null, and the caller then falls
            // back to the channel.
            var rc = WlanGetNetworkBssList(h, ref guid, IntPtr.Zero, 3, false, IntPtr.Zero, out var list); // 3 = dot11_BSS_type_any
            if (rc != ErrorSuccess || list == IntPtr.Zero) return null;
            try
            {
                // The count is read from offset 4, entries start at byte 8, and at most 256
                // entries are examined.
                var count = Marshal.ReadInt32(list, 4);
                for (var i = 0; i < count && i < 256; i++)
                {
                    var it = IntPtr.Add(list, 8 + (i * BssEntrySize));
                    var same = true;
                    // Compares the six bytes at entry offset 40 with the connected BSSID; the
                    // first full match returns that entry's value at offset 92.
                    for (var j = 0; j < 6; j++) if (Marshal.ReadByte(it, 40 + j) != bssid[j]) { same = false; break; }
                    if (same) return (uint)Marshal.ReadInt32(it, 92);
                }
            }
            finally { WlanFreeMemory(list); }
        }
        catch { }
        return null;
    }

    [DllImport("wlanapi.dll")]
    private static extern int WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiated, out IntPtr handle);

    [DllImport("wlanapi.dll")]
    private static extern int WlanCloseHandle(IntPtr handle, IntPtr reserved);

    [DllImport("wlanapi.dll")]
    private static extern int WlanEnumInterfaces(IntPtr handle, IntPtr reserved, out IntPtr list);

    [DllImport("wlanapi.dll")]
    private static extern int WlanQueryInterface(IntPtr handle, ref Guid ifGuid, int opCode, IntPtr reserved, out int dataSize, out IntPtr data, IntPtr opType);

    [DllImport("wlanapi.dll")]
    private static extern int WlanGetNetworkBssList(IntPtr handle, ref Guid ifGuid, IntPtr ssid, int bssType, bool security, IntPtr reserved, out IntPtr list);

    /// <summary>
    /// Every buffer returned by the calls above is released through this in a finally block.
    /// </summary>
    [DllImport("wlanapi.dll")]
    private static extern void WlanFreeMemory(IntPtr p);
}
