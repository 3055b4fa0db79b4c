/*
 * Runs the external speed test CLI as a child process and turns its output into a SpeedTestResult.
 * CheckAsync and RunAsync apply the same gates in the same order: consent, then CLI presence, then
 * the signature check when RequireSignedCli is on. RunAsync then passes the fixed argument string
 * to ExecuteCliAsync, which starts the process under a three-minute timeout linked to the caller's
 * token. ReadStdoutAsync streams stdout line by line to the progress reporter and also collects
 * the text for SpeedTestJsonParser. RunAsync catches every exception and uses Fail to turn it,
 * like each failed gate, into an error kind and message on the returned result.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.UI;

namespace NetworkSpeedMonitor.Services.Backends;

/// <summary>
/// Ookla Speedtest CLI (<c>speedtest.exe</c>) backend. CLI,
/// <c>--format=jsonl --progress=yes --accept-license --accept-gdpr</c> ile
/// çalıştırılır; stdout JSONL akışı ayrıştırılır
/// (<see cref="SpeedTestJsonParser"/>), ilerleme satırları canlı göstergeye
/// bildirilir (<see cref="SpeedTestProgressParser"/>).
/// </summary>
public sealed partial class OoklaBackend : ISpeedTestBackend
{
    public const string BackendName = "Ookla";

    public string Name => BackendName;

    public event EventHandler? UnsignedCliWarning;

    private readonly ILogger<OoklaBackend> _logger;
    private readonly IOptionsMonitor<MonitorSettings> _options;
    private readonly CliLocator _locator;
    /// <summary>
    /// A static 0/1 flag, so the warning event fires once per process across all instances and
    /// concurrent runs.
    /// </summary>
    private static int _unsignedWarned;

    public OoklaBackend(
        ILogger<OoklaBackend> logger,
        IOptionsMonitor<MonitorSettings> options,
        CliLocator locator)
    {
        _logger = logger;
        _options = options;
        _locator = locator;
    }

    /// <summary>
    /// Runs the gates through Task.Run, and the first check that fails decides the returned
    /// availability.
    /// </summary>
    public Task<BackendAvailability> CheckAsync(CancellationToken ct)
    {
        return Task.Run(() =>
        {
            var settings = _options.CurrentValue;
            if (!settings.LicenseAccepted || !settings.OoklaLicenseAccepted)
            {
                return BackendAvailability.ConsentMissing(S.RunConsentMissing);
            }
            if (_locator.Resolve() == null)
            {
                return BackendAvailability.NotInstalled(S.RunCliNotFound);
            }
            // The signature only matters when RequireSignedCli is on; with it off, an untrusted
            // CLI is reported as available.
            if (settings.RequireSignedCli && !_locator.Check().Trusted)
            {
                return BackendAvailability.Untrusted(S.RunCliUntrusted);
            }
            return BackendAvailability.Ok;
        }, ct);
    }

    /// <summary>
    /// CLI stdout akışı sınırı: bir çıktı satırı 64 KiB'ı, toplam biriktirilen
    /// metin 8 MiB'ı ve satır sayısı 20 000'i geçemez; sınırı aşan satırlar
    /// yok sayılır.
    /// </summary>
    private const int MaxLineChars = 64 * 1024;
    private const int MaxLines = 20_000;
    private const int MaxTotalChars = 8 * 1024 * 1024;

    public async Task<SpeedTestResult> RunAsync(CancellationToken ct, bool isManual,
        IProgress<SpeedTestProgress?>? progress)
    {
        var result = new SpeedTestResult
        {
            Timestamp = DateTime.UtcNow,
            IsManual = isManual,
            Backend = BackendName,
        };

        try
        {
            var settings = _options.CurrentValue;
            // Both consents are required, and missing either one fails the run before any CLI
            // lookup.
            if (!settings.LicenseAccepted || !settings.OoklaLicenseAccepted)
            {
                Fail(result, SpeedTestErrorKind.ConsentMissing, S.RunConsentMissing);
                return result;
            }

            var discoveredCli = _locator.Resolve();
            if (discoveredCli == null)
            {
                Fail(result, SpeedTestErrorKind.CliNotFound, S.RunCliNotFound);
                return result;
            }

            // The prepared handle supplies both the path that is executed and the check that is
            // verified; it is disposed when RunAsync returns, after the CLI has finished.
            using var cli = _locator.PrepareForRun(discoveredCli);

            if (settings.RequireSignedCli && !cli.Check.Trusted)
            {
                Fail(result, SpeedTestErrorKind.CliUntrusted, S.RunCliUntrusted);
                _logger.LogWarning(
                    "speedtest.exe imzası doğrulanamadı: {Path}", cli.Path);
                return result;
            }

            if (!settings.RequireSignedCli)
            {
                // RequireSignedCli kapalıyken imza denetimi atlanır; uyarı olayı
                // süreç başına yalnız bir kez tetiklenir.
                _logger.LogWarning(
                    "RequireSignedCli kapalı: speedtest.exe imza denetimi olmadan çalıştırılıyor.");
                // Exchange returns the previous value, so only the first caller that swaps 0 to 1
                // raises the event; the log warning above is still written on every run.
                if (Interlocked.Exchange(ref _unsignedWarned, 1) == 0)
                {
                    UnsignedCliWarning?.Invoke(this, EventArgs.Empty);
                }
            }

            _logger.LogInformation("Hız testi başlatılıyor…");
            var args = BuildArguments();
            // This may throw TimeoutException, OperationCanceledException or CliFailedException,
            // and the catch blocks below map each of them to an error kind.
            var stdout = await ExecuteCliAsync(cli.Path, args, progress, ct);

            // Output that cannot be parsed is reported as a parse error, as in the catch below.
            if (!SpeedTestJsonParser.Apply(stdout, result))
            {
                Fail(result, SpeedTestErrorKind.ParseError, S.RunParseError);
                _logger.LogWarning("CLI çıktısı ayrıştırılamadı");
                return result;
            }
            // Success is set only after parsing succeeds, and ErrorKind is reset explicitly.
            result.IsSuccess = true;
            result.ErrorKind = SpeedTestErrorKind.None;
            _logger.LogInformation("Test tamamlandı → ↓{DL:F1} Mbps | ↑{UL:F1} Mbps | {Ping:F0} ms",
                result.DownloadMbps, result.UploadMbps, result.PingMs);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 2 || ex.NativeErrorCode == 3)
        {
            // Native errors 2 and 3 are the Win32 file-not-found and path-not-found codes, which
            // Process.Start raises when it cannot locate the executable.
            Fail(result, SpeedTestErrorKind.CliNotFound, S.RunCliNotFound);
            _logger.LogWarning(ex, "Speedtest CLI başlatılamadı (dosya yok)");
        }
        catch (FileNotFoundException ex)
        {
            Fail(result, SpeedTestErrorKind.CliNotFound, "Speedtest CLI bulunamadı.");
            _logger.LogWarning(ex, "Speedtest CLI başlatılamadı (dosya yok)");
        }
        catch (TimeoutException)
        {
            Fail(result, SpeedTestErrorKind.Timeout, S.RunTimeout);
            _logger.LogWarning("Hız testi zaman aşımına uğradı");
        }
        catch (OperationCanceledException)
        {
            // Only caller cancellation reaches this block, because ExecuteCliAsync has already
            // turned a timeout into a TimeoutException, which the block above catches.
            Fail(result, SpeedTestErrorKind.Cancelled, S.RunCancelled);
        }
        catch (CliFailedException ex)
        {
            Fail(result, SpeedTestErrorKind.CliFailed, S.RunCliFailed(ex.ExitCode));
            // stderr'in tamamı değil yalnız ilk satırı, en fazla 300 karakter.
            var firstLine = ex.StdErr.Trim().Split('\n', 2)[0].Trim();
            // For stderr "  Error: no servers\nretrying", the logged text is "Error: no servers",
            // cut to 300 characters.
            _logger.LogWarning(
                "CLI çıkış kodu {Code}, stderr (ilk satır): {Err}",
                ex.ExitCode, Truncate(firstLine, 300));
        }
        catch (Exception ex) when (ex is JsonException or
                                       InvalidDataException or
                                       InvalidOperationException or
                                       KeyNotFoundException or
                                       FormatException)
        {
            // These exception types count as malformed CLI output and give the same ParseError as
            // a false return from the parser.
            Fail(result, SpeedTestErrorKind.ParseError, S.RunParseError);
            _logger.LogWarning(ex, "CLI çıktısı ayrıştırılamadı");
        }
        catch (Exception ex)
        {
            Fail(result, SpeedTestErrorKind.Unknown, S.RunUnknown);
            _logger.LogWarning(ex, "Hız testi başarısız");
        }

        return result;
    }

    /// <summary>
    /// Fail marks the result as failed and caps the message at 200 characters; it leaves alone any
    /// fields the parser has already written.
    /// </summary>
    private static void Fail(SpeedTestResult result, SpeedTestErrorKind kind, string message)
    {
        result.IsSuccess = false;
        result.ErrorKind = kind;
        result.ErrorMessage = Truncate(message, 200);
    }

    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>
    /// CLI stdout akışını EOF'a kadar okur: her tamamlanan satır ilerleme
    /// ayrıştırıcısından geçirilip <paramref name="progress"/>'e bildirilir;
    /// bütün satırlar ayrıca tek metin olarak toplanıp döndürülür.
    /// </summary>
    private async Task<string> ReadStdoutAsync(
        StreamReader reader,
        IProgress<SpeedTestProgress?>? progress,
        CancellationToken ct)
    {
        // all collects accepted lines, each followed by '\n'; line holds the current partial line
        // across reads, because a 4096-character chunk can end in the middle of a line.
        var all = new StringBuilder();
        var line = new StringBuilder();
        var buf = new char[4096];
        int lines = 0;
        // Set when the current line goes past MaxLineChars; that whole line is then dropped at its
        // newline, not passed on truncated.
        bool overflow = false;

        // Sunucu/ISP adı her satırda gelmez; son bilinen değer sonraki
        // ilerleme bildirimlerinde korunur.
        string? server = null;
        string? isp = null;

        // This is a local function, so the flush after EOF can reuse it by feeding a synthetic
        // newline.
        void ProcessChar(char c)
        {
            if (c != '\n')
            {
                if (line.Length < MaxLineChars) line.Append(c);
                else overflow = true; // Satır sınırı aşıldı.
                return;
            }
            // Blank lines return here without counting toward MaxLines.
            if (line.Length == 0 && !overflow) return;
            var raw = line.ToString();
            line.Clear();
            var lineOverflowed = overflow;
            overflow = false;
            // The counter increments before the checks, so overflowed lines also count; after 20
            // 000 lines, later lines are neither collected nor reported.
            if (++lines > MaxLines || lineOverflowed) return; // Sınırı aşan satır yok sayılır.
            // The total cap only stops collection, and the line is still classified for progress;
            // with 8 388 000 characters collected, a 700-character line is skipped, since 8 388
            // 700 ≥ 8 388 608.
            if (all.Length + raw.Length < MaxTotalChars) all.Append(raw).Append('\n');
            SpeedTestProgressParser.Classify(raw, out var parsed);
            if (parsed is null) return;
            // Server and ISP fall back to the last known values, so once any line has supplied
            // them, every later report carries them.
            server = parsed.ServerName ?? server;
            isp = parsed.Isp ?? isp;
            RaiseProgress(progress, parsed with { ServerName = server, Isp = isp });
        }

        int read;
        // WaitAsync lets the token interrupt the wait even though ReadAsync itself is given no
        // token.
        while ((read = await reader.ReadAsync(buf, 0, buf.Length).WaitAsync(ct)) > 0)
        {
            for (int index = 0; index < read; index++)
            {
                var c = buf[index];
                // Every '\r' is dropped, not only those before '\n', so CRLF and LF output split
                // into the same lines.
                if (c == '\r')
                {
                    continue; // Windows satır sonu.
                }
                ProcessChar(c);
            }
        }
        // Flushes a last line that had no trailing newline; if nothing is pending, ProcessChar
        // returns at once.
        ProcessChar('\n');
        return all.ToString();
    }

    private void RaiseProgress(IProgress<SpeedTestProgress?>? progress, SpeedTestProgress p)
    {
        // Exceptions from a subscriber are logged at debug level and swallowed, so a failing
        // handler cannot abort the read loop.
        try { progress?.Report(p); }
        catch (Exception ex) { _logger.LogDebug(ex, "Progress abonesi hata verdi"); }
    }

    /// <summary>
    /// CLI komut satırı: JSONL çıktı, ilerleme satırları ve lisans/GDPR kabul
    /// bayrakları.
    /// </summary>
    private string BuildArguments()
    {
        // JSONL puts one JSON object on each line, which matches the line-based reader; the accept
        // flags are passed only after RunAsync has checked both consents.
        return "--format=jsonl --progress=yes --accept-license --accept-gdpr";
    }

    private async Task<string> ExecuteCliAsync(
        string cliPath,
        string arguments,
        IProgress<SpeedTestProgress?>? progress,
        CancellationToken ct)
    {
        // Both streams are redirected, which requires UseShellExecute to be off.
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = cliPath,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            },
        };

        // The linked source cancels on the caller's token or after three minutes, and it governs
        // the stdout read, the stderr read and the exit wait.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromMinutes(3));

        process.Start();
        try
        {
            // Both streams are drained at the same time as the exit wait, so a full pipe buffer
            // cannot stall the child.
            var stdoutTask = ReadStdoutAsync(process.StandardOutput, progress, timeoutCts.Token);
            var stderrTask = process.StandardError.ReadToEndAsync(timeoutCts.Token);
            await process.WaitForExitAsync(timeoutCts.Token);

            var stdout = await stdoutTask;
            var stderr = await stderrTask;

            // A non-zero exit code fails the run even when stdout parsed, and stderr is carried in
            // the exception.
            if (process.ExitCode != 0)
            {
                throw new CliFailedException(process.ExitCode, stderr);
            }

            return stdout;
        }
        catch (OperationCanceledException)
        {
            // The whole process tree is killed on timeout or cancellation; if the kill fails it is
            // logged, and the cancellation still propagates.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (Exception ex) { _logger.LogWarning(ex, "CLI süreci sonlandırılamadı"); }

            // Only the linked source is cancelled when the three-minute limit fires, so a run
            // stopped at 3:00 with ct untouched becomes a TimeoutException.
            if (!ct.IsCancellationRequested && timeoutCts.IsCancellationRequested)
            {
                throw new TimeoutException();
            }
            throw;
        }
    }

    private sealed partial class CliFailedException : Exception
    {
        public CliFailedException(int exitCode, string stdErr) : base($"Speedtest CLI exit code {exitCode}")
        {
            ExitCode = exitCode;
            StdErr = stdErr;
        }

        public int ExitCode { get; }
        public string StdErr { get; }
    }
}
