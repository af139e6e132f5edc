/*
 * Runs on a timed interval, loading every connector from the database and starting one subtask,
 * keyed by connector id, for each connector whose XML configuration does not set SkipHealthCheck.
 * Each subtask builds a connector object, fetches its health info, logs it, and stores the status
 * code, package count and current UTC time back in the database.
 */
using System.ComponentModel;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.Threading;
using ConnectorsTable = Privobex.ProGet.Data.Tables.Connectors;

namespace Privobex.ProGet.Service;

[DisplayName("Connector Health Check")]
[Description("Periodically verifies connectivity with connectors and attempts to determine how many packages each one exposes.")]
internal sealed class ConnectorHealthCheckRunner : ProGetTaskRunner
{
    /// <summary>
    /// The throttle setting is read as hours, so a value of 4 gives a four-hour interval.
    /// </summary>
    public override TimeSpan? TimedInterval => new TimeSpan(ProGetConfig.Service.ConnectorHealthCheckThrottle, 0, 0);

    protected override async Task RunAsync(CancellationToken cancellationToken, object? arguments)
    {
        var connectors = await DB.Connectors_GetConnectorsAsync(null).ConfigureAwait(false);
        foreach (var connector in connectors)
        {
            var config = ConnectorConfig.FromXml(connector.ConnectorConfiguration_Xml);
            // A config that fails to parse to an object, or a flag that is false or null, still
            // runs the check.
            if (config?.SkipHealthCheck is not true)
            {
                this.StartSubtask(
                    connector.Connector_Id,
                    context => this.CheckConnectorAsync(context, connector),
                    $"Checking {connector.Connector_Url}..."
                );
            }
        }
    }

    private async Task CheckConnectorAsync(TaskRunnerSubtask<int> context, ConnectorsTable dbConnector)
    {
        var connector = Connector.GetConnector(dbConnector);

        context.LogDebug($"Checking {connector.ConnectorUrl} health...");

        var info = await connector.GetHealthInfoAsync(context).ConfigureAwait(false);
        context.LogInformation(info.ToString());

        // The check time is recorded in UTC.
        await DB.Connectors_SetStatusAsync(connector.ConnectorId, info.StatusCode, info.PackageCount, DateTime.UtcNow).ConfigureAwait(false);
    }
}
