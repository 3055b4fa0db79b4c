using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.UI;

namespace NetworkSpeedMonitor.Services;

/// <summary>speedtest.exe denetiminin sonucu (yol, bulundu mu, güvenilir mi, imzalayan, mesaj, SHA-256).</summary>
public sealed record CliCheckResult(
    string? Path,
    bool Found,
    bool Trusted,
    string? Signer,
    string Message,
    string? Sha256 = null,
    bool Signed = false);

/// <summary>
/// <para>
/// Ookla speedtest.exe istemcisini bulur ve çalıştırmadan önce doğrular:
/// önce Authenticode imzası, imza geçmezse ayarlardaki sabitlenmiş SHA-256 ile
/// karşılaştırma.
/// </para>
/// <para>
/// Çalıştırma için bulunan dosya <see cref="PrivateBinDir"/> altındaki uygulamaya
/// ait bir kopyaya aktarılır; kopya, çalıştırma süresince yazmaya kapalı bir
/// tanıtıcıyla açık tutulur. Kopya hazırlanamazsa kaynak dosya aynı şekilde
/// kilitlenip kullanılır.
/// </para>
/// </summary>
public sealed class CliLocator
{
    private readonly IOptionsMonitor<MonitorSettings> _options;
    private readonly ILogger<CliLocator> _logger;

    public CliLocator(IOptionsMonitor<MonitorSettings> options, ILogger<CliLocator> logger)
    {
        _options = options;
        _logger = logger;
    }

    public string? Resolve() => Resolve(_options.CurrentValue.SpeedTestCliPath);

    public string? Resolve(string? configuredPath)
    {
        var found = FindCandidate(configuredPath);
        // uygulama klasöründen çözülen bir ikili uyarı olarak günlüğe yazılır.
        if (found is not null && found.StartsWith(AppContext.BaseDirectory, StringComparison.OrdinalIgnoreCase))
            _logger.LogWarning("speedtest.exe uygulama klasöründen çözüldü: {Path}", found);
        return found;
    }

    /// <summary>Arama sırası: ayarlanan yol > winget paketi > Program Files.</summary>
    private string? FindCandidate(string? configured)
    {
        // Any exception during the search is logged and yields null, which Check reports as not
        // found.
        try
        {
            // Ayarlanan yol mutlak ve tam nitelikli olmalı, dosya adı speedtest.exe olmalı
            // (göreli bir yol çalışma dizininden çözülürdü; başka bir ikili de kabul edilmez).
            if (!string.IsNullOrWhiteSpace(configured) &&
                Path.IsPathRooted(configured) &&
                Path.IsPathFullyQualified(configured) &&
                string.Equals(Path.GetFileName(configured), "speedtest.exe", StringComparison.OrdinalIgnoreCase) &&
                File.Exists(configured))
                return Path.GetFullPath(configured);

            var pkgRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "WinGet", "Packages");
            if (Directory.Exists(pkgRoot))
            {
                // En son yazılmış speedtest.exe seçilir.
                var found = Directory.EnumerateDirectories(pkgRoot, "Ookla.Speedtest.CLI_*")
                    .Select(d => new FileInfo(Path.Combine(d, "speedtest.exe")))
                    .Where(f => f.Exists)
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault();
                if (found is not null) return found.FullName;
            }

            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            foreach (var p in new[]
            {
                Path.Combine(pf, "Ookla", "Speedtest CLI", "speedtest.exe"),
                Path.Combine(pf, "speedtest", "speedtest.exe"),
            })
                if (File.Exists(p)) return p;
        }
        catch (Exception ex) { _logger.LogWarning(ex, "speedtest.exe aranırken hata"); }
        return null;
    }

    public CliCheckResult Check() => Check(_options.CurrentValue.SpeedTestCliPath);

    /// <summary>
    /// Bulunan dosyayı salt-okunur paylaşımla açıp doğrular (önce Authenticode,
    /// olmazsa sabitlenmiş SHA-256). Özet, açık tutulan tanıtıcı üzerinden
    /// hesaplanır; tanıtıcı açılamazsa dosya yeniden okunur.
    /// </summary>
    public CliCheckResult Check(string? configuredPath)
    {
        var path = Resolve(configuredPath);
        if (path is null)
            return new CliCheckResult(null, Found: false, Trusted: false, null, S.CliNotFound);
        // In Check the handle lives only while Evaluate runs and is disposed on return.
        using var held = TryOpenShared(path);
        return Evaluate(path, held);
    }

    private static FileStream? TryOpenShared(string path)
    {
        // FileShare.Read lets others read but refuses writers while this handle is open. Any
        // failure gives null, and callers then fall back to reading by path.
        try { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); }
        catch { return null; }
    }

    private static string? HashStream(FileStream fs)
    {
        // Position is reset before hashing so the whole file is hashed, and reset after so the
        // held handle starts at the beginning again.
        try { using var sha = SHA256.Create(); fs.Position = 0; var h = Convert.ToHexString(sha.ComputeHash(fs)); fs.Position = 0; return h; }
        catch { return null; }
    }

    private CliCheckResult Evaluate(string path, FileStream? held)
    {
        var (both, signer) = AuthenticodeVerifier.Verify(path);
        // A passing signature returns without hashing, so Sha256 is null in that result.
        if (both) return new CliCheckResult(path, true, true, signer, S.CliSigned(signer), Signed: true);

        // İmza geçmezse: SHA-256 ayarlardaki sabit değerle karşılaştırılır.
        var sha = held is not null ? HashStream(held) : ComputeSha256(path);
        var pinned = _options.CurrentValue.TrustedCliSha256;
        // An empty pin never matches. An unsigned file with no pin therefore always ends up
        // untrusted.
        if (sha is not null && !string.IsNullOrEmpty(pinned) &&
            string.Equals(sha, pinned, StringComparison.OrdinalIgnoreCase))
            return new CliCheckResult(path, true, true, null, S.CliHashMatches, sha);

        var hashNote = !string.IsNullOrEmpty(pinned) ? S.CliHashMismatch : S.CliUnsigned;
        return new CliCheckResult(path, true, false, null, hashNote, sha);
    }

    /// <summary>
    /// Çalıştırma hazırlığı: kaynak <see cref="PrivateBinDir"/> altına kopyalanır,
    /// kopya yazmaya kapalı bir tanıtıcıyla açılır ve doğrulanır. Kopya
    /// hazırlanamazsa kaynak dosya kilitlenip doğrulanır.
    /// </summary>
    public VerifiedCli PrepareForRun(string sourcePath)
    {
        var runCopy = TryPreparePrivateCopy(sourcePath);
        var path = runCopy ?? sourcePath;
        // This handle is not disposed here. VerifiedCli takes ownership, so the caller must
        // dispose the returned object to release the write lock.
        var held = TryOpenShared(path);
        return new VerifiedCli(path, Evaluate(path, held), held, runCopy is not null);
    }

    /// <summary>Kaynağı özel klasördeki speedtest.exe'ye kopyalar (içerik aynıysa
    /// kopyalamaz) ve kopyanın yolunu döndürür; hata olursa null.</summary>
    private string? TryPreparePrivateCopy(string source)
    {
        try
        {
            Directory.CreateDirectory(PrivateBinDir);
            var dest = Path.Combine(PrivateBinDir, "speedtest.exe");
            if (string.Equals(Path.GetFullPath(source), dest, StringComparison.OrdinalIgnoreCase))
                return dest;                       // kaynak zaten özel kopya

            var srcSha = ComputeSha256(source);
            // An unreadable source gives null, and PrepareForRun then falls back to the source
            // file itself.
            if (srcSha is null) return null;
            // If dest is missing, dstSha is null and never equals srcSha, so a copy is made.
            // Matching hashes reuse the existing copy.
            var dstSha = File.Exists(dest) ? ComputeSha256(dest) : null;
            if (!string.Equals(srcSha, dstSha, StringComparison.OrdinalIgnoreCase))
            {
                // The copy goes to a unique temporary name and is then moved over dest, so dest
                // never holds a partly written file. The finally block removes the temporary file
                // if the move did not happen.
                var tmp = Path.Combine(PrivateBinDir, $".{Guid.NewGuid():N}.tmp");
                try
                {
                    File.Copy(source, tmp, overwrite: true);
                    if (File.Exists(dest)) File.Replace(tmp, dest, null); else File.Move(tmp, dest);   // geçici dosya hedefin yerine taşınır
                }
                finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
            }
            return dest;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "speedtest.exe özel klasöre kopyalanamadı; kaynak dosya kullanılacak");
            return null;
        }
    }

    /// <summary>
    /// Dosyanın SHA-256 özetini onaltılık metin olarak döndürür; okunamazsa null.
    /// </summary>
    public static string? ComputeSha256(string path)
    {
        try { using var s = File.OpenRead(path); using var sha = SHA256.Create(); return Convert.ToHexString(sha.ComputeHash(s)); }
        catch { return null; }
    }

    public static string PrivateBinDir { get; } = Path.Combine(UserSettingsStore.FolderPath, "bin");

    /// <summary>Doğrulanmış yol ve denetim sonucu; çalıştırma boyunca dosyayı yazmaya
    /// kapalı tutan tanıtıcıyı taşır.</summary>
    public sealed class VerifiedCli : IDisposable
    {
        private FileStream? _lockHandle;
        public VerifiedCli(string path, CliCheckResult check, FileStream? lockHandle, bool isPrivateCopy) { _lockHandle = lockHandle; Path = path; Check = check; IsPrivateCopy = isPrivateCopy; }
        public string Path { get; }
        public CliCheckResult Check { get; }
        /// <summary>false: özel kopya hazırlanamadı; kaynak dosya kilitlenip doğrulandı.</summary>
        public bool IsPrivateCopy { get; }
        public void Dispose() => _lockHandle?.Dispose();
    }
}
