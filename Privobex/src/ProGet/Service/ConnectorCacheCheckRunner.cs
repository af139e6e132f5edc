/*
 * Purges cached connector responses on a timer whose period in seconds comes from configuration.
 * RunAsync loads all connectors and all cached responses, pairs them by connector id, and starts
 * one subtask per connector rather than awaiting the work itself. Each subtask deletes every
 * response of a connector whose metadata cache is disabled, and otherwise only the responses
 * populated before the connector's cache period.
 */
using System.ComponentModel;
using Privobex.Diagnostics;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Embedded;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Upgrades;

namespace Privobex.ProGet.Service;

/// <summary>
/// Scheduled job that purges old connector metadata cache data.
/// </summary>
[DisplayName("Connector Cache Check")]
[Description("Purges old cached connector metadata after it has become stale.")]
internal sealed class ConnectorCacheCheckRunner : ProGetTaskRunner
{
    /// <inheritdoc />
    public override TimeSpan? TimedInterval => new TimeSpan(0, 0, ProGetConfig.Service.MetadataCacheCheckExecuterThrottle);

    /// <inheritdoc />
    protected override async Task RunAsync(object arguments, CancellationToken cancellationToken)
    {
        LogSink.LogInformation(this, "Getting list of connector responses...");
        var connectors = await DB.Connectors_GetConnectorsAsync().ConfigureAwait(false);
        var connectorResponses = await DB.Connectors_GetCachedResponsesAsync().ConfigureAwait(false);

        // GroupJoin keeps every connector, giving one with no cached responses an empty list, and
        // drops responses whose connector id matches no connector; the count below is therefore
        // zero only when there are no connectors at all.
        var connectorResponsesGrouped = connectors.GroupJoin(
            connectorResponses,
            c => c.Connector_Id,
            r => r.Connector_Id,
            (c, responses) => new { Connector = c, Responses = responses.ToList() }
        ).ToList();

        if (connectorResponsesGrouped.Count == 0)
        {
            LogSink.LogInformation(this, "No connector responses to check.");
            return;
        }

        foreach (var c in connectorResponsesGrouped)
        {
            // The subtask is keyed by connector id; its context argument is not used by the cache
            // check.
            this.StartSubtask(c.Connector.Connector_Id, context => CheckConnectorCacheAsync(c.Connector, c.Responses), "Updating connector cache...");
        }
    }

    private static async Task CheckConnectorCacheAsync(Connectors dbConnector, IList<ConnectorResponses_Slim> responses)
    {
        var connector = Connector.GetConnector(dbConnector);
        // The cutoff is computed once per subtask, before the loop; e.g. with a one-hour period
        // and a run at 12:00 UTC, responses populated before 11:00 are deleted, and one populated
        // exactly at 11:00 is kept.
        var staleTime = DateTime.UtcNow.Subtract(connector.MetadataCachePeriod);
        foreach (var response in responses)
        {
            // With caching disabled, age is irrelevant and every cached response of the connector
            // is deleted.
            if (!connector.MetadataCacheEnabled)
            {
                await DB.Connectors_DeleteCachedResponseAsync(response.ConnectorResponse_Id, response.Populated_Date, response.Request_Count).ConfigureAwait(false);
            }
            else if (response.Populated_Date < staleTime)
            {
                await DB.Connectors_DeleteCachedResponseAsync(response.ConnectorResponse_Id, response.Populated_Date, response.Request_Count).ConfigureAwait(false);
            }
        }
    }
}
