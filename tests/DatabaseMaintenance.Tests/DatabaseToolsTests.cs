/*
 * Integration tests of the database tools on real Firebird 3 databases made in a TestFolder. They
 * cover opening a file and reading its versions, rejecting a file that is not a database, the
 * size-based time estimate, per-caller counters in the settings table, and clearing the server id
 * by database version.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using DatabaseMaintenance.Exceptions;
using Xunit;

namespace DatabaseMaintenance.Tests
{
    public class DatabaseToolsTests
    {
        private readonly IDatabaseTools databaseTools = MaintenanceFactory.CreateDatabaseTools();

        [Fact]
        public async Task OpensFirebird3DatabasesAndReadsTheirVersions()
        {
            using var folder = new TestFolder();
            string file = folder.Create("ACS.FDB", 42);

            string connectionString = this.databaseTools.GetConnectionString(file);

            // The connection string is expected to load the x64 Firebird 3 client beside the test
            // assembly; a brace in the file name, checked below, must not change that.
            Assert.Contains(Path.Combine(AppContext.BaseDirectory, @"Firebird3_x64\fbclient.dll"), connectionString);
            Assert.Equal(this.databaseTools.GetLatestFirebirdConnectionString(file), connectionString);
            Assert.Equal(42, await this.databaseTools.GetDbVersionAsync(connectionString));
            // 12.0 is the on-disk structure version of a database that this Firebird 3 client
            // creates.
            Assert.Equal(new Version(12, 0), this.databaseTools.GetOdsVersion(connectionString));
            this.databaseTools.LogDatabaseInformation(connectionString);
            this.databaseTools.Close(connectionString);
            Assert.Contains("Firebird3_x64", this.databaseTools.GetConnectionString(folder.Create("ACS{.FDB", 42)));
        }

        [Fact]
        public void FileThatIsNoDatabaseCannotBeOpened()
        {
            using var folder = new TestFolder();
            string file = Path.Combine(folder.Path, "ACS.FDB");
            File.WriteAllText(file, "no database");

            // The failure is expected from GetConnectionString itself, before any query runs.
            Assert.Throws<DatabaseConnectException>(() => this.databaseTools.GetConnectionString(file));
        }

        [Fact]
        public void EstimatesMaintenanceTimeFromTheSize()
        {
            Assert.Equal(0, this.databaseTools.EstimateMaxMaintenanceTime(0));
            // Zero bytes give 0; 3 GiB, that is 3,221,225,472 bytes, give 50.
            Assert.Equal(50, this.databaseTools.EstimateMaxMaintenanceTime(3L * 1024 * 1024 * 1024));
        }

        [Fact]
        public async Task CountsEachCallerUnderItsOwnKeyAndRejectsUnknownCallers()
        {
            using var folder = new TestFolder();
            string file = folder.Create("ACS.FDB", 300, "20200101000000_Initial");
            string connectionString = this.databaseTools.GetConnectionString(file);

            // Under the Thai culture's Buddhist calendar a year prints 543 higher, so comparing
            // LAST_SAVED with the Gregorian UtcNow year shows whether the stored timestamp depends
            // on the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            await this.databaseTools.IncreaseMaintenanceCallerCountersAsync(connectionString, MaintenanceCaller.AcsSetup);
            await Assert.ThrowsAsync<ArgumentException>(() => this.databaseTools.IncreaseMaintenanceCallerCountersAsync(connectionString, MaintenanceCaller.Unknown));

            Assert.Equal("1", folder.Setting(file, "AcsSetupCounter"));
            // Two rows: DBVersion from TestFolder.Create and the new AcsSetupCounter; the rejected
            // Unknown caller added none.
            Assert.Equal(2, folder.Scalar<long>(file, "SELECT COUNT(*) FROM APP_SETTING"));
            Assert.Equal(DateTime.UtcNow.Year, folder.Scalar<DateTime>(file, "SELECT LAST_SAVED FROM APP_SETTING WHERE \"KEY\" = @p0", "AcsSetupCounter").Year);
        }

        [Fact]
        public async Task ClearsTheServerIdFromVersion101On()
        {
            using var folder = new TestFolder();
            // Version 101 is expected to allow clearing, and 100 to throw NotSupportedException
            // without touching the stored id; clearing leaves an empty string, not a removed row.
            string current = folder.Create("ACS.FDB", 101);
            folder.AddSetting(current, "ServerGUID", "current-id");
            string older = folder.Create("OLD.FDB", 100);
            folder.AddSetting(older, "ServerGUID", "older-id");

            await this.databaseTools.ClearServerIdAsync(current);
            await Assert.ThrowsAsync<NotSupportedException>(() => this.databaseTools.ClearServerIdAsync(older));

            Assert.Equal(string.Empty, folder.Setting(current, "ServerGUID"));
            Assert.Equal("older-id", folder.Setting(older, "ServerGUID"));
        }
    }
}
