using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using NetworkSpeedMonitor.Models;

namespace NetworkSpeedMonitor.Services;

/// <summary>Settings received on a restore travel with the file; the
/// per-device security fields always stay with this machine.</summary>
public sealed record RestoreNotes(bool SettingsSkipped, bool SecurityDiffers);

/// <summary>
/// Message is the problem name, plus ": detail" when detail is given. Schema carries the offending
/// version for NewerSchema and is 0 otherwise.
/// </summary>
public sealed class BackupException(BackupProblem problem, int schema = 0, string? detail = null)
    : Exception(problem + (detail is null ? "" : ": " + detail))
{
    public BackupProblem Problem { get; } = problem;
    public int Schema { get; } = schema;
}

/// <summary>
/// Detached, validated copy of the local state. Backup writes a consistent
/// snapshot of speedtest.db plus the two small history files and inert settings.
/// Restore is the only path that replaces files, and it validates and copies
/// the complete archive into a staging directory before swapping.
/// </summary>
public static class BackupService
{
    public const string AppId = "NetworkSpeedMonitor";
    public const string ManifestName = "manifest.json";
    public const string DbName = "speedtest.db";
    public const string SettingsName = "usersettings.json";
    public const long MaxDbBytes = 2L * 1024 * 1024 * 1024;
    public const long MaxSmallBytes = 4L * 1024 * 1024;
    public const long MaxManifestBytes = 64L * 1024;
    public const int MaxEntries = 32;
    /// <summary>
    /// 2 GiB + 16 MiB = 2,164,260,864 bytes. This leaves room for a maximum-size database plus the
    /// small files and manifest.
    /// </summary>
    public const long MaxTotalBytes = MaxDbBytes + 16L * 1024 * 1024;

    private static readonly string[] StateFiles = ["quota-state.txt", "weekly-summary-state.txt"];
    public static IReadOnlyList<string> AllowedNames { get; } = [DbName, SettingsName, .. StateFiles];
    private static readonly string[] LegacyIgnored = ["update-state.json"];

    private static readonly JsonSerializerOptions SettingsOut = new() { WriteIndented = true };

    /// <summary>Does the selected setting set differ in its security-relevant fields?</summary>
    public static bool SecurityDiffers(MonitorSettings a, MonitorSettings b) =>
        a.SpeedTestCliPath != b.SpeedTestCliPath
        || a.TrustedCliSha256 != b.TrustedCliSha256
        || a.RequireSignedCli != b.RequireSignedCli
        || a.LicenseAccepted != b.LicenseAccepted
        || a.LicenseAcceptedAtUtc != b.LicenseAcceptedAtUtc
        || a.OoklaLicenseAccepted != b.OoklaLicenseAccepted
        || a.OoklaLicenseAcceptedAtUtc != b.OoklaLicenseAcceptedAtUtc;

    private static void CopySecurity(MonitorSettings from, MonitorSettings to)
    {
        to.SpeedTestCliPath = from.SpeedTestCliPath;
        to.TrustedCliSha256 = from.TrustedCliSha256;
        to.RequireSignedCli = from.RequireSignedCli;
        to.LicenseAccepted = from.LicenseAccepted;
        to.LicenseAcceptedAtUtc = from.LicenseAcceptedAtUtc;
        to.OoklaLicenseAccepted = from.OoklaLicenseAccepted;
        to.OoklaLicenseAcceptedAtUtc = from.OoklaLicenseAcceptedAtUtc;
    }

    /// <summary>A backup's settings travel as inert data: unknown fields ignored,
    /// every remaining value checked, and the local app's security-relevant
    /// settings are never imported from the file.</summary>
    public static (string? merged, RestoreNotes notes) MergeSettings(string backupJson, MonitorSettings current)
    {
        try
        {
            using var doc = JsonDocument.Parse(backupJson, new JsonDocumentOptions
                { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return (null, new RestoreNotes(true, false));

            // Accept either a raw settings object, or a file holding the app's
            // normal {"MonitorSettings": {...}} wrapper.
            JsonElement? source = null;
            if (doc.RootElement.TryGetProperty("MonitorSettings", out var wrapped) && wrapped.ValueKind == JsonValueKind.Object)
                source = wrapped;
            else if (doc.RootElement.ValueKind == JsonValueKind.Object)
                source = doc.RootElement;
            if (source is null) return (null, new RestoreNotes(true, false));

            var incoming = JsonSerializer.Deserialize<MonitorSettings>(source.Value, SettingsGuard.Json);
            if (incoming is null) return (null, new RestoreNotes(true, false));

            // Compared before CopySecurity runs; afterwards the two sets would always match and
            // the note would never report a difference.
            var differed = SecurityDiffers(incoming, current);
            // This device's security fields overwrite whatever the file carried, so the file can
            // never change the CLI path, hash, signing rule or license acceptance.
            CopySecurity(current, incoming);

            // Validation runs after the local security fields are copied in, so it judges the
            // exact object that will be written.
            if (!SettingsGuard.IsValid(incoming))
                return (null, new RestoreNotes(true, false));

            // The result is written back in the app's normal wrapper, whichever shape came in.
            var settingsFile = new Dictionary<string, MonitorSettings> { ["MonitorSettings"] = incoming };
            var merged = JsonSerializer.Serialize(settingsFile, SettingsOut);
            return (merged, new RestoreNotes(false, differed));
        }
        catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException or NotSupportedException)
        {
            return (null, new RestoreNotes(true, false));
        }
    }

    /// <summary>Free space required before a single additional copy (snapshot
    /// staging, source archive): sixteen mebibytes of transient growth covers the
    /// zip temp file and the staged manifest, plus a margin of 1/20.</summary>
    public static bool HasEnoughSpace(long freeBytes, long neededBytes) =>
        freeBytes >= neededBytes + neededBytes / 20 + 16L * 1024 * 1024;

    /// <summary>
    /// Only a DiskFull verdict escapes. Failing to measure free space lets the operation continue.
    /// </summary>
    private static void EnsureSpace(string path, long needed)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // An unrooted or unmapped parent has nothing to measure; the copy
            // attempt then fails with its own specific message.
            if (string.IsNullOrEmpty(root)) return;
            var info = new DriveInfo(root);
            if (!HasEnoughSpace(info.AvailableFreeSpace, needed))
                throw new BackupException(BackupProblem.DiskFull);
        }
        catch (BackupException) { throw; }
        catch { /* long paths or volumes without free-space reporting */ }
    }

    /// <summary>Approved entry names are exact: no path separators, no drive
    /// syntax, no relative traversal, and no name outside the allow-list.</summary>
    public static bool IsSafeEntryName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        // A colon blocks both drive syntax and NTFS alternate-stream names.
        if (name.IndexOfAny(['/', '\\', ':', '\0']) >= 0) return false;
        if (name.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(name)) return false;
        // The manifest and legacy names are accepted as entries, but ParseManifest never lets
        // either through into Files.
        return AllowedNames.Contains(name, StringComparer.Ordinal)
               || name == ManifestName
               || Array.Exists(LegacyIgnored, n => string.Equals(n, name, StringComparison.Ordinal));
    }

    /// <summary>Combines a validated name under root and re-checks containment.</summary>
    public static string SafeCombine(string root, string name)
    {
        if (!IsSafeEntryName(name)) throw new BackupException(BackupProblem.UnsafePath, detail: name);
        // The trailing separator stops a sibling such as "C:\data2" from passing a prefix test
        // against "C:\data".
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(rootFull, name));
        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new BackupException(BackupProblem.UnsafePath, detail: name);
        return full;
    }

    public static BackupManifest ParseManifest(string json, int currentSchema)
    {
        BackupManifest? m;
        try { m = JsonSerializer.Deserialize<BackupManifest>(json, Json); }
        catch (JsonException) { throw new BackupException(BackupProblem.NotBackup); }

        // FormatVersion must be exactly 1, and the database must be listed.
        if (m == null || m.App != AppId || m.FormatVersion < 1 || m.FormatVersion > 1
            || m.SchemaVersion < 1 || m.Files == null || !m.Files.Contains(DbName))
            throw new BackupException(BackupProblem.NotBackup);

        if (m.SchemaVersion > currentSchema) throw new BackupException(BackupProblem.NewerSchema, m.SchemaVersion);

        // The manifest may not list itself. Any name outside the allow-list rejects the whole
        // archive.
        if (m.Files.Any(f => !IsSafeEntryName(f) || f == ManifestName))
            throw new BackupException(BackupProblem.UnsafePath);

        // Persisted legacy update state is dropped silently because it is an
        // implementation detail, not user data.
        m.Files = m.Files.Where(f => !Array.Exists(LegacyIgnored, n => string.Equals(n, f, StringComparison.Ordinal))).ToList();
        return m;
    }

    /// <summary>
    /// Settings and state files share the 4 MiB small-file cap.
    /// </summary>
    private static long LimitFor(string name) => name switch
    {
        DbName => MaxDbBytes,
        ManifestName => MaxManifestBytes,
        _ => MaxSmallBytes,
    };

    public static Task ExportAsync(DatabaseService db, string zipPath, string? folder = null, Func<string>? appVersion = null) => Task.Run(() =>
        Export(db.DbPath, zipPath, folder ?? System.IO.Path.GetDirectoryName(db.DbPath)!, DatabaseService.SchemaVersion, appVersion?.Invoke() ?? CurrentVersion()));

    /// <summary>
    /// Drops build metadata after '+', so "1.2.3+abc" becomes "1.2.3". Falls back to "0" when no
    /// version attribute exists.
    /// </summary>
    public static string CurrentVersion() => System.Reflection.Assembly.GetEntryAssembly()?
        .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?
        .InformationalVersion?.Split('+')[0] ?? "0";

    /// <summary>Consistent point-in-time copy of the live database produced by SQLite's
    /// own backup API: no -wal/-shm pair, no torn page, no competing lock.</summary>
    public static void Export(string dbPath, string zipPath, string folder, int schema, string appVersion)
    {
        var staging = Path.Combine(Path.GetTempPath(), "nsm-backup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        // The temp zip sits beside the target, so the Move at the end is a same-volume rename and
        // zipPath never holds a partial archive.
        var tmpZip = zipPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var snapPath = Path.Combine(staging, DbName);
            var source = new SqliteConnectionStringBuilder
            {
                DataSource = dbPath, Mode = SqliteOpenMode.ReadWrite, Pooling = false,
            };
            using (var from = new SqliteConnection(source.ToString()))
            using (var to = new SqliteConnection($"Data Source={snapPath};Pooling=False"))
            {
                from.Open();
                to.Open();
                from.BackupDatabase(to);
            }

            // Release pooled connections before compressing the snapshot.
            SqliteConnection.ClearAllPools();

            var files = new List<string> { DbName };
            using (var fs = File.Open(tmpZip, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(snapPath, DbName, CompressionLevel.Optimal);
                foreach (var name in new[] { SettingsName }.Concat(StateFiles))
                {
                    var src = Path.Combine(folder, name);
                    if (!File.Exists(src)) continue;
                    // Oversized small files are left out and not listed, so every exported archive
                    // stays within the limits restore enforces.
                    if (new FileInfo(src).Length > MaxSmallBytes) continue;
                    var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                    // The share flags let the running app keep writing or replacing these files
                    // while they are read.
                    using var f = File.Open(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var dst = entry.Open();
                    f.CopyTo(dst);
                    // A name is recorded only after its bytes were copied.
                    files.Add(name);
                }

                var m = new BackupManifest
                {
                    AppVersion = appVersion,
                    CreatedUtc = DateTime.UtcNow,
                    SchemaVersion = schema, Files = files,
                };
                // The manifest is written last so that files lists exactly the entries already
                // added.
                using var mf = zip.CreateEntry(ManifestName, CompressionLevel.Optimal).Open();
                JsonSerializer.Serialize(mf, m, Json);
            }
            if (File.Exists(zipPath)) File.Replace(tmpZip, zipPath, null); else File.Move(tmpZip, zipPath);
        }
        finally
        {
            // Best effort on both: a locked stray must not mask the real error.
            try { if (File.Exists(tmpZip)) File.Delete(tmpZip); } catch { }
            try { Directory.Delete(staging, recursive: true); } catch { }
        }
    }

    /// <summary>Validate and copy the whole archive into <paramref name="stage"/>
    /// before any destination file is touched. Source streams stay open for the entire
    /// scan-and-copy so no entry can be swapped between validation and copy.</summary>
    public static (BackupManifest manifest, string stage) Stage(string zipPath, int currentSchema)
    {
        // Passing null settings means any settings file is merged against defaults.
        var (manifest, stage, _) = StageWithNotes(zipPath, currentSchema, null, null);
        return (manifest, stage);
    }

    /// <summary>Stage plus the restore-time settings decision. When
    /// <paramref name="current"/> is supplied the staged settings file holds
    /// the accepted import (unknown fields ignored) with this device's
    /// security-relevant fields written back.</summary>
    public static (BackupManifest manifest, string stage, RestoreNotes notes) StageWithNotes(
        string zipPath,
        int currentSchema,
        MonitorSettings? current,
        string? targetFolder)
    {
        var staging = Path.Combine(Path.GetTempPath(), "nsm-restore-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            if (zip.Entries.Count == 0 || zip.Entries.Count > MaxEntries)
                throw new BackupException(BackupProblem.NotBackup);

            // Reject path syntax and duplicate names before reading anything.
            foreach (var e in zip.Entries)
                if (!IsSafeEntryName(e.FullName)) throw new BackupException(BackupProblem.UnsafePath, detail: e.FullName);
            // Duplicates are compared ignoring case, so "speedtest.db" and "SpeedTest.db" count as
            // the same name. This also lets CreateNew at the staging copy assume each name appears
            // once.
            if (zip.Entries.Select(e => e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != zip.Entries.Count)
                throw new BackupException(BackupProblem.NotBackup);

            var manifestEntry = zip.GetEntry(ManifestName) ?? throw new BackupException(BackupProblem.NotBackup);
            // The declared length is a quick early check. ReadBounded then enforces the same cap
            // on the bytes actually read.
            if (manifestEntry.Length > MaxManifestBytes) throw new BackupException(BackupProblem.TooBig);
            string json;
            using (var s = manifestEntry.Open()) json = Encoding.UTF8.GetString(ReadBounded(s, MaxManifestBytes));
            var manifest = ParseManifest(json, currentSchema);

            // Declared sizes alone can lie, so the copy below also counts actual bytes.
            long declared = 0;
            foreach (var name in manifest.Files)
            {
                var e = zip.GetEntry(name) ?? throw new BackupException(BackupProblem.NotBackup);
                if (e.Length > LimitFor(name)) throw new BackupException(BackupProblem.TooBig);
                declared += e.Length;
            }
            if (declared > MaxTotalBytes) throw new BackupException(BackupProblem.TooBig);

            // Staging is in the temp folder, so its volume is checked on its own.
            EnsureSpace(staging, declared);
            // Replacing renames within the settings directory (old to .bak, new
            // into place), so that volume needs its own headroom beyond staging.
            if (targetFolder != null) EnsureSpace(targetFolder, declared * 2);

            // Copy from sources that are still open, counting real bytes so a
            // lying central-directory size cannot exceed the budget either.
            long copied = 0;
            foreach (var name in manifest.Files)
            {
                var entry = zip.GetEntry(name)!;
                var limit = LimitFor(name);
                var dest = SafeCombine(staging, name);
                using var src = entry.Open();
                using var outp = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                copied += CopyBounded(src, outp, limit);
                // copied is a running total over all entries. CopyBounded enforces each entry's
                // own limit, and this line enforces the archive-wide budget after each entry.
                if (copied > MaxTotalBytes) throw new BackupException(BackupProblem.TooBig);
            }

            var notes = new RestoreNotes(SettingsSkipped: false, SecurityDiffers: false);
            if (manifest.Files.Contains(SettingsName))
            {
                var path = SafeCombine(staging, SettingsName);
                // When no current settings are passed, the security fields come from a default
                // MonitorSettings.
                var (merged, applied) = MergeSettings(File.ReadAllText(path), current ?? new MonitorSettings());
                if (merged is null)
                {
                    // Removing the name from Files makes Apply leave the existing settings file in
                    // place.
                    File.Delete(path);
                    manifest.Files.Remove(SettingsName);
                }
                else File.WriteAllText(path, merged);
                notes = applied;
            }

            // ParseManifest guarantees DbName is listed, so the staged database always exists
            // here.
            ValidateDb(Path.Combine(staging, DbName), currentSchema);
            return (manifest, staging, notes);
        }
        catch
        {
            // The stage is deleted on any failure. On success the caller owns the directory and
            // must delete it.
            try { Directory.Delete(staging, recursive: true); } catch { }
            throw;
        }
    }

    private static byte[] ReadBounded(Stream s, long max)
    {
        using var ms = new MemoryStream();
        CopyBounded(s, ms, max);
        return ms.ToArray();
    }

    /// <summary>Copies while counting the bytes that actually flow, so an entry whose
    /// central-directory size understates its content is stopped at the limit.</summary>
    private static long CopyBounded(Stream src, Stream dst, long max)
    {
        var buf = new byte[81920];
        long total = 0;
        int n;
        while ((n = src.Read(buf, 0, buf.Length)) > 0)
        {
            total += n;
            // The check comes before the write, so dst never receives more than max bytes. Exactly
            // max bytes is still accepted.
            if (total > max) throw new BackupException(BackupProblem.TooBig);
            dst.Write(buf, 0, n);
        }
        return total;
    }

    /// <summary>Opens the staged copy read-only and requires a known schema,
    /// integrity, and a structure limited to the application's own allow-list.
    /// Views, triggers and unknown tables are refused.</summary>
    private static void ValidateDb(string path, int currentSchema)
    {
        try
        {
            var cs = new SqliteConnectionStringBuilder
            {
                DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false,
            }.ToString();
            using var con = new SqliteConnection(cs);
            con.Open();
            using var cmd = con.CreateCommand();
            // Stops SQL stored in the schema from calling functions not marked innocuous while the
            // checks below run.
            cmd.CommandText = "PRAGMA trusted_schema=OFF;";
            cmd.ExecuteNonQuery();

            cmd.CommandText = "PRAGMA integrity_check;";
            // ExecuteScalar reads only the first row. integrity_check returns a single "ok" row
            // when it finds no problems.
            if (!string.Equals(Convert.ToString(cmd.ExecuteScalar()), "ok", StringComparison.OrdinalIgnoreCase))
                throw new BackupException(BackupProblem.DbDamaged);

            cmd.CommandText = "PRAGMA user_version;";
            // An older user_version is accepted because schema upgrades run on the next normal
            // open. Only a newer one is refused.
            var v = Convert.ToInt32(cmd.ExecuteScalar());
            if (v > currentSchema) throw new BackupException(BackupProblem.NewerSchema, v);

            // Exactly one SpeedTestResults table must exist, or the file is not treated as this
            // app's database.
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='SpeedTestResults';";
            if (Convert.ToInt32(cmd.ExecuteScalar()) != 1) throw new BackupException(BackupProblem.NotBackup);

            cmd.CommandText = "SELECT type, name FROM sqlite_master;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var kind = r.GetString(0);
                var name = r.GetString(1);
                // Indexes pass through. Only triggers, views and tables outside KnownTables end
                // the restore.
                if (kind == "trigger" || kind == "view") throw new BackupException(BackupProblem.DbUnexpected, detail: kind + ":" + name);
                if (kind == "table" && !KnownTables.Contains(name))
                    throw new BackupException(BackupProblem.DbUnexpected, detail: "table:" + name);
            }
        }
        catch (SqliteException) { throw new BackupException(BackupProblem.DbDamaged); }
    }

    /// <summary>Tables this application ever creates or owns internally. A file whose
    /// sqlite_master contains anything outside this set is not a backup of this
    /// application, so it is refused rather than imported.</summary>
    public static readonly ISet<string> KnownTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "SpeedTestResults", "Outages", "UsageDaily", "AlertLog", "sqlite_sequence",
    };

    /// <summary>
    /// Case-insensitive names apply both to reading and to writing manifests.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>Commits a staged, already-validated archive. Schema upgrades then
    /// run normally the next time the database is opened. A failure during the copy
    /// restores the previous files.</summary>
    public static void Apply(string stageDir, BackupManifest manifest, string folder)
    {
        var dbPath = Path.Combine(folder, DbName);
        var done = new List<(string dest, string? backup)>();
        try
        {
            foreach (var name in manifest.Files)
            {
                var src = SafeCombine(stageDir, name);
                var dest = SafeCombine(folder, name);
                string? backup = null;
                if (File.Exists(dest))
                {
                    // Keep the prior copy beside it until the restore settles,
                    // so a failed pair never leaves a half-new state behind.
                    backup = dest + ".bak";
                    // Copy rather than move, so dest stays in place until the new file replaces
                    // it.
                    File.Copy(dest, backup, overwrite: true);
                }
                if (name == DbName)
                {
                    // No -wal/-shm may survive or pair with the restored file.
                    foreach (var ext in new[] { "-wal", "-shm" })
                        if (File.Exists(dbPath + ext)) File.Delete(dbPath + ext);
                }
                // The temp file is in the destination folder, so the Move is a rename and dest is
                // replaced in one step.
                var tmp = dest + ".restore.tmp";
                File.Copy(src, tmp, overwrite: true);
                if (File.Exists(dest)) File.Replace(tmp, dest, null); else File.Move(tmp, dest);
                // Only fully replaced files are recorded, so rollback touches nothing that was
                // never swapped.
                done.Add((dest, backup));
            }
        }
        catch
        {
            foreach (var (dest, backup) in done)
            {
                // Each restore is best effort and independent; one failure does not stop the
                // others. A file that had no prior copy is removed. The .bak files are left in place.
                try { if (backup == null) File.Delete(dest); else if (File.Exists(backup)) File.Copy(backup, dest, overwrite: true); } catch { }
            }
            throw;
        }
    }

    /// <summary>Stage (with the user's confirmation hook), then swap under an
    /// explicit maintenance scope. Every repository routes through the service
    /// guard, so nothing writes mid-swap and live writes drain before the
    /// files move. Returns false when the user backs out at confirmation.</summary>
    public static async Task<bool> RestoreAsync(DatabaseService db, string zipPath, Func<BackupManifest, RestoreNotes, bool> confirm, MonitorSettings? current = null)
    {
        var folder = System.IO.Path.GetDirectoryName(db.DbPath)!;
        // Staging does the heavy reading and copying off the calling thread.
        var (manifest, stage, notes) = await Task.Run(() =>
            StageWithNotes(zipPath, DatabaseService.SchemaVersion, current, folder));
        try
        {
            // Declining happens before the maintenance scope is taken, so nothing has changed. The
            // finally still removes the stage.
            if (!confirm(manifest, notes)) return false;
            // On success the scope stays held until the application restarts.
            var scope = await db.EnterMaintenanceAsync();
            try
            {
                await Task.Run(() => Apply(stage, manifest, folder));
            }
            catch
            {
                // On failure the scope is released so the running app can keep using the
                // restored-back files.
                scope.Dispose();
                throw;
            }
            return true;
        }
        finally { try { Directory.Delete(stage, recursive: true); } catch { } }
    }

    /// <summary>Relaunches the running application path (if known) and quits;
    /// repository access happens only after the normal startup runs.</summary>
    public static void RestartApp()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe) && File.Exists(exe))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.GetEnvironmentVariable("WINDIR") ?? "C:\\Windows", "System32", "cmd.exe"),
                    Arguments = "/c ping -n 4 127.0.0.1 >nul & start \"\" \"" + exe + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                });
        }
        catch { /* the user can relaunch normally; restore already succeeded */ }
        System.Windows.Forms.Application.Exit();
    }
}
