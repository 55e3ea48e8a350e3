/*
 * Keeps card pass events in a local SQLite file so they survive while the gateway is offline and
 * can be sent on later. The constructor builds a per-user file path and ensures the schema exists,
 * so every instance is ready before its first call. Each method then opens its own short-lived
 * connection from the shared connection string. Events are written with InsertPassLogAsync and
 * read back newest first for display. They are also pulled oldest first as unsynced batches, whose
 * ids go back to MarkLogsAsSyncedAsync once delivered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using MitaRix.PdksGateway.Models;

namespace MitaRix.PdksGateway.Services
{
    public class LocalDbService
    {
        /// <summary>
        /// This is the only state the methods share. It is set once in the constructor and points
        /// at the database file under the local application data folder.
        /// </summary>
        private readonly string _connectionString;

        public LocalDbService()
        {
            // Veritabanı dosyası yolu (LocalAppData)
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string gatewayFolder = Path.Combine(appDataPath, "MitaRixPdksGateway");
            // CreateDirectory does nothing when the folder already exists, so repeated
            // construction is harmless. SQLite creates a missing database file on first open, but
            // it does not create missing folders.
            Directory.CreateDirectory(gatewayFolder);

            string dbPath = Path.Combine(gatewayFolder, "gateway_local.db");
            _connectionString = $"Data Source={dbPath}";

            // This must run after the connection string is assigned, because it opens a connection
            // with it.
            InitializeDatabase();
        }

        private void InitializeDatabase()
        {
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                string sql = @"
            CREATE TABLE IF NOT EXISTS OfflinePassLogs (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                DeviceCode TEXT,
                DeviceName TEXT,
                CardUid TEXT NOT NULL,
                EnrollNumber INTEGER,
                EventTime TEXT NOT NULL,
                PersonName TEXT,
                PersonRole TEXT,
                ClassOrDepartment TEXT,
                Direction TEXT,
                IsAccessGranted INTEGER,
                StatusMessage TEXT,
                IsSynced INTEGER DEFAULT 0
            );

            CREATE TABLE IF NOT EXISTS Whitelist (
                CardUid TEXT PRIMARY KEY,
                PersonName TEXT NOT NULL,
                PersonRole TEXT NOT NULL,
                ClassOrDepartment TEXT,
                IsActive INTEGER DEFAULT 1
            );
        ";
                // IF NOT EXISTS makes this step repeatable, so existing tables and their rows are
                // left untouched on later starts.
                connection.Execute(sql);

                // On a fresh file this column already exists from the CREATE above, so the ALTER
                // fails and the exception is swallowed. A file whose table was made without the
                // column gets it added here. The next line works the same way for DeviceName.
                try { connection.Execute("ALTER TABLE OfflinePassLogs ADD COLUMN DeviceCode TEXT"); } catch { }
                try { connection.Execute("ALTER TABLE OfflinePassLogs ADD COLUMN DeviceName TEXT"); } catch { }
            }
        }

        /// <summary>
        /// EventTime is stored as round-trip "o" text and the booleans as 0 or 1 integers, matching
        /// what the query methods parse back. Dapper opens the closed connection for the call and
        /// closes it afterward.
        /// </summary>
        public async Task InsertPassLogAsync(PassLogItem log)
        {
            using var conn = new SqliteConnection(_connectionString);
            await conn.ExecuteAsync(@"
            INSERT INTO OfflinePassLogs 
            (DeviceCode, DeviceName, CardUid, EnrollNumber, EventTime, PersonName, PersonRole, ClassOrDepartment, Direction, IsAccessGranted, StatusMessage, IsSynced)
            VALUES (@DeviceCode, @DeviceName, @CardUid, @EnrollNumber, @EventTime, @PersonName, @PersonRole, @ClassOrDepartment, @Direction, @IsAccessGranted, @StatusMessage, @IsSynced)",
                new
                {
                    log.DeviceCode,
                    log.DeviceName,
                    log.CardUid,
                    log.EnrollNumber,
                    EventTime = log.EventTime.ToString("o"),
                    log.PersonName,
                    log.PersonRole,
                    log.ClassOrDepartment,
                    log.Direction,
                    IsAccessGranted = log.IsAccessGranted ? 1 : 0,
                    log.StatusMessage,
                    IsSynced = log.IsSynced ? 1 : 0
                });
        }

        /// <summary>
        /// Returns at most limit rows, newest first by the auto-increment Id. For example, with Ids
        /// 1 to 120 present and limit 50, the result runs from Id 120 down to 71.
        /// </summary>
        public async Task<List<PassLogItem>> GetRecentLogsAsync(int limit = 50)
        {
            using var conn = new SqliteConnection(_connectionString);
            var rows = await conn.QueryAsync(@"
            SELECT Id, DeviceCode, DeviceName, CardUid, EnrollNumber, EventTime, PersonName, PersonRole, ClassOrDepartment, Direction, IsAccessGranted, StatusMessage, IsSynced
            FROM OfflinePassLogs
            ORDER BY Id DESC
            LIMIT @limit", new { limit });

            var list = new List<PassLogItem>();
            foreach (var row in rows)
            {
                // SQLite integers arrive as long, hence the long casts and the == 1 tests. NULL
                // text columns fall back to fixed defaults, so rows stored without DeviceCode or
                // DeviceName still get values.
                list.Add(new PassLogItem
                {
                    Id = (long)row.Id,
                    DeviceCode = (string)(row.DeviceCode ?? "PDKS-01"),
                    DeviceName = (string)(row.DeviceName ?? "Turnike"),
                    CardUid = (string)row.CardUid,
                    EnrollNumber = (int)row.EnrollNumber,
                    EventTime = DateTime.Parse((string)row.EventTime),
                    PersonName = (string)(row.PersonName ?? "Bilinmeyen"),
                    PersonRole = (string)(row.PersonRole ?? "Öğrenci"),
                    ClassOrDepartment = (string)(row.ClassOrDepartment ?? "-"),
                    Direction = (string)(row.Direction ?? "Giriş"),
                    IsAccessGranted = (long)row.IsAccessGranted == 1,
                    StatusMessage = (string)(row.StatusMessage ?? "Başarılı"),
                    IsSynced = (long)row.IsSynced == 1
                });
            }
            return list;
        }

        /// <summary>
        /// Rows come oldest first, so delivering batch after batch keeps the original event order.
        /// IsSynced is set to false directly because the WHERE clause returns only rows holding 0.
        /// </summary>
        public async Task<List<PassLogItem>> GetUnsyncedLogsAsync(int limit = 100)
        {
            using var conn = new SqliteConnection(_connectionString);
            var rows = await conn.QueryAsync(@"
            SELECT Id, DeviceCode, DeviceName, CardUid, EnrollNumber, EventTime, PersonName, PersonRole, ClassOrDepartment, Direction, IsAccessGranted, StatusMessage, IsSynced
            FROM OfflinePassLogs
            WHERE IsSynced = 0
            ORDER BY Id ASC
            LIMIT @limit", new { limit });

            var list = new List<PassLogItem>();
            foreach (var row in rows)
            {
                list.Add(new PassLogItem
                {
                    Id = (long)row.Id,
                    DeviceCode = (string)(row.DeviceCode ?? "PDKS-01"),
                    DeviceName = (string)(row.DeviceName ?? "Turnike"),
                    CardUid = (string)row.CardUid,
                    EnrollNumber = (int)row.EnrollNumber,
                    EventTime = DateTime.Parse((string)row.EventTime),
                    PersonName = (string)(row.PersonName ?? "Bilinmeyen"),
                    PersonRole = (string)(row.PersonRole ?? "Öğrenci"),
                    ClassOrDepartment = (string)(row.ClassOrDepartment ?? "-"),
                    Direction = (string)(row.Direction ?? "Giriş"),
                    IsAccessGranted = (long)row.IsAccessGranted == 1,
                    StatusMessage = (string)(row.StatusMessage ?? "Başarılı"),
                    IsSynced = false
                });
            }
            return list;
        }

        public async Task MarkLogsAsSyncedAsync(IEnumerable<long> ids)
        {
            using var conn = new SqliteConnection(_connectionString);
            await conn.ExecuteAsync(@"
            UPDATE OfflinePassLogs SET IsSynced = 1 WHERE Id IN @ids", new { ids });
        }
    }
}
