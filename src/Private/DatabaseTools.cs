/*
 * Connects to embedded Firebird databases and reads or changes rows in their application settings
 * table. Connection strings are built for a given client library, and GetConnectionString picks
 * one by test-opening the file with the Firebird 2 library first and then Firebird 3. Settings SQL
 * always comes from appSettingsSqlFactory, bound to a connection string or a transaction, and runs
 * through databaseService. GetDbVersionAsync gates ClearServerIdAsync. Caller counters are read
 * and written inside one transaction.
 */
using System;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Axis.Core.Logging;
using CA.Core;
using DatabaseMaintenance.Exceptions;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using Version = System.Version;

namespace DatabaseMaintenance.Private;

/// <summary>
/// Represents utilities for the database maintained by Advanced Control System.
/// </summary>
internal class DatabaseTools(IDatabaseService databaseService, IAppSettingsSqlFactory appSettingsSqlFactory) : IDatabaseTools
{
    /// <summary>
    /// Lowest stored DBVersion that ClearServerIdAsync accepts: 100 throws NotSupportedException,
    /// 101 passes.
    /// </summary>
    private const int MinimumDatabaseVersionServerId = 101;
    private const string DbVersionKey = "DBVersion";
    private readonly IDatabaseService databaseService = databaseService;
    private readonly IAppSettingsSqlFactory appSettingsSqlFactory = appSettingsSqlFactory;
    /// <summary>
    /// Base directory for the client library paths that GetFirebirdConnectionString combines into
    /// each connection string.
    /// </summary>
    private readonly string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

    /// <inheritdoc />
    public double EstimateMaxMaintenanceTime(long databaseSize)
    {
        // Size in gigabytes times 1.5, rounded up and multiplied by 10, so the result is a
        // multiple of 10. Example: 3 gigabytes gives 4.5, ceiling 5, result 50; a size of 0 gives
        // 0.
        return Math.Ceiling(databaseSize / (double)DataSize.Gigabyte * 15 / 10) * 10;
    }

    /// <inheritdoc />
    public string GetConnectionString(string databaseFilePath)
    {
        // Test-opens the database file, so this can throw DatabaseConnectException when neither
        // client library opens it.
        return SelectSuitableConnectionString(databaseFilePath);
    }

    /// <inheritdoc />
    [ExcludeFromCodeCoverage]
    public Version GetOdsVersion(string connectionString)
    {
        // The using declaration disposes the connection on both the return and the rethrow path.
        using var connection = new FbConnection(connectionString);

        try
        {
            Log.Info("Opening connection to {0}", connection.Database);
            connection.Open();
            Log.Info("Connection opened");

            var databaseInfo = new FbDatabaseInfo(connection);
            // FbDatabaseInfo queries the open connection, so both ODS numbers are read before
            // disposal.
            return new Version(databaseInfo.GetOdsVersion(), databaseInfo.GetOdsMinorVersion());
        }
        catch (FbException fbException)
        {
            Log.Warn("Could not open database connection: {0}", fbException);
            // Only Firebird errors are wrapped; any other exception passes through unchanged.
            throw new DatabaseConnectException("Could not open database connection.", fbException);
        }
    }

    /// <inheritdoc />
    [ExcludeFromCodeCoverage]
    public void LogDatabaseInformation(string connectionString)
    {
        try
        {
            using var connection = new FbConnection(connectionString);
            Log.Info("Opening connection to {0}", connection.Database);
            connection.Open();
            Log.Info("Connection opened");

            // The details are logged while the connection is still open; it is disposed when the
            // try block ends.
            LogDatabaseContent(new FbDatabaseInfo(connection));
        }
        catch (FbException fbException)
        {
            Log.Warn("Could not open database connection: {0}", fbException);
            throw new DatabaseConnectException("Could not open database connection.", fbException);
        }
    }

    /// <inheritdoc />
    public async Task ResetServerShutdownStatusAsync(string connectionString)
    {
        try
        {
            // The value is passed as SQL literal text, quotes included, so the counter is stored
            // as the text 0.
            var sql = await appSettingsSqlFactory.With(connectionString)
                                                  .GetUpdateSqlAsync("NoOfUnexpectedServerShutdowns", "'0'");
            await databaseService.ExecuteNonQueryAsync(connectionString, sql);
        }
        catch (FbException exception)
        {
            // Only the message is logged and the error is swallowed, so the returned task still
            // completes normally.
            Log.Warn("Reset of server shutdown status failed: {0}", exception.Message);
        }
    }

    /// <inheritdoc />
    public async Task IncreaseMaintenanceCallerCountersAsync(
        string connectionString,
        MaintenanceCaller callerOrigin)
    {
        // Resolved before the transaction starts, so an unknown origin fails without touching the
        // database.
        var caller = GetCaller(callerOrigin);

        try
        {
            await databaseService.TransactionAsync(
                connectionString,
                async transaction =>
                {
                    // The existence check and the upsert share one transaction, so the
                    // insert-or-update choice and the write see the same state.
                    var selectCountSql = await appSettingsSqlFactory.With(transaction)
                                                                     .GetSelectCountSqlAsync(caller.Name);
                    // A count above zero means the key row exists and must be updated rather than
                    // inserted.
                    var callerExist = await databaseService.ExecuteScalarAsync<long>(
                                                              transaction,
                                                              selectCountSql) > 0;
                    var upsertSql = await GetUpsertSqlAsync(callerExist, caller.Name, transaction);
                    await databaseService.ExecuteNonQueryAsync(transaction, upsertSql);
                    // Committed only after the upsert has run; an exception before this point
                    // leaves the change uncommitted.
                    transaction.Commit();
                });
        }
        catch (FbException exception)
        {
            // Only Firebird errors are logged and swallowed. Any other error, including an unknown
            // caller origin from GetCaller, reaches the caller.
            Log.Error("Update of maintenance origin counter failed: {0}", exception);
        }
    }

    /// <inheritdoc />
    public async Task ClearServerIdAsync(string databaseFilePath)
    {
        // Checked first, so a missing file raises FileNotFoundException rather than the connection
        // failure that the probe would report.
        if (!File.Exists(databaseFilePath))
        {
            throw new FileNotFoundException("The database file can not be found.", databaseFilePath);
        }

        var sourceConnectionString = GetConnectionString(databaseFilePath);

        // Older databases are rejected before any write is made.
        if (await GetDbVersionAsync(sourceConnectionString) < MinimumDatabaseVersionServerId)
        {
            throw new NotSupportedException("The database version is not supported.");
        }

        // An empty quoted literal is written, which clears the stored ServerGUID value.
        var sql = await appSettingsSqlFactory.With(sourceConnectionString)
                                              .GetUpdateSqlAsync("ServerGUID", "''");
        await databaseService.ExecuteNonQueryAsync(sourceConnectionString, sql);
    }

    /// <inheritdoc />
    public void Close(string connectionString)
    {
        try
        {
            // Drops pooled connections held by this process before the forced shutdown.
            FbConnection.ClearAllPools();
            // Forces a database shutdown through the services API, with a 10-second timeout.
            new FbConfiguration(connectionString).DatabaseShutdown(FbShutdownMode.Forced, 10);
            Log.Debug("Closed database connection");
        }
        catch (FbException exception)
        {
            // The failure is logged at info level and swallowed, so Close does not throw Firebird
            // errors.
            Log.Info("Failed to close database: {0}", exception.Message);
        }
    }

    /// <inheritdoc />
    public async Task<int> GetDbVersionAsync(string connectionString)
    {
        var sql = await appSettingsSqlFactory.With(connectionString).GetSelectSqlAsync(DbVersionKey);
        var versionString = await databaseService.ExecuteScalarAsync<string>(connectionString, sql);
        // A non-numeric value makes int.Parse throw; no default version is returned.
        return int.Parse(versionString, CultureInfo.InvariantCulture);
    }

    /// <inheritdoc />
    public string GetLatestFirebirdConnectionString(string databaseFilePath)
    {
        // Uses the newest installation directly, without the test-open that GetConnectionString
        // performs.
        var firebirdServerInstallation = FirebirdServerInstallations.GetLatestFirebirdServerInstallation();
        return GetFirebirdConnectionString(databaseFilePath, firebirdServerInstallation.ClientLibraryPath);
    }

    private static void LogDatabaseContent(FbDatabaseInfo fbDatabaseInfo)
    {
        string numberOfActiveTransactions;

        try
        {
            // Reading this count can fail; a note is logged in its place so the remaining values
            // are still written.
            numberOfActiveTransactions = fbDatabaseInfo.GetActiveTransactionsCount().ToString(CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            numberOfActiveTransactions = "Transaction limit reached.";
        }

        Log.Info("Database content");
        Log.Info("  ODS version: {0}.{1}", fbDatabaseInfo.GetOdsVersion(), fbDatabaseInfo.GetOdsMinorVersion());
        Log.Info("  Firebird Server version: {0}", fbDatabaseInfo.GetServerVersion());
        Log.Info("  Sweep interval: {0}", fbDatabaseInfo.GetSweepInterval());
        Log.Info("  Page size: {0}", fbDatabaseInfo.GetPageSize());
        Log.Info("  Number of pages: {0}", fbDatabaseInfo.GetDatabaseSizeInPages());
        Log.Info("  Number of active transactions: {0}", numberOfActiveTransactions);
        Log.Info("  Number of the next transaction: {0}", fbDatabaseInfo.GetNextTransaction());
        Log.Info("  Purge count: {0}", fbDatabaseInfo.GetPurgeCount());
        Log.Info("  Number of page reads: {0}", fbDatabaseInfo.GetReads());
        Log.Info("  Number of page writes: {0}", fbDatabaseInfo.GetWrites());
        Log.Info("  Backout count: {0}", fbDatabaseInfo.GetBackoutCount());
        Log.Info("  Expunge count: {0}", fbDatabaseInfo.GetExpungeCount());
    }

    [Pure]
    private static Caller GetCaller(MaintenanceCaller callerOrigin)
    {
        // Maps each of the three known origins to its own settings key; any other value throws
        // ArgumentException.
        var callerName = callerOrigin switch
        {
            MaintenanceCaller.StandaloneDatabaseMaintainer => "AcsDatabaseMaintainerCounter",
            MaintenanceCaller.AcsSetup => "AcsSetupCounter",
            MaintenanceCaller.AcsServiceControl => "DatabaseMaintenanceServiceCounter",
            _ => throw new ArgumentException("The calling maintenance tool has incorrect origin identifier.")
        };

        return new Caller { Name = callerName };
    }

    /// <summary>
    /// Returns an update that writes the stored value plus one when the key exists, and an insert
    /// of 1 otherwise.
    /// </summary>
    private async Task<FormattableString> GetUpsertSqlAsync(
        bool callerExist,
        string callerName,
        FbTransaction transaction)
    {
        if (callerExist)
        {
            var selectSql = await appSettingsSqlFactory.With(transaction).GetSelectSqlAsync(callerName);
            // The counter is stored as text. Example: "4" becomes an update to "5". A null value
            // converts to 0, so 1 is written.
            var callerCount = Convert.ToInt32(
                await databaseService.ExecuteScalarAsync<string>(transaction, selectSql),
                CultureInfo.InvariantCulture);
            return await appSettingsSqlFactory
                       .With(transaction)
                       .GetUpdateSqlAsync(callerName, FormattableString.Invariant($"{callerCount + 1}"));
        }
        else
        {
            return await appSettingsSqlFactory.With(transaction).GetInsertSqlAsync(callerName, "1");
        }
    }

    private string SelectSuitableConnectionString(string databaseFilePath)
    {
        // Both connection strings are built before either is tried.
        var firebirdClientLibraryPathV2 = FirebirdServerInstallations
                                          .GetFirebirdServerTwoInstallation()
                                          .ClientLibraryPath;
        var connectionStringV2 = GetFirebirdConnectionString(databaseFilePath, firebirdClientLibraryPathV2);

        var firebirdClientLibraryPathV3 = FirebirdServerInstallations
                                          .GetFirebirdServerThreeInstallation()
                                          .ClientLibraryPath;
        var connectionStringV3 = GetFirebirdConnectionString(databaseFilePath, firebirdClientLibraryPathV3);

        // Firebird 2 is tried first, so it wins when both libraries can open the file.
        if (TryOpenDatabaseUsing(connectionStringV2))
        {
            Log.Info("Selected Firebird 2 connection string for {0}", databaseFilePath);
            return connectionStringV2;
        }

        if (TryOpenDatabaseUsing(connectionStringV3))
        {
            Log.Info("Selected Firebird 3 connection string for {0}", databaseFilePath);
            return connectionStringV3;
        }

        // Both probes failed and each failure was already logged, so no inner exception is
        // attached.
        throw new DatabaseConnectException(
            string.Format(
                CultureInfo.InvariantCulture,
                "Cannot find suitable connection string for {0}",
                databaseFilePath),
            null);
    }

    /// <summary>
    /// Returns false for Firebird errors and a missing client library; any other exception
    /// propagates.
    /// </summary>
    private static bool TryOpenDatabaseUsing(string connectionString)
    {
        using var connection = new FbConnection(connectionString);

        try
        {
            // Closes right after opening; the call only tests whether this client library can open
            // the file.
            connection.Open();
            connection.Close();
            return true;
        }
        catch (FbException fbException)
        {
            Log.Warn(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "Failed to connect to {0}: {1}",
                    connection.Database,
                    fbException));
            return false;
        }
        catch (DllNotFoundException dllNotFoundException)
        {
            Log.Warn(dllNotFoundException);
            return false;
        }
    }

    /// <summary>
    /// The embedded server type loads the given client library in-process. Pooling is off, so each
    /// connection really closes on dispose. Garbage collection is suppressed for these connections,
    /// with dialect 3 and UTF8.
    /// </summary>
    private string GetFirebirdConnectionString(string databaseFilePath, string firebirdClientLibraryPath)
    {
        return new FbConnectionStringBuilder
        {
            Database = databaseFilePath,
            ServerType = FbServerType.Embedded,
            UserID = "SYSDBA",
            Password = @"masterkey",
            Charset = "UTF8",
            Dialect = 3,
            Pooling = false,
            NoGarbageCollect = true,
            ClientLibrary = Path.Combine(assemblyDirectory, firebirdClientLibraryPath)
        }.ConnectionString;
    }

    /// <summary>
    /// Holds the settings key name chosen by GetCaller.
    /// </summary>
    private struct Caller
    {
        public string Name;
    }
}
