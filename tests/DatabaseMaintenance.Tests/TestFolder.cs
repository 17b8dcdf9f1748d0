/*
 * Test helper that owns a temporary folder of embedded Firebird databases and runs SQL on them.
 * Create makes a database with its settings in either the legacy APPSETTINGS layout or the
 * migrated APP_SETTING layout. AddSetting and Setting pick the layout by asking TableExists, and
 * each SQL helper goes through Run on a connection of its own. Dispose removes the folder, and
 * tests in this assembly run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DatabaseMaintenance.Tests
{
    /// <summary>
    /// A fresh temporary folder with Firebird 3 databases made through the client beside the test
    /// assembly.
    /// </summary>
    internal sealed class TestFolder : IDisposable
    {
        /// <summary>
        /// Migration id that Create writes to the history table; the recording tests pair it with
        /// the migrated layout.
        /// </summary>
        public const string RecordingFileMigration = "20230307084714_MigrateRemainingSchema";

        /// <summary>
        /// Created on construction: a new subdirectory of the temp folder for each instance.
        /// </summary>
        public string Path { get; } = Directory.CreateTempSubdirectory("dbm-").FullName;

        public string LogPath => Directory.CreateDirectory(System.IO.Path.Combine(Path, "logs")).FullName;

        /// <summary>
        /// Creates the database with DBVersion in the legacy APPSETTINGS table, or, given a
        /// migration id, in APP_SETTING with that row in "__EFMigrationsHistory". No version makes
        /// a database without any app-settings table.
        /// </summary>
        public string Create(string fileName, int? version, string migration = null, params string[] statements)
        {
            string file = System.IO.Path.Combine(Path, fileName);
            // Page size 8192, forced writes on, and any existing file of that name is overwritten.
            FbConnection.CreateDatabase(ConnectionString(file), 8192, true, true);
            if (version != null)
            {
                // The sequence supplies the id of every row AddSetting inserts, DBVersion first.
                Execute(file, "CREATE SEQUENCE HIBERNATE_SEQUENCE");
                if (migration == null)
                {
                    Execute(file, "CREATE TABLE APPSETTINGS (SETTING_ID BIGINT NOT NULL PRIMARY KEY, VERSION INTEGER, LASTSAVED TIMESTAMP, CREATEDTIME TIMESTAMP, DBKEY VARCHAR(100), DBVALUE VARCHAR(100))");
                }
                else
                {
                    Execute(file, "CREATE TABLE APP_SETTING (ID BIGINT NOT NULL PRIMARY KEY, VERSION INTEGER, LAST_SAVED TIMESTAMP, CREATED_TIME TIMESTAMP, \"KEY\" VARCHAR(100), \"VALUE\" VARCHAR(100))");
                    Execute(file, "CREATE TABLE \"__EFMigrationsHistory\" (\"MigrationId\" VARCHAR(150) NOT NULL PRIMARY KEY, \"ProductVersion\" VARCHAR(32))");
                    Execute(file, "INSERT INTO \"__EFMigrationsHistory\" (\"MigrationId\") VALUES (@p0)", migration);
                }

                AddSetting(file, "DBVersion", version.ToString());
            }

            // Extra statements run after the settings exist; with no version they run on a
            // database without any settings table.
            foreach (var statement in statements)
            {
                Execute(file, statement);
            }

            return file;
        }

        public void AddSetting(string file, string key, string value)
        {
            // The layout is chosen by whether APP_SETTING exists; every row gets VERSION 1 and the
            // next sequence value as its id.
            string table = TableExists(file, "APP_SETTING") ? "APP_SETTING (ID, VERSION, \"KEY\", \"VALUE\")" : "APPSETTINGS (SETTING_ID, VERSION, DBKEY, DBVALUE)";
            Execute(file, $"INSERT INTO {table} VALUES (NEXT VALUE FOR HIBERNATE_SEQUENCE, 1, @p0, @p1)", key, value);
        }

        public string Setting(string file, string key)
        {
            // A missing key gives null from ExecuteScalar, so null is returned.
            return TableExists(file, "APP_SETTING")
                ? Scalar<string>(file, "SELECT \"VALUE\" FROM APP_SETTING WHERE \"KEY\" = @p0", key)
                : Scalar<string>(file, "SELECT DBVALUE FROM APPSETTINGS WHERE DBKEY = @p0", key);
        }

        /// <summary>
        /// Backs up and restores the database with its indices inactive, so that rows can break the
        /// primary key, as after a damaged restore.
        /// </summary>
        public void DeactivateIndices(string file)
        {
            var backupFile = new FbBackupFile(file + ".test.fbk");
            new FbBackup(ConnectionString(file)) { Verbose = true, BackupFiles = { backupFile } }.Execute();
            // Replace restores over the database itself, and DeactivateIndexes leaves its indices
            // inactive, those of primary keys included.
            new FbRestore(ConnectionString(file)) { Verbose = true, Options = FbRestoreFlags.Replace | FbRestoreFlags.DeactivateIndexes, BackupFiles = { backupFile } }.Execute();
            File.Delete(backupFile.BackupFile);
        }

        public void Execute(string file, string sql, params object[] values)
        {
            Run(file, sql, values, command => command.ExecuteNonQuery());
        }

        public T Scalar<T>(string file, string sql, params object[] values)
        {
            // The cast unboxes, so T must be the exact type the client returns for the column:
            // long for COUNT(*) and short for the MON$ values used in the tests. Any other type
            // throws InvalidCastException.
            return Run(file, sql, values, command => (T)command.ExecuteScalar());
        }

        public List<long> Column(string file, string sql)
        {
            return Run(file, sql, Array.Empty<object>(), command =>
            {
                var values = new List<long>();
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    values.Add(reader.GetInt64(0));
                }

                return values;
            });
        }

        public bool TableExists(string file, string table)
        {
            // Names are compared as stored in the system table, so callers pass them in the upper
            // case they were created with.
            return Scalar<long>(file, "SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME = @p0", table) > 0;
        }

        public void Dispose()
        {
            // Deletes the folder with every database and backup file in it.
            Directory.Delete(Path, true);
        }

        private static string ConnectionString(string file)
        {
            // Embedded server with the Firebird 3 client beside the test assembly; pooling is off,
            // so disposing a connection closes its attachment to the file.
            return new FbConnectionStringBuilder
            {
                Database = file,
                ServerType = FbServerType.Embedded,
                UserID = "SYSDBA",
                Password = "masterkey",
                Charset = "UTF8",
                Pooling = false,
                ClientLibrary = System.IO.Path.Combine(AppContext.BaseDirectory, @"Firebird3_x64\fbclient.dll")
            }.ConnectionString;
        }

        private static T Run<T>(string file, string sql, object[] values, Func<FbCommand, T> scope)
        {
            using var connection = new FbConnection(ConnectionString(file));
            connection.Open();
            using var transaction = connection.BeginTransaction();
            using var command = new FbCommand(sql, connection, transaction);
            for (var i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }

            T result = scope(command);
            transaction.Commit();
            return result;
        }
    }
}
