/*
 * Builds app-settings SQL in two steps. With binds a worker to either a connection string or a
 * Firebird transaction, and the worker returns FormattableString statements that select, count,
 * insert or update by key. Because they are FormattableString values, the key and value stay as
 * separate arguments rather than text spliced into the format.
 */
#region Imports

using System;
using System.Threading.Tasks;

#endregion

namespace DatabaseMaintenance.Private
{
    internal interface IAppSettingsSqlFactory
    {
        IAppSettingsSqlFactoryWorker With(string connectionString);
        IAppSettingsSqlFactoryWorker With(FirebirdSql.Data.FirebirdClient.FbTransaction transaction);
    }

    internal interface IAppSettingsSqlFactoryWorker
    {
        Task<FormattableString> GetSelectSqlAsync(string key);
        Task<FormattableString> GetSelectCountSqlAsync(string key);
        Task<FormattableString> GetInsertSqlAsync(string key, string value);
        Task<FormattableString> GetUpdateSqlAsync(string key, string value);
    }
}
