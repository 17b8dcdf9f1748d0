/*
 * Drives database maintenance in two phases. First it inspects each database file that exists for
 * the known sources and builds a MaintenanceInfo holding the jobs that apply to the file's stored
 * version. Then it runs one maintenance pass for a given MaintenanceInfo: it creates a timestamped
 * backup folder, backs up the file, runs the selected jobs in order, closes connections, hands the
 * file to the compressor for rebuilding, applies source-specific follow-up steps and rotates old
 * backups. Each step returns a MaintenanceResult, and the first failing step ends the pass with
 * its result.
 */
namespace DatabaseMaintenance.Private
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Axis.Core.Logging;
    using Axis.Core.Threading;
    using DatabaseMaintenance.Exceptions;
    using DatabaseMaintenance.Private.MaintenanceScripts;
    using DatabaseMaintenance.Private.MaintenanceScripts.Legacy;
    using DatabaseMaintenance.Private.MaintenanceScripts.Logs;
    using DatabaseMaintenance.Private.MaintenanceScripts.Main;
    using DatabaseMaintenance.Private.MaintenanceScripts.Recording;
    using FirebirdSql.Data.FirebirdClient;

    internal class Maintenance : IMaintenance
    {
        /// <summary>
        /// RunMaintenanceJobsAsync compares this with FbException.ErrorCode to report
        /// DatabaseAccessFailed instead of a general job failure.
        /// </summary>
        private const int FirebirdErrorCodeIOError = 335544344;
        /// <summary>
        /// Passed to RotateBackups after a successful pass, so older pre-maintenance backups beyond
        /// this count are deleted.
        /// </summary>
        private const int BackupsToKeep = 9;
        private readonly IDatabaseTools databaseTools;
        private readonly IFileSystemUtils fileSystemUtils;
        private readonly IMaintenanceBackupService maintenanceBackupService;
        private readonly IDatabaseCompressor databaseCompressor;
        private readonly IMaintenanceBackupFileService maintenanceBackupFileService;
        private readonly IEnumerable<IMaintenanceJob> maintenanceJobs;

        public Maintenance(
            IDatabaseTools databaseTools,
            IFileSystemUtils fileSystemUtils,
            IMaintenanceBackupService maintenanceBackupService,
            IDatabaseCompressor databaseCompressor,
            IMaintenanceBackupFileService maintenanceBackupFileService,
            IEnumerable<IMaintenanceJob> maintenanceJobs)
        {
            this.databaseTools = databaseTools;
            this.fileSystemUtils = fileSystemUtils;
            this.maintenanceBackupService = maintenanceBackupService;
            this.databaseCompressor = databaseCompressor;
            this.maintenanceBackupFileService = maintenanceBackupFileService;
            this.maintenanceJobs = maintenanceJobs;
        }

        public async Task<IReadOnlyList<MaintenanceInfo>> GetMaintenanceInfosAsync(MaintenanceParameters parameters)
        {
            // Every DatabaseSource value is mapped to its file path, and only files that exist are
            // inspected. The inspections run concurrently, and if any of them throws, awaiting
            // WhenAll rethrows, so no list is returned.
            return await Task.WhenAll(from databaseSource in Enum.GetValues(typeof(DatabaseSource)).Cast<DatabaseSource>()
                                      let databaseFilePath = parameters.DatabasePath.GetDatabaseFilePath(databaseSource)
                                      where File.Exists(databaseFilePath)
                                      select this.GetMaintenanceInfoAsync(parameters, databaseSource, databaseFilePath));
        }

        public async Task<MaintenanceResult> PerformMaintenanceAsync(MaintenanceInfo maintenanceInfo, IPartialResult<MaintenanceProgress> partialResult)
        {
            try
            {
                // On success this holds Success or SuccessByUsingDefaultBackupFolder, and the
                // method returns it at the end, so callers learn when the fallback folder was
                // used.
                MaintenanceResult result = this.maintenanceBackupService.CreateBackupFolder(maintenanceInfo, out string backupFolderPath);
                if (result == MaintenanceResult.BackupFolderCreationFailed)
                {
                    return result;
                }

                if (!this.fileSystemUtils.FileExists(maintenanceInfo.DatabaseFilePath))
                {
                    Log.Warn(string.Format(CultureInfo.InvariantCulture, "Cannot find database: {0}", maintenanceInfo.DatabaseFilePath));
                    return MaintenanceResult.DatabaseNotFound;
                }

                string connectionString = this.databaseTools.GetConnectionString(maintenanceInfo.DatabaseFilePath);

                // Waits up to 30 seconds for a file handle on the database, as reported by
                // WaitForFileHandleAsync; on timeout the pass ends before any backup is made.
                if (!await this.fileSystemUtils.WaitForFileHandleAsync(maintenanceInfo.DatabaseFilePath, TimeSpan.FromSeconds(30)).ConfigureAwait(false))
                {
                    return MaintenanceResult.DatabaseAccessFailed;
                }

                MaintenanceResult backupFileResult = await this.maintenanceBackupService.CreateBackupFileAsync(maintenanceInfo.DatabaseFilePath, backupFolderPath, partialResult);
                if (backupFileResult == MaintenanceResult.BackupFileCreationFailed)
                {
                    return backupFileResult;
                }

                // Jobs run only after the backup copy of the pre-maintenance file exists, so a
                // failing job still leaves that copy behind.
                MaintenanceResult jobsResult = await RunMaintenanceJobsAsync(maintenanceInfo.MaintenanceJobs, connectionString, partialResult);
                if (jobsResult != MaintenanceResult.Success)
                {
                    return jobsResult;
                }

                // Connections for this connection string are closed before the compressor works on
                // the file, and the string is obtained again afterwards for the rebuilt database.
                this.databaseTools.Close(connectionString);

                MaintenanceResult compressResult = await this.databaseCompressor.CompressAndRebuildAsync(maintenanceInfo.DatabaseFilePath, backupFolderPath, connectionString, partialResult);
                if (compressResult != MaintenanceResult.Success)
                {
                    return compressResult;
                }

                connectionString = this.databaseTools.GetConnectionString(maintenanceInfo.DatabaseFilePath);
                await PerformPostRebuildMaintenanceAsync(maintenanceInfo.DatabaseSource, maintenanceInfo.CallerOrigin, connectionString).ConfigureAwait(false);

                // The timestamped folder's parent is the backup root, where empty legacy folders
                // are removed and older backups are rotated.
                var backupParentFolder = Directory.GetParent(backupFolderPath);
                if (backupParentFolder != null)
                {
                    this.maintenanceBackupFileService.DeleteEmptyBackups(BackupType.PreMaintenance, backupParentFolder.FullName);
                    this.maintenanceBackupFileService.RotateBackups(BackupType.PreMaintenance, BackupsToKeep, backupParentFolder.FullName);
                }

                return result;
            }
            finally
            {
                // Runs on every exit, including early returns and exceptions, and moves
                // firebird.log from the relative current location into the caller's log directory.
                string destination = Path.Combine(maintenanceInfo.LogDirectory, "firebird.log");
                this.fileSystemUtils.MoveFile("firebird.log", destination);
            }
        }

        private async Task<MaintenanceInfo> GetMaintenanceInfoAsync(MaintenanceParameters parameters, DatabaseSource databaseSource, string databaseFilePath)
        {
            // Checked again through fileSystemUtils because the file can disappear after the
            // File.Exists filter in GetMaintenanceInfosAsync.
            if (!this.fileSystemUtils.FileExists(databaseFilePath))
            {
                throw new DatabaseNotFoundException("Could not find database at " + databaseFilePath, databaseFilePath);
            }

            string sourceConnectionString = this.databaseTools.GetConnectionString(databaseFilePath);
            IEnumerable<IMaintenanceJob> jobs;
            if (databaseSource == DatabaseSource.Acs4Licenses)
            {
                // No maintenance needed
                jobs = Enumerable.Empty<IMaintenanceJob>();
            }
            else
            {
                int databaseVersion;
                try
                {
                    // A Firebird failure while reading the version is rethrown as
                    // DatabaseConnectException, with the original as the inner exception.
                    databaseVersion = await this.databaseTools.GetDbVersionAsync(sourceConnectionString).ConfigureAwait(false);
                }
                catch (FbException fbEx)
                {
                    throw new DatabaseConnectException("Couldn't read information from database", fbEx);
                }

                Type jobType = GetMaintenanceJobType(databaseSource);

                // Keeps the jobs whose interface matches the source and whose From..To range
                // includes the version, both ends inclusive. For example, a recording database at
                // version 16 gets Version001To016 (1 to 16), and one at version 17 does not. The
                // query is deferred, so it is evaluated when the jobs are enumerated.
                jobs = this.maintenanceJobs
                    .Where(x => jobType.IsInstanceOfType(x))
                    .Where(x => databaseVersion >= x.From)
                    .Where(x => databaseVersion <= x.To);
            }

            this.databaseTools.LogDatabaseInformation(sourceConnectionString);

            var odsVersion = this.databaseTools.GetOdsVersion(sourceConnectionString);
            var databaseFileSize = new FileInfo(databaseFilePath).Length;
            // The estimate is derived from the file size in bytes read just above.
            var maximumMaintenanceLengthInHours = this.databaseTools.EstimateMaxMaintenanceTime(databaseFileSize);

            return new MaintenanceInfo(jobs, databaseSource, databaseFilePath, odsVersion, maximumMaintenanceLengthInHours, databaseFileSize, parameters.LogDirectory, parameters.CallerOrigin);
        }

        private static Type GetMaintenanceJobType(DatabaseSource databaseSource)
        {
            // Main, Logs and Recordings have their own job interfaces; any other source value
            // selects legacy jobs.
            switch (databaseSource)
            {
                case DatabaseSource.Main:
                    return typeof(IMainMaintenanceJob);
                case DatabaseSource.Logs:
                    return typeof(ILogsMaintenanceJob);
                case DatabaseSource.Recordings:
                    return typeof(IRecordingMaintenanceJob);
            }

            return typeof(ILegacyMaintenanceJob);
        }

        private static async Task<MaintenanceResult> RunMaintenanceJobsAsync(IEnumerable<IMaintenanceJob> maintenanceJobs, string connectionString, IPartialResult<MaintenanceProgress> partialResult)
        {
            // Jobs run one after another in enumeration order; the first failure stops the rest,
            // and an empty sequence yields Success.
            foreach (var job in maintenanceJobs)
            {
                try
                {
                    await job.ExecuteAsync(connectionString, partialResult);
                }
                catch (FbException firebirdException) when (firebirdException.ErrorCode == FirebirdErrorCodeIOError)
                {
                    // Only FbExceptions whose code equals FirebirdErrorCodeIOError end here; an
                    // FbException with any other code falls through to the general handler below.
                    Log.Warn($"Maintenance job {job.JobName} failed: {firebirdException.Message}");
                    return MaintenanceResult.DatabaseAccessFailed;
                }
                catch (Exception e) when (e.IsNotFatal())
                {
                    // Other non-fatal exceptions become MaintenanceJobFailed, and exceptions that
                    // IsNotFatal rejects propagate to the caller.
                    Log.Error($"Maintenance job {job.JobName} failed: {e.Message}");
                    return MaintenanceResult.MaintenanceJobFailed;
                }
            }

            return MaintenanceResult.Success;
        }

        private async Task PerformPostRebuildMaintenanceAsync(DatabaseSource databaseSource, MaintenanceCaller callerOrigin, string connectionString)
        {
            // Main resets its shutdown status and then, like every source except Acs4Licenses,
            // increases the caller counters; Acs4Licenses returns without any step.
            switch (databaseSource)
            {
                case DatabaseSource.Main:
                    await this.databaseTools.ResetServerShutdownStatusAsync(connectionString).ConfigureAwait(false);
                    break;
                case DatabaseSource.Acs4Licenses:
                    // No post-rebuild maintenance needed
                    return;
            }

            await this.databaseTools.IncreaseMaintenanceCallerCountersAsync(connectionString, callerOrigin).ConfigureAwait(false);
        }
    }
}
