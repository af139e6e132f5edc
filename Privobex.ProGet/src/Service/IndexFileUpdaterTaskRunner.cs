/*
 * Runs every five minutes and refreshes the local index files of connectors and of Debian2 feeds
 * whose configured poll rate has passed. Each connector with a positive poll rate is checked
 * against this machine's own last update record. Each Debian2 feed is checked against the last
 * update check kept by DebianIndexMan. Each due item gets its own subtask, so items update
 * separately. Errors other than cancellation are logged inside each subtask and do not stop the
 * others.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian2;
using static Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.Service
{
    [DisplayName("Index File Updater")]
    [Description("Updates index files for feeds and connectors.")]
    internal sealed class IndexFileUpdaterTaskRunner : ProGetTaskRunner
    {
        /// <summary>
        /// Overrides the base default of primary-only, so every node runs this and keeps its own
        /// connector index files current.
        /// </summary>
        public override bool ExecuteOnlyWhenPrimary => false;
        /// <summary>
        /// Poll rates are whole minutes checked against this five-minute cycle, so an item with
        /// IndexPollRate 12 last updated at 0:00 is found due on the first run at or after 0:12,
        /// for example 0:15.
        /// </summary>
        public override TimeSpan? TimedInterval => TimeSpan.FromMinutes(5);

        protected override async Task RunAsync(object arguments, CancellationToken cancellationToken)
        {
            foreach (var c in await Connectors_GetConnectorsAsync())
            {
                var connector = Connector.GetConnector(c);
                // A poll rate of zero or less turns off index updates for the connector.
                if (connector is ILocalIndexFileConnector && connector.Config.IndexPollRate > 0)
                {
                    var pollRate = TimeSpan.FromMinutes(connector.Config.IndexPollRate);

                    // The lookup is matched on this connector and this machine's name, so each node tracks its
                    // own last update time for the index file.
                    var lastUpdate = ConnectorIndexFiles_GetConnectorIndexFiles()
                        .FirstOrDefault(
                            f => f.Connector_Id == c.Connector_Id && string.Equals(f.Machine_Name, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                        )
                        ?.Updated_Date;

                    // With no record for this connector on this machine, the update starts at
                    // once.
                    if (lastUpdate != null)
                    {
                        var elapsed = DateTime.UtcNow.Subtract(lastUpdate.Value);
                        if (elapsed < pollRate)
                            continue;
                    }

                    // The "C" prefix keeps connector subtask ids apart from the "F" feed ids
                    // below.
                    this.StartSubtask($"C{c.Connector_Id}", s => CheckAndUpdateConnectorIndexAsync(s, connector), "Updating connector index...", connector);
                }
            }

            foreach (var feed in (await Feeds_GetFeedsAsync(false)).Where(f => f.FeedType_Name.Equals("Debian2", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                using var debianFeed = new Debian2Feed(feed);
                // A poll rate of zero or less turns off index updates for the feed.
                if (debianFeed.FeedConfig.IndexPollRate <= 0)
                    continue;

                var pollRate = TimeSpan.FromMinutes(debianFeed.FeedConfig.IndexPollRate);
                var lastUpdate = DebianIndexMan.GetLastUpdateCheck(feed.Feed_Id);
                // A feed that has never been checked counts as due.
                if (lastUpdate == null || DateTime.UtcNow.Subtract(lastUpdate.Value) >= pollRate)
                    this.StartSubtask($"F{feed.Feed_Id}", CheckAndUpdateFeedIndexAsync, "Updating feed index...", debianFeed);
            }
        }

        private static async Task CheckAndUpdateConnectorIndexAsync(TaskRunnerSubtask<string> subtask, Connector connector)
        {
            // Sends the connector's own log messages to this subtask.
            connector.SetLogger(subtask);
            (connector as ILogSink).LogDebug("Beginning connector index update...");

            try
            {
                // Cancellation passes through the filter below, while any other exception is
                // logged and swallowed.
                await ((ILocalIndexFileConnector)connector).UpdateIndexAsync(subtask.CancellationToken);
                (connector as ILogSink).LogDebug("Connector index update complete.");
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                (connector as ILogSink).LogError("Connector index update failed: " + ex.Message, ex);
            }
        }

        private static async Task CheckAndUpdateFeedIndexAsync(TaskRunnerSubtask<string> subtask)
        {
            (subtask as ILogSink).LogDebug("Beginning index update...");

            try
            {
                // The feed id comes from the subtask id after its one-letter prefix, so "F42"
                // gives 42, which is why the id format in RunAsync matters.
                await DebianIndexMan.UpdateAsync(int.Parse(subtask.Id.AsSpan(1), NumberStyles.Integer), subtask);
                (subtask as ILogSink).LogDebug("Feed index update complete.");
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                (subtask as ILogSink).LogError("Connector index update failed: " + ex.Message, ex);
            }
        }
    }
}
