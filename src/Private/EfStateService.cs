/*
 * Answers whether Entity Framework migrations have been recorded in a Firebird database, by
 * checking that the __EFMigrationsHistory table exists and then querying it. The abstract base
 * class builds every SQL statement and leaves only how a scalar query runs to subclasses.
 * FbTransactionEfStateService runs each query on one given transaction.
 */
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace DatabaseMaintenance.Private
{
	internal abstract class EfStateService : IEfStateService
	{
		protected readonly IDatabaseService databaseService;
		private const string EfMigrationsHistoryTable = "__EFMigrationsHistory";
		private const string MigrationIdColumn = "MigrationId";

		protected EfStateService(IDatabaseService databaseService)
		{
			this.databaseService = databaseService;
		}

		/// <summary>
		/// The existence check comes first so that the count never runs against a missing table. A
		/// missing table gives false.
		/// </summary>
		public async Task<bool> AnyMigrationAppliedAsync()
		{
			var exists = await TableExistsAsync(EfMigrationsHistoryTable);
			if (exists)
			{
				exists = await TableRowCountAsync(EfMigrationsHistoryTable) > 0;
			}
			return exists;
		}

		public async Task<bool> HasMigrationAsync(string migrationId)
		{
			var exists = await TableExistsAsync(EfMigrationsHistoryTable);
			if (exists)
			{
				exists = await ColumnValueExistsAsync(EfMigrationsHistoryTable, MigrationIdColumn, migrationId);
			}
			return exists;
		}

		protected async Task<bool> TableExistsAsync(string tableName)
		{
			// No matching row yields null, which GetValueOrDefault turns into 0, so the result is
			// false. The name is compared as an exact string literal.
			return (await ExecuteScalarAsync<int?>(FormattableStringFactory.Create("SELECT 1 FROM RDB$RELATIONS WHERE RDB$RELATION_NAME = '{0}'", tableName))).GetValueOrDefault() > 0;
		}

		protected async Task<long> TableRowCountAsync(string tableName)
		{
			// A null result becomes -1, which callers comparing with > 0 treat the same as an
			// empty table.
			return (await ExecuteScalarAsync<long?>(FormattableStringFactory.Create("SELECT COUNT(*) FROM \"{0}\"", tableName))).GetValueOrDefault(-1);
		}

		protected async Task<bool> ColumnValueExistsAsync(string tableName, string columnName, string value)
		{
			// Table and column go in as quoted identifiers, so they must match their stored case
			// exactly. No row gives false.
			return (await ExecuteScalarAsync<int?>(FormattableStringFactory.Create("SELECT 1 FROM \"{0}\" WHERE \"{1}\" = '{2}'", tableName, columnName, value))).GetValueOrDefault() > 0;
		}

		/// <summary>
		/// Subclasses decide which connection or transaction runs the query.
		/// </summary>
		protected abstract Task<T> ExecuteScalarAsync<T>(FormattableString sql);
	}

	/// <summary>
	/// Every query runs inside the supplied transaction, so it sees that transaction's own
	/// uncommitted changes.
	/// </summary>
	internal class FbTransactionEfStateService : EfStateService, IFbTransactionEfStateService
	{
		private readonly FbTransaction transaction;

		public FbTransactionEfStateService(FbTransaction transaction, IDatabaseService databaseService)
			: base(databaseService)
		{
			this.transaction = transaction;
		}

		protected override Task<T> ExecuteScalarAsync<T>(FormattableString sql)
		{
			return databaseService.ExecuteScalarAsync<T>(transaction, sql);
		}
	}
}
