/*
 * Records a health status for every connector. Each pass starts a background task per connector
 * id, skipping connectors that are still being checked. The task asks the connector for its
 * package count with metadata caching switched off and logs the result. It then stores status
 * Healthy with that count and the current UTC time. Any exception is logged as an error, and the
 * connector is stored with status Error and a null count.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Data.Domains;
using Privobex.TimedExecuter;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds;

namespace Privobex.ProGet.Service
{
    internal sealed class ConnectorHealthCheckExecuter : TimedExecuter
    {
        public override bool AllowTrigger => true;
        protected override int Throttle => 3600;

        protected override async Task ExecuteAsync(System.Threading.CancellationToken cancellationToken, object triggeredArguments)
        {
            var connectors = await new Context(false).Connectors_GetConnectorsAsync().ConfigureAwait(false);

            foreach (var connector in connectors)
            {
                if (this.IsTaskRunning(connector.Connector_Id))
                    continue;

                this.StartBackgroundTask(
                    connector.Connector_Id,
                    c => this.CheckConnectorAsync(c, connector),
                    $"Checking {connector.Connector_Url}..."
                );
            }
        }

        private async Task CheckConnectorAsync(BackgroundTaskContext<int> context, Connectors dbConnector)
        {
            using var connector = Connector.GetConnector(dbConnector);
            // This is set only on this connector instance, so the package count query here does
            // not use the metadata cache.
            connector.MetadataCacheEnabled = false;

            context.LogDebug($"Querying {connector.ConnectorUrl} for package count...");

            try
            {
                var count = await connector.GetPackageCountAsync().ConfigureAwait(false);

                // A null count still counts as a successful query. The connector is marked
                // Healthy, and the null is stored as its package count.
                if (!count.HasValue)
                    context.LogInformation($"{connector.ConnectorUrl} has unknown package count.");
                else
                    context.LogInformation($"{connector.ConnectorUrl} has {count} packages.");

                await new Context(false).Connectors_SetStatusAsync(connector.ConnectorId, ConnectorStatusCodes.Healthy, count, DateTime.UtcNow).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                context.LogWithDetails(MessageLevel.Error, "Unable to query " + connector.ConnectorUrl, ex.ToString());
                // This uses a fresh Context, so recording the Error status does not depend on any
                // database state from the failed attempt.
                await new Context(false).Connectors_SetStatusAsync(connector.ConnectorId, ConnectorStatusCodes.Error, null, DateTime.UtcNow).ConfigureAwait(false);
            }
        }
    }
}
