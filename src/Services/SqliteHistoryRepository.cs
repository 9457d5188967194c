/*
 * Stores and reads speed test results and per-app usage snapshots in a single SQLite database.
 * Every public member opens its own connection through OpenAsync, which first awaits the shared
 * schema task, and disposes that connection before returning. Because dates pass through
 * ToUtcTicks before binding, every comparison and ordering in the SQL is on plain integers, backed
 * by the indexes the schema creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using SpeedMonitor.Services.Interfaces;

namespace SpeedMonitor.Services
{
    /// <summary>
    /// Speed test results and per-app usage snapshots in one SQLite file. Times are stored as UTC
    /// ticks and come back with Kind Utc. The schema is created once, on the first call of any
    /// member, so callers that run before InitializeAsync finishes wait for it.
    /// </summary>
    public sealed class SqliteHistoryRepository : IHistoryRepository
    {
        private readonly string _connectionString;
        private readonly string _databasePath;
        /// <summary>
        /// Lazy's default mode is thread-safe, so concurrent first calls share a single
        /// CreateSchemaAsync task. Once that task has failed, it stays in the Lazy, and every later
        /// member awaits the same exception.
        /// </summary>
        private readonly Lazy<Task> _schema;

        /// <summary>
        /// Without a path the database is history.db in the program's app-data folder, beside the
        /// Logs folder.
        /// </summary>
        public SqliteHistoryRepository(string? databasePath = null)
        {
            _databasePath = databasePath ?? Path.Combine(FileLogService.AppDataDirectory, "history.db");
            // Opening this connection string creates the database file if it does not exist yet.
            _connectionString = new SqliteConnectionStringBuilder { DataSource = _databasePath }.ToString();
            _schema = new Lazy<Task>(CreateSchemaAsync);
        }

        /// <summary>
        /// Callers may await this to surface schema errors early; skipping it is allowed, since
        /// every member awaits the same task.
        /// </summary>
        public Task InitializeAsync() => _schema.Value;

        private async Task CreateSchemaAsync()
        {
            // GetFullPath turns a bare file name into a path with a folder, because
            // GetDirectoryName of a bare name is empty; CreateDirectory does nothing if the folder
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_databasePath))!);

            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            // Every statement uses IF NOT EXISTS, so running against an existing file changes
            // nothing. COLLATE NOCASE makes equality on AppName ignore ASCII case, and the
            // (AppName, PeriodStart) index serves the snapshot query's filter and ordering.
            command.CommandText = @"
                CREATE TABLE IF NOT EXISTS SpeedTestResults (
                    Id           INTEGER PRIMARY KEY AUTOINCREMENT,
                    TestedAt     INTEGER NOT NULL,
                    DownloadMbps REAL    NOT NULL,
                    UploadMbps   REAL    NOT NULL,
                    PingMs       REAL    NOT NULL,
                    JitterMs     REAL    NOT NULL,
                    Server       TEXT    NOT NULL,
                    Notes        TEXT    NOT NULL);
                CREATE INDEX IF NOT EXISTS IX_SpeedTestResults_TestedAt ON SpeedTestResults (TestedAt);
                CREATE TABLE IF NOT EXISTS AppUsageSnapshots (
                    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
                    AppName       TEXT    NOT NULL COLLATE NOCASE,
                    FriendlyName  TEXT    NOT NULL,
                    PeriodStart   INTEGER NOT NULL,
                    PeriodEnd     INTEGER NOT NULL,
                    DownloadBytes INTEGER NOT NULL,
                    UploadBytes   INTEGER NOT NULL);
                CREATE INDEX IF NOT EXISTS IX_AppUsageSnapshots_App ON AppUsageSnapshots (AppName, PeriodStart);";
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns an open connection that the caller owns and must dispose; the schema is awaited
        /// first, so no query runs against missing tables.
        /// </summary>
        private async Task<SqliteConnection> OpenAsync()
        {
            await _schema.Value;
            var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            return connection;
        }

        /// <summary>
        /// Local times are converted to UTC; Utc and Unspecified values are taken as UTC.
        /// </summary>
        private static long ToUtcTicks(DateTime value)
            => (value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value).Ticks;

        /// <summary>
        /// The Kind is set to Utc without any conversion, since the stored ticks are already UTC.
        /// </summary>
        private static DateTime FromUtcTicks(long ticks) => new DateTime(ticks, DateTimeKind.Utc);

        /// <summary>
        /// Deletes speed tests taken before the cutoff and snapshots whose period ended before it,
        /// then vacuums the file.
        /// </summary>
        public async Task PruneOldRecordsAsync(DateTime cutoffUtc)
        {
            await using var connection = await OpenAsync();
            await using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
                    DELETE FROM SpeedTestResults WHERE TestedAt < $cutoff;
                    DELETE FROM AppUsageSnapshots WHERE PeriodEnd < $cutoff;";
                // The comparison is strict, so a test taken exactly at the cutoff survives. A
                // snapshot whose period spans the cutoff is also kept, because only PeriodEnd is
                // checked.
                command.Parameters.AddWithValue("$cutoff", ToUtcTicks(cutoffUtc));
                await command.ExecuteNonQueryAsync();
            }
            await using (var vacuum = connection.CreateCommand())
            {
                // VACUUM rebuilds the file to hand back the space the deletes freed; it runs
                // outside any transaction, after the delete command has been disposed.
                vacuum.CommandText = "VACUUM;";
                await vacuum.ExecuteNonQueryAsync();
            }
        }

        public async Task SaveSpeedTestAsync(SpeedTestResultRecord record)
        {
            await using var connection = await OpenAsync();
            await using var command = connection.CreateCommand();
            // Id is left to AUTOINCREMENT, and every value is bound as a parameter, so server
            // names and notes never become part of the SQL text.
            command.CommandText = @"
                INSERT INTO SpeedTestResults (TestedAt, DownloadMbps, UploadMbps, PingMs, JitterMs, Server, Notes)
                VALUES ($testedAt, $download, $upload, $ping, $jitter, $server, $notes);";
            command.Parameters.AddWithValue("$testedAt", ToUtcTicks(record.TestedAt));
            command.Parameters.AddWithValue("$download", record.DownloadMbps);
            command.Parameters.AddWithValue("$upload", record.UploadMbps);
            command.Parameters.AddWithValue("$ping", record.PingMs);
            command.Parameters.AddWithValue("$jitter", record.JitterMs);
            command.Parameters.AddWithValue("$server", record.Server);
            command.Parameters.AddWithValue("$notes", record.Notes);
            await command.ExecuteNonQueryAsync();
        }

        public async Task<List<SpeedTestResultRecord>> GetSpeedTestHistoryAsync(int limit, int offset)
        {
            var results = new List<SpeedTestResultRecord>();
            await using var connection = await OpenAsync();
            await using var command = connection.CreateCommand();
            // TestedAt DESC lists the newest first, and Id DESC breaks ties between equal
            // timestamps so page boundaries stay stable. Example: limit 20 with offset 40 returns
            // rows 41 to 60 of that order.
            command.CommandText = @"
                SELECT Id, TestedAt, DownloadMbps, UploadMbps, PingMs, JitterMs, Server, Notes
                FROM SpeedTestResults
                ORDER BY TestedAt DESC, Id DESC
                LIMIT $limit OFFSET $offset;";
            command.Parameters.AddWithValue("$limit", limit);
            command.Parameters.AddWithValue("$offset", offset);
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Ordinals follow the SELECT list order, so changing the column list means
                // changing them too.
                results.Add(new SpeedTestResultRecord
                {
                    Id = reader.GetInt32(0),
                    TestedAt = FromUtcTicks(reader.GetInt64(1)),
                    DownloadMbps = reader.GetDouble(2),
                    UploadMbps = reader.GetDouble(3),
                    PingMs = reader.GetDouble(4),
                    JitterMs = reader.GetDouble(5),
                    Server = reader.GetString(6),
                    Notes = reader.GetString(7)
                });
            }
            return results;
        }

        public async Task<int> GetSpeedTestHistoryCountAsync()
        {
            await using var connection = await OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM SpeedTestResults;";
            // SQLite returns COUNT(*) as a 64-bit integer, so it is converted to int here.
            return Convert.ToInt32(await command.ExecuteScalarAsync());
        }

        public async Task ClearSpeedTestHistoryAsync()
        {
            await using var connection = await OpenAsync();
            await using var command = connection.CreateCommand();
            // Snapshots are left untouched, and AUTOINCREMENT keeps deleted ids from being handed
            // out again.
            command.CommandText = "DELETE FROM SpeedTestResults;";
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Enumerates the snapshots once and writes them in one transaction.
        /// </summary>
        public async Task SaveAppUsageSnapshotsAsync(IEnumerable<AppUsageSnapshot> snapshots)
        {
            await using var connection = await OpenAsync();
            // BeginTransactionAsync returns the base DbTransaction type; the cast gives the
            // command the SQLite transaction it takes.
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync();
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"
                INSERT INTO AppUsageSnapshots (AppName, FriendlyName, PeriodStart, PeriodEnd, DownloadBytes, UploadBytes)
                VALUES ($appName, $friendlyName, $periodStart, $periodEnd, $download, $upload);";
            // Parameters are created once with fixed types, and only their values change per row,
            // so one command serves every insert.
            var appName = command.Parameters.Add("$appName", SqliteType.Text);
            var friendlyName = command.Parameters.Add("$friendlyName", SqliteType.Text);
            var periodStart = command.Parameters.Add("$periodStart", SqliteType.Integer);
            var periodEnd = command.Parameters.Add("$periodEnd", SqliteType.Integer);
            var download = command.Parameters.Add("$download", SqliteType.Integer);
            var upload = command.Parameters.Add("$upload", SqliteType.Integer);

            foreach (var snapshot in snapshots)
            {
                appName.Value = snapshot.AppName;
                friendlyName.Value = snapshot.FriendlyName;
                periodStart.Value = ToUtcTicks(snapshot.PeriodStart);
                periodEnd.Value = ToUtcTicks(snapshot.PeriodEnd);
                download.Value = snapshot.DownloadBytes;
                upload.Value = snapshot.UploadBytes;
                await command.ExecuteNonQueryAsync();
            }
            // Reached only when every insert succeeded; if one throws, the transaction is disposed
            // uncommitted and no rows from this call remain. An empty sequence commits an empty
            // transaction.
            await transaction.CommitAsync();
        }

        /// <summary>
        /// Returns the app's snapshots whose period overlaps fromUtc..toUtc, oldest first. App names
        /// match without regard to case, like the usage engine's keys.
        /// </summary>
        public async Task<List<AppUsageSnapshot>> GetAppUsageSnapshotsAsync(string appName, DateTime fromUtc, DateTime toUtc)
        {
            var results = new List<AppUsageSnapshot>();
            await using var connection = await OpenAsync();
            await using var command = connection.CreateCommand();
            // Overlap test with inclusive ends: for a 10:00–11:00 range, a 09:30–10:00 snapshot
            // matches because PeriodEnd equals from, and so does 11:00–11:30, while 08:00–09:59
            // does not.
            command.CommandText = @"
                SELECT Id, AppName, FriendlyName, PeriodStart, PeriodEnd, DownloadBytes, UploadBytes
                FROM AppUsageSnapshots
                WHERE AppName = $appName AND PeriodEnd >= $from AND PeriodStart <= $to
                ORDER BY PeriodStart;";
            // Equality uses the column's NOCASE collation, so the caller's casing need not match
            // the stored name.
            command.Parameters.AddWithValue("$appName", appName);
            command.Parameters.AddWithValue("$from", ToUtcTicks(fromUtc));
            command.Parameters.AddWithValue("$to", ToUtcTicks(toUtc));
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                results.Add(new AppUsageSnapshot
                {
                    Id = reader.GetInt32(0),
                    AppName = reader.GetString(1),
                    FriendlyName = reader.GetString(2),
                    PeriodStart = FromUtcTicks(reader.GetInt64(3)),
                    PeriodEnd = FromUtcTicks(reader.GetInt64(4)),
                    DownloadBytes = reader.GetInt64(5),
                    UploadBytes = reader.GetInt64(6)
                });
            }
            return results;
        }
    }
}
