/*
 * Every five minutes, on every node, starts a subtask to refresh the local index of each connector
 * that implements ILocalIndexFileConnector and of each Debian2 feed. Only items with a positive
 * poll rate are considered, and only once that many minutes have passed since their last update.
 * Connector subtasks are keyed "C{id}" and feed subtasks "F{id}". The feed subtask parses its feed
 * id back out of that key, so the one-character prefix matters. A subtask logs any failure other
 * than cancellation instead of rethrowing it.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.TaskRunners;

namespace Privobex.ProGet.Service.TaskRunners;

/// <summary>
/// Periodically updates the index files for local feeds.
/// </summary>
[DisplayName("Index File Update")]
[Description("Updates index files for feeds and connectors.")]
internal sealed class IndexFileUpdateTaskRunner : TaskRunnerWithSubtasks<string>
{
    public override bool ExecuteOnlyWhenPrimary => false;
    public override TimeSpan TimedInterval => TimeSpan.FromMinutes(5);

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        var connectors = await DB.Connectors_GetConnectorsAsync();
        foreach (var c in connectors)
        {
            var connector = Connector.GetConnector(c);
            // A poll rate of zero or less turns off index polling for the connector.
            if (connector is not ILocalIndexFileConnector || connector.Config.IndexPollRate <= 0)
                continue;

            // IndexPollRate is read as minutes, so a rate of 15 gives a 00:15:00 wait.
            var waitForUpdate = new TimeSpan(0, connector.Config.IndexPollRate, 0);
            // Uses the connector's index-file row for this machine; with no row the connector is
            // treated as never checked and updates now.
            var lastChecked = DB.ConnectorIndexFiles_GetConnectorIndexFiles().FirstOrDefault(f => f.Connector_Id == c.Connector_Id && string.Equals(f.Machine_Name, Environment.MachineName, StringComparison.OrdinalIgnoreCase))?.Updated_Date;
            // For example, with a 15-minute rate and a row updated 10 minutes ago, the connector
            // is skipped. At 15 minutes or more, it updates.
            if (lastChecked != null && DateTime.UtcNow.Subtract(lastChecked.Value) < waitForUpdate)
                continue;

            // The lambda captures this connector instance, so the subtask works on the object
            // configured above.
            this.StartSubtask($"C{c.Connector_Id}", s => CheckAndUpdateConnectorIndexAsync(s, connector), "Updating connector index...", connector);
        }

        var feeds = await DB.Feeds_GetFeedsAsync(false);
        var debian2Feeds = feeds.Where(f => f.FeedType_Name.Equals("Debian2", StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var f in debian2Feeds)
        {
            using var debFeed = new Debian2Feed(f);
            if (debFeed.FeedConfig.IndexPollRate <= 0)
                continue;

            var waitForUpdate = new TimeSpan(0, debFeed.FeedConfig.IndexPollRate, 0);
            // A null here means the feed has no recorded check, so the condition below starts an
            // update at once.
            var lastChecked = DebianIndexMan.GetLastUpdateCheck(f.Feed_Id);

            if (lastChecked == null || DateTime.UtcNow.Subtract(lastChecked.Value) >= waitForUpdate)
                this.StartSubtask($"F{f.Feed_Id}", CheckAndUpdateFeedIndexAsync, "Updating feed index...", debFeed);
        }
    }

    private static async Task CheckAndUpdateConnectorIndexAsync(SubtaskContext subtask, Connector connector)
    {
        // Points the connector's own logging at the subtask, so messages from UpdateIndexAsync
        // appear under it.
        connector.SetLogger(subtask);
        LogSink.LogDebug(connector, "Beginning connector index update...");
        // Cancellation propagates out of the subtask. Any other exception is only logged, so one
        // failing connector does not surface as an error of the runner.
        try
        {
            // The cast holds because RunAsync starts this subtask only for connectors that
            // implement ILocalIndexFileConnector.
            await ((ILocalIndexFileConnector)connector).UpdateIndexAsync(subtask.CancellationToken);
            LogSink.LogDebug(connector, "Connector index update complete.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogSink.LogError(connector, $"Debian Connector \"{connector.ConnectorName}\" index update failed: {ex.Message}", ex);
        }
    }

    private static async Task CheckAndUpdateFeedIndexAsync(SubtaskContext subtask)
    {
        // The subtask id has the form "F42". Skipping the first character leaves "42" to parse.
        // This parse sits outside the try, so a malformed id throws instead of being logged.
        int feedId = int.Parse(subtask.Id.AsSpan(1));

        LogSink.LogDebug(subtask, "Beginning index update...");
        try
        {
            await DebianIndexMan.UpdateAsync(feedId, subtask);
            LogSink.LogDebug(subtask, "Feed index update complete.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogSink.LogError(subtask, $"Debian Feed (ID={feedId}) index update failed: {ex.Message}", ex);
        }
    }
}
