using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetworkSpeedMonitor.Models;

namespace NetworkSpeedMonitor.Services;

public sealed class DatabaseService
{
    private const int CurrentSchemaVersion = 9;

    // Whenever new columns are added to SpeedTestResults, update this projection
    // and the ordinals in ReadResultsAsync together.
    private const string SelectCols =
        "Id, Timestamp, DownloadMbps, UploadMbps, PingMs, Isp, ServerName, ResultUrl, IsSuccess, ErrorMessage, ErrorKind, " +
        "JitterMs, PacketLossPct, ServerLocation, IsManual, NetworkName, ConnectionType, AdapterName, " +
        "DownloadLatencyMs, UploadLatencyMs, BufferbloatGrade, Diagnosis, DiagnosisDetail, Backend";

    /// <summary>
    /// Set once by a constructor. The default-location constructor leaves connection pooling on,
    /// and the explicit-path constructor turns it off.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<DatabaseService> _logger;
    /// <summary>
    /// Only DataRetentionDays is read from these settings, at the end of initialization.
    /// </summary>
    private readonly MonitorSettings _settings;
    /// <summary>
    /// volatile makes the flag written by EnterMaintenanceAsync or the scope visible to
    /// CreateConnection on other threads.
    /// </summary>
    private volatile bool _maintenance;

    /// <summary>
    /// Exposes the constant so callers can report the schema version without an instance.
    /// </summary>
    public static int SchemaVersion => CurrentSchemaVersion;

    /// <summary>
    /// This is the file named in the connection string. Corruption recovery also uses it to find
    /// the main file and its -wal/-shm sidecars.
    /// </summary>
    public string DbPath { get; }

    /// <summary>
    /// Places the database under the local application-data folder and creates the folder if
    /// needed. A database left in the roaming folder is moved once, and a failed move is only
    /// logged, so the service still starts at the new location with whatever file is or isn't
    /// there.
    /// </summary>
    public DatabaseService(ILogger<DatabaseService> logger, IOptions<MonitorSettings> options)
    {
        _logger = logger;
        _settings = options.Value;

        string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NetworkSpeedMonitor");
        Directory.CreateDirectory(dataDir);
        string dbPath = Path.Combine(dataDir, "speedtest.db");

        // Eski konumdan (roaming AppData) veritabanını yeni konuma taşı.
        try
        {
            string oldDb = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NetworkSpeedMonitor", "speedtest.db");
            // The move happens only when the new location has no database yet, so an existing file
            // at the new path is never overwritten.
            if (File.Exists(oldDb) && !File.Exists(dbPath))
            {
                File.Move(oldDb, dbPath);
                // The WAL and shared-memory sidecars move with the main file because SQLite keeps
                // committed but not yet checkpointed pages in the -wal file; leaving it behind
                // could drop recent writes.
                foreach (string ext in new[] { "-wal", "-shm" })
                    if (File.Exists(oldDb + ext))
                        File.Move(oldDb + ext, dbPath + ext);
                _logger.LogInformation("Eski veritabanı yeni konuma taşındı.");
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Eski veritabanı taşınamadı"); }

        DbPath = dbPath;
        _connectionString = $"Data Source={dbPath}";
        logger.LogDebug("Veritabanı konumu: {Path}", dbPath);
    }

    /// <summary>
    /// Used with an explicit path. A relative path is resolved against the current directory to
    /// find the folder to create. Pooling=False means disposing a connection really closes the file
    /// handle.
    /// </summary>
    public DatabaseService(ILogger<DatabaseService> logger, IOptions<MonitorSettings> options, string dbPath)
    {
        _logger = logger;
        _settings = options.Value;
        // GetDirectoryName returns null for a root path, so the guard skips directory creation in
        // that case.
        string? dir = Path.GetDirectoryName(Path.GetFullPath(dbPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        DbPath = dbPath;
        _connectionString = $"Data Source={dbPath};Pooling=False";
    }

    /// <summary>
    /// Set to true only by InitializeAsync after a corrupt file was moved aside, and never reset
    /// afterwards.
    /// </summary>
    public bool RecoveredFromCorruption { get; private set; }

    /// <summary>Bozuk veritabanı dosyasını tanır: bozuk dosya kenara taşınır,
    /// yerine yenisi kurulur.</summary>
    public static bool IsCorruption(SqliteException ex) =>
        ex.SqliteErrorCode is 11 or 26; // SQLITE_CORRUPT / SQLITE_NOTADB

    /// <summary>
    /// Renames the main file and any sidecars to share one ".corrupt-" suffix built from local time
    /// to the second, with the sidecar extension after it, e.g.
    /// speedtest.db.corrupt-yyyyMMddHHmmss-wal. The returned name is built even if the main file
    /// did not exist.
    /// </summary>
    public static string QuarantineDbFiles(string dbPath, DateTime nowLocal)
    {
        string stamp = ".corrupt-" + nowLocal.ToString("yyyyMMddHHmmss");
        foreach (string ext in new[] { "", "-wal", "-shm" })
        {
            string p = dbPath + ext;
            // File.Move without overwrite throws when the target exists, so a leftover quarantine
            // file from the same second is deleted first.
            if (File.Exists(p)) { File.Delete(dbPath + stamp + ext); File.Move(p, dbPath + stamp + ext); }
        }
        return dbPath + stamp;
    }

    /// <summary>
    /// Retries exactly once, and only for the two corruption codes and only when the file exists.
    /// Any other error, or a failure of the second attempt, propagates to the caller.
    /// </summary>
    public async Task InitializeAsync()
    {
        try { await InitializeCoreAsync(); }
        catch (SqliteException ex) when (IsCorruption(ex) && File.Exists(DbPath))
        {
            _logger.LogError(ex, "Veritabanı bozuk görünüyor — kenara alınıp yenisi oluşturulacak");
            // Pooled connections can still hold the file open, which would make the rename fail,
            // so pools are cleared before the files are moved.
            SqliteConnection.ClearAllPools();
            string dest = QuarantineDbFiles(DbPath, DateTime.Now);
            _logger.LogWarning("Bozuk veritabanı şuraya taşındı: {Path}", dest);
            RecoveredFromCorruption = true;
            // With the old files gone, this run creates a fresh empty database at the same path.
            await InitializeCoreAsync();
        }
    }

    /// <summary>
    /// The steps run in a fixed order: journal mode, base tables, per-version migrations, version
    /// stamp, then retention pruning.
    /// </summary>
    private async Task InitializeCoreAsync()
    {
        using var conn = CreateConnection();
        await conn.OpenAsync();

        using (var cmd = conn.CreateCommand())
        {
            // WAL mode is stored in the database file itself, so setting it on each start is
            // harmless. Other code can read while a write is in progress.
            cmd.CommandText = "PRAGMA journal_mode=WAL;";
            await cmd.ExecuteNonQueryAsync();

            // IF NOT EXISTS makes this safe on every start. A new file gets only the original
            // columns here; the later blocks add the rest because its user_version starts at 0.
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS SpeedTestResults (
                    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
                    Timestamp     TEXT    NOT NULL,
                    DownloadMbps  REAL    NOT NULL DEFAULT 0,
                    UploadMbps    REAL    NOT NULL DEFAULT 0,
                    PingMs        REAL    NOT NULL DEFAULT 0,
                    Isp           TEXT,
                    ServerName    TEXT,
                    ResultUrl     TEXT,
                    IsSuccess     INTEGER NOT NULL DEFAULT 0,
                    ErrorMessage  TEXT
                );

                CREATE INDEX IF NOT EXISTS idx_timestamp ON SpeedTestResults(Timestamp DESC);

                CREATE TABLE IF NOT EXISTS Outages (
                    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                    StartUtc    TEXT    NOT NULL,
                    EndUtc      TEXT    NULL,
                    Kind        INTEGER NOT NULL,
                    NetworkName TEXT    NULL,
                    Details     TEXT    NULL
                );

                CREATE INDEX IF NOT EXISTS idx_outages_start ON Outages(StartUtc);
                """;
            await cmd.ExecuteNonQueryAsync();

            // v1 → v2: detailed error classification
            cmd.CommandText = "PRAGMA user_version;";
            // A new file reports 0, so every migration block below runs for it.
            int ver = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            // Each ALTER ignores a "duplicate column" error, so a file whose columns were added
            // but whose version was never stamped can rerun the migrations without failing.
            if (ver < 2)
            {
                try
                {
                    cmd.CommandText = "ALTER TABLE SpeedTestResults ADD COLUMN ErrorKind INTEGER DEFAULT 0;";
                    await cmd.ExecuteNonQueryAsync();
                }
                catch (SqliteException ex) when (ex.Message.Contains("duplicate column", StringComparison.OrdinalIgnoreCase)) { }
            }

            if (ver < 3)
            {
                foreach (var alter in new[]
                {
                    "ALTER TABLE SpeedTestResults ADD COLUMN JitterMs REAL NULL;",
                    "ALTER TABLE SpeedTestResults ADD COLUMN PacketLossPct REAL NULL;",
                    "ALTER TABLE SpeedTestResults ADD COLUMN ServerLocation TEXT NULL;",
                    "ALTER TABLE SpeedTestResults ADD COLUMN IsManual INTEGER NOT NULL DEFAULT 0;",
                })
                {
                    try
                    {
                        cmd.CommandText = alter;
                        await cmd.ExecuteNonQueryAsync();
                    }
                    catch (SqliteException ex) when (ex.Message.Contains("duplicate column", StringComparison.OrdinalIgnoreCase)) { }
                }
            }

            // v4: ağ adı / bağlantı türü / adaptör adı metadata'sı.
            if (ver < 4)
            {
                foreach (var alter in new[]
                {
                    "ALTER TABLE SpeedTestResults ADD COLUMN NetworkName TEXT NULL;",
                    "ALTER TABLE SpeedTestResults ADD COLUMN ConnectionType TEXT NULL;",
                    "ALTER TABLE SpeedTestResults ADD COLUMN AdapterName TEXT NULL;",
                })
                {
                    try
                    {
                        cmd.CommandText = alter;
                        await cmd.ExecuteNonQueryAsync();
                    }
                    catch (SqliteException ex) when (ex.Message.Contains("duplicate column", StringComparison.OrdinalIgnoreCase)) { }
                }
            }

            // v5 → v6: daily transferred-bytes aggregation per network.
            if (ver < 6)
            {
                // The (Date, NetworkName) primary key is the conflict target of the upsert in
                // AddUsageAsync. An empty string, not NULL, stands for "no network" so it can be
                // part of the key.
                cmd.CommandText = """
                    CREATE TABLE IF NOT EXISTS UsageDaily (
                        Date        TEXT    NOT NULL,
                        NetworkName TEXT    NOT NULL DEFAULT '',
                        BytesIn     INTEGER NOT NULL DEFAULT 0,
                        BytesOut    INTEGER NOT NULL DEFAULT 0,
                        PRIMARY KEY (Date, NetworkName)
                    );
                    """;
                await cmd.ExecuteNonQueryAsync();
            }

            // v6 → v7: own measures — latency under load, bufferbloat, diagnosis.
            if (ver < 7)
            {
                foreach (var alter in new[]
                {
                    "ALTER TABLE SpeedTestResults ADD COLUMN DownloadLatencyMs REAL NULL;",
                    "ALTER TABLE SpeedTestResults ADD COLUMN UploadLatencyMs REAL NULL;",
                    "ALTER TABLE SpeedTestResults ADD COLUMN BufferbloatGrade TEXT NULL;",
                    "ALTER TABLE SpeedTestResults ADD COLUMN Diagnosis INTEGER NOT NULL DEFAULT 0;",
                    "ALTER TABLE SpeedTestResults ADD COLUMN DiagnosisDetail TEXT NULL;",
                })
                {
                    try
                    {
                        cmd.CommandText = alter;
                        await cmd.ExecuteNonQueryAsync();
                    }
                    catch (SqliteException ex) when (ex.Message.Contains("duplicate column", StringComparison.OrdinalIgnoreCase)) { }
                }
            }

            // v7 → v8: ölçümün kullandığı backend.
            if (ver < 8)
            {
                try
                {
                    cmd.CommandText = "ALTER TABLE SpeedTestResults ADD COLUMN Backend TEXT NULL;";
                    await cmd.ExecuteNonQueryAsync();
                }
                catch (SqliteException ex) when (ex.Message.Contains("duplicate column", StringComparison.OrdinalIgnoreCase)) { }
            }

            // v8 → v9: uyarı defteri — gösterilen bildirimlerin kalıcı geçmişi.
            if (ver < 9)
            {
                // Kind defaults to 5 only for rows inserted without a Kind; InsertAlertAsync
                // always supplies one.
                cmd.CommandText = """
                    CREATE TABLE IF NOT EXISTS AlertLog (
                        Id    INTEGER PRIMARY KEY AUTOINCREMENT,
                        Utc   TEXT    NOT NULL,
                        Kind  INTEGER NOT NULL DEFAULT 5,
                        Title TEXT    NOT NULL DEFAULT '',
                        Body  TEXT    NOT NULL DEFAULT ''
                    );
                    CREATE INDEX IF NOT EXISTS idx_alertlog_utc ON AlertLog(Utc);
                    """;
                await cmd.ExecuteNonQueryAsync();
            }

            // The version is stamped only after every earlier step has succeeded. If one throws,
            // the stamp is skipped and the next start repeats the migrations.
            if (ver != CurrentSchemaVersion)
            {
                cmd.CommandText = $"PRAGMA user_version = {CurrentSchemaVersion};";
                await cmd.ExecuteNonQueryAsync();
            }

            _logger.LogInformation("Veritabanı hazır (şema v{V}).", CurrentSchemaVersion);

            // Pruning runs on every initialization. It opens its own second connection while this
            // one is still open, which WAL mode allows.
            await PruneOlderThanAsync(_settings.DataRetentionDays);
        }
    }

    /// <summary>
    /// The column list here and SelectCols must name the same columns. The row's new id is fetched
    /// only for the log message.
    /// </summary>
    public async Task SaveResultAsync(SpeedTestResult result)
    {
        using var conn = CreateConnection();
        await conn.OpenAsync();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO SpeedTestResults
                (Timestamp, DownloadMbps, UploadMbps, PingMs,
                 Isp, ServerName, ResultUrl, IsSuccess, ErrorMessage, ErrorKind,
                 JitterMs, PacketLossPct, ServerLocation, IsManual,
                 NetworkName, ConnectionType, AdapterName,
                 DownloadLatencyMs, UploadLatencyMs, BufferbloatGrade, Diagnosis, DiagnosisDetail, Backend)
            VALUES
                (@ts, @dl, @ul, @ping,
                 @isp, @srv, @url, @ok, @err, @ek,
                 @jit, @loss, @loc, @man,
                 @net, @ctype, @adapter,
                 @dlat, @ulat, @bb, @diag, @diagd, @backend)
            """;
        // Always write a UTC round-trip timestamp — TryParseTimestamp assumes UTC
        // when no explicit offset is present, so writing local-time strings would
        // silently shift the stored instant.
        cmd.Parameters.AddWithValue("@ts",      ToUtc(result.Timestamp).ToString("o", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("@dl",      result.DownloadMbps);
        cmd.Parameters.AddWithValue("@ul",      result.UploadMbps);
        cmd.Parameters.AddWithValue("@ping",    result.PingMs);
        cmd.Parameters.AddWithValue("@isp",     (object?)result.Isp         ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@srv",     (object?)result.ServerName  ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@url",     (object?)result.ResultUrl   ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ok",      result.IsSuccess ? 1 : 0);
        cmd.Parameters.AddWithValue("@err",     (object?)result.ErrorMessage ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ek",      (int)result.ErrorKind);
        // Missing optional measures are stored as NULL, so ReadResultsAsync reads them back as
        // null rather than 0.
        cmd.Parameters.AddWithValue("@jit",     result.JitterMs.HasValue ? result.JitterMs.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@loss",    result.PacketLossPct.HasValue ? result.PacketLossPct.Value : DBNull.Value);
        string? loc = result.ServerLocation;
        // ServerLocation is cut to 128 characters, the same limit NullableString applies to the
        // other text fields.
        if (loc != null && loc.Length > 128) loc = loc[..128];
        cmd.Parameters.AddWithValue("@loc",     (object?)loc ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@man",     result.IsManual ? 1 : 0);
        cmd.Parameters.AddWithValue("@net",     NullableString(result.NetworkName));
        cmd.Parameters.AddWithValue("@ctype",   NullableString(result.ConnectionType));
        cmd.Parameters.AddWithValue("@adapter", NullableString(result.AdapterName));
        cmd.Parameters.AddWithValue("@dlat",    result.DownloadLatencyMs.HasValue ? result.DownloadLatencyMs.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@ulat",    result.UploadLatencyMs.HasValue ? result.UploadLatencyMs.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@bb",      NullableString(result.BufferbloatGrade));
        cmd.Parameters.AddWithValue("@diag",    (int)result.Diagnosis);
        cmd.Parameters.AddWithValue("@diagd",   NullableString(result.DiagnosisDetail));
        cmd.Parameters.AddWithValue("@backend", NullableString(result.Backend));

        await cmd.ExecuteNonQueryAsync();

        // last_insert_rowid is per connection, so asking on the same connection right after the
        // INSERT returns this row's id.
        cmd.CommandText = "SELECT last_insert_rowid();";
        cmd.Parameters.Clear();
        long id = Convert.ToInt64(await cmd.ExecuteScalarAsync());
        _logger.LogInformation("Sonuç kaydedildi (Id={Id}, başarılı={Ok}, manuel={Manual}).", id, result.IsSuccess, result.IsManual);
    }

    /// <summary>
    /// Orders by Id (insertion order), not by the stored timestamp. The count is clamped to
    /// 1..10000, so 0 still returns one row.
    /// </summary>
    public async Task<List<SpeedTestResult>> GetRecentSuccessfulAsync(int count)
    {
        using var conn = CreateConnection();
        await conn.OpenAsync();

        var cmd = conn.CreateCommand();
        cmd.CommandText = $"""
            SELECT {SelectCols}
            FROM   SpeedTestResults
            WHERE  IsSuccess = 1
            ORDER  BY Id DESC
            LIMIT  @limit
            """;
        cmd.Parameters.AddWithValue("@limit", Math.Clamp(count, 1, 10000));

        // Rows that fail to parse are skipped, so the list can be shorter than the limit even when
        // more rows exist.
        return await ReadResultsAsync(cmd, _logger);
    }

    /// <summary>
    /// Unlike GetRecentSuccessfulAsync, failed tests are included.
    /// </summary>
    public async Task<List<SpeedTestResult>> GetAllAsync(int limit = 200)
    {
        using var conn = CreateConnection();
        await conn.OpenAsync();

        var cmd = conn.CreateCommand();
        cmd.CommandText = $"""
            SELECT {SelectCols}
            FROM   SpeedTestResults
            ORDER  BY Id DESC
            LIMIT  @limit
            """;
        cmd.Parameters.AddWithValue("@limit", Math.Clamp(limit, 1, 10000));

        return await ReadResultsAsync(cmd, _logger);
    }

    /// <summary>
    /// Returns results filtered by an optional UTC lower bound, newest first by timestamp.
    /// Bounded (default 5000) so an unbounded history can't balloon memory.
    /// </summary>
    public async Task<List<SpeedTestResult>> GetResultsSinceUtcAsync(DateTime? sinceUtc, int max = 5000)
    {
        max = Math.Clamp(max, 1, 50000);
        using var conn = CreateConnection();
        await conn.OpenAsync();
        var cmd = conn.CreateCommand();
        // Without a bound, only the newest max rows by Id are fetched. With a bound, every row is
        // read because the cutoff can only be applied after timestamps are parsed.
        cmd.CommandText = sinceUtc is null
            ? $"SELECT {SelectCols} FROM SpeedTestResults ORDER BY Id DESC LIMIT @limit"
            : $"SELECT {SelectCols} FROM SpeedTestResults ORDER BY Id DESC";
        if (sinceUtc is null) cmd.Parameters.AddWithValue("@limit", max);

        // Timestamps are parsed while reading, then filtered against the UTC bound.
        var all = await ReadResultsAsync(cmd, _logger);
        if (sinceUtc is { } cut)
        {
            var from = ToUtc(cut);
            // Both sides are UTC here: parsed timestamps come out of ToUtc, and the cutoff goes
            // through ToUtc too.
            all = all.Where(r => r.Timestamp >= from).ToList();
        }
        // Newest-first sort by timestamp, then re-bound.
        all.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));
        // The sort comes before the trim, so the newest rows by timestamp survive. For example,
        // with max 5000 and 7000 matching rows, the oldest 2000 are dropped.
        if (all.Count > max) all.RemoveRange(max, all.Count - max);
        return all;
    }

    /// <summary>
    /// Any error is logged and yields an empty list. DISTINCT compares with the column's default
    /// binary collation, so names that differ only in case each appear once; NOCASE affects only
    /// the ordering.
    /// </summary>
    public async Task<List<string>> GetDistinctNetworksAsync()
    {
        var list = new List<string>();
        try
        {
            using var conn = CreateConnection();
            await conn.OpenAsync();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT DISTINCT NetworkName FROM SpeedTestResults WHERE NetworkName IS NOT NULL AND NetworkName <> '' ORDER BY NetworkName COLLATE NOCASE";
            using var rd = await cmd.ExecuteReaderAsync();
            while (await rd.ReadAsync()) list.Add(rd.GetString(0));
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Ağ listesi okunamadı"); }
        return list;
    }

    /// <summary>
    /// Counts successful, non-manual tests in the half-open range [from, to). Only the 1000 most
    /// recent successful rows by Id are examined.
    /// </summary>
    public async Task<int> CountSuccessfulTestsBetweenUtcAsync(DateTime fromUtc, DateTime toUtc)
    {
        var rows = await GetRecentSuccessfulAsync(1000);
        var from = ToUtc(fromUtc);
        var to = ToUtc(toUtc);
        return rows.Count(r => !r.IsManual && r.Timestamp >= from && r.Timestamp < to);
    }

    public Task<int> GetTodayTestCountAsync()
    {
        var today = DateTime.Now.Date;
        // Local midnight of today and tomorrow are converted to UTC. At UTC+3, for example, the
        // window starts at 21:00 UTC of the previous day.
        return CountSuccessfulTestsBetweenUtcAsync(today.ToUniversalTime(), today.AddDays(1).ToUniversalTime());
    }

    public async Task<DateTime?> GetLastTestTimeAsync()
    {
        // Bounded window instead of all successful rows: the newest timestamp
        // among the latest 20 successful tests.
        var rows = await GetRecentSuccessfulAsync(20);
        // Max is used instead of the first row because Id order and timestamp order can differ.
        return rows.Count == 0 ? null : rows.Max(r => r.Timestamp);
    }

    public async Task PruneOlderThanAsync(int days)
    {
        if (days <= 0) return; // 0 = kalıcı saklama
        try
        {
            using var conn = CreateConnection();
            await conn.OpenAsync();
            var cmd = conn.CreateCommand();
            // The cutoff is compared as text. Values written by this class use the same UTC
            // round-trip format, so text order matches time order.
            cmd.CommandText = "DELETE FROM SpeedTestResults WHERE Timestamp < @cut";
            // Mutlak UTC kesim noktası.
            cmd.Parameters.AddWithValue("@cut", DateTime.UtcNow.AddDays(-days).ToString("o", CultureInfo.InvariantCulture));
            int n = await cmd.ExecuteNonQueryAsync();
            if (n > 0) _logger.LogInformation("{N} eski kayıt silindi (>{D} gün).", n, days);

            // Outages and AlertLog reuse the same @cut parameter against their own UTC columns.
            cmd.CommandText = "DELETE FROM Outages WHERE StartUtc < @cut";
            await cmd.ExecuteNonQueryAsync();

            cmd.CommandText = "DELETE FROM AlertLog WHERE Utc < @cut"; // v9: uyarı defteri de veriyle birlikte temizlenir
            await cmd.ExecuteNonQueryAsync();

            // UsageDaily keys on local calendar dates, so it gets its own parameter, built as a
            // yyyy-MM-dd string from local time.
            cmd.Parameters.Clear();
            cmd.CommandText = "DELETE FROM UsageDaily WHERE Date < @d";
            cmd.Parameters.AddWithValue("@d", DateOnly.FromDateTime(DateTime.Now.AddDays(-days)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // There is no transaction around these deletes. A failure partway through is only
            // logged, and the tables already pruned stay pruned.
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Eski kayıt temizliği başarısız"); }
    }

    /// <summary>
    /// An Id that doesn't exist deletes nothing; the zero count is logged and no error is raised.
    /// </summary>
    public async Task DeleteByIdAsync(int id)
    {
        using var conn = CreateConnection();
        await conn.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM SpeedTestResults WHERE Id = @id";
        cmd.Parameters.AddWithValue("@id", id);
        int n = await cmd.ExecuteNonQueryAsync();
        _logger.LogInformation("Kayıt silindi (Id={Id}, etkilenen={N}).", id, n);
    }

    /// <summary>
    /// Clears only the results table. Outages, usage totals and alerts stay, and the file is not
    /// compacted.
    /// </summary>
    public async Task DeleteAllAsync()
    {
        using var conn = CreateConnection();
        await conn.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM SpeedTestResults";
        int n = await cmd.ExecuteNonQueryAsync();
        _logger.LogWarning("Kullanıcı tüm geçmişi sildi ({N} kayıt).", n);
    }

    /// <summary>
    /// Empties all four tables inside one transaction, so either every table is emptied or, if a
    /// delete throws before Commit, disposing the transaction rolls all of them back.
    /// </summary>
    public async Task DeleteAllDataAsync()
    {
        using var conn = CreateConnection();
        await conn.OpenAsync();

        long n = 0;
        using (var tx = conn.BeginTransaction())
        {
            // DELETE leaves the AUTOINCREMENT counters in sqlite_sequence untouched, so new Ids
            // continue above the old maximum.
            foreach (string table in new[] { "SpeedTestResults", "Outages", "UsageDaily", "AlertLog" })
            {
                var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM " + table;
                n += await cmd.ExecuteNonQueryAsync();
            }
            tx.Commit();
        }

        // DELETE dosyayı küçültmez; gerçek boyut düşürme VACUUM ile (transaction DIŞINDA).
        var vacuum = conn.CreateCommand();
        // VACUUM rewrites the whole file, so its duration grows with the database size it starts
        // from.
        vacuum.CommandText = "VACUUM";
        await vacuum.ExecuteNonQueryAsync();
        _logger.LogWarning("Kullanıcı TÜM verileri sildi ({N} satır).", n);
    }

    /// <summary>
    /// Kesinti kaydı açar ve yeni kaydın Id'sini döner.
    /// </summary>
    public async Task<int> InsertOutageAsync(OutageEvent ev)
    {
        // Returns the new outage's Id, which the caller later passes to CloseOutageAsync.
        using var conn = CreateConnection();
        await conn.OpenAsync();
        var cmd = conn.CreateCommand();
        // The INSERT yields no rows, so the scalar comes from the SELECT. It runs on the same
        // connection and therefore returns the id just inserted.
        cmd.CommandText = "INSERT INTO Outages (StartUtc, EndUtc, Kind, NetworkName, Details)\n" +
                          "VALUES (@s, @e, @k, @n, @d);\nSELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@s", ToUtc(ev.StartUtc).ToString("o", CultureInfo.InvariantCulture));
        // An outage still in progress is stored with EndUtc NULL until one of the close methods
        // fills it in.
        cmd.Parameters.AddWithValue("@e", ev.EndUtc is { } e ? ToUtc(e).ToString("o", CultureInfo.InvariantCulture) : DBNull.Value);
        cmd.Parameters.AddWithValue("@k", (int)ev.Kind);
        // NetworkName is cut to 128 characters; Details is stored at full length.
        cmd.Parameters.AddWithValue("@n", ev.NetworkName is not null
            ? (ev.NetworkName.Length > 128 ? ev.NetworkName[..128] : ev.NetworkName)
            : DBNull.Value);
        cmd.Parameters.AddWithValue("@d", ev.Details ?? (object)DBNull.Value);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    /// <summary>
    /// COALESCE keeps the stored Kind when no new kind is passed. An unknown id updates nothing and
    /// raises no error.
    /// </summary>
    public async Task CloseOutageAsync(int id, DateTime endUtc, OutageKind? kind = null)
    {
        using var conn = CreateConnection();
        await conn.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Outages SET EndUtc = @e, Kind = COALESCE(@k, Kind) WHERE Id = @id";
        cmd.Parameters.AddWithValue("@e", ToUtc(endUtc).ToString("o", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("@k", kind.HasValue ? (int)kind.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Closes every outage still open, giving all of them the same end time, and overwrites their
    /// Details with UI.S.OutDanglingDetails.
    /// </summary>
    public async Task CloseDanglingOutagesAsync(DateTime endUtc)
    {
        using var conn = CreateConnection();
        await conn.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Outages SET EndUtc = @e, Details = @d WHERE EndUtc IS NULL";
        cmd.Parameters.AddWithValue("@e", ToUtc(endUtc).ToString("o", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("@d", UI.S.OutDanglingDetails);
        int n = await cmd.ExecuteNonQueryAsync();
        if (n > 0) _logger.LogInformation("{N} açık kesinti kapatıldı.", n);
    }

    /// <summary>
    /// Keeps outages that are still open or that ended at or after the cutoff. With a 12:00 cutoff,
    /// 11:00–11:30 is dropped, while 11:00–12:10 and 11:00–open are kept. Rows with an unreadable
    /// start are skipped.
    /// </summary>
    public async Task<List<OutageEvent>> GetOutagesSinceUtcAsync(DateTime? sinceUtc, int max = 5000)
    {
        max = Math.Clamp(max, 1, 50000);
        var list = new List<OutageEvent>();
        using var conn = CreateConnection();
        await conn.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id, StartUtc, EndUtc, Kind, NetworkName, Details FROM Outages ORDER BY Id DESC";
        using var rd = await cmd.ExecuteReaderAsync();
        var from = sinceUtc is { } c ? (DateTime?)ToUtc(c) : null;
        while (await rd.ReadAsync())
        {
            if (!TryParseTimestamp(rd.IsDBNull(1) ? null : rd.GetString(1), out var start)) continue;
            DateTime? end = null;
            // An end value that is present but unparseable is treated like NULL, so the outage
            // counts as still open.
            if (!rd.IsDBNull(2) && TryParseTimestamp(rd.GetString(2), out var e)) end = e;
            if (from is { } f && end is { } e2 && e2 < f) continue;
            list.Add(new OutageEvent
            {
                Id = rd.GetInt32(0),
                StartUtc = start,
                EndUtc = end,
                Kind = (OutageKind)rd.GetInt32(3),
                NetworkName = rd.IsDBNull(4) ? null : rd.GetString(4),
                Details = rd.IsDBNull(5) ? null : rd.GetString(5)
            });
        }
        // The final order is by start time, newest first, and the max limit is applied after
        // sorting.
        list.Sort((a, b) => b.StartUtc.CompareTo(a.StartUtc));
        if (list.Count > max) list.RemoveRange(max, list.Count - max);
        return list;
    }

    // ---- Uyarı defteri (v9) -----------------------------------------------------------------
    // Kind, uyarı türünün int değeri olarak saklanır.
    private const int MaxAlertRows = 2000; // tablonun tutacağı en fazla kayıt

    /// <summary>Uyarı kaydı ekler. MaxAlertRows aşılınca en eski kayıtlar kırpılır.</summary>
    public async Task InsertAlertAsync(AlertLogEntry a)
    {
        // Insert and trim run as one command. The DELETE removes every Id at or below MAX(Id) −
        // 2000: after an insert that reaches Id 2500, Ids up to 500 go. Gaps in Ids leave fewer
        // than 2000 rows.
        using var conn = CreateConnection();
        await conn.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO AlertLog (Utc, Kind, Title, Body) VALUES (@u, @k, @t, @b);
            DELETE FROM AlertLog WHERE Id <= (SELECT MAX(Id) FROM AlertLog) - @max;
            """;
        // An entry whose Utc is the default DateTime is stamped with the current time instead.
        cmd.Parameters.AddWithValue("@u", ToUtc(a.Utc == default ? DateTime.UtcNow : a.Utc).ToString("o", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("@k", (int)a.Kind);
        // Title and body are limited by AlertKinds.Clip to AlertKinds.MaxTitle and
        // AlertKinds.MaxBody before storage.
        cmd.Parameters.AddWithValue("@t", AlertKinds.Clip(a.Title, AlertKinds.MaxTitle));
        cmd.Parameters.AddWithValue("@b", AlertKinds.Clip(a.Body, AlertKinds.MaxBody));
        cmd.Parameters.AddWithValue("@max", MaxAlertRows);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Uyarıları en yeniden eskiye döner; Utc değeri okunamayan satırlar atlanır.</summary>
    public async Task<List<AlertLogEntry>> GetAlertsSinceUtcAsync(DateTime? sinceUtc, int max = 5000)
    {
        // Unlike outages, alerts are filtered by their own single timestamp. The final order is by
        // that time, newest first.
        max = Math.Clamp(max, 1, 50000);
        var list = new List<AlertLogEntry>();
        using var conn = CreateConnection();
        await conn.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id, Utc, Kind, Title, Body FROM AlertLog ORDER BY Id DESC";
        using var rd = await cmd.ExecuteReaderAsync();
        var from = sinceUtc is { } c ? (DateTime?)ToUtc(c) : null;
        while (await rd.ReadAsync())
        {
            if (!TryParseTimestamp(rd.IsDBNull(1) ? null : rd.GetString(1), out var utc)) continue;
            if (from is { } f && utc < f) continue;
            list.Add(new AlertLogEntry
            {
                Id = rd.GetInt32(0),
                Utc = utc,
                Kind = AlertKinds.FromInt(rd.GetInt32(2)),
                Title = rd.IsDBNull(3) ? "" : rd.GetString(3),
                Body = rd.IsDBNull(4) ? "" : rd.GetString(4)
            });
        }
        list.Sort((a, b) => b.Utc.CompareTo(a.Utc));
        if (list.Count > max) list.RemoveRange(max, list.Count - max);
        return list;
    }

    /// <summary>
    /// An empty list returns before any connection is opened. All deltas are written in one
    /// transaction, and the upsert adds to existing totals: a stored 100/50 plus a delta of 20/5
    /// becomes 120/55. If one row throws, the using-disposed transaction rolls back the whole
    /// batch.
    /// </summary>
    public async Task AddUsageAsync(IReadOnlyList<UsageDelta> deltas)
    {
        if (deltas.Count == 0) return;
        using var conn = CreateConnection();
        await conn.OpenAsync();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO UsageDaily (Date, NetworkName, BytesIn, BytesOut)
            VALUES (@d, @n, @i, @o)
            ON CONFLICT(Date, NetworkName) DO UPDATE SET
                BytesIn  = BytesIn  + excluded.BytesIn,
                BytesOut = BytesOut + excluded.BytesOut
            """;
        // The four parameters are created once, and their values are swapped for each delta, so
        // the same statement runs again per row.
        var pd = cmd.Parameters.Add("@d", SqliteType.Text);
        var pn = cmd.Parameters.Add("@n", SqliteType.Text);
        var pi = cmd.Parameters.Add("@i", SqliteType.Integer);
        var po = cmd.Parameters.Add("@o", SqliteType.Integer);
        foreach (var t in deltas)
        {
            pd.Value = t.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The same normalization is applied to the filter in GetUsageAsync, so writes and
            // lookups use matching keys.
            pn.Value = UsageKeys.NormalizeNetwork(t.Network);
            pi.Value = t.BytesIn;
            po.Value = t.BytesOut;
            await cmd.ExecuteNonQueryAsync();
        }
        tx.Commit();
    }

    /// <summary>
    /// The date range is inclusive on both ends and compared as yyyy-MM-dd text. A null network
    /// returns every network. Rows with an unparseable date are skipped. On an error, whatever rows
    /// were collected so far are returned after logging.
    /// </summary>
    public async Task<List<UsageDailyRow>> GetUsageAsync(DateOnly from, DateOnly to, string? network = null)
    {
        var list = new List<UsageDailyRow>();
        try
        {
            using var conn = CreateConnection();
            await conn.OpenAsync();
            var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT Date, NetworkName, BytesIn, BytesOut FROM UsageDaily
                WHERE Date >= @f AND Date <= @t AND (@n IS NULL OR NetworkName = @n COLLATE NOCASE)
                ORDER BY Date DESC, NetworkName
                """;
            cmd.Parameters.AddWithValue("@f", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("@t", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("@n", network is null ? DBNull.Value : UsageKeys.NormalizeNetwork(network));
            using var rd = await cmd.ExecuteReaderAsync();
            while (await rd.ReadAsync())
            {
                if (DateOnly.TryParseExact(rd.GetString(0), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                    list.Add(new UsageDailyRow(d, rd.GetString(1), rd.GetInt64(2), rd.GetInt64(3)));
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Veri kullanımı okunamadı"); }
        return list;
    }

    /// <summary>
    /// This is the only place connections are created, so the maintenance check applies to every
    /// operation. Connections created before maintenance began keep running.
    /// </summary>
    private SqliteConnection CreateConnection()
    {
        if (_maintenance) throw MaintenanceError();
        return new SqliteConnection(_connectionString);
        static InvalidOperationException MaintenanceError() => new("Veritabanı bakımda (geri yükleme).");
    }

    /// <summary>Geri yükleme öncesi yeni bağlantıları engeller, süren işlemlerin bitmesini
    /// bekler ve bağlantı havuzunu boşaltır. Dönen nesne dispose edilince bakım biter.</summary>
    public async Task<IDisposable> EnterMaintenanceAsync()
    {
        // A second call while maintenance is already on throws instead of nesting.
        if (_maintenance) throw new InvalidOperationException("Bakım zaten sürüyor.");
        _maintenance = true;
        // If the waits or the pool clearing throw, the flag is reset before rethrowing, so a
        // failed entry doesn't leave every later call blocked.
        try
        {
            // Süren işlemlerin bitmesi için bekleme.
            await Task.Delay(400);
            SqliteConnection.ClearAllPools();
            await Task.Delay(100);
        }
        catch { _maintenance = false; throw; }
        // Until the caller disposes this scope, each method that opens a connection throws
        // InvalidOperationException, except GetDistinctNetworksAsync, PruneOlderThanAsync and
        // GetUsageAsync, which log the error and return an empty or no-op result.
        return new MaintenanceScope(this);
    }

    /// <summary>
    /// Disposing more than once only clears the flag again.
    /// </summary>
    private sealed class MaintenanceScope(DatabaseService db) : IDisposable
    {
        public void Dispose() => db._maintenance = false;
    }

    /// <summary>Always produce a UTC round-trip value, regardless of how the caller's DateTime.Kind is set.</summary>
    private static DateTime ToUtc(DateTime dt) => dt.Kind switch
    {
        DateTimeKind.Utc   => dt,
        DateTimeKind.Local => dt.ToUniversalTime(),
        _                  => DateTime.SpecifyKind(dt, DateTimeKind.Local).ToUniversalTime()
    };

    /// <summary>Metni 128 karaktere kırpar; null ise DBNull döner.</summary>
    internal static object NullableString(string? v) => v is { Length: > 128 } k ? k[..128]
                : v is not null ? v : DBNull.Value;

    /// <summary>
    /// RoundtripKind keeps a trailing "Z" as UTC and turns an explicit offset into local time.
    /// ToUtc then converts to UTC, and a string with neither suffix is read as local time before
    /// conversion.
    /// </summary>
    private static bool TryParseTimestamp(string? text, out DateTime utc)
    {
        utc = default;
        // Null, empty or whitespace input returns false, and callers skip that row.
        if (string.IsNullOrWhiteSpace(text)) return false;
        if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
            return false;
        utc = ToUtc(dt);
        return true;
    }

    /// <summary>Sonuç satırlarını okur; zaman damgası bozuk ya da okunamayan satırlar
    /// atlanıp loglanır.</summary>
    private static async Task<List<SpeedTestResult>> ReadResultsAsync(SqliteCommand cmd, ILogger logger)
    {
        // The reader ordinals below follow the column order of SelectCols. Each row is read inside
        // its own try, so one bad row is logged and skipped without ending the read.
        var list = new List<SpeedTestResult>();
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            try
            {
                // A row without a parseable timestamp is logged with its Id and skipped.
                if (!TryParseTimestamp(reader.IsDBNull(1) ? null : reader.GetString(1), out var ts))
                {
                    logger.LogWarning("Bozuk zaman damgası, satır atlandı (Id={Id})", reader.GetInt32(0));
                    continue;
                }
                // Columns added by later migrations can be NULL on older rows, so they are read as
                // nullable: null for text and measures, None for the two enums, false for
                // IsManual.
                list.Add(new SpeedTestResult
                {
                    Id           = reader.GetInt32(0),
                    Timestamp    = ts,
                    DownloadMbps = reader.GetDouble(2),
                    UploadMbps   = reader.GetDouble(3),
                    PingMs       = reader.GetDouble(4),
                    Isp          = reader.IsDBNull(5)  ? null : reader.GetString(5),
                    ServerName   = reader.IsDBNull(6)  ? null : reader.GetString(6),
                    ResultUrl    = reader.IsDBNull(7)  ? null : reader.GetString(7),
                    IsSuccess    = reader.GetInt32(8) == 1,
                    ErrorMessage = reader.IsDBNull(9)  ? null : reader.GetString(9),
                    ErrorKind    = reader.IsDBNull(10) ? SpeedTestErrorKind.None : (SpeedTestErrorKind)reader.GetInt32(10),
                    JitterMs        = reader.IsDBNull(11) ? null : reader.GetDouble(11),
                    PacketLossPct   = reader.IsDBNull(12) ? null : reader.GetDouble(12),
                    ServerLocation  = reader.IsDBNull(13) ? null : reader.GetString(13),
                    IsManual        = !reader.IsDBNull(14) && reader.GetInt32(14) == 1,
                    NetworkName     = reader.IsDBNull(15) ? null : reader.GetString(15),
                    ConnectionType  = reader.IsDBNull(16) ? null : reader.GetString(16),
                    AdapterName     = reader.IsDBNull(17) ? null : reader.GetString(17),
                    DownloadLatencyMs = reader.IsDBNull(18) ? null : reader.GetDouble(18),
                    UploadLatencyMs   = reader.IsDBNull(19) ? null : reader.GetDouble(19),
                    BufferbloatGrade  = reader.IsDBNull(20) ? null : reader.GetString(20),
                    Diagnosis         = reader.IsDBNull(21) ? DiagnosisCode.None : (DiagnosisCode)reader.GetInt32(21),
                    DiagnosisDetail   = reader.IsDBNull(22) ? null : reader.GetString(22),
                    Backend           = reader.IsDBNull(23) ? null : reader.GetString(23)
                });
            }
            catch (Exception ex) { logger.LogWarning(ex, "Bozuk satır atlandı"); }
        }
        // The reader is disposed when this method returns. The connection belongs to the calling
        // method and is disposed after the await.
        return list;
    }
}
