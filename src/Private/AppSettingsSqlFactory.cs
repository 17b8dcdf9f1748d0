/*
 * Builds SQL for reading, counting, inserting and updating an application setting row by key,
 * naming the table and columns after one of two schema layouts. A call to With binds the factory
 * to a connection string or an open transaction through a provider delegate and returns a worker
 * around the resulting state service. Every worker method first asks that service whether any
 * migration has been applied, picks the matching identifiers and fills them into its template.
 */
namespace DatabaseMaintenance.Private
{
    using System;
    using System.Globalization;
    using System.Threading.Tasks;
    using FirebirdSql.Data.FirebirdClient;

    internal class AppSettingsSqlFactory : IAppSettingsSqlFactory
    {
        /// <summary>
        /// Stored as returning the base service type; Func return covariance lets the constructor's
        /// more specific delegates be assigned here.
        /// </summary>
        private readonly Func<string, IEfStateService> efStateServiceWithConnectionStringProvider;
        private readonly Func<FbTransaction, IEfStateService> efStateServiceWithTransactionProvider;

        public AppSettingsSqlFactory(
            Func<string, IConnectionStringEfStateService> efStateServiceWithConnectionStringProvider,
            Func<FbTransaction, IFbTransactionEfStateService> efStateServiceWithTransactionProvider)
        {
            this.efStateServiceWithConnectionStringProvider = efStateServiceWithConnectionStringProvider;
            this.efStateServiceWithTransactionProvider = efStateServiceWithTransactionProvider;
        }

        public IAppSettingsSqlFactoryWorker With(string connectionString)
        {
            // Each call invokes the provider again, so every worker gets its own state service.
            return new AppSettingsSqlFactoryWorker(this.efStateServiceWithConnectionStringProvider.Invoke(connectionString));
        }

        public IAppSettingsSqlFactoryWorker With(FbTransaction transaction)
        {
            return new AppSettingsSqlFactoryWorker(this.efStateServiceWithTransactionProvider.Invoke(transaction));
        }

        private class AppSettingsSqlFactoryWorker : IAppSettingsSqlFactoryWorker
        {
            private readonly IEfStateService efStateService;

            public AppSettingsSqlFactoryWorker(IEfStateService efStateService)
            {
                this.efStateService = efStateService;
            }

            public async Task<FormattableString> GetSelectSqlAsync(string key)
            {
                // Identifiers are not cached: every SQL build runs the migration check again.
                var identifiers = await this.GetTableIdentifiersAsync();
                return $@"
					SELECT {identifiers.Column_Value}
					FROM {identifiers.Table_AppSetting}
					WHERE {identifiers.Column_Key} = '{EscapeLiteral(key)}'";
            }

            public async Task<FormattableString> GetSelectCountSqlAsync(string key)
            {
                var identifiers = await this.GetTableIdentifiersAsync();
                return $@"
					SELECT COUNT(*)
					FROM {identifiers.Table_AppSetting}
					WHERE {identifiers.Column_Key} = '{EscapeLiteral(key)}'";
            }

            /// <summary>
            /// The value is placed into the statement as given, so the caller passes it already
            /// written as a SQL literal, quotes included.
            /// </summary>
            public async Task<FormattableString> GetInsertSqlAsync(string key, string value)
            {
                var identifiers = await this.GetTableIdentifiersAsync();
                // UTC time in invariant culture with milliseconds, so the literal reads the same
                // under any current culture; the same text fills both the last saved and the
                // created time.
                var currentTimestamp = $"CAST('{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)}' AS TIMESTAMP)";
                // The id comes from HIBERNATE_SEQUENCE and the version starts at 1.
                return $@"
					INSERT INTO {identifiers.Table_AppSetting} (
						{identifiers.Column_Id},
						{identifiers.Column_Version},
						{identifiers.Column_LastSaved},
						{identifiers.Column_CreatedTime},
						{identifiers.Column_Key},
						{identifiers.Column_Value}
					)
					VALUES (
						NEXT VALUE FOR HIBERNATE_SEQUENCE,
						1,
						{currentTimestamp},
						{currentTimestamp},
						'{EscapeLiteral(key)}',
						{value}
					)";
            }

            public async Task<FormattableString> GetUpdateSqlAsync(string key, string value)
            {
                var identifiers = await this.GetTableIdentifiersAsync();
                return $@"
					UPDATE {identifiers.Table_AppSetting}
					SET {identifiers.Column_Value} = {value}
					WHERE {identifiers.Column_Key} = '{EscapeLiteral(key)}'";
            }

            private static string EscapeLiteral(string text)
            {
                // Doubles single quotes so the key stays one literal: it's becomes it''s. A null
                // key stays null.
                return text?.Replace("'", "''");
            }

            private async Task<Identifiers> GetTableIdentifiersAsync()
            {
                // Any applied migration selects the underscore layout, e.g. APP_SETTING with ID
                // and quoted "KEY"; otherwise APPSETTINGS with SETTING_ID and DBKEY. The version
                // column is VERSION in both.
                var isCoreAppSettings = await this.efStateService.AnyMigrationAppliedAsync();
                return new Identifiers
                {
                    Table_AppSetting = isCoreAppSettings ? "APP_SETTING" : "APPSETTINGS",
                    Column_Id = isCoreAppSettings ? "ID" : "SETTING_ID",
                    Column_Version = isCoreAppSettings ? "VERSION" : "VERSION",
                    Column_LastSaved = isCoreAppSettings ? "LAST_SAVED" : "LASTSAVED",
                    Column_CreatedTime = isCoreAppSettings ? "CREATED_TIME" : "CREATEDTIME",
                    Column_Key = isCoreAppSettings ? "\"KEY\"" : "DBKEY",
                    Column_Value = isCoreAppSettings ? "\"VALUE\"" : "DBVALUE"
                };
            }

            private class Identifiers
            {
                public string Table_AppSetting { get; set; }

                public string Column_Id { get; set; }

                public string Column_Version { get; set; }

                public string Column_LastSaved { get; set; }

                public string Column_CreatedTime { get; set; }

                public string Column_Key { get; set; }

                public string Column_Value { get; set; }
            }
        }
    }
}
