/*
 * Unit tests for the helpers behind the taskbar speed display, plus an integration test of its
 * host. SpeedFormatter turns bytes per second into a number string and a unit. TaskbarPlacement
 * picks the band's rectangle left of the tray, and TaskbarHealth reads a snapshot of an embedded
 * band and returns the first action it needs. EmbedRetryPolicy limits re-embed attempts within a
 * time window, while SparklineMath and TextCoverage do the drawing math. TaskbarDisplayHostTests
 * then run the real host with the start's settings: with no shell taskbar it falls back to the
 * floating bar, and settings changes reach the bar's text.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;
using NetworkSpeedMonitor.UI.Taskbar;

namespace NetworkSpeedMonitor.Tests;

/// <summary>
/// Inputs are bytes per second, and bit units multiply them by 8. The decimals depend on the size
/// of the printed number: two below 10, one below 100 and none from 100 up, as the cases below
/// show.
/// </summary>
public class SpeedFormatterTests
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo Us = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Uses the invariant culture unless a test passes another, so decimal and group separators
    /// stay fixed.
    /// </summary>
    private static FormattedSpeed F(double bytesPerSec, string mode, CultureInfo? c = null) =>
        SpeedFormatter.Format(bytesPerSec, mode, c ?? Inv);

    [Fact]
    public void AutoModes_ClimbTheDecimalLadder()
    {
        // 1,500 B/s is 12,000 bit/s, shown as 12.0 Kbps. 125,000 B/s is exactly 1 Mbps. 31,250,000
        // B/s is 250 Mbps, printed as a whole number because it is at least 100.
        Assert.Equal(new FormattedSpeed("12.0", "Kbps"), F(1_500, "AutoBits"));
        Assert.Equal(new FormattedSpeed("1.0", "Mbps"), F(125_000, "AutoBits"));
        Assert.Equal(new FormattedSpeed("250", "Mbps"), F(31_250_000, "AutoBits"));
        Assert.Equal(new FormattedSpeed("2.5", "MB/s"), F(2_500_000, "AutoBytes"));
        // Zero takes the lowest unit of the byte ladder and prints a plain 0 with no decimals.
        Assert.Equal(new FormattedSpeed("0", "KB/s"), F(0, "AutoBytes"));
        // The top unit takes anything larger: 1.6e12 bits/s stays in Gbps.
        Assert.Equal(new FormattedSpeed("1600", "Gbps"), F(200e9, "AutoBits"));
    }

    [Fact]
    public void FixedModes_KeepTheirUnit()
    {
        // 1,543,210 B/s × 8 = 12,345,680 bit/s = 12,345.68 Kbps, rounded to a whole number and
        // grouped the en-US way. A fixed unit never climbs to Mbps, however large the value.
        Assert.Equal(new FormattedSpeed("12,346", "Kbps"), F(1_543_210, "Kbps", Us));
        Assert.Equal(new FormattedSpeed("16.0", "Mbps"), F(2_000_000, "Mbps"));
        // 100,000 B/s is 0.8 Mbps. Below 10 the two-decimal band applies, giving 0.80.
        Assert.Equal(new FormattedSpeed("0.80", "Mbps"), F(100_000, "Mbps"));
        Assert.Equal(new FormattedSpeed("1,200", "Mbps"), F(150_000_000, "Mbps", Us));
        Assert.Equal(new FormattedSpeed("12,346", "KB/s"), F(12_345_678, "KBps", Us));
        // The culture sets the decimal sign, so 1.5 MB/s in de-DE prints with a comma.
        Assert.Equal(new FormattedSpeed("1,50", "MB/s"), F(1_500_000, "MBps", CultureInfo.GetCultureInfo("de-DE")));
    }

    [Fact]
    public void Rounding_CarriesIntoTheNextBandOrUnit()
    {
        // 9.995 Mbps prints as 10.0 in the one-decimal band, never "10.00".
        Assert.Equal(new FormattedSpeed("10.0", "Mbps"), F(1_249_375, "Mbps"));
        // 1,249,000 B/s is 9.992 Mbps, which stays below 10 after rounding and so keeps two
        // decimals. Compare 9.995 above: it rounds to 10.00 and is reprinted in the one-decimal
        // band.
        Assert.Equal(new FormattedSpeed("9.99", "Mbps"), F(1_249_000, "Mbps"));
        // 99.95 Mbps rounds to 100 and takes the whole-number band.
        Assert.Equal(new FormattedSpeed("100", "Mbps"), F(12_493_750, "Mbps"));
        // 999.96 Kbps would read "1000": it carries to the next unit.
        Assert.Equal(new FormattedSpeed("1.0", "Mbps"), F(124_995, "AutoBits"));
        // 999,700,000 B/s is 999.7 MB/s, which rounds to 1000 and so moves up to 1.0 GB/s.
        Assert.Equal(new FormattedSpeed("1.0", "GB/s"), F(999_700_000, "AutoBytes"));
    }

    [Fact]
    public void BadValuesAndModes_ReadAsZeroAndAutoBits()
    {
        // NaN, negative and infinite rates all print as zero. In a fixed mode the zero keeps its
        // band's decimals, as in 0.00 Mbps.
        foreach (var bad in new[] { double.NaN, -5d, double.PositiveInfinity, double.NegativeInfinity })
        {
            Assert.Equal(new FormattedSpeed("0", "Kbps"), F(bad, "AutoBits"));
            Assert.Equal(new FormattedSpeed("0.00", "Mbps"), F(bad, "Mbps"));
        }
        // An unknown mode behaves as AutoBits, and spaces around a mode are trimmed before it is
        // matched.
        Assert.Equal(new FormattedSpeed("1.0", "Mbps"), F(125_000, "bogus"));
        Assert.Equal(new FormattedSpeed("16.0", "Mbps"), F(2_000_000, " Mbps "));
        // For a null mode UnitsFor returns the shared BitUnits array itself.
        Assert.Same(SpeedFormatter.BitUnits, SpeedFormatter.UnitsFor(null!));
    }
}

/// <summary>
/// A 1920×1080 screen with a 48 px bar at the bottom, whose tray covers the bar's last 220 px, from
/// x 1700 to 1920.
/// </summary>
public class TaskbarPlacementTests
{
    private static readonly Rectangle Screen = new(0, 0, 1920, 1080);
    private static readonly Rectangle Bar = new(0, 1032, 1920, 48);
    private static readonly Rectangle Tray = new(1700, 1032, 220, 48);

    /// <summary>
    /// Builds a placement request for a 100×48 band at 96 dpi, with an optional task-list rectangle
    /// and any icons the band must not cover.
    /// </summary>
    private static PlacementInput Input(Rectangle? taskList = null, params Rectangle[] obstacles) =>
        new(Bar, Tray, taskList, obstacles, new Size(100, 48), 96);

    [Fact]
    public void EdgeOf_NamesTheScreenEdge()
    {
        Assert.Equal(TaskbarEdge.Bottom, TaskbarPlacement.EdgeOf(Bar, Screen));
        Assert.Equal(TaskbarEdge.Top, TaskbarPlacement.EdgeOf(new Rectangle(0, 0, 1920, 48), Screen));
        Assert.Equal(TaskbarEdge.Left, TaskbarPlacement.EdgeOf(new Rectangle(0, 0, 62, 1080), Screen));
        Assert.Equal(TaskbarEdge.Right, TaskbarPlacement.EdgeOf(new Rectangle(1858, 0, 62, 1080), Screen));
    }

    [Fact]
    public void Compute_PlacesLeftOfTheTrayAndPastObstacles()
    {
        // With nothing in the way, the band ends 4 px left of the tray: 1700 − 4 − 100 = 1596.
        Assert.Equal(new Rectangle(1596, 1032, 100, 48), TaskbarPlacement.Compute(Input()).Rect);
        // An icon in the way pushes the band left of it (4 px gap at 96 dpi).
        Assert.Equal(new Rectangle(1456, 1032, 100, 48),
            TaskbarPlacement.Compute(Input(null, new Rectangle(1560, 1032, 40, 48))).Rect);
        // A band taller than the bar is clipped to it.
        var tall = TaskbarPlacement.Compute(Input() with { Band = new Size(100, 60) });
        Assert.Equal(48, tall.Rect!.Value.Height);
    }

    [Fact]
    public void Compute_FailsWithAReason()
    {
        Assert.Equal("vertical taskbar not supported",
            TaskbarPlacement.Compute(Input() with { Taskbar = new Rectangle(0, 0, 62, 1080) }).Reason);
        // A task list reaching x = 1650 leaves 50 px before the tray at 1700. That is less than
        // the 100 px band, so placement fails and Ok is false.
        var crowded = TaskbarPlacement.Compute(Input(new Rectangle(0, 1032, 1650, 48)));
        Assert.False(crowded.Ok);
        Assert.StartsWith("not enough free space", crowded.Reason);
        // An empty tray rectangle gives the band no anchor, so placement refuses with a reason
        // instead of producing a rectangle.
        Assert.StartsWith("tray rect unreliable", TaskbarPlacement.Compute(Input() with { Tray = Rectangle.Empty }).Reason);
        // A tray that ends well short of the bar's right edge is not trusted.
        Assert.False(TaskbarPlacement.IsTrayRectSane(Bar, new Rectangle(1500, 1032, 220, 48)));
        // The sample tray ends at 1920, the bar's right edge. The rejected one above ends at 1720,
        // 200 px short.
        Assert.True(TaskbarPlacement.IsTrayRectSane(Bar, Tray));
    }
}

public class TaskbarHealthTests
{
    private static readonly Rectangle Bar = new(0, 1032, 1920, 48);
    private static readonly Rectangle Tray = new(1700, 1032, 220, 48);
    private static readonly Rectangle Band = new(1596, 1032, 100, 48);

    /// <summary>
    /// A band that is found, alive, parented to the taskbar, visible and exactly at its desired
    /// place, at an unchanged 96 dpi. Each case below spoils one or two of these fields and checks
    /// the verdict.
    /// </summary>
    private static HealthInput Healthy => new(true, true, true, true, true, Band, Bar, Tray,
        new PlacementResult(Band, null), 96, 96);

    [Fact]
    public void Evaluate_FirstFailureWins()
    {
        Assert.Equal(HealthAction.Ok, TaskbarHealth.Evaluate(Healthy).Action);
        // With both the taskbar and the window gone, the taskbar check comes first, so its reason
        // is the one reported.
        Assert.Equal(new HealthVerdict(HealthAction.Reembed, "Shell_TrayWnd not found"),
            TaskbarHealth.Evaluate(Healthy with { TaskbarFound = false, WindowAlive = false }));
        Assert.Equal(HealthAction.Reembed, TaskbarHealth.Evaluate(Healthy with { ParentIsTaskbar = false }).Action);
        // A hidden band with no room falls back rather than re-embedding.
        Assert.Equal(new HealthVerdict(HealthAction.Fallback, "no room"),
            TaskbarHealth.Evaluate(Healthy with { BandVisible = false, Desired = PlacementResult.Fail("no room") }));
        // A DPI different from the placement's (144 against 96) is reported even though the
        // rectangle itself matches.
        Assert.Equal("dpi changed", TaskbarHealth.Evaluate(Healthy with { CurrentDpi = 144 }).Reason);
        // A band from 1650 to 1750 runs into the tray, which starts at 1700.
        Assert.Equal("overlaps notification area",
            TaskbarHealth.Evaluate(Healthy with { Current = new Rectangle(1650, 1032, 100, 48) }).Reason);
        // A band from 1500 to 1600 stays clear of the tray but is not at the desired 1596, so it
        // counts as moved.
        Assert.Equal("layout changed",
            TaskbarHealth.Evaluate(Healthy with { Current = new Rectangle(1500, 1032, 100, 48) }).Reason);
        // One pixel past the bar is tolerated; two are not.
        Assert.Equal("rect outside taskbar",
            TaskbarHealth.Evaluate(Healthy with { Current = new Rectangle(1596, 1030, 100, 48) }).Reason);
    }
}

/// <summary>
/// RegisterFailure records a failure and returns whether another attempt is allowed. Failures count
/// only while they are at most two minutes old.
/// </summary>
public class EmbedRetryPolicyTests
{
    [Fact]
    public void FourthFailureWithinTheWindow_IsRefused()
    {
        var p = new EmbedRetryPolicy();
        var t = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        Assert.True(p.RegisterFailure(t));
        Assert.True(p.RegisterFailure(t.AddSeconds(30)));
        Assert.True(p.RegisterFailure(t.AddSeconds(60)));
        Assert.False(p.RegisterFailure(t.AddSeconds(120)));   // the first is exactly 2 min old: still counted
        // Later, the old failures have left the window.
        Assert.True(p.RegisterFailure(t.AddSeconds(300)));
        // Only the failure at 300 s is still counted. The ones at 0, 30, 60 and 120 s are all more
        // than two minutes old by then.
        Assert.Equal(1, p.RecentFailures);
        // Reset empties the record, so counting starts again from zero.
        p.Reset();
        Assert.Equal(0, p.RecentFailures);
    }
}

/// <summary>
/// ScaleMax sets the top of the sparkline's value axis from two rate series, Points maps a series
/// into a box of the given width and height, and FadeFactor dims the line's left part.
/// </summary>
public class SparklineMathTests
{
    [Fact]
    public void ScaleAndPoints_MapRatesIntoTheBox()
    {
        // Small rates, with NaN ignored, leave the scale at its MinScale floor, so a quiet line
        // does not fill the whole box.
        Assert.Equal(SparklineMath.MinScale, SparklineMath.ScaleMax(new[] { 10d, 20d }, new[] { double.NaN }));
        // The largest finite value sets the scale, and infinity is skipped.
        Assert.Equal(50_000d, SparklineMath.ScaleMax(new[] { 40_000d }, new[] { 50_000d, double.PositiveInfinity }));

        // Five points in a 41×22 box: X steps by (41 − 1) / 4 = 10. Y runs from 21 at zero up to 1
        // at the scale, so 25,000 of 50,000 lands on 11.
        var pts = SparklineMath.Points(new[] { 0d, 25_000d, 50_000d, double.NaN, 90_000d }, 50_000d, 41, 22);
        Assert.Equal(new[] { 0f, 10f, 20f, 30f, 40f }, pts.Select(p => p.X));
        // NaN is drawn at the bottom like zero, and 90,000 on a 50,000 scale is clamped to the top
        // row.
        Assert.Equal(new[] { 21f, 11f, 1f, 21f, 1f }, pts.Select(p => p.Y));
        // An empty series gives no points instead of failing.
        Assert.Empty(SparklineMath.Points(Array.Empty<double>(), 1, 10, 10));

        // HasData needs at least one positive rate. Zeros, NaN and negatives alone count as no
        // data.
        Assert.False(SparklineMath.HasData(new[] { 0d, double.NaN, -1d }));
        Assert.True(SparklineMath.HasData(new[] { 0d, 1d }));
    }

    [Fact]
    public void Fade_RisesAcrossTheLeftThird()
    {
        // Samples every x of a 90 px line. The factor must start near zero, reach full strength by
        // x = 30 (a third of the width) and never fall on the way.
        var f = Enumerable.Range(0, 90).Select(x => SparklineMath.FadeFactor(x, 90)).ToArray();
        Assert.True(f[0] < 0.05f);
        Assert.Equal(1f, f[30]);
        Assert.Equal(1f, f[89]);
        Assert.True(f.Zip(f.Skip(1), (a, b) => a <= b).All(x => x));
    }
}

public class TextCoverageTests
{
    [Fact]
    public void Compositing_RecoversCoverageAndBlendsPremultiplied()
    {
        // Ink at 40% coverage: black background gives 0.4·ink, white gives 0.4·ink + 0.6·255.
        byte ink = 200, onBlack = (byte)(0.4 * ink), onWhite = (byte)(0.4 * ink + 0.6 * 255);
        // DualAlpha takes the same pixel drawn on white and on black, here 233 and 80. The
        // coverage is 1 − (233 − 80) / 255 = 0.4.
        Assert.Equal(0.4f, TextCoverage.DualAlpha(onWhite, onBlack), 2);
        // Gamma 1 gives the identity table. A gamma above 1 lifts mid coverage, so entry 128 ends
        // up higher.
        Assert.Equal(Enumerable.Range(0, 256).Select(i => (byte)i), TextCoverage.BuildLut(1f));
        Assert.True(TextCoverage.BuildLut(1.5f)[128] > 128);

        // Half coverage of pure red: alpha and red both become 0x80, while green and blue stay
        // zero.
        uint half = TextCoverage.Premultiplied(128, Color.FromArgb(255, 0, 0));
        Assert.Equal(0x80800000u, half);
        // Over opaque blue, the result keeps the 0x80 red and full alpha. Blue drops to 255 × (1 −
        // 128/255) = 127, which is 0x7F.
        Assert.Equal(0xFF80007Fu, TextCoverage.Over(half, 0xFF0000FFu));
        // Black text gets the full gamma given, and white text gets none (1).
        Assert.Equal(1.2f, TextCoverage.GammaFor(Color.Black, 1.2f), 3);
        Assert.Equal(1f, TextCoverage.GammaFor(Color.White, 1.2f), 3);
    }
}

public class TaskbarProbeTests
{
    [Fact]
    public void NoShellTaskbarHere_HostDecidesToFallBack()
    {
        // This machine has no Shell_TrayWnd (Mono has no user32 taskbar): the probe says so
        // instead of throwing.
        Assert.Null(TaskbarProbe.Read(0));

        // What the display host does with that: the health check asks to re-embed, and the retry
        // policy it uses (3 retries) refuses the fourth attempt, so the host falls back to the
        // floating bar.
        var verdict = TaskbarHealth.Evaluate(new HealthInput(false, false, false, false, false, Rectangle.Empty,
            Rectangle.Empty, Rectangle.Empty, PlacementResult.Fail("no taskbar"), 96, 96));
        Assert.Equal(HealthAction.Reembed, verdict.Action);
        // Failures 1.5 s apart all fall inside the window, so the limit alone decides: three are
        // allowed and the fourth is refused.
        var retry = new EmbedRetryPolicy(3);
        var now = DateTime.UtcNow;
        Assert.Equal(new[] { true, true, true, false },
            Enumerable.Range(0, 4).Select(i => retry.RegisterFailure(now.AddSeconds(1.5 * i))));
    }
}

/// <summary>The display host with the start's settings and Wi-Fi provider, as the tray creates it.</summary>
[Collection("data folder")]
public class TaskbarDisplayHostTests
{
    /// <summary>
    /// A throughput source driven by hand. Push builds a sample and raises SampleAvailable at once
    /// on the calling thread, and Recent returns only that latest sample.
    /// </summary>
    private sealed class Source : IThroughputSource
    {
        public event EventHandler<ThroughputSample>? SampleAvailable;
        public ThroughputSample? Latest { get; private set; }
        public IReadOnlyList<ThroughputSample> Recent(TimeSpan window) => Latest is { } s ? [s] : [];
        public void Push(double down, double up)
        {
            Latest = new ThroughputSample(DateTime.UtcNow, down, up, "eth0", "lan");
            SampleAvailable?.Invoke(this, Latest.Value);
        }
    }

    /// <summary>
    /// Fixed latencies of 23 ms to the internet and 2 ms to the gateway. The event keeps no
    /// handlers, so it never fires.
    /// </summary>
    private sealed class Latency : ILatencySource
    {
        public double? LatestInternetLatencyMs => 23;
        public double? LatestGatewayLatencyMs => 2;
        public event EventHandler? LatencyUpdated { add { } remove { } }
    }

    /// <summary>
    /// Pumps this thread's Windows Forms messages every 20 ms until done is true or ms milliseconds
    /// pass. Work the host posts to the UI context runs only inside this loop. It returns done's
    /// final value, so a timeout fails the assert.
    /// </summary>
    private static bool PumpUntil(Func<bool> done, int ms)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(20); }
        return done();
    }

    /// <summary>
    /// Sets up what the display host needs: invariant culture for fixed number text, a UI context
    /// bound to this thread, the start's host with the test's settings applied before the display
    /// host exists, and a fresh Source. Disposal runs in reverse order, so the display host goes
    /// before the service host and the control.
    /// </summary>
    private static void WithHost(Action<MonitorSettings> settings, Action<TaskbarDisplayHost, UserSettingsStore, Source> test)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // Posts through a control of this thread (Mono's WindowsFormsSynchronizationContext posts to the first UI thread of the run).
        using var ui = new Control();
        // Reading Handle creates the window handle, which BeginInvoke needs before it can post to
        // this thread.
        _ = ui.Handle;
        SynchronizationContext.SetSynchronizationContext(new ControlContext(ui));
        using var host = Program.BuildHost();
        var store = host.Services.GetRequiredService<UserSettingsStore>();
        store.Update(settings);
        var src = new Source();
        using var tb = new TaskbarDisplayHost(src, host.Services.GetRequiredService<IWifiInfoProvider>(),
            host.Services.GetRequiredService<IOptionsMonitor<MonitorSettings>>(), NullLogger.Instance, new Latency());
        test(tb, store, src);
    }

    [Fact]
    public void Embedded_FallsBackOnceToABarDockedAtTheBottomRight_AndOffRemovesIt() =>
        WithHost(s => s.TaskbarDisplayMode = "Embedded", (tb, store, _) =>
        {
            var reasons = new List<string>();
            tb.FellBack += (_, r) => reasons.Add(r);
            tb.Start();
            // No shell taskbar here: three retries 1.5 s apart, then the floating bar.
            Assert.True(PumpUntil(() => tb.ActiveMode == TaskbarDisplayKind.Floating, 10_000));
            // FellBack is raised exactly once, with the reason from the first failed check.
            Assert.Equal(["Shell_TrayWnd not found"], reasons);
            var wa = Screen.PrimaryScreen.WorkingArea;
            // The bar's bottom-right corner must match the primary screen's working area.
            Assert.Equal((wa.Right, wa.Bottom), (tb.SurfaceBounds!.Value.Right, tb.SurfaceBounds.Value.Bottom));

            // Turning the mode off in the settings file reaches the host through the options
            // monitor. The bounds then clear, and no FloatingTaskbarBar stays open.
            store.Update(s => s.TaskbarDisplayMode = "Off");
            Assert.True(PumpUntil(() => tb.ActiveMode == TaskbarDisplayKind.Off, 3000));
            Assert.Null(tb.SurfaceBounds);
            Assert.Empty(Application.OpenForms.OfType<FloatingTaskbarBar>());
        });

    [Fact]
    public void TheBarShowsTheSpeedsInTheChosenUnit_AndPingOnlyWhenOn() =>
        WithHost(s => { s.TaskbarDisplayMode = "Floating"; s.SpeedUnit = "Mbps"; s.ShowPingInTaskbar = false; }, (tb, store, src) =>
        {
            tb.Start();
            var bar = Application.OpenForms.OfType<FloatingTaskbarBar>().Single();
            // 2,000,000 B/s is 16.0 Mbps and 125,000 B/s is 1.00 Mbps. AccessibleName carries the
            // bar's text, and the last argument prints the actual name if the wait times out.
            src.Push(2_000_000, 125_000);
            Assert.True(PumpUntil(() => bar.AccessibleName == "↓ 16.0 Mbps ↑ 1.00 Mbps", 3000), bar.AccessibleName);

            store.Update(s => { s.SpeedUnit = "AutoBytes"; s.ShowPingInTaskbar = true; });
            // After switching to AutoBytes, the same sample reads 2.0 MB/s and 125 KB/s. The 23 ms
            // from Latency is added once ping display is on.
            Assert.True(PumpUntil(() => bar.AccessibleName == "↓ 2.0 MB/s ↑ 125 KB/s · 23 ms", 3000), bar.AccessibleName);
        });
}
