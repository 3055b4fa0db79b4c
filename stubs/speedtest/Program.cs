// Stand-in for the Ookla speedtest command-line program (speedtest.exe), used because the real CLI
// and its servers are not available here. It measures for real, over loopback: a TCP server of its
// own on 127.0.0.1 (ephemeral port) echoes pings, sends data (download) and swallows data (upload).
// It writes the CLI's jsonl shape: testStart, ping, download, upload progress lines and a final
// result line; bandwidth in bytes per second, bytes, elapsed in ms, latency and jitter in ms,
// packetLoss in percent. Called as: --format=jsonl --progress=yes --accept-license --accept-gdpr.
// SPEEDTEST_STANDIN_FAIL=1 in the environment makes it fail (exit 2, one line on stderr).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace SpeedtestStandIn;

internal static class Program
{
    private const int PhaseMs = 2500, PingCount = 10, ReplyTimeoutMs = 1000, ReportEveryMs = 150;
    private static long _uploaded;
    private static bool _progress;

    private static int Main(string[] args)
    {
        bool jsonl = false;
        foreach (var a in args)
        {
            switch (a)
            {
                case "--format=jsonl": jsonl = true; break;
                case "--progress=yes": _progress = true; break;
                case "--progress=no": case "--accept-license": case "--accept-gdpr": break;
                default: return Error($"Unknown argument: {a}", 1);
            }
        }
        if (!jsonl) return Error("this stand-in writes only --format=jsonl output", 1);
        if (Environment.GetEnvironmentVariable("SPEEDTEST_STANDIN_FAIL") is { Length: > 0 })
            return Error("Test failed (SPEEDTEST_STANDIN_FAIL is set)", 2);
        try { Run(); return 0; }
        catch (Exception ex) { return Error($"Measurement failed: {ex.GetType().Name}: {ex.Message}", 2); }
    }

    private static int Error(string message, int code)
    {
        Console.Error.WriteLine("[error] " + message.Replace('\r', ' ').Replace('\n', ' '));
        return code;
    }

    private static void Run()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(() => Serve(listener)) { IsBackground = true }.Start();

        using var pinger = new Pinger(port);
        string localIp = ((IPEndPoint)pinger.Client.Client.LocalEndPoint).Address.ToString();
        string ifName = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback)?.Name ?? "lo";
        string isp = Environment.MachineName;
        string server = $"{{\"id\":0,\"host\":\"127.0.0.1\",\"port\":{port},\"name\":\"loopback\"," +
                        $"\"location\":{Q(isp)},\"ip\":\"127.0.0.1\"}}";
        string iface = $"{{\"internalIp\":{Q(localIp)},\"name\":{Q(ifName)},\"macAddr\":\"00:00:00:00:00:00\"," +
                       $"\"isVpn\":false,\"externalIp\":{Q(localIp)}}}";
        Emit("testStart", $"\"isp\":{Q(isp)},\"interface\":{iface},\"server\":{server}");

        // Unloaded ping: PingCount echoes; a reply missing after ReplyTimeoutMs counts as lost.
        var rtts = new List<double>();
        int lost = 0;
        for (int i = 1; i <= PingCount; i++)
        {
            if (pinger.Once() is double v) rtts.Add(v); else lost++;
            if (rtts.Count > 0)
                Emit("ping", $"\"ping\":{{\"jitter\":{F(Jitter(rtts))},\"latency\":{F(Median(rtts))},\"progress\":{F((double)i / PingCount)}}}");
            Thread.Sleep(50);
        }
        if (rtts.Count == 0) throw new IOException("no ping reply from the loopback server");
        string ping = $"{{\"jitter\":{F(Jitter(rtts))},\"latency\":{F(Median(rtts))},\"low\":{F(rtts.Min())},\"high\":{F(rtts.Max())}}}";

        string download = Transfer('D', port, pinger);
        string upload = Transfer('U', port, pinger);
        double loss = 100.0 * lost / PingCount;
        Emit("result", $"\"ping\":{ping},\"download\":{download},\"upload\":{upload},\"packetLoss\":{F(loss)}," +
                       $"\"isp\":{Q(isp)},\"interface\":{iface},\"server\":{server}," +
                       $"\"result\":{{\"id\":\"{Guid.NewGuid()}\",\"persisted\":false}}", force: true);
        listener.Stop();
    }

    /// <summary>One load phase: moves data for PhaseMs while a second connection samples latency.</summary>
    private static string Transfer(char mode, int port, Pinger pinger)
    {
        string type = mode == 'D' ? "download" : "upload";
        var lat = new List<double>();
        bool done = false;
        var sampler = new Thread(() =>
        {
            while (!Volatile.Read(ref done))
            {
                if (pinger.Once() is double v) lock (lat) lat.Add(v);
                Thread.Sleep(50);
            }
        });
        using var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        var stream = client.GetStream();
        stream.WriteByte((byte)mode);
        var buf = new byte[64 * 1024];
        new Random().NextBytes(buf);
        Interlocked.Exchange(ref _uploaded, 0);
        long moved = 0, nextReport = ReportEveryMs;
        sampler.Start();
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < PhaseMs)
        {
            if (mode == 'D')
            {
                int n = stream.Read(buf, 0, buf.Length);
                if (n <= 0) throw new IOException("the loopback server closed the download");
                moved += n;
            }
            else
            {
                stream.Write(buf, 0, buf.Length);
                moved = Interlocked.Read(ref _uploaded); // bytes the server side has received
            }
            long ms = sw.ElapsedMilliseconds;
            if (ms >= nextReport)
            {
                nextReport = ms + ReportEveryMs;
                string latNow;
                lock (lat) latNow = lat.Count > 0 ? $",\"latency\":{{\"iqm\":{F(Iqm(lat))}}}" : "";
                Emit(type, $"\"{type}\":{{\"bandwidth\":{moved * 1000 / ms},\"bytes\":{moved},\"elapsed\":{ms}," +
                           $"\"progress\":{F(Math.Min(1.0, (double)ms / PhaseMs))}{latNow}}}");
            }
        }
        long elapsed = sw.ElapsedMilliseconds;
        if (mode == 'U') moved = Interlocked.Read(ref _uploaded);
        Volatile.Write(ref done, true);
        sampler.Join();
        string latency = "";
        if (lat.Count > 0)
            latency = $",\"latency\":{{\"iqm\":{F(Iqm(lat))},\"low\":{F(lat.Min())},\"high\":{F(lat.Max())},\"jitter\":{F(Jitter(lat))}}}";
        return $"{{\"bandwidth\":{moved * 1000 / Math.Max(elapsed, 1)},\"bytes\":{moved},\"elapsed\":{elapsed}{latency}}}";
    }

    /// <summary>The loopback server: the first byte of a connection picks echo (P), send (D) or receive (U).</summary>
    private static void Serve(TcpListener listener)
    {
        while (true)
        {
            TcpClient c;
            try { c = listener.AcceptTcpClient(); }
            catch (Exception) { return; } // listener stopped
            new Thread(() => Handle(c)) { IsBackground = true }.Start();
        }
    }

    private static void Handle(TcpClient c)
    {
        using (c)
        {
            try
            {
                c.NoDelay = true;
                var s = c.GetStream();
                int mode = s.ReadByte();
                var buf = new byte[64 * 1024];
                int n;
                switch (mode)
                {
                    case 'P':
                        while ((n = s.Read(buf, 0, buf.Length)) > 0) s.Write(buf, 0, n);
                        break;
                    case 'D':
                        new Random().NextBytes(buf);
                        while (true) s.Write(buf, 0, buf.Length); // ends when the client closes
                    case 'U':
                        while ((n = s.Read(buf, 0, buf.Length)) > 0) Interlocked.Add(ref _uploaded, n);
                        break;
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>Echo client: each probe sends one sequence byte and waits for the same byte back.</summary>
    private sealed class Pinger : IDisposable
    {
        public readonly TcpClient Client = new() { NoDelay = true, ReceiveTimeout = ReplyTimeoutMs };
        private readonly NetworkStream _s;
        private byte _seq;

        public Pinger(int port)
        {
            Client.Connect(IPAddress.Loopback, port);
            _s = Client.GetStream();
            _s.WriteByte((byte)'P');
        }

        public double? Once()
        {
            byte seq = ++_seq;
            var sw = Stopwatch.StartNew();
            _s.WriteByte(seq);
            try
            {
                int b;
                while ((b = _s.ReadByte()) >= 0 && b != seq) { } // a late reply to a lost probe is skipped
                return b == seq ? sw.Elapsed.TotalMilliseconds : null;
            }
            catch (IOException) { return null; } // no reply within ReplyTimeoutMs
        }

        public void Dispose() => Client.Close();
    }

    private static void Emit(string type, string body, bool force = false)
    {
        if (!_progress && !force) return;
        string ts = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        Console.Out.Write($"{{\"type\":\"{type}\",\"timestamp\":\"{ts}\",{body}}}\n");
        Console.Out.Flush();
    }

    private static double Median(List<double> v)
    {
        var s = v.OrderBy(x => x).ToList();
        return s.Count % 2 == 1 ? s[s.Count / 2] : (s[s.Count / 2 - 1] + s[s.Count / 2]) / 2;
    }

    /// <summary>Mean absolute difference of successive samples.</summary>
    private static double Jitter(List<double> v) =>
        v.Count < 2 ? 0 : Enumerable.Range(1, v.Count - 1).Average(i => Math.Abs(v[i] - v[i - 1]));

    /// <summary>Interquartile mean: the mean of the middle half of the sorted samples.</summary>
    private static double Iqm(List<double> v)
    {
        var s = v.OrderBy(x => x).ToList();
        int q = s.Count / 4;
        return s.Skip(q).Take(s.Count - 2 * q).Average();
    }

    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    private static string Q(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
