/*
 * Removes rows that share a primary-key value in a Firebird table, keeping for each key only the
 * rows whose VERSION equals that key's highest VERSION. CleanUpTableAsync first finds and drops
 * every foreign key that references the key column, then drops the table's primary-key constraint.
 * It then deletes the duplicates through the TEMP_DUPLICATE work table, re-creates the primary key
 * under its old name and re-adds the foreign keys. All statements go through the injected database
 * service with one connection string, and the code issues nothing to undo steps that already ran
 * when a later one fails.
 */
using Axis.Core.Logging;
using Axis.Core.Threading;
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace DatabaseMaintenance.Private
{
	internal class DuplicateIdFixer : IDuplicateIdFixer
	{
		private readonly IDatabaseService databaseService;

		public DuplicateIdFixer(IDatabaseService databaseService)
		{
			this.databaseService = databaseService;
		}

		/// <summary>
		/// The order matters: the foreign keys must go before the primary key they depend on, and
		/// come back only after it is restored. The list read at the start is the only record used
		/// to re-create them. Only FbException is caught here and wrapped; other exceptions pass
		/// through without the warning.
		/// </summary>
		public async Task CleanUpTableAsync(string connectionString, string table, string primaryKeyColumn, IPartialResult<MaintenanceProgress> partialResult)
		{
			try
			{
				var foreignKeys = await GetForeignKeysReferencesAsync(connectionString, table, primaryKeyColumn);
				foreach (var foreignKey in foreignKeys)
				{
					await DropForeignKeyAsync(connectionString, foreignKey);
				}

				// The name is read before the drop so that AddPrimaryKeyConstraintAsync can
				// re-create the constraint under the same name.
				var primaryKeyConstraintName = await GetPrimaryKeyConstraintAsync(connectionString, table);
				await DropConstraintAsync(connectionString, table, primaryKeyConstraintName);

				await RemoveDuplicateRecordsAsync(connectionString, table, primaryKeyColumn, partialResult);

				await AddPrimaryKeyConstraintAsync(connectionString, table, primaryKeyColumn, primaryKeyConstraintName);
				foreach (var foreignKey in foreignKeys)
				{
					await AddForeignKeyAsync(connectionString, foreignKey);
				}
			}
			catch (FbException ex)
			{
				Log.Warn($"Primary key cleanup on {table}.{primaryKeyColumn} failed: {ex.Message}");
				throw new ConstraintCleanupException($"Primary key cleanup on {table}.{primaryKeyColumn} failed.", ex);
			}
		}

		/// <summary>
		/// Finds foreign-key constraints whose referenced unique or primary constraint has an index
		/// on table.column. Each row holds the constraint name, the referencing table, the
		/// referencing column and the referenced table, in that order. The SQL is handed to the
		/// service as separate fragments.
		/// </summary>
		private async Task<List<ForeignKeyReference>> GetForeignKeysReferencesAsync(string connectionString, string table, string column)
		{
			return await databaseService.ExecuteReaderAsync(
				connectionString,
				ReadForeignKeysAsync,
				$"SELECT rc.RDB$CONSTRAINT_NAME,\n",
				$"i.RDB$RELATION_NAME,\n",
				$"s.RDB$FIELD_NAME,\n",
				$"i2.RDB$RELATION_NAME\n",
				$"FROM RDB$INDEX_SEGMENTS s\n",
				$"LEFT JOIN RDB$INDICES i ON i.RDB$INDEX_NAME = s.RDB$INDEX_NAME\n",
				$"LEFT JOIN RDB$RELATION_CONSTRAINTS rc ON rc.RDB$INDEX_NAME = s.RDB$INDEX_NAME\n",
				$"LEFT JOIN RDB$REF_CONSTRAINTS refc ON rc.RDB$CONSTRAINT_NAME = refc.RDB$CONSTRAINT_NAME\n",
				$"LEFT JOIN RDB$RELATION_CONSTRAINTS rc2 ON rc2.RDB$CONSTRAINT_NAME = refc.RDB$CONST_NAME_UQ\n",
				$"LEFT JOIN RDB$INDICES i2 ON i2.RDB$INDEX_NAME = rc2.RDB$INDEX_NAME\n",
				$"LEFT JOIN RDB$INDEX_SEGMENTS s2 ON i2.RDB$INDEX_NAME = s2.RDB$INDEX_NAME\n",
				$"WHERE rc.RDB$CONSTRAINT_TYPE = 'FOREIGN KEY'\n",
				$"AND i2.RDB$RELATION_NAME = '{table}'\n",
				$"AND s2.RDB$FIELD_NAME = '{column}';"
			);

			// Reads the four columns by position into one ForeignKeyReference per row. With no
			// rows the list is empty, so both loops in CleanUpTableAsync do nothing.
			static async Task<List<ForeignKeyReference>> ReadForeignKeysAsync(DbDataReader reader)
			{
				var foreignKeys = new List<ForeignKeyReference>();
				while (await reader.ReadAsync())
				{
					foreignKeys.Add(new ForeignKeyReference(
						reader.GetString(0),
						reader.GetString(1),
						reader.GetString(2),
						reader.GetString(3)
					));
				}

				return foreignKeys;
			}
		}

		private async Task DropForeignKeyAsync(string connectionString, ForeignKeyReference foreignKeyReference)
		{
			await databaseService.ExecuteNonQueryAsync(
				connectionString,
				$"ALTER TABLE {foreignKeyReference.FromTable}\n",
				$"DROP CONSTRAINT {foreignKeyReference.ConstraintName};"
			);
		}

		/// <summary>
		/// Only the first row is used. When the table has no primary key, the
		/// ConstraintCleanupException thrown here is not an FbException, so it leaves
		/// CleanUpTableAsync unwrapped and without the warning log.
		/// </summary>
		private async Task<string> GetPrimaryKeyConstraintAsync(string connectionString, string table)
		{
			return await databaseService.ExecuteReaderAsync(
				connectionString,
				async reader =>
				{
					if (await reader.ReadAsync())
					{
						return reader.GetString(0);
					}

					throw new ConstraintCleanupException("Failed to retrieve primary key on " + table + ".", null);
				},
				$"SELECT RDB$CONSTRAINT_NAME FROM RDB$RELATION_CONSTRAINTS\n",
				$"WHERE RDB$RELATION_NAME = '{table}'\n",
				$"AND RDB$CONSTRAINT_TYPE = 'PRIMARY KEY';"
			);
		}

		private async Task DropConstraintAsync(string connectionString, string table, string constraintName)
		{
			await databaseService.ExecuteNonQueryAsync(
				connectionString,
				$"ALTER TABLE {table} DROP CONSTRAINT {constraintName};"
			);
		}

		/// <summary>
		/// The steps must run in this order: the work table has to be filled before it is counted
		/// and used for deletion, and it is dropped last. If any earlier step throws, the drop is
		/// not reached.
		/// </summary>
		private async Task RemoveDuplicateRecordsAsync(string connectionString, string table, string column, IPartialResult<MaintenanceProgress> partialResult)
		{
			await StoreIndexDuplicatesInTempTableAsync(connectionString, table, column);
			await ReportCountInTempTableAsync(connectionString, table, partialResult);
			await DeleteRecordsBasedOnTempTableAsync(connectionString, table, column);
			await DropTempTableAsync(connectionString);
		}

		/// <summary>
		/// The source table needs a VERSION column. For example, rows with key 7 and versions 1, 2
		/// and 5 give the work row (7, 5, 3). A key with a single row is left out by HAVING
		/// COUNT(*) &gt; 1.
		/// </summary>
		private async Task StoreIndexDuplicatesInTempTableAsync(string connectionString, string table, string primaryKeyColumn)
		{
			await databaseService.ExecuteNonQueryAsync(
				connectionString,
				$"CREATE TABLE TEMP_DUPLICATE (ID BIGINT, MAX_VER BIGINT, DUPLICATE_COUNT BIGINT);"
			);

			await databaseService.ExecuteNonQueryAsync(
				connectionString,
				$"INSERT INTO TEMP_DUPLICATE (ID, MAX_VER, DUPLICATE_COUNT)\n",
				$"SELECT {primaryKeyColumn}, MAX(VERSION) AS max_version, COUNT(*) \n",
				$"FROM {table}\n",
				$"GROUP BY {primaryKeyColumn}\n",
				$"HAVING COUNT(*) > 1;"
			);
		}

		/// <summary>
		/// The scalar is read as long or as int depending on IsUsingFirebird3, then stored in a
		/// long. The count is the number of duplicated keys, not the number of rows to delete.
		/// </summary>
		private async Task ReportCountInTempTableAsync(string connectionString, string table, IPartialResult<MaintenanceProgress> partialResult)
		{
			long count;
			if (IsUsingFirebird3(connectionString))
			{
				count = await databaseService.ExecuteScalarAsync<long>(connectionString, $"SELECT COUNT(*) FROM TEMP_DUPLICATE;");
			}
			else
			{
				count = await databaseService.ExecuteScalarAsync<int>(connectionString, $"SELECT COUNT(*) FROM TEMP_DUPLICATE;");
			}

			var message = FormattableString.Invariant($"Found {count} violations of primary key constraint in {table}");
			partialResult.Report(MaintenanceProgressStep.PrimaryKeyViolationsFound, message);
		}

		/// <summary>
		/// This is a plain, case-sensitive substring test on the connection string.
		/// </summary>
		private bool IsUsingFirebird3(string connectionString)
		{
			return connectionString.Contains("Firebird3_x64");
		}

		/// <summary>
		/// Continuing the example with key 7 and highest version 5, the rows with versions 1 and 2
		/// are deleted and version 5 stays. Rows that tie on the highest version are all kept. A
		/// row whose VERSION is NULL makes the != test unknown, so that row is not deleted.
		/// </summary>
		private async Task DeleteRecordsBasedOnTempTableAsync(string connectionString, string table, string primaryKeyColumn)
		{
			await databaseService.ExecuteNonQueryAsync(
				connectionString,
				$"DELETE FROM {table} t\n",
				$"WHERE EXISTS (\n",
				$"  SELECT 1 FROM TEMP_DUPLICATE td WHERE t.{primaryKeyColumn} = td.ID AND t.VERSION != td.MAX_VER);"
			);
		}

		private async Task DropTempTableAsync(string connectionString)
		{
			await databaseService.ExecuteNonQueryAsync(
				connectionString,
				$"DROP TABLE TEMP_DUPLICATE;"
			);
		}

		private async Task AddPrimaryKeyConstraintAsync(string connectionString, string table, string column, string constraintName)
		{
			await databaseService.ExecuteNonQueryAsync(
				connectionString,
				$"ALTER TABLE {table} ADD CONSTRAINT {constraintName} PRIMARY KEY ({column});"
			);
		}

		/// <summary>
		/// REFERENCES names only the table, so the constraint points at that table's primary key.
		/// That key must already exist again, which is why this runs after
		/// AddPrimaryKeyConstraintAsync.
		/// </summary>
		private async Task AddForeignKeyAsync(string connectionString, ForeignKeyReference foreignKeyReference)
		{
			await databaseService.ExecuteNonQueryAsync(
				connectionString,
				$"ALTER TABLE {foreignKeyReference.FromTable}\n",
				$"ADD CONSTRAINT {foreignKeyReference.ConstraintName} FOREIGN KEY ({foreignKeyReference.FromColumn})\n",
				$"REFERENCES {foreignKeyReference.ToTable};"
			);
		}

		/// <summary>
		/// Holds one row of the foreign-key lookup, with its properties in the same order as the
		/// query's columns.
		/// </summary>
		internal readonly struct ForeignKeyReference
		{
			internal ForeignKeyReference(string constraintName, string fromTable, string fromColumn, string toTable)
			{
				ConstraintName = constraintName;
				FromTable = fromTable;
				FromColumn = fromColumn;
				ToTable = toTable;
			}

			public string ConstraintName { get; }
			public string FromTable { get; }
			public string FromColumn { get; }
			public string ToTable { get; }
		}
	}
}
