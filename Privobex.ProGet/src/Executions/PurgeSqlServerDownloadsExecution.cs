/*
 * Deletes PackageDownloads rows older than BeforeDate from SQL Server in batches, repeating one
 * prepared DELETE TOP statement until a batch removes fewer than BatchSize rows. An approximate
 * row count fetched first serves as the progress denominator, and the running deleted total is the
 * numerator. When Postgres is enabled it only logs an error.
 */
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.Serialization;
using Microsoft.Data.SqlClient;

namespace Privobex.ProGet.Executions
{
    internal sealed class PurgeSqlServerDownloadsExecution : ManualExecution
    {
        private const int BatchSize = 80_000;
        private long approximateRows;
        private long rowsDeleted;

        [Persistent]
        public DateTime BeforeDate { get; set; }

        public override ActiveExecutionStatus GetProgress()
        {
            var currentNumber = Volatile.Read(ref this.rowsDeleted);
            var totalNumber = Volatile.Read(ref this.approximateRows);
            int? percentage = null;

            if (totalNumber > 0)
            {
                // For example, 40,000 deleted of about 160,000 gives 25. The clamp matters because
                // the denominator is only approximate, so the deleted count can exceed it.
                percentage = Math.Clamp((int)(currentNumber * 100 / totalNumber), 0, 100);
            }

            return new ActiveExecutionStatus("Removing old download records...", percentage);
        }

        public override async Task ExecuteAsync(IManualExecutionContext context)
        {
            if (SharedConfig.PostgresEnabled)
            {
                LogSink.LogError(context.Log, "This operation requires SQL Server.");
                return;
            }

            using (var rubbishMan = DbCleanupMan.Create())
            {
                // This count is used only for progress and the log line below, not to bound the
                // deletes.
                Volatile.Write(ref this.approximateRows, await rubbishMan.GetOldDownloadRowCountAsync(context.CancellationToken));
            }

            // The batch estimate uses integer division: 200,000 rows shows 2 although 3 batches
            // run.
            LogSink.LogDebug(context.Log, $"Deleting approximately {this.approximateRows} download records from before {this.BeforeDate} using approximately {this.approximateRows / BatchSize} batches.");

            await this.PurgeSqlServerAsync(context.Log, context.CancellationToken);
        }

        private async Task PurgeSqlServerAsync(ILogSink log, CancellationToken cancellationToken)
        {
            await using var conn = new SqlConnection(SharedConfig.ConnectionString);
            await conn.OpenAsync(cancellationToken);

            await using var cmd = new SqlCommand(
                $"""
                DELETE TOP ({BatchSize})
                  FROM [PackageDownloads]
                 WHERE [Download_Date] < @BeforeDate
                """, conn);
            // The timeout of 100 seconds applies to each batch, not to the whole purge.
            cmd.CommandTimeout = 100;
            cmd.Parameters.Add(new SqlParameter("BeforeDate", System.Data.SqlDbType.DateTime) { Value = this.BeforeDate });

            // The statement is prepared once and reused, with the same parameter, for every batch.
            await cmd.PrepareAsync(cancellationToken);

            int batch = 1, rows;
            long total = 0L;
            do
            {
                LogSink.LogDebug(log, $"Deleting batch {batch++}...");
                total += rows = await cmd.ExecuteNonQueryAsync(cancellationToken);
                Volatile.Write(ref this.rowsDeleted, total);
            }
            while (rows == BatchSize);
        }
    }
}
