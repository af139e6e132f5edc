/*
 * Finds stale cached metadata responses for each connector and refreshes them. Each pass loads all
 * connectors with their cached responses and starts one background task per connector that is not
 * already being processed, keyed by connector id. That task deletes every cached response when the
 * connector has metadata caching turned off. Otherwise it deletes stale responses that have not
 * been used since they were populated, and trims the remaining stale set to the connector's count
 * limit. Each survivor is then refetched by its URL, and a failure on one URL is logged as a
 * warning without stopping the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.TimedExecuter;

namespace Privobex.ProGet.Service
{
    internal sealed class ConnectorCacheCheckExecuter : TimedExecuter
    {
        public override bool AllowTrigger => true;
        protected override int Throttle => ProGetConfig.Service.MetadataCacheCheckExecuterThrottle;

        protected override async Task ExecuteAsync(System.Threading.CancellationToken cancellationToken, object triggeredArguments)
        {
            this.LogInformation("Getting list of connector responses...");

            var result = await new Context(false).Connectors_GetCachedResponsesAsync().ConfigureAwait(false);

            // The group join keeps connectors that have no responses, pairing them with an empty
            // Responses list, so every returned connector appears once here.
            var entities = (from c in result.Connectors
                            join r in result.ConnectorResponses_Slim on c.Connector_Id equals r.Connector_Id into g
                            select new
                            {
                                Connector = c,
                                Responses = g.ToList()
                            }).ToList();

            // Because connectors without responses are kept, this count is zero only when no
            // connectors were returned at all.
            if (entities.Count == 0)
            {
                this.LogInformation("No connector responses to check.");
                return;
            }

            foreach (var item in entities)
            {
                // Skipping connectors whose earlier task is still running keeps at most one cache
                // check per connector at a time.
                if (this.IsTaskRunning(item.Connector.Connector_Id))
                    continue;

                this.StartBackgroundTask(
                    item.Connector.Connector_Id,
                    context => this.CheckConnectorCacheAsync(context, item.Connector, item.Responses),
                    "Updating connector cache..."
                );
            }
        }

        private async Task CheckConnectorCacheAsync(BackgroundTaskContext<int> context, Connectors dbConnector, IList<ConnectorResponses_Slim> responses)
        {
            using var baseConnector = ProGet.Feeds.Connector.GetConnector(dbConnector);
            var connector = baseConnector as StrongConnector;
            // Only a StrongConnector offers UpdateCachedResponseAsync, so other connector types
            // return here with their cached responses left untouched.
            if (connector is null)
                return;

            // For example, with MetadataCache_Minutes of 30 and a current time of 12:00, staleTime
            // is 11:30, and a response populated at 11:15 counts as stale.
            var staleTime = DateTime.UtcNow.AddMinutes(-dbConnector.MetadataCache_Minutes);

            // get stale responses
            var responsesToUpdate = new List<ConnectorResponses_Slim>();
            foreach (var response in responses)
            {
                // remove disabled responses
                if (!connector.MetadataCacheEnabled)
                {
                    await new Context(false).Connectors_DeleteCachedResponseAsync(response.ConnectorResponse_Id, response.Populated_Date, response.Request_Count).ConfigureAwait(false);
                    continue;
                }

                // if response is stale, so we may fetch an updated copy if it is used within the cache window
                if (response.Populated_Date < staleTime)
                {
                    // check for orphaned records and delete them if found
                    if (response.LastUsed_Date < response.Populated_Date)
                    {
                        await new Context(false).Connectors_DeleteCachedResponseAsync(response.ConnectorResponse_Id, response.Populated_Date, response.Request_Count).ConfigureAwait(false);
                        continue;
                    }

                    // Only stale responses that were used after they were populated are queued;
                    // responses still inside the cache window are neither refreshed nor deleted.
                    responsesToUpdate.Add(response);
                }
            }

            // ensure we are within the limits set by the connector
            if (responsesToUpdate.Count > dbConnector.MetadataCache_Count)
            {
                // delete records above the the set cache count and ordered by most recently used
                responsesToUpdate = responsesToUpdate.OrderByDescending(r => r.Request_Count).ThenByDescending(r => r.LastUsed_Date).ToList();
                // After the sort, the last item has the fewest requests and, on ties, the oldest
                // LastUsed_Date. With a limit of 2 and stale counts of 5, 3 and 1, the count-1
                // entry is deleted from the cache entirely, not merely skipped.
                while (responsesToUpdate.Count > dbConnector.MetadataCache_Count)
                {
                    var lastTableItem = responsesToUpdate.Last();

                    await new Context(false).Connectors_DeleteCachedResponseAsync(lastTableItem.ConnectorResponse_Id, lastTableItem.Populated_Date, lastTableItem.Request_Count).ConfigureAwait(false);
                    responsesToUpdate.RemoveAt(responsesToUpdate.Count - 1);
                }
            }

            // update stale connector responses
            foreach (var item in responsesToUpdate)
            {
                // Request_Url is stored as bytes and decoded as UTF-8 to get the URL passed to the
                // connector.
                var url = Privobex.PrivobexLib.UTF8Encoding.GetString(item.Request_Url);

                try
                {
                    context.LogInformation($"Fetching updated data for {url}...");
                    await connector.UpdateCachedResponseAsync(url).ConfigureAwait(false);
                    context.LogDebug("Data fetched.");
                }
                catch (Exception ex)
                {
                    // Catching per URL lets the remaining stale responses still be refreshed after
                    // one fetch fails.
                    context.LogWithDetails(MessageLevel.Warning, "Unable to update cached data at: " + url, ex.ToString());
                }
            }
        }
    }
}
