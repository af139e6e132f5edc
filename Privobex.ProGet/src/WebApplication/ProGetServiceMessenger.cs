/*
 * Carries commands and status queries from the web application to the background service and
 * merges the replies. Every method goes through one lazily built MessengerClient. In
 * high-availability mode it uses a database message queue bound to this web node's cluster id;
 * otherwise it uses the in-process InternalMessageQueue. That choice is fixed on first use. The
 * fire-and-forget senders discard exceptions, GetExecuterStatusAsync returns an empty array on
 * failure, and the other response methods let exceptions reach the caller.
 */
using Privobex.ProGet;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Messaging;

namespace Privobex.ProGet.WebApplication
{
    internal static class ProGetServiceMessenger
    {
        public static string ServiceName => ProGetConfig.Service.Name;

        public sealed record Info(ExtendedServiceStatus Status, string? ErrorText);

        /// <summary>
        /// Any exception while sending is caught and ignored, so the caller cannot tell whether the
        /// service got the request.
        /// </summary>
        public static void RunExecuter(string name, object? arguments = null)
        {
            try
            {
                Client.Value.SendMessage(new RunExecuterMessage { ExecuterName = name, Arguments = arguments });
            }
            catch
            {
            }
        }

        public static void RestartNodes()
        {
            try
            {
                Client.Value.BroadcastMessage(new RestartServiceMessage());
            }
            catch
            {
            }
        }

        public static async Task<ActiveExecutionStatus?> GetExecutionStatusAsync(int executionId)
        {
            // A reply that is neither null nor an ActiveExecutionStatus makes the cast throw
            // InvalidCastException.
            return (ActiveExecutionStatus?)await Client.Value.SendMessageWithResponseAsync(new GetExecutionStatusMessage(executionId)).ConfigureAwait(false);
        }

        public static Task<object?> SendMessageWithResponseAsync(int clusterNodeId, object message) => Client.Value.SendMessageWithResponseAsync(message, clusterNodeId);

        /// <summary>
        /// Collects one TaskRunnerStatus array per node and flattens them, then folds entries with
        /// the same TaskRunnerName into one via Aggregate. Replies of any other type are dropped by
        /// OfType, and any failure yields an empty array.
        /// </summary>
        public static async Task<TaskRunnerStatus[]> GetExecuterStatusAsync()
        {
            try
            {
                var responses = await Client.Value
                    .BroadcastMessageWithResponsesAsync(new GetExecuterStatusMessage())
                    .ToListAsync();

                return responses.OfType<TaskRunnerStatus[]>()
                    .SelectMany(s => s)
                    .GroupBy(t => t.TaskRunnerName)
                    .Select(g => g.Aggregate(Aggregate))
                    .ToArray();
            }
            catch
            {
                return [];
            }
        }

        public static async Task<Info> GetStatusAsync()
        {
            string? errorText = null;
            ExtendedServiceStatus status;
            if (ProGetConfig.Service.HighAvailabilityMode)
            {
                // Health is judged through the database: among nodes of type "S", the primary one
                // must have written LastUpdated_Date recently.
                var primary = (await Data.DB.ClusterNodes_GetNodesAsync("S").ConfigureAwait(false)).FirstOrDefault(n => n.Primary_Indicator == true);
                var updated = primary?.LastUpdated_Date;
                // Exactly ten minutes already counts as stale. An update 9 minutes ago gives
                // Running, while 10 or more minutes, or no primary node at all, gives Stopped.
                if (updated is null || (DateTime.UtcNow - updated) >= TimeSpan.FromMinutes(10))
                {
                    status = ExtendedServiceStatus.Stopped;
                    errorText = "The ProGet Service has not accessed the database in the last ten minutes. If it is running, it may have an incorrect connection string.";
                }
                else
                {
                    status = ExtendedServiceStatus.Running;
                }
            }
            else
            {
                status = ExtendedServiceStatus.Running;
            }

            return new Info(status, errorText);
        }

        private static readonly Lazy<MessengerClient> Client = new(() =>
        {
            // Runs synchronously on first access to Client. The web node id is looked up only in
            // high-availability mode, and a null id makes the client use the in-process queue.
            int? clusterNodeId = ProGetConfig.Service.HighAvailabilityMode ? ClusterManagement.ClusterNodeConfiguration.GetOrUpdateWebId(false).AsTask().GetAwaiter().GetResult() : null;
            return new MessengerClient(clusterNodeId);
        });

        /// <summary>
        /// Merges two reports for the same runner: it keeps the first name, takes the later of each
        /// LastRunTime and NextRunTime, and joins both subtask lists. For example, last runs at t1
        /// and a later t2 keep t2.
        /// </summary>
        private static TaskRunnerStatus Aggregate(TaskRunnerStatus s1, TaskRunnerStatus s2)
        {
            return new TaskRunnerStatus(
                s1.TaskRunnerName,
                s1.LastRunTime >= s2.LastRunTime ? s1.LastRunTime : s2.LastRunTime,
                s1.NextRunTime >= s2.NextRunTime ? s1.NextRunTime : s2.NextRunTime,
                s1.Subtasks.Concat(s2.Subtasks)
            );
        }

        private sealed class MessengerClient
        {
            private readonly DatabaseMessageQueue? dbQueue = null;

            public MessengerClient(int? clusterNodeId)
            {
                if (clusterNodeId.HasValue)
                {
                    // The queue starts listening as soon as the client is built, and incoming
                    // messages are routed to HandleMessageAsync.
                    this.dbQueue = new DatabaseMessageQueue(clusterNodeId.Value, HandleMessageAsync);
                    dbQueue.StartListening();
                }
            }

            public Task<object?> SendMessageWithResponseAsync(object message, int? targetNodeId = null, CancellationToken cancellationToken = default)
            {
                if (this.dbQueue is not null)
                    return this.dbQueue.SendMessageWithResponseAsync(message, targetNodeId, cancellationToken);
                return InternalMessageQueue.Instance.SendMessageToServiceAsync(message);
            }
            /// <summary>
            /// In single-node mode this broadcast yields exactly one reply, the one from the
            /// in-process service.
            /// </summary>
            public async IAsyncEnumerable<object?> BroadcastMessageWithResponsesAsync(object message, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
            {
                if (this.dbQueue is not null)
                {
                    await foreach (var value in this.dbQueue.BroadcastMessageWithResponsesAsync(message, "S", cancellationToken))
                    {
                        yield return value;
                    }
                }
                else
                {
                    yield return await InternalMessageQueue.Instance.SendMessageToServiceAsync(message);
                }
            }

            public void BroadcastMessage(object message)
            {
                if (this.dbQueue is not null)
                    this.dbQueue.BroadcastMessage(message, "S");
                else
                    InternalMessageQueue.Instance.SendMessageToServiceAsync(message);
            }

            public void SendMessage(object message)
            {
                if (this.dbQueue is not null)
                    this.dbQueue.SendMessage(message, null);
                else
                    InternalMessageQueue.Instance.SendMessageToServiceAsync(message);
            }

            /// <summary>
            /// Messages addressed to this web node get a null reply and are not processed.
            /// </summary>
            private static Task<object?> HandleMessageAsync(object? message)
            {
                return Task.FromResult<object?>(null);
            }
        }
    }
}
