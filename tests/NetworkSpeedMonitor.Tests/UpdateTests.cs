using System.Net.Security;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using NetworkSpeedMonitor.Services;
using NetworkSpeedMonitor.UI;

namespace NetworkSpeedMonitor.Tests;

/// <summary>
/// The update check through UpdateChecker against the stand-in server (stubs/SpeedServer), which serves
/// fenneria.com from its www folder; the program is taken to be version 2.5.1.
/// </summary>
[Collection("data folder")]
public class UpdateCheckerTests
{
    private static readonly Version Current = new(2, 5, 1);
    /// <summary>
    /// The server's state folder comes from SPEEDSERVER_STATE when it is set and non-empty, and
    /// from a fixed folder under /tmp otherwise. The manifests go in its www subfolder.
    /// </summary>
    private static readonly string Www = Path.Combine(
        Environment.GetEnvironmentVariable("SPEEDSERVER_STATE") is { Length: > 0 } s ? s : "/tmp/speedserver", "www");
    private static readonly string StatePath = Path.Combine(UserSettingsStore.FolderPath, UpdateChecker.StateFileName);

    /// <summary>
    /// Deleting the shared state file removes snoozes, skips and the last check time left by
    /// earlier tests.
    /// </summary>
    public UpdateCheckerTests() => File.Delete(StatePath);   // every test starts as a new user

    /// <summary>Publishes <paramref name="body"/> as updates/{name}.json and returns a checker pointed at it.</summary>
    private static UpdateChecker Publish(string name, string body)
    {
        Directory.CreateDirectory(Path.Combine(Www, "updates"));
        File.WriteAllText(Path.Combine(Www, "updates", name + ".json"), body);
        return At(name);
    }

    /// <summary>
    /// A new checker for a name already published stands for the program after a restart: it shares
    /// only the state file with earlier checkers.
    /// </summary>
    private static UpdateChecker At(string name) => new(new Uri($"https://fenneria.com/updates/{name}.json"), Current);

    /// <summary>
    /// The $$ raw string leaves single braces as JSON and fills in values with {{...}}. Both
    /// languages get the same link, and a null min becomes an empty minSupported string.
    /// </summary>
    private static string Manifest(string latest, string url = "https://fenneria.com/download", string? min = null) =>
        $$"""{"latest":"{{latest}}","minSupported":"{{min}}","downloadUrlTr":"{{url}}","downloadUrlEn":"{{url}}","notesTr":"Notlar","notesEn":"Notes"}""";

    [Fact]
    public void TheStart_RegistersOneChecker()
    {
        using var host = Program.BuildHost();
        // Getting the same instance twice shows the checker is registered as a singleton.
        Assert.Same(host.Services.GetRequiredService<UpdateChecker>(), host.Services.GetRequiredService<UpdateChecker>());
    }

    [Fact]
    public async Task NewerVersion_IsAvailableAndPending()
    {
        // minSupported 2.6.0 is above the current 2.5.1, so this update is mandatory.
        var checker = Publish("newer", Manifest("2.6.0", min: "2.6.0"));
        var raised = 0;
        checker.PendingChanged += () => raised++;

        var (status, info) = await checker.CheckNowAsync();

        Assert.Equal(UpdateCheckStatus.UpdateAvailable, status);
        Assert.Equal(("2.6.0", true, "Notes", "https://fenneria.com/download"), (info!.VersionText, info.IsMandatory, info.Notes(false), info.Url(false)));
        Assert.Same(info, checker.Available);
        Assert.Same(info, checker.Pending);
        Assert.Equal(1, raised);
        Assert.NotNull(checker.LastCheckUtc);
        // The check has just run, so the startup minimum interval has not passed and nothing is
        // returned.
        Assert.Null(await checker.CheckIfDueAsync(true, UpdateLogic.StartupMinInterval));   // just checked
        // A fresh checker with a zero interval fetches again and finds the update.
        Assert.NotNull(await At("newer").CheckIfDueAsync(true, TimeSpan.Zero));
        // With false as the first argument, nothing is returned even though the check is due.
        Assert.Null(await At("newer").CheckIfDueAsync(false, TimeSpan.Zero));
    }

    [Theory]
    [InlineData("2.5.1")]
    [InlineData("v2.5")]
    public async Task SameOrOlderVersion_IsUpToDate(string latest)
    {
        var checker = Publish("older", Manifest(latest));
        // Both 2.5.1 and v2.5 (read as 2.5.0) are not newer than 2.5.1.
        Assert.Equal((UpdateCheckStatus.UpToDate, null), await checker.CheckNowAsync());
        Assert.Null(checker.Pending);
        Assert.NotNull(checker.LastCheckUtc);
    }

    [Fact]
    public async Task DownloadLinkOnAnotherHost_FallsBackToTheBlogPage()
    {
        var (status, info) = await Publish("elsewhere", Manifest("2.6.0", "https://example.net/setup.exe")).CheckNowAsync();
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, status);
        // The download link is on a host outside the allow list, so each language gets its blog
        // page instead.
        Assert.Equal((UpdateLogic.BlogUrlTr, UpdateLogic.BlogUrlEn), (info!.Url(true), info.Url(false)));
    }

    [Fact]
    public async Task OverTheCap_Missing_NotAnswering_OrInvalid_Fail()
    {
        // Replaces the notes with MaxBodyBytes characters of x, which pushes the whole body over
        // the size cap.
        var big = Manifest("2.6.0").Replace("\"Notes\"", "\"" + new string('x', UpdateLogic.MaxBodyBytes) + "\"");
        var checkers = new[]
        {
            Publish("big", big), At("missing"), Publish("invalid", "{\"latest\":\"soon\"}"),
            new UpdateChecker(new Uri("https://fenneria.com:9/updates/newer.json"), Current),   // nothing listens
        };
        // Each failure leaves LastCheckUtc null, so a failed check is not recorded as a completed
        // one.
        foreach (var checker in checkers)
        {
            Assert.Equal((UpdateCheckStatus.Failed, null), await checker.CheckNowAsync());
            Assert.Null(checker.LastCheckUtc);
        }
        // A body with 15 KiB of notes stays under the cap and is accepted.
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, (await Publish("small", Manifest("2.6.0").Replace("Notes", new string('x', 15 * 1024))).CheckNowAsync()).Item1);
    }

    [Fact]
    public async Task NotNow_HidesItAlsoAfterARestart_UntilANewerVersion()
    {
        var checker = Publish("snooze", Manifest("2.6.0"));
        var (_, info) = await checker.CheckNowAsync();
        // Snooze hides this version now and writes it to the state file.
        checker.Snooze(info!);
        Assert.Null(checker.Pending);

        var restarted = At("snooze");
        // After a restart the version is still found, but it is not pending and CheckIfDueAsync
        // returns nothing for it. The newer 2.6.1 below ends the snooze.
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, (await restarted.CheckNowAsync()).Item1);
        Assert.Null(restarted.Pending);
        Assert.Null(await restarted.CheckIfDueAsync(true, TimeSpan.Zero));
        Assert.NotNull(await Publish("snooze", Manifest("2.6.1")).CheckIfDueAsync(true, TimeSpan.Zero));
    }

    [Fact]
    public async Task SkipVersion_HidesItForGood_ButNotAMandatoryOne()
    {
        var checker = Publish("skip", Manifest("2.6.0"));
        var (_, info) = await checker.CheckNowAsync();
        // Skip records the version as ignored, so it stays hidden after a restart too.
        checker.Skip(info!);
        Assert.Null(checker.Pending);

        var restarted = At("skip");
        await restarted.CheckNowAsync();
        Assert.Null(restarted.Pending);
        // Republished with minSupported 2.6.0, the same version becomes mandatory and is shown
        // despite the skip.
        Assert.NotNull(await Publish("skip", Manifest("2.6.0", min: "2.6.0")).CheckIfDueAsync(true, TimeSpan.Zero));
    }

    // ---- UpdateDialog and About (forms: run under xvfb-run) ----

    [Fact]
    public void About_CheckForUpdates_OpensTheDialog_WhoseNotNowSnoozes_AndShowsFailures()
    {
        var checker = Publish("about", Manifest("2.6.0"));
        using var about = new AboutForm(checker);
        // Runs the About form's check, and when the dialog appears the handler presses Later.
        OnUi(about.RunCheckForTestAsync, dialog => Press(dialog, S.UpdLater));
        using var failing = new AboutForm(At("missing"));
        OnUi(failing.RunCheckForTestAsync, _ => { });
        // Gathers the texts of every control in both forms, children included, so the new-version
        // and failure messages can be looked for.
        var seen = All(about).Concat(All(failing)).Select(c => c.Text).ToList();

        Assert.Null(checker.Pending);
        var state = SavedState();
        Assert.Equal(("2.6.0", null), (state.SnoozedVersion, state.LastIgnoredVersion));
        // The snooze lasts a day: its end lies between 23.9 and 24 hours from now.
        Assert.InRange(state.SnoozeUntilUtc!.Value - DateTime.UtcNow, TimeSpan.FromHours(23.9), TimeSpan.FromHours(24));
        Assert.Contains(S.AboutNewVersionShort("2.6.0"), seen);
        Assert.Contains(S.AboutCheckFailed, seen);
    }

    [Fact]
    public async Task Dialog_SkipRecordsTheVersion_AndAMandatoryOneOffersOnlyDownload()
    {
        var checker = Publish("dialog", Manifest("2.6.0"));
        var (_, info) = await checker.CheckNowAsync();
        OnUi(() => { UpdateDialog.ShowAndApply(null, checker, info!); return Task.CompletedTask; }, d => Press(d, S.UpdSkip));
        Assert.Null(checker.Pending);
        // Pressing Skip in the dialog records 2.6.0 as ignored and leaves no snooze.
        Assert.Equal(("2.6.0", null), (SavedState().LastIgnoredVersion, SavedState().SnoozedVersion));

        var (_, mandatory) = await Publish("dialog", Manifest("2.7.0", min: "2.6.0")).CheckNowAsync();
        var shown = new List<string>();
        // For the mandatory 2.7.0, only visible controls are collected before the dialog is
        // closed, and Later and Skip must not be among them.
        OnUi(() => { UpdateDialog.ShowAndApply(null, checker, mandatory!); return Task.CompletedTask; },
            d => { shown.AddRange(All(d).Where(c => c.Visible).Select(c => c.Text)); d.Close(); });
        Assert.Contains(S.UpdMandatory, shown);
        Assert.Contains(S.UpdDownload, shown);
        Assert.DoesNotContain(S.UpdLater, shown);
        Assert.DoesNotContain(S.UpdSkip, shown);
    }

    /// <summary>
    /// Reads back, as UpdateState, the state file the checker wrote.
    /// </summary>
    private static UpdateState SavedState() => JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(StatePath))!;

    /// <summary>
    /// Every control below c in depth-first order, each parent listed before its children.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    /// <summary>
    /// Clicks the single button with that text. Single fails if the text is missing or appears more
    /// than once.
    /// </summary>
    private static void Press(UpdateDialog d, string text) => All(d).OfType<Button>().Single(b => b.Text == text).PerformClick();

    /// <summary>
    /// Runs <paramref name="body"/> on this thread, pumping its messages; an UpdateDialog it opens goes to <paramref name="onDialog"/>.
    /// Awaits post through a control of this thread: Mono's WindowsFormsSynchronizationContext posts to the first thread that made one.
    /// </summary>
    private static void OnUi(Func<Task> body, Action<UpdateDialog> onDialog)
    {
        // The caller's context is restored in finally, so later code does not post to this control
        // after it is disposed.
        var outer = SynchronizationContext.Current;
        using var ui = new Control();
        _ = ui.Handle;
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        // Every 100 ms, the first visible UpdateDialog is handed to onDialog. A handler that
        // leaves the dialog open is called again on the next tick.
        timer.Tick += (_, _) => { if (Application.OpenForms.OfType<UpdateDialog>().FirstOrDefault(f => f.Visible) is { } d) onDialog(d); };
        timer.Start();
        try
        {
            SynchronizationContext.SetSynchronizationContext(new ControlContext(ui));
            var task = body();
            // Pumps messages for at most 30 s. This also runs the timer and the continuations
            // posted to the control.
            for (var end = DateTime.UtcNow.AddSeconds(30); !task.IsCompleted && DateTime.UtcNow < end; Thread.Sleep(10)) Application.DoEvents();
            Assert.True(task.IsCompleted, "UI work did not finish");
            // Rethrows any failure from body on this thread.
            task.GetAwaiter().GetResult();
        }
        finally { SynchronizationContext.SetSynchronizationContext(outer); }
    }
}

/// <summary>
/// Rules checked without a network: version parsing and order, host allow lists, snooze and check
/// timing, and when an update may be mandatory.
/// </summary>
public class UpdateLogicTests
{
    /// <summary>
    /// Builds a manifest from version strings, with empty texts and links.
    /// </summary>
    private static UpdateManifest M(string latest, string? min = null) =>
        new(UpdateLogic.ParseVersion(latest)!, UpdateLogic.ParseVersion(min), "", "", "", "");

    [Fact]
    public void VersionOrder()
    {
        // A leading v is dropped and a missing patch part becomes 0. A pre-release or build suffix
        // is cut off, and a leading minus is not a version.
        Assert.Equal(new Version(1, 6, 0), UpdateLogic.ParseVersion("v1.6"));
        Assert.Equal(new Version(1, 2, 3), UpdateLogic.ParseVersion("1.2.3-preview+abc"));
        Assert.Null(UpdateLogic.ParseVersion("-1.2"));
        // Parts compare as numbers, so 1.10 is above 1.9.9.
        Assert.True(UpdateLogic.ParseVersion("1.10")! > UpdateLogic.ParseVersion("1.9.9"));
        Assert.Null(UpdateLogic.Evaluate(M("1.6.0.7"), new Version(1, 6, 0)));
        Assert.NotNull(UpdateLogic.Evaluate(M("1.6.1"), new Version(1, 6, 0)));
    }

    [Theory]
    [InlineData("https://fenneria.com/x", true, true)]
    [InlineData("http://blog.fenneria.com/x", true, true)]
    [InlineData("https://downloads.fenneria.com/x", false, true)]
    [InlineData("https://evilfenneria.com/x", false, false)]
    [InlineData("https://user@fenneria.com/x", false, false)]
    [InlineData("ftp://fenneria.com/x", false, false)]
    public void HostAllowList(string url, bool manifest, bool download)
    {
        // Manifests may come only from the main host or its blog subdomain, while downloads may
        // also come from the downloads subdomain. A lookalike name, a user part in the URL or a
        // non-HTTP scheme fails both checks, and SafeUrl then returns the English blog page.
        Assert.Equal(manifest, UpdateLogic.IsAllowedManifestHost(new Uri(url)));
        Assert.Equal(download, UpdateLogic.IsAllowedDownloadUrl(url));
        Assert.Equal(download ? url : UpdateLogic.BlogUrlEn, UpdateLogic.SafeUrl(url, false));
    }

    [Fact]
    public void SnoozeExpires_AndCheckIsDue()
    {
        var now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        var info = UpdateLogic.Evaluate(M("2.0.0"), new Version(1, 0, 0))!;
        var st = new UpdateState { SnoozedVersion = "2.0.0", SnoozeUntilUtc = now + UpdateLogic.SnoozeDuration };
        // The snooze ends 24 h after now. At 23 h the version stays quiet and at 24 h it shows,
        // while a newer 2.0.1 shows at once.
        Assert.False(UpdateLogic.ShouldNotify(info, st, now.AddHours(23)));
        Assert.True(UpdateLogic.ShouldNotify(info, st, now.AddHours(24)));
        Assert.True(UpdateLogic.ShouldNotify(UpdateLogic.Evaluate(M("2.0.1"), new Version(1, 0, 0))!, st, now));

        st.LastCheckUtc = now;
        // With CheckInterval, a check is not yet due 5 h after the last one but is due at 6 h. A
        // now earlier than the last check also counts as due.
        Assert.False(UpdateLogic.IsCheckDue(st, now.AddHours(5), UpdateLogic.CheckInterval));
        Assert.True(UpdateLogic.IsCheckDue(st, now.AddHours(6), UpdateLogic.CheckInterval));
        Assert.True(UpdateLogic.IsCheckDue(st, now.AddHours(-1), UpdateLogic.CheckInterval));   // clock went back
    }

    [Fact]
    public void Mandatory_OnlyOverASecureTransport()
    {
        var m = M("2.0.0", min: "1.5.0");
        // The current 1.4.0 is below minSupported 1.5.0, so the update is mandatory. At 1.5.0
        // itself it is not.
        Assert.True(UpdateLogic.Evaluate(m, new Version(1, 4, 0))!.IsMandatory);
        Assert.False(UpdateLogic.Evaluate(m, new Version(1, 5, 0))!.IsMandatory);
        // Without a secure transport the same update is not mandatory, so a version the user
        // ignored stays hidden.
        var insecure = UpdateLogic.Evaluate(m, new Version(1, 4, 0), secureTransport: false)!;
        Assert.False(insecure.IsMandatory);
        Assert.False(UpdateLogic.ShouldNotify(insecure, new UpdateState { LastIgnoredVersion = "2.0.0" }, DateTime.UtcNow));
        // Only a name mismatch on its own qualifies. Combined with chain errors, it does not.
        Assert.True(UpdateLogic.IsNameMismatchOnly(SslPolicyErrors.RemoteCertificateNameMismatch));
        Assert.False(UpdateLogic.IsNameMismatchOnly(SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateChainErrors));
    }
}

/// <summary>
/// Posts callbacks to the control's thread with BeginInvoke, so awaits in the tests resume on the
/// thread that pumps messages. Only Post is overridden.
/// </summary>
internal sealed class ControlContext(Control ui) : SynchronizationContext
{
    public override void Post(SendOrPostCallback d, object? state) => ui.BeginInvoke(d, state);
}
