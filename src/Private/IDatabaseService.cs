/*
 * Runs SQL given as FormattableString values against Firebird, either through a connection string
 * or inside an existing FbTransaction. Every execute method accepts several statements through
 * params. TransactionAsync hands a transaction to a callback, whose statements can then use the
 * transaction overloads. ExecuteReaderAsync passes the reader to a callback that produces the
 * result.
 */
#region Imports

using System;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;
using System.Data.Common;

#endregion

namespace DatabaseMaintenance.Private
{
    internal interface IDatabaseService
    {
        Task ExecuteNonQueryAsync(string connectionString, params FormattableString[] formattables);
        Task ExecuteNonQueryAsync(FbTransaction transaction, params FormattableString[] formattables);
        Task<T> ExecuteScalarAsync<T>(string connectionString, params FormattableString[] formattables);
        Task<T> ExecuteScalarAsync<T>(FbTransaction transaction, params FormattableString[] formattables);
        /// <summary>
        /// Reading has only a connection-string overload; no FbTransaction variant exists.
        /// </summary>
        Task<T> ExecuteReaderAsync<T>(string connectionString, Func<DbDataReader, Task<T>> scope, params FormattableString[] formattables);

        Task TransactionAsync(string connectionString, Func<FbTransaction, Task> scope);
        Task<T> TransactionAsync<T>(string connectionString, Func<FbTransaction, Task<T>> scope);
    }
}
