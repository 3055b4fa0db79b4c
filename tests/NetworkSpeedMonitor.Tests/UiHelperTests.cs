/*
 * Unit tests for small UI helpers, each called directly. English strings and the invariant culture
 * keep the expected text fixed. They cover grade grouping, the tray's live and summary lines,
 * empty-state rules, adapter labels and the autostart path check.
 */
using System.Globalization;
using NetworkSpeedMonitor.Services;
using NetworkSpeedMonitor.UI;
using NetworkSpeedMonitor.UI.Taskbar;

namespace NetworkSpeedMonitor.Tests;

/// <summary>The rules of the UI helpers: grades, header lines, empty states, adapter labels, autostart refusal.</summary>
public class UiHelperTests
{
    /// <summary>
    /// xunit creates a new instance for each test, so every test starts with these settings.
    /// </summary>
    public UiHelperTests()
    {
        S.SetLanguage("en");
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
    }

    /// <summary>
    /// Grades are trimmed and matched case-insensitively. A counts as good, B and C as warning, D
    /// and F as bad, and null or an unknown letter as no level.
    /// </summary>
    [Theory]
    [InlineData("A+", HealthLevel.Good)]
    [InlineData(" a ", HealthLevel.Good)]
    [InlineData("B", HealthLevel.Warn)]
    [InlineData("C", HealthLevel.Warn)]
    [InlineData("D", HealthLevel.Bad)]
    [InlineData("F", HealthLevel.Bad)]
    [InlineData(null, HealthLevel.None)]
    [InlineData("Z", HealthLevel.None)]
    public void GradeLevel_GroupsTheGrades(string? grade, HealthLevel level) => Assert.Equal(level, HealthLevels.GradeLevel(grade));

    [Fact]
    public void MostFrequentGrade_SkipsUnknowns_AndATieGoesToTheWorse()
    {
        // "B" and " b" count as the same grade, giving B two votes against A's one. Null, empty
        // and unknown entries do not vote.
        Assert.Equal("B", HealthLevels.MostFrequentGrade(["A", "B", " b", null, "", "x"]));
        // A and C tie at one vote each, and the worse grade, C, wins.
        Assert.Equal("C", HealthLevels.MostFrequentGrade(["A", "C"]));
        Assert.Null(HealthLevels.MostFrequentGrade([null, " "]));
    }

    [Fact]
    public void LiveLine_FormatsInTheTaskbarUnit_AndShowsWhatIsMissing()
    {
        // 1,250,000 B/s is 10.0 Mbps and 100,000 B/s is 800 Kbps. The latency of 14.6 rounds to 15
        // ms.
        Assert.Equal("↓ 10.0 Mbps · ↑ 800 Kbps · 15 ms", SnapAndHeaderLines.LiveLine(1_250_000, 100_000, "AutoBits", 14.6));
        // A missing rate shows as a dash, and a null latency drops the ms part.
        Assert.Equal("↓ – · ↑ 1.0 MB/s", SnapAndHeaderLines.LiveLine(null, 1_000_000, "AutoBytes", null));
        // With no rates at all the line is the waiting text, even when a latency is known.
        Assert.Equal(S.TbWaiting, SnapAndHeaderLines.LiveLine(null, null, "AutoBits", 20));
    }

    [Fact]
    public void SummaryLine_ShowsTheLastTest_WithItsDateWhenNotToday()
    {
        var today = DateTime.Today.AddHours(14).AddMinutes(5);
        // A test from today shows only its time. Rates keep one decimal, so 95.24 and 20.06 become
        // 95.2 and 20.1.
        Assert.Equal("Last test 14:05 · ↓ 95.2 ↑ 20.1 Mbps · Today 2/4",
            SnapAndHeaderLines.SummaryLine(today, 95.24, 20.06, 2, 4, S.TraySummaryLastTest, S.TraySummaryToday));
        // A test from another day shows day and month before the time.
        Assert.Equal("Last test 09.03 08:00 · ↓ 5.0 ↑ 1.0 Mbps · Today 0/4",
            SnapAndHeaderLines.SummaryLine(new DateTime(2024, 3, 9, 8, 0, 0), 5, 1, 0, 4, S.TraySummaryLastTest, S.TraySummaryToday));
        // With no last test, only the daily count remains.
        Assert.Equal("Today 0/4", SnapAndHeaderLines.SummaryLine(null, null, null, 0, 4, S.TraySummaryLastTest, S.TraySummaryToday));
    }

    [Fact]
    public void EmptyStates_ShowOnlyWhenThereIsNothing()
    {
        Assert.True(EmptyStates.ShowFirstTestCard(0));
        Assert.False(EmptyStates.ShowFirstTestCard(3));
        Assert.True(EmptyStates.ShowEmptyMessage(0));
        Assert.False(EmptyStates.ShowEmptyMessage(1));
    }

    [Fact]
    public void AdapterLabels_NameTheDefault_AndMarkEachAdapter()
    {
        var wifi = new AdapterInfo("w", "Wi-Fi", "Intel AX201", "Wi-Fi", true, false, true, "Home");
        var tap = new AdapterInfo("t", "", "TAP adapter", "Ethernet", false, true, false, null);
        var eth = new AdapterInfo("e", "Ethernet", "ethernet", "Ethernet", true, false, false, null);
        // CurrentDefault picks the Wi-Fi adapter from any position in the list and returns null
        // once that adapter is left out.
        Assert.Same(wifi, AdapterLabels.CurrentDefault([tap, wifi, eth]));
        Assert.Null(AdapterLabels.CurrentDefault([tap, eth]));
        Assert.Equal("Automatic (recommended) — now: Wi-Fi (Home)", AdapterLabels.BuildAuto(wifi));
        Assert.Equal("Automatic (recommended)", AdapterLabels.BuildAuto(null));
        // A label is the name with the network in brackets, then the description and any markers.
        // The tap adapter has no name, so a generic one is used. Eth's description differs from
        // its name only in case, so its label is just the name.
        Assert.Equal("Wi-Fi (Home) — Intel AX201 · ★ default", AdapterLabels.Build(wifi));
        Assert.Equal("Network adapter — TAP adapter · virtual · not connected", AdapterLabels.Build(tap));
        Assert.Equal("Ethernet", AdapterLabels.Build(eth));
    }

    /// <summary>
    /// Paths containing a bin or obj folder count as build folders, with either slash and in any
    /// case. A folder named binaries, or a file called bin.exe, does not count.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Users\me\src\bin\Debug\net48\NetworkSpeedMonitor.exe", true)]
    [InlineData("/home/me/src/obj/Debug/NetworkSpeedMonitor.exe", true)]
    [InlineData(@"D:\BIN\NetworkSpeedMonitor.exe", true)]
    [InlineData(@"C:\Program Files\Network Speed Monitor\NetworkSpeedMonitor.exe", false)]
    [InlineData("/opt/binaries/bin.exe", false)]
    public void StartupHelper_RefusesBuildFolders(string exePath, bool refused) => Assert.Equal(refused, StartupHelper.IsBuildFolder(exePath));
}
