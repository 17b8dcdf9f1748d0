/*
 * Removes rows whose foreign key value has no match in the referenced column, inside one database
 * transaction. Both keys arrive as Table.Column, and the count of orphan rows decides whether
 * anything is reported, deleted and committed. Database errors are logged and rethrown as
 * ConstraintCleanupException.
 */
namespace DatabaseMaintenance.Private
{
    using Axis.Core.Logging;
    using Axis.Core.Threading;
    using FirebirdSql.Data.FirebirdClient;
    using System;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;

    internal class ConstraintsFixer : IConstraintsFixer
    {
        private readonly IDatabaseService databaseService;

        public ConstraintsFixer(IDatabaseService databaseService)
        {
            this.databaseService = databaseService;
        }

        public async Task CleanUpTableAsync(string connectionString, string foreignKey, string primaryKey, IPartialResult<MaintenanceProgress> partialResult)
        {
            // Splits at the first dot only: ORDERS.CUSTOMER_ID gives table ORDERS and column
            // CUSTOMER_ID, and A.B.C gives A and B.C. An argument without a dot has no second
            // token, so indexing it throws.
            string[] tokensChildTableConstraintColumnName = foreignKey.Split(new[] { '.' }, 2, StringSplitOptions.None);

            string childTable = tokensChildTableConstraintColumnName[0];
            foreignKey = tokensChildTableConstraintColumnName[1];

            string[] tokensParentTableConstraintColumnName = primaryKey.Split(new[] { '.' }, 2, StringSplitOptions.None);
            string parentTable = tokensParentTableConstraintColumnName[0];
            primaryKey = tokensParentTableConstraintColumnName[1];

            Log.Info(FormattableStringFactory.Create("Processing {0} and {1} table", childTable, parentTable));
            try
            {
                await this.databaseService.TransactionAsync(connectionString, async transaction =>
                {
                    // The count is cast to BIGINT to match the long requested; the query text is
                    // passed as two formattable parts.
                    var violations = await this.databaseService.ExecuteScalarAsync<long>(
                        transaction,
                        FormattableStringFactory.Create("SELECT CAST (COUNT(*) AS BIGINT) FROM {0} WHERE {1} NOT IN", childTable, foreignKey),
                        FormattableStringFactory.Create("(SELECT {0} FROM {1});", primaryKey, parentTable));

                    // With no orphans the callback returns before any commit and nothing is
                    // reported.
                    if (violations == 0)
                    {
                        Log.Info(FormattableStringFactory.Create("Found no violations of foreign key constraint in {0}", childTable));
                        return;
                    }

                    Log.Info(FormattableStringFactory.Create("Found {0} violations of foreign key constraint", violations));
                    string foundViolations = FormattableString.Invariant(FormattableStringFactory.Create("Found {0} violations of foreign key constraint in {1}", violations, childTable));
                    // The message is formatted with invariant culture before being reported with
                    // the step.
                    partialResult.Report(MaintenanceProgressStep.ForeignKeyViolationsFound, foundViolations);

                    // Deletes with the same condition as the count, inside the same transaction.
                    await this.databaseService.ExecuteNonQueryAsync(
                        transaction,
                        FormattableStringFactory.Create("DELETE FROM {0} WHERE {1} NOT IN ", childTable, foreignKey),
                        FormattableStringFactory.Create("(SELECT {0} FROM {1});", primaryKey, parentTable));

                    transaction.Commit();
                    Log.Info(FormattableStringFactory.Create("Violations on {0} repaired.", childTable));
                });
            }
            catch (FbException exception)
            {
                // By this point foreignKey holds only the column part, so these messages name the
                // column, not the table; only FbException is wrapped, and other exceptions pass
                // through unchanged.
                Log.Warn(FormattableStringFactory.Create("Clean up in {0} failed: {1}", foreignKey, exception.Message));
                throw new ConstraintCleanupException(FormattableString.Invariant(FormattableStringFactory.Create("Clean up in {0} failed.", foreignKey)), exception);
            }
        }
    }
}
