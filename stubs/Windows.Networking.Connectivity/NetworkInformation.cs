// Stand-in for the Windows Runtime API Windows.Networking.Connectivity.NetworkInformation, used because
// WinRT does not exist under Mono/Linux. Profiles are the Linux network interfaces, read from /proc, /sys and
// the interface ioctls (libc).
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Windows.Networking.Connectivity;

public static class NetworkInformation
{
    /// <summary>The profile of the interface holding the IPv4 default route (lowest metric); null when there is none.</summary>
    public static ConnectionProfile? GetInternetConnectionProfile()
    {
        string? best = null;
        var bestMetric = long.MaxValue;
        foreach (var line in LinuxNet.Lines("/proc/net/route").Skip(1))
        {
            // Iface Destination Gateway Flags RefCnt Use Metric Mask ...; flag 0x1 is RTF_UP.
            var f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 8 || f[1] != "00000000" || f[7] != "00000000") continue;
            if (!int.TryParse(f[3], NumberStyles.HexNumber, null, out var flags) || (flags & 1) == 0) continue;
            if (long.TryParse(f[6], out var metric) && metric < bestMetric) { best = f[0]; bestMetric = metric; }
        }
        return best is null ? null : new ConnectionProfile(best);
    }

    /// <summary>One profile per interface that is up and running, loopback left out (Windows lists no profile for it).</summary>
    public static IReadOnlyList<ConnectionProfile> GetConnectionProfiles()
        => LinuxNet.InterfaceNames()
            .Where(n => LinuxNet.Link(n) is { } l && l.Type != LinuxNet.Loopback && (l.Flags & 0x41) == 0x41) // IFF_UP|IFF_RUNNING
            .OrderBy(n => n, StringComparer.Ordinal).Select(n => new ConnectionProfile(n)).ToList();
}

/// <summary>System reads shared by the stand-in; every one fails soft (null or empty).</summary>
internal static class LinuxNet
{
    public static string? Read(string path)
    {
        try { return File.ReadAllText(path).Trim(); } catch { return null; }
    }

    public static string[] Lines(string path)
    {
        try { return File.ReadAllLines(path); } catch { return Array.Empty<string>(); }
    }

    /// <summary>Stdout of a command found on PATH; null when it is missing, fails or takes over 5 s.</summary>
    public static string? Run(string file, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
            };
            psi.EnvironmentVariables["LC_ALL"] = "C";
            using var p = Process.Start(psi);
            if (p is null) return null;
            var output = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(5000)) { try { p.Kill(); } catch { } return null; }
            return p.ExitCode == 0 ? output.Result : null;
        }
        catch { return null; }
    }

    public const int Loopback = 772; // ARPHRD_LOOPBACK

    /// <summary>The interfaces of this process's network namespace (/proc/net is per namespace, /sys is not).</summary>
    public static string[] InterfaceNames()
        => Lines("/proc/net/dev").Skip(2).Select(l => l.Split(':')[0].Trim()).Where(n => n.Length > 0).ToArray();

    /// <summary>
    /// /sys/class/net shows the namespace that mounted /sys: under `unshare -n` it is the host's. Its
    /// per-interface files are used only when it lists exactly this namespace's interfaces.
    /// </summary>
    public static bool SysfsIsOurs()
    {
        try
        {
            return new HashSet<string>(Directory.GetDirectories("/sys/class/net").Select(Path.GetFileName))
                .SetEquals(InterfaceNames());
        }
        catch { return false; }
    }

    /// <summary>Interface flags (SIOCGIFFLAGS) and ARPHRD type (SIOCGIFHWADDR), asked in this namespace; null on failure.</summary>
    public static (int Flags, int Type)? Link(string name)
    {
        try
        {
            var fd = socket(2, 2, 0); // AF_INET, SOCK_DGRAM
            if (fd < 0) return null;
            try
            {
                // struct ifreq: char ifr_name[16], then a 24-byte union (ifr_flags / ifr_hwaddr.sa_family).
                var req = new byte[40];
                var bytes = System.Text.Encoding.ASCII.GetBytes(name);
                if (bytes.Length > 15) return null;
                Buffer.BlockCopy(bytes, 0, req, 0, bytes.Length);
                if (ioctl(fd, (UIntPtr)0x8913u, req) != 0) return null; // SIOCGIFFLAGS
                int flags = BitConverter.ToUInt16(req, 16);
                if (ioctl(fd, (UIntPtr)0x8927u, req) != 0) return null; // SIOCGIFHWADDR
                return (flags, BitConverter.ToUInt16(req, 16));
            }
            finally { close(fd); }
        }
        catch { return null; }
    }

    [DllImport("libc", SetLastError = true)] private static extern int socket(int domain, int type, int protocol);
    [DllImport("libc", SetLastError = true)] private static extern int ioctl(int fd, UIntPtr request, byte[] ifreq);
    [DllImport("libc")] private static extern int close(int fd);
}
