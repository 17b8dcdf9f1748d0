/*
 * Maps each database source to its file name and joins that name onto a directory path, giving the
 * full path of that database's file; a source it does not handle throws.
 */
namespace DatabaseMaintenance
{
    using System;
    using System.IO;

    public static class DatabasePathExtensions
    {
        private const string MainDatabaseFileName = "ACS.FDB";
        private const string LogsDatabaseFileName = "ACS_LOGS.FDB";
        private const string RecordingsDatabaseFileName = "ACS_RECORDINGS.FDB";
        private const string LicenseDatabaseFileName = "LICENSE.FDB";

        /// <summary>
        /// Extension on a directory path: a folder named Data with Logs gives Data\ACS_LOGS.FDB on
        /// Windows through Path.Combine. A value outside the four handled sources throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string GetDatabaseFilePath(this string databasePath, DatabaseSource databaseSource)
        {
            switch (databaseSource)
            {
                case DatabaseSource.Main:
                    return Path.Combine(databasePath, DatabasePathExtensions.MainDatabaseFileName);
                case DatabaseSource.Logs:
                    return Path.Combine(databasePath, DatabasePathExtensions.LogsDatabaseFileName);
                case DatabaseSource.Recordings:
                    return Path.Combine(databasePath, DatabasePathExtensions.RecordingsDatabaseFileName);
                case DatabaseSource.Acs4Licenses:
                    return Path.Combine(databasePath, DatabasePathExtensions.LicenseDatabaseFileName);
                default:
                    throw new ArgumentOutOfRangeException(nameof(databaseSource), databaseSource, null);
            }
        }
    }
}
