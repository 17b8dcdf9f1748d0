/*
 * Runs SQL against Firebird, built by joining FormattableString parts into one statement, as a
 * non-query, scalar or reader. Each call either opens its own connection and transaction or works
 * inside a transaction the caller passes in. Connection-string paths nest connection, transaction
 * and command in using blocks, so all are disposed after the awaited work finishes. Only the
 * connection-string non-query calls Commit; on every other path here, committing is left to the
 * caller's code.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;
using JetBrains.Annotations;

namespace DatabaseMaintenance.Private
{
    internal class DatabaseService : IDatabaseService
    {
        /// <summary>
        /// Opens a connection and transaction for this one statement and commits only after the
        /// command completes. If the command throws, Commit is skipped and the transaction is
        /// disposed.
        /// </summary>
        [UsedImplicitly]
        public async Task ExecuteNonQueryAsync(string connectionString, params FormattableString[] formattables)
        {
            string statement = ToStatement(formattables);

            using (var connection = new FbConnection(connectionString))
            {
                await connection.OpenAsync();
                using (var transaction = connection.BeginTransaction())
                {
                    using (var command = new FbCommand(statement, connection, transaction))
                    {
                        await command.ExecuteNonQueryAsync();
                    }
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Runs on the transaction's own connection and never commits, leaving that to whoever owns
        /// the transaction.
        /// </summary>
        public async Task ExecuteNonQueryAsync(FbTransaction transaction, params FormattableString[] formattables)
        {
            string statement = ToStatement(formattables);

            using (var command = new FbCommand(statement, transaction.Connection, transaction))
            {
                await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// The (T) cast throws at runtime when the returned object is not a T, such as DBNull or a
        /// different numeric type.
        /// </summary>
        public async Task<T> ExecuteScalarAsync<T>(string connectionString, params FormattableString[] formattables)
        {
            return await CommandAsync
            (
                connectionString,
                async command => (T) await command.ExecuteScalarAsync(),
                formattables
            );
        }

        public async Task<T> ExecuteScalarAsync<T>(FbTransaction transaction, params FormattableString[] formattables)
        {
            return await CommandAsync
            (
                transaction,
                async command => (T) await command.ExecuteScalarAsync(),
                formattables
            );
        }

        /// <summary>
        /// The reader is not disposed here, and the command and connection are disposed once scope
        /// finishes. So scope must read everything it needs before its task completes.
        /// </summary>
        public async Task<T> ExecuteReaderAsync<T>(string connectionString, Func<DbDataReader, Task<T>> scope, params FormattableString[] formattables)
        {
            return await CommandAsync
            (
                connectionString,
                async command =>
                {
                    DbDataReader reader = await command.ExecuteReaderAsync();
                    return await scope.Invoke(reader);
                }, formattables
            );
        }

        /// <summary>
        /// Hands a fresh transaction to scope. No Commit happens here, so any committing must be
        /// done by scope.
        /// </summary>
        public async Task TransactionAsync(string connectionString, Func<FbTransaction, Task> scope)
        {
            await ConnectionAsync
            (
                connectionString,
                async connection =>
                {
                    using (var transaction = connection.BeginTransaction())
                    {
                        await scope.Invoke(transaction);
                    }
                }
            );
        }

        public async Task<T> TransactionAsync<T>(string connectionString, Func<FbTransaction, Task<T>> scope)
        {
            return await ConnectionAsync
            (
                connectionString,
                async connection =>
                {
                    using (var transaction = connection.BeginTransaction())
                    {
                        return await scope.Invoke(transaction);
                    }
                }
            );
        }

        /// <summary>
        /// The await sits inside the using block, so the connection is disposed only after scope's
        /// task completes, not when it merely starts.
        /// </summary>
        private static async Task ConnectionAsync(string connectionString, Func<FbConnection, Task> scope)
        {
            using (var connection = new FbConnection(connectionString))
            {
                await connection.OpenAsync();
                await scope.Invoke(connection);
            }
        }

        private static async Task<T> ConnectionAsync<T>(string connectionString, Func<FbConnection, Task<T>> scope)
        {
            using (var connection = new FbConnection(connectionString))
            {
                await connection.OpenAsync();
                return await scope.Invoke(connection);
            }
        }

        /// <summary>
        /// Nests through TransactionAsync and ConnectionAsync to get connection, then transaction,
        /// then command, disposed in reverse order. It is an instance method because it calls the
        /// instance TransactionAsync.
        /// </summary>
        private async Task<T> CommandAsync<T>(string connectionString, Func<FbCommand, Task<T>> scope, params FormattableString[] formattables)
        {
            return await TransactionAsync
            (
                connectionString,
                async transaction =>
                {
                    using (var command = new FbCommand(ToStatement(formattables), transaction.Connection, transaction))
                    {
                        return await scope.Invoke(command);
                    }
                }
            );
        }

        /// <summary>
        /// Borrows the caller's transaction and its connection and disposes only the command it
        /// creates.
        /// </summary>
        private static async Task<T> CommandAsync<T>(FbTransaction transaction, Func<FbCommand, Task<T>> scope, params FormattableString[] formattables)
        {
            using (var command = new FbCommand(ToStatement(formattables), transaction.Connection, transaction))
            {
                return await scope.Invoke(command);
            }
        }

        /// <summary>
        /// Each part is formatted with the invariant culture, so a value of 1.5 prints as "1.5"
        /// under any locale. Parts are joined with "\n"; for example, "A" and "B" become "A\nB".
        /// Interpolated values are inserted as text, not as command parameters.
        /// </summary>
        private static string ToStatement(FormattableString[] formattables)
        {
            var statements = formattables.Select(FormattableString.Invariant);
            return string.Join("\n", statements);
        }
    }
}
