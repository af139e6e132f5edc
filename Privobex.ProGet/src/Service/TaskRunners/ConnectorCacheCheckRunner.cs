/*
 * Every 5 minutes, loads all connectors and all cached connector responses, groups the responses
 * by connector id, and starts one subtask per connector keyed by that id. Each subtask deletes
 * every cached response when the connector's metadata caching is disabled. Otherwise it deletes
 * only the responses populated before the current time minus the connector's cache period.
 */
using System.ComponentModel;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Tables = Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.Service.TaskRunners;

[DisplayName("Connector Cache Check")]
[Description("Purges old cached connector metadata after it has become stale.")]
internal sealed class ConnectorCacheCheckRunner : Privobex.TaskRunnerWithSubtasks<int>
{
    public override TimeSpan TimedInterval => TimeSpan.FromMinutes(5);

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        this.LogInformation("Getting list of connector responses...");
        var connectors = await DB.Connectors_GetConnectorsAsync().ConfigureAwait(false);

        var allCache = await DB.Connectors_GetCachedResponsesAsync().ConfigureAwait(false);

        // GroupJoin yields one entry per connector, even one with no cached responses (it gets an
        // empty list), so the count is zero only when there are no connectors.
        var responsesPerConnector = connectors
        .GroupJoin(allCache, c => c.Connector_Id, r => r.Connector_Id, (c, responses) => new { Connector = c, Responses = responses.ToList() })
        .ToList();

        if (responsesPerConnector.Count == 0)
        {
            this.LogInformation("No connector responses to check.");
            return;
        }

        foreach (var item in responsesPerConnector)
        {
            this.StartSubtask(item.Connector.Connector_Id, _ => CheckConnectorCacheAsync(item.Connector, item.Responses), "Updating connector cache...");
        }
    }

    private static async Task CheckConnectorCacheAsync(Tables.Connectors dbConnector, IList<Tables.ConnectorResponses_Slim> responses)
    {
        var connector = Connector.GetConnector(dbConnector);
        // With a 1-hour cache period and a run at 12:00, responses populated before 11:00 are
        // deleted.
        var staleTime = DateTime.UtcNow.Subtract(connector.MetadataCachePeriod);
        foreach (var response in responses)
        {
            if (!connector.MetadataCacheEnabled)
            {
                // The delete is given the id together with the populated date and request count
                // exactly as read above.
                await DB.Connectors_DeleteCachedResponseAsync(response.ConnectorResponse_Id, response.Populated_Date, response.Request_Count).ConfigureAwait(false);
            }
            else if (response.Populated_Date < staleTime)
            {
                await DB.Connectors_DeleteCachedResponseAsync(response.ConnectorResponse_Id, response.Populated_Date, response.Request_Count).ConfigureAwait(false);
            }
        }
    }
}
