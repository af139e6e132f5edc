/*
 * Exchanges messages between cluster nodes through a database table. Outgoing messages are
 * serialized with SlimBinaryFormatter and written as rows through DB calls. StartListening runs a
 * background loop that reads this node's rows, passes requests to the handler and routes replies
 * to waiting callers. Request methods store a TaskCompletionSource per message id in
 * pendingResponses, and the poll loop completes it when a row whose ResponseTo id matches arrives,
 * with each wait limited to 10 seconds. When PostgreSQL is enabled, a LISTEN connection wakes the
 * poll loop early through the shared notifyReceived source; otherwise the loop polls every 5
 * seconds.
 */
using System.Collections.Concurrent;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.Serialization;
using Npgsql;

#nullable enable

namespace Privobex.ProGet.Messaging;

public sealed class DatabaseMessageQueue : IDisposable
{
    /// <summary>
    /// Non-null once StartListening has run; Dispose acts only while it is set.
    /// </summary>
    private Task? pollTask;
    /// <summary>
    /// Shared by the notification listener, which completes it, and the poll loop, which waits on
    /// it and replaces it once it has completed.
    /// </summary>
    private TaskCompletionSource? notifyReceived;

    /// <summary>
    /// Called for each incoming request; its result is sent back only when the sender asked for a
    /// response.
    /// </summary>
    private readonly Func<object, Task<object?>> handleMessage;
    /// <summary>
    /// Keyed by the id of the outgoing request row; the poll loop removes the entry and completes
    /// it when a reply row carries that id as ResponseTo_NodeMessage_Id.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<object>> pendingResponses;
    private readonly CancellationTokenSource stopToken;

    public DatabaseMessageQueue(int listenNodeId, Func<object, Task<object?>> handleMessage)
    {
        this.handleMessage = handleMessage;
        this.pendingResponses = [];
        this.stopToken = new CancellationTokenSource();

        this.ListenNodeId = listenNodeId;
    }

    public int ListenNodeId { get; }

    public void StartListening()
    {
        // Both loops run on the thread pool and stop on stopToken; without PostgreSQL only the
        // 5-second poll remains.
        pollTask = Task.Run(() => this.PollMessagesAsync(this.stopToken.Token));
        if (SharedConfig.PostgresEnabled)
            _ = Task.Run(() => this.ListenForNotificationsAsync(this.stopToken.Token));
    }
    public async IAsyncEnumerable<object> BroadcastMessageWithResponsesAsync(
        object message,
        string? nodeType = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        // The broadcast returns one row per target node, so each row's id gets its own waiter
        // below.
        var messages = await DB.NodeMessages_BroadcastMessageAsync(
            this.ListenNodeId,
            SlimBinaryFormatter.SerializeToByteArray(message),
            responseExpected: true,
            nodeType
        ).ConfigureAwait(false);

        // With no target nodes, the enumeration ends at once and no timeout is created.
        if (messages.Count == 0) yield break;

        // 10s timeout
        using var timeoutSource = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        // link the incoming token with the timeout
        using var combinedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);

        var tcsList = new List<TaskCompletionSource<object>>(messages.Count);
        using var reg = combinedSource.Token.Register(() =>
        {
            // ToArray takes a snapshot of the list, so the cancel loop does not iterate the live
            // list.
            foreach (var tcs in tcsList.ToArray())
                tcs.TrySetCanceled(combinedSource.Token);
        });

        foreach (var m in messages)
        {
            var tcs = new TaskCompletionSource<object>();
            tcsList.Add(tcs);
            pendingResponses[m.NodeMessage_Id] = tcs;
        }

        try
        {
            // process as each responds (in whatever order that happens)
            var remaining = tcsList.Select(t => t.Task).ToList();
            while (remaining.Count > 0)
            {
                var done = await Task.WhenAny(remaining).ConfigureAwait(false);
                remaining.Remove(done);
                // After a timeout the remaining waiters are canceled, so Result throws and the
                // enumeration ends after the replies already yielded.
                yield return done.Result; // throws if TCS was faulted
            }
        }
        finally
        {
            // Removes the waiters on timeout or cancellation too, so late replies are ignored and
            // the dictionary does not grow.
            foreach (var m in messages)
                this.pendingResponses.TryRemove(m.NodeMessage_Id, out _);
        }
    }
    public async Task<object?> SendMessageWithResponseAsync(object message, int? targetNodeId = null, CancellationToken cancellationToken = default)
    {
        // 10s timeout
        using var timeoutSource = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        // link the incoming token with the timeout
        using var combinedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);

        var tcs = new TaskCompletionSource<object>();

        // The returned row id is the key that the reply's ResponseTo_NodeMessage_Id will carry.
        int messageId = (await DB.NodeMessages_CreateMessageAsync(
            sourceNodeId: this.ListenNodeId,
            targetNodeId: targetNodeId,
            messageBytes: SlimBinaryFormatter.SerializeToByteArray(message),
            responseTo_NodeMessage_Id: null,
            responseExpected: true,
            sentViaPostgreSQL_NodeId: null
        ).ConfigureAwait(false))!.Value;

        this.pendingResponses[messageId] = tcs;
        try
        {
            using var _ = combinedSource.Token.Register(() =>
                tcs.TrySetCanceled(combinedSource.Token)
            );
            // Completes with the reply from the poll loop; on timeout or cancellation the canceled
            // source makes this await throw.
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            this.pendingResponses.TryRemove(messageId, out _);
        }
    }
    public void BroadcastMessage(object message, string? nodeType = null)
    {
        DB.NodeMessages_BroadcastMessage(this.ListenNodeId, SlimBinaryFormatter.SerializeToByteArray(message), responseExpected: true, nodeType);
    }
    public Task SendMessageAsync(object message, int? targetNodeId = null)
    {
        return DB.NodeMessages_CreateMessageAsync(this.ListenNodeId, targetNodeId, SlimBinaryFormatter.SerializeToByteArray(message), null, null, null);
    }
    public void SendMessage(object message, int? targetNodeId = null)
    {
        DB.NodeMessages_CreateMessage(this.ListenNodeId, targetNodeId, SlimBinaryFormatter.SerializeToByteArray(message), null, null, null);
    }

    /// <summary>
    /// Cancels both loops and every waiting caller; a second call does nothing because pollTask is
    /// then null.
    /// </summary>
    public void Dispose()
    {
        if (this.pollTask != null)
        {
            this.stopToken.Cancel();
            this.pollTask = null;

            // mark all pending responses as canceled
            foreach (var tcs in this.pendingResponses.Values)
                tcs.TrySetCanceled();
        }
    }
    private async Task PollMessagesAsync(CancellationToken stopToken)
    {
        try
        {
            while (!stopToken.IsCancellationRequested)
            {
                // Replacing a completed source before polling lets a notification that arrives
                // during this pass complete the new source and cut the next wait short.
                if (this.notifyReceived != null && this.notifyReceived.Task.IsCompleted)
                    this.notifyReceived = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

                try
                {
                    var messages = await DB.NodeMessages_GetMessagesForNodeAsync(this.ListenNodeId).ConfigureAwait(false);
                    foreach (var message in messages.OrderBy(m => m.NodeMessage_Id))
                    {
                        // Requests older than one minute are skipped; for example, a request
                        // created 61 seconds ago is not handled, while replies are handled at any
                        // age.
                        if (message.ResponseTo_NodeMessage_Id == null && DateTime.UtcNow.Subtract(message.Created_Date) >= TimeSpan.FromMinutes(1))
                            continue;

                        var deserialized = SlimBinaryFormatter.DeserializeFromByteArray(message.Message_Bytes);
                        if (message.ResponseTo_NodeMessage_Id != null)
                        {
                            // TryRemove lets only the first matching reply complete the waiter;
                            // replies whose waiter already timed out find no entry and are
                            // dropped.
                            if (this.pendingResponses.TryRemove(message.ResponseTo_NodeMessage_Id.Value, out var tcs))
                            {
                                tcs.TrySetResult(deserialized);
                            }
                        }
                        else
                        {
                            var response = await this.handleMessage(deserialized).ConfigureAwait(false);
                            if (message.ResponseExpected_Indicator)
                            {
                                await DB.NodeMessages_CreateMessageAsync(
                                    sourceNodeId: this.ListenNodeId,
                                    targetNodeId: message.Source_ClusterNode_Id,
                                    messageBytes: SlimBinaryFormatter.SerializeToByteArray(response),
                                    responseTo_NodeMessage_Id: message.NodeMessage_Id,
                                    ResponseExpected: null,
                                    sentViaPostgreSQL_NodeId: null
                                ).ConfigureAwait(false);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed poll or message is logged (the messages after it in this pass are not
                    // handled), and polling goes on.
                    Logger.Log(MessageLevel.Error, "Failed to process node messages: " + ex.Message, "Cluster Nodes", ex.ToString(), ex);
                }

                // Waits up to 5 seconds or until a notification arrives; a stop cancels the delay,
                // and the OperationCanceledException ends the loop through the catch below.
                var notify = this.notifyReceived;
                if (notify != null)
                    await Task.WhenAny(notify.Task, Task.Delay(5000, stopToken));
                else
                    await Task.Delay(5000, stopToken);
            }
        }
        catch (AggregateException)
        {
        }
        catch (OperationCanceledException)
        {
        }
    }
    /// <summary>
    /// Holds its own connection open for LISTEN, so notifications arrive apart from the poll loop's
    /// database calls.
    /// </summary>
    private async Task ListenForNotificationsAsync(CancellationToken stopToken)
    {
        await using var conn = new NpgsqlConnection(SharedConfig.PostgresConnectionString);
        await conn.OpenAsync(stopToken);

        await using (var cmd = new NpgsqlCommand("LISTEN node_message_added", conn))
        {
            await cmd.ExecuteNonQueryAsync(stopToken);
        }

        conn.Notification += (s, e) =>
        {
            // A payload that is not an integer wakes every node; an integer wakes only the node
            // with that id, so payload "7" wakes node 7 and node 3 ignores it.
            if (!int.TryParse(e.Payload, out int targetNodeId) || targetNodeId == ListenNodeId)
            {
                var oldTcs = this.notifyReceived;
                if (oldTcs == null || oldTcs.Task.IsCompleted)
                    oldTcs = this.notifyReceived = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

                oldTcs.TrySetResult();
            }
        };

        while (!stopToken.IsCancellationRequested)
        {
            // Each WaitAsync returns after a notification has been received and the Notification
            // handler has run.
            await conn.WaitAsync(stopToken);
        }
    }
}
