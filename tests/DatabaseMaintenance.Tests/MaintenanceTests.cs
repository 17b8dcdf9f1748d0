/*
 * End-to-end tests that list databases in a TestFolder and maintain them through the factory-built
 * IMaintenance. ListAsync passes the folder and its logs folder with a caller, and MaintainAsync
 * runs one maintenance and collects its progress reports in order. Each test then checks jobs,
 * steps and messages, and the rows, settings, page size, read-only flag and backup files left
 * behind. Cases cover legacy and migrated layouts, foreign and primary key violations, repeated
 * runs, a deleted database, a failing compression and the pruning of old backups.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Axis.Core.Threading;
using DatabaseMaintenance.Exceptions;
using Xunit;

namespace DatabaseMaintenance.Tests
{
    public class MaintenanceTests
    {
        /// <summary>
        /// The legacy logs tables declare no foreign keys: ALARMKEYVALUE holds ids 1 and 7 and
        /// LOGKEYVALUE holds 1, 2 and 3, while each parent holds only 1, giving one and two orphan
        /// rows.
        /// </summary>
        private static readonly string[] LegacyLogsSchema =
        {
            "CREATE TABLE ALARM (ALARM_ID BIGINT NOT NULL PRIMARY KEY)",
            "CREATE TABLE ALARMKEYVALUE (ALARM_ID BIGINT)",
            "CREATE TABLE ALARMSEQUENCEIDS (ID BIGINT)",
            "CREATE TABLE LOGOBJECT (LOG_ID BIGINT NOT NULL PRIMARY KEY)",
            "CREATE TABLE LOGKEYVALUE (LOG_ID BIGINT)",
            "INSERT INTO ALARM VALUES (1)",
            "INSERT INTO ALARMKEYVALUE SELECT ALARM_ID FROM ALARM UNION ALL SELECT 7 FROM RDB$DATABASE",
            "INSERT INTO LOGOBJECT VALUES (1)",
            "INSERT INTO LOGKEYVALUE SELECT 1 FROM RDB$DATABASE UNION ALL SELECT 2 FROM RDB$DATABASE UNION ALL SELECT 3 FROM RDB$DATABASE"
        };

        private readonly IMaintenance maintenance = MaintenanceFactory.CreateMaintenance();

        [Fact]
        public async Task ListsEachDatabaseWithTheJobsOfItsVersion()
        {
            using var folder = new TestFolder();
            // Logs version 3 falls in the range of Version001To004 and recordings version 20 in
            // that of Version001To023. The license file has no settings table at all and is still
            // expected to be listed with no jobs, unlike the main database in a later test.
            string logs = folder.Create("ACS_LOGS.FDB", 3);
            folder.Create("ACS_RECORDINGS.FDB", 20);
            folder.Create("LICENSE.FDB", null);

            var infos = await ListAsync(folder, MaintenanceCaller.AcsSetup);

            Assert.Equal(new[] { DatabaseSource.Logs, DatabaseSource.Recordings, DatabaseSource.Acs4Licenses }, infos.Select(info => info.DatabaseSource));
            Assert.Equal(new[] { "Version001To004" }, JobNames(infos[0]));
            Assert.Equal(new[] { "Version001To023" }, JobNames(infos[1]));
            Assert.Empty(JobNames(infos[2]));
            Assert.Equal(logs, infos[0].DatabaseFilePath);
            Assert.Equal(new FileInfo(logs).Length, infos[0].DatabaseSize);
            Assert.Equal(new System.Version(12, 0), infos[0].MinimumOdsVersion);
            Assert.Equal(10, infos[0].EstimatedMaxTime);
            Assert.Equal(MaintenanceCaller.AcsSetup, infos[0].CallerOrigin);
        }

        [Fact]
        public async Task RecordingVersionAtTheEndOfARangeGetsThatJob()
        {
            using var folder = new TestFolder();
            // 16 is the top of Version001To016 and inside Version001To023, so range ends count;
            // Order() keeps the check free of job order.
            folder.Create("ACS_RECORDINGS.FDB", 16);

            var info = Assert.Single(await ListAsync(folder));

            Assert.Equal(new[] { "Version001To016", "Version001To023" }, JobNames(info).Order());
        }

        [Fact]
        public async Task DatabaseWithoutAppSettingsCannotBeListed()
        {
            using var folder = new TestFolder();
            // A main database with no settings table is expected to make the whole listing fail,
            // not just drop that entry.
            folder.Create("ACS.FDB", null);

            await Assert.ThrowsAsync<DatabaseConnectException>(() => ListAsync(folder));
        }

        [Fact]
        public async Task MaintainsLegacyLogsDatabase()
        {
            using var folder = new TestFolder();
            // With no migration id, DBVersion 3 lands in the legacy APPSETTINGS table next to the
            // legacy logs tables.
            string file = folder.Create("ACS_LOGS.FDB", 3, null, LegacyLogsSchema);
            var info = Assert.Single(await ListAsync(folder));

            var (result, reports) = await MaintainAsync(info);

            Assert.Equal(MaintenanceResult.SuccessByUsingDefaultBackupFolder, result);
            // The expected order is: backup, then foreign-key cleanup with one report per table
            // that has orphans, validation while read-only, compression, rebuild, removal of the
            // compressed file, back to read-write, then database options. No primary-key step
            // appears.
            Assert.Equal(
                new[]
                {
                    MaintenanceProgressStep.CreatingBackupFile, MaintenanceProgressStep.CreateBackupFileCompleted,
                    MaintenanceProgressStep.CleaningUpForeignKeys, MaintenanceProgressStep.ForeignKeyViolationsFound, MaintenanceProgressStep.ForeignKeyViolationsFound, MaintenanceProgressStep.CleanUpForeignKeysCompleted,
                    MaintenanceProgressStep.SettingReadOnly, MaintenanceProgressStep.ValidatingDatabase, MaintenanceProgressStep.ValidationCompleted,
                    MaintenanceProgressStep.CompressingDatabase, MaintenanceProgressStep.CompressionCompleted,
                    MaintenanceProgressStep.RebuildingDatabase, MaintenanceProgressStep.RebuildCompleted,
                    MaintenanceProgressStep.RemovingCompressedFile, MaintenanceProgressStep.SettingReadWrite, MaintenanceProgressStep.SettingDatabaseOptions
                },
                reports.Select(report => report.MaintenanceProgressStep));
            // The counts match the orphans made by LegacyLogsSchema: ALARM_ID 7 in ALARMKEYVALUE,
            // and LOG_ID 2 and 3 in LOGKEYVALUE.
            Assert.Equal(
                new[] { "Found 1 violations of foreign key constraint in ALARMKEYVALUE", "Found 2 violations of foreign key constraint in LOGKEYVALUE" },
                reports.Where(report => report.MaintenanceProgressStep == MaintenanceProgressStep.ForeignKeyViolationsFound).Select(report => report.Output.Single()));
            Assert.Equal(new long[] { 1 }, folder.Column(file, "SELECT ALARM_ID FROM ALARMKEYVALUE"));
            Assert.Equal(new long[] { 1 }, folder.Column(file, "SELECT LOG_ID FROM LOGKEYVALUE"));
            Assert.Equal("1", folder.Setting(file, "AcsDatabaseMaintainerCounter"));
            // TestFolder creates databases with 8192-byte pages, so 16384 shows that the rebuild
            // changed the page size.
            Assert.Equal(16384, folder.Scalar<short>(file, "SELECT MON$PAGE_SIZE FROM MON$DATABASE"));
            // The intermediate .fbk is gone, and the backup folder holds no subfolders and just
            // one zip named PreMaintenance_ plus a timestamp of digits, dashes, underscores and
            // dots.
            Assert.Empty(Directory.GetFiles(folder.Path, "*.fbk"));
            string backup = Path.Combine(folder.Path, "backup");
            Assert.Empty(Directory.GetDirectories(backup));
            Assert.Matches(@"^PreMaintenance_[-_.\d]+\.zip$", Path.GetFileName(Assert.Single(Directory.GetFiles(backup))));
        }

        [Fact]
        public async Task MigratedLogsDatabaseIsCleanedAndCountedOnEveryRun()
        {
            using var folder = new TestFolder();
            // A migrated layout at version 4 with new-style LOG and LOG_DATA tables, where
            // LOG_DATA row 5 has no parent.
            string file = folder.Create(
                "ACS_LOGS.FDB",
                4,
                "20200101000000_Initial",
                "CREATE TABLE LOG (ID BIGINT NOT NULL PRIMARY KEY)",
                "CREATE TABLE LOG_DATA (LOG_ID BIGINT)",
                "INSERT INTO LOG VALUES (1)",
                "INSERT INTO LOG_DATA SELECT 1 FROM RDB$DATABASE UNION ALL SELECT 5 FROM RDB$DATABASE");
            var info = Assert.Single(await ListAsync(folder));

            // The same info is maintained twice; the second run must also succeed, and the counter
            // below shows that both runs were counted.
            Assert.Equal(MaintenanceResult.SuccessByUsingDefaultBackupFolder, (await MaintainAsync(info)).Result);
            Assert.Equal(MaintenanceResult.SuccessByUsingDefaultBackupFolder, (await MaintainAsync(info)).Result);

            Assert.Equal(new long[] { 1 }, folder.Column(file, "SELECT LOG_ID FROM LOG_DATA"));
            Assert.Equal("2", folder.Setting(file, "AcsDatabaseMaintainerCounter"));
        }

        /// <summary>
        /// Runs once on the legacy recording layout with RECORDING_FILE_ID and once on the migrated
        /// one with ID.
        /// </summary>
        [Theory]
        [InlineData(null, "RECORDING_FILE_ID")]
        [InlineData(TestFolder.RecordingFileMigration, "ID")]
        public async Task RemovesDuplicateRecordingFilesKeepingTheHighestVersion(string migration, string idColumn)
        {
            using var folder = new TestFolder();
            string file = folder.Create(
                "ACS_RECORDINGS.FDB",
                20,
                migration,
                $"CREATE TABLE RECORDING_FILE ({idColumn} BIGINT NOT NULL, VERSION INTEGER, CONSTRAINT PK_RECORDING_FILE PRIMARY KEY ({idColumn}))",
                "CREATE TABLE FILE_SEQ (FILE_ID BIGINT, CONSTRAINT FK_FILE_SEQ_FILE FOREIGN KEY (FILE_ID) REFERENCES RECORDING_FILE)");
            // With indices inactive, the inserts below can put id 1 in twice, at versions 1 and 3,
            // beside id 2 at version 1, and FILE_SEQ can point at the duplicated id.
            folder.DeactivateIndices(file);
            folder.Execute(file, "INSERT INTO RECORDING_FILE SELECT 1, 1 FROM RDB$DATABASE UNION ALL SELECT 1, 3 FROM RDB$DATABASE UNION ALL SELECT 2, 1 FROM RDB$DATABASE");
            folder.Execute(file, "INSERT INTO FILE_SEQ VALUES (1)");
            var info = Assert.Single(await ListAsync(folder));

            var (result, reports) = await MaintainAsync(info);

            Assert.Equal(MaintenanceResult.SuccessByUsingDefaultBackupFolder, result);
            Assert.Equal("Found 1 violations of primary key constraint in RECORDING_FILE", reports.Single(report => report.MaintenanceProgressStep == MaintenanceProgressStep.PrimaryKeyViolationsFound).Output.Single());
            // Of the two id-1 rows the one with version 3 stays, so ids read 1, 2 and versions
            // read 3, 1.
            Assert.Equal(new long[] { 1, 2 }, folder.Column(file, $"SELECT {idColumn} FROM RECORDING_FILE ORDER BY {idColumn}"));
            Assert.Equal(new long[] { 3, 1 }, folder.Column(file, $"SELECT VERSION FROM RECORDING_FILE ORDER BY {idColumn}"));
            // Grouped by constraint type, there is one count for the primary key and one for the
            // foreign key: both constraints still exist after the cleanup.
            Assert.Equal(
                new long[] { 1, 1 },
                folder.Column(file, "SELECT COUNT(*) FROM RDB$RELATION_CONSTRAINTS WHERE RDB$CONSTRAINT_NAME IN ('PK_RECORDING_FILE', 'FK_FILE_SEQ_FILE') GROUP BY RDB$CONSTRAINT_TYPE"));
            // The rejected duplicate shows that the primary key index is active again.
            Assert.Throws<FirebirdSql.Data.FirebirdClient.FbException>(() => folder.Execute(file, "INSERT INTO RECORDING_FILE VALUES (2, 5)"));
        }

        [Fact]
        public async Task MaintainingMainDatabaseResetsShutdownsAndCountsTheServiceCaller()
        {
            using var folder = new TestFolder();
            string file = folder.Create("ACS.FDB", 300);
            folder.AddSetting(file, "NoOfUnexpectedServerShutdowns", "4");
            // A service-control caller is counted under DatabaseMaintenanceServiceCounter, and the
            // stored shutdown count of 4 is reset to 0.
            var info = Assert.Single(await ListAsync(folder, MaintenanceCaller.AcsServiceControl));

            Assert.Equal(MaintenanceResult.SuccessByUsingDefaultBackupFolder, (await MaintainAsync(info)).Result);

            Assert.Equal("0", folder.Setting(file, "NoOfUnexpectedServerShutdowns"));
            Assert.Equal("1", folder.Setting(file, "DatabaseMaintenanceServiceCounter"));
        }

        [Fact]
        public async Task DatabaseRemovedAfterListingIsNotFound()
        {
            using var folder = new TestFolder();
            string file = folder.Create("ACS_LOGS.FDB", 5);
            var info = Assert.Single(await ListAsync(folder));
            // Deleting the file after listing is expected to yield DatabaseNotFound as a result,
            // not an exception.
            File.Delete(file);

            Assert.Equal(MaintenanceResult.DatabaseNotFound, (await MaintainAsync(info)).Result);
        }

        [Fact]
        public async Task FailedCompressionLeavesTheDatabaseWritable()
        {
            using var folder = new TestFolder();
            string file = folder.Create("ACS.FDB", 300);
            // A symbolic link in the place of the .fbk file next to ACS.FDB points into a folder
            // that does not exist. After the expected CompressionFailed, the database must not be
            // left read-only.
            File.CreateSymbolicLink(file + ".fbk", Path.Combine(folder.Path, "missing", "ACS.FDB.fbk"));
            var info = Assert.Single(await ListAsync(folder));

            Assert.Equal(MaintenanceResult.CompressionFailed, (await MaintainAsync(info)).Result);

            Assert.Equal(0, folder.Scalar<short>(file, "SELECT MON$READ_ONLY FROM MON$DATABASE"));
        }

        [Fact]
        public async Task KeepsTheNewestNineBackupsAndDropsEmptyLegacyFolders()
        {
            using var folder = new TestFolder();
            folder.Create("ACS_RECORDINGS.FDB", 30);
            string backup = Directory.CreateDirectory(Path.Combine(folder.Path, "backup")).FullName;
            // Ten old zips, dated 10 to 19 January 2020, plus an empty legacy folder from 2021 and
            // one from 2019 that holds a database file.
            var older = Enumerable.Range(10, 10).Select(day => $"PreMaintenance_2020-01-{day}_00-00-00.000.zip").ToList();
            older.ForEach(name => File.WriteAllText(Path.Combine(backup, name), string.Empty));
            Directory.CreateDirectory(Path.Combine(backup, "PreMaintenance_2021-01-01_00-00-00.000"));
            string legacyWithDatabase = Directory.CreateDirectory(Path.Combine(backup, "PreMaintenance_2019-01-01_00-00-00.000")).FullName;
            File.WriteAllText(Path.Combine(legacyWithDatabase, "ACS_RECORDINGS.FDB"), string.Empty);

            await MaintainAsync(Assert.Single(await ListAsync(folder)));

            // Sorted, the nine survivors are the old zips of days 12 to 19 and the new zip of the
            // current year; neither legacy folder nor the two oldest zips remain.
            var kept = Directory.GetFileSystemEntries(backup).Select(Path.GetFileName).Order().ToList();
            Assert.Equal(9, kept.Count);
            Assert.Equal(older.Skip(2), kept.Take(8));
            Assert.StartsWith("PreMaintenance_" + System.DateTime.Now.Year, kept[8]);
        }

        private static IEnumerable<string> JobNames(MaintenanceInfo info)
        {
            return info.MaintenanceJobs.Select(job => job.JobName);
        }

        private async Task<IReadOnlyList<MaintenanceInfo>> ListAsync(TestFolder folder, MaintenanceCaller caller = MaintenanceCaller.StandaloneDatabaseMaintainer)
        {
            return await this.maintenance.GetMaintenanceInfosAsync(new MaintenanceParameters(folder.Path, folder.LogPath, caller));
        }

        /// <summary>
        /// Returns the result together with every report, in the order Report was called.
        /// </summary>
        private async Task<(MaintenanceResult Result, List<MaintenanceProgress> Reports)> MaintainAsync(MaintenanceInfo info)
        {
            var progress = new Progress();
            var result = await this.maintenance.PerformMaintenanceAsync(info, progress);
            return (result, progress.Reports);
        }

        private class Progress : IPartialResult<MaintenanceProgress>
        {
            public List<MaintenanceProgress> Reports { get; } = new List<MaintenanceProgress>();

            public void Report(MaintenanceProgress value)
            {
                Reports.Add(value);
            }
        }
    }
}
