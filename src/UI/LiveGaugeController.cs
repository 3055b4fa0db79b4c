using System;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;
using Microsoft.Extensions.Options;
using WinControl = System.Windows.Forms.Control;

namespace NetworkSpeedMonitor.UI;

public sealed class LiveGaugeController : IDisposable
{
    private readonly SpeedTestSchedulerService _scheduler;
    private readonly IOptionsMonitor<MonitorSettings> _options;
    private readonly WinControl _marshal;          // marshalling only; never rendered
    private LiveTestForm? _form;
    private bool _disposed;

    public LiveGaugeController(SpeedTestSchedulerService scheduler,
        IOptionsMonitor<MonitorSettings> options)
    {
        _scheduler = scheduler;
        _options = options;
        _marshal = new WinControl();
        _ = _marshal.Handle; // force creation so BeginInvoke is valid off-thread
        _scheduler.TestStarted += OnTestStarted;
        _scheduler.TestProgress += OnTestProgress;
        _scheduler.TestFinished += OnTestFinished;
    }

    private void Post(Action a)
    {
        if (_disposed || !_marshal.IsHandleCreated) return;
        // Re-checks _disposed when the queued action runs, since Dispose may come after posting.
        try { _marshal.BeginInvoke(new Action(() => { if (!_disposed) a(); })); }
        catch (InvalidOperationException) { /* disposing */ }
    }

    private void OnTestStarted(bool manual)
    {
        var cur = _options.CurrentValue;
        // Settings are read per test, so changes apply from the next start. Without a gauge for
        // this test, an earlier gauge still open is detached so it keeps its own result.
        if (!(manual ? cur.ShowLiveGaugeOnManual : cur.ShowLiveGaugeOnScheduled)) { Post(() => _form = null); return; }
        Post(() =>
        {
            CloseForm();
            var f = new LiveTestForm();
            // The identity check keeps a replaced form's late close from clearing the newer form;
            // the form is disposed either way.
            f.FormClosed += (_, _) => { if (ReferenceEquals(_form, f)) _form = null; f.Dispose(); };
            _form = f;   // assign before Show so a fast completion can't orphan/leak it
            f.Show();
        });
    }

    private void OnTestProgress(object? sender, SpeedTestProgress p) => Post(() => _form?.OnProgress(p));
    private void OnTestFinished(SpeedTestResult r) => Post(() => _form?.Complete(r));

    private void CloseForm()
    {
        var f = _form;
        // Cleared before Close so later progress or results find no form.
        _form = null;
        if (f != null && !f.IsDisposed) f.Close();
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Unhooked first so teardown queues no new work.
        _scheduler.TestStarted -= OnTestStarted;
        _scheduler.TestProgress -= OnTestProgress;
        _scheduler.TestFinished -= OnTestFinished;
        CloseForm();
        _disposed = true;
        _marshal.Dispose();
    }
}
