/*
 * Keeps one messaging client per live service node of the cluster and sends messages to a chosen
 * node, to the node marked primary, or to every node at once. A timer started by Start calls
 * UpdateAsync at once and then every five minutes. Each run reads the node list, compares it with
 * the current connections, disposes clients of nodes that are gone and creates clients for new
 * ones. Registered handlers are stored and replayed onto each client created later, so AddHandler
 * works before or after connections exist. The connection map is immutable and replaced whole, so
 * senders read a consistent snapshot without taking the lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.ClusterManagement;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Messaging;
using Privobex.Serialization;
using Privobex.ServiceMessaging;

namespace Privobex.ProGet.WebApplication;

internal sealed class AggregateServiceMessengerClient : IServiceMessenger, IDisposable
{
    /// <summary>
    /// Keyed by cluster node ID. A null value marks a live node for which no address was found;
    /// that key stays null until the node disappears or a forced update rebuilds the map.
    /// </summary>
    private volatile ImmutableDictionary<int, ServiceMessenger?> connections = ImmutableDictionary<int, ServiceMessenger?>.Empty;
    /// <summary>
    /// Every handler added so far, in order. TryCreateClient registers all of them on each new
    /// client before starting it.
    /// </summary>
    private ImmutableList<Delegate> handlers = ImmutableList<Delegate>.Empty;
    /// <summary>
    /// Serializes UpdateAsync, so a timer tick and a manual call cannot compare and rebuild the map
    /// at the same time.
    /// </summary>
    private readonly SemaphoreSlim updateLock = new(1, 1);
    private Timer? updateTimer;

    /// <summary>
    /// A value of -1 means no live node is marked primary, and the primary-targeted send overloads
    /// throw while it holds that value.
    /// </summary>
    private volatile int primaryNodeId = -1;
    private bool disposed;

    public void AddHandler<TMessage>(Action<TMessage> handler)
        where TMessage : ServiceMessage, new()
    {
        this.AddHandlerInternal(handler);
    }
    public void AddHandler<TMessage, TResponse>(Func<TMessage, TResponse> handler)
        where TMessage : ServiceMessage, new()
    {
        this.AddHandlerInternal(handler);
    }
    public void Start()
    {
        // A due time of zero runs the first update right away; later runs follow every five
        // minutes until Dispose.
        this.updateTimer = new Timer(this.UpdateConnectionListAsync, null, TimeSpan.Zero, new TimeSpan(0, 5, 0));
    }
    public void SendMessage(int nodeId, ServiceMessage message)
    {
        // An unknown node and a node kept with a null client both fail here with
        // ArgumentException.
        if (!this.connections.TryGetValue(nodeId, out var client) || client is null)
            throw new ArgumentException($"No connection established with cluster node (ID={nodeId}).");

        client.SendMessage(message);
    }
    public object SendMessageWithResponse(int nodeId, ServiceMessage message)
    {
        if (!this.connections.TryGetValue(nodeId, out var client) || client is null)
            throw new ArgumentException($"No connection established with cluster node (ID={nodeId}).");

        return client.SendMessageWithResponse(message);
    }
    public Task<object> SendMessageWithResponseAsync(int nodeId, ServiceMessage message)
    {
        if (!this.connections.TryGetValue(nodeId, out var client) || client is null)
            throw new ArgumentException($"No connection established with cluster node (ID={nodeId}).");

        return client.SendMessageWithResponseAsync(message);
    }
    public Task<object> SendMessageWithResponseAsync(int nodeId, ServiceMessage message, CancellationToken cancellationToken)
    {
        if (!this.connections.TryGetValue(nodeId, out var client) || client is null)
            throw new ArgumentException($"No connection established with cluster node (ID={nodeId}).");

        return client.SendMessageWithResponseAsync(message, cancellationToken);
    }
    /// <summary>
    /// These overloads look up the primary node on each call. They follow the latest UpdateAsync
    /// result and throw InvalidOperationException when no primary is set.
    /// </summary>
    public Task<object> SendMessageWithResponseAsync(ServiceMessage message, CancellationToken cancellationToken) => this.SendMessageWithResponseAsync(this.GetPrimaryNodeId(), message, cancellationToken);
    public Task<object> SendMessageWithResponseAsync(ServiceMessage message) => this.SendMessageWithResponseAsync(this.GetPrimaryNodeId(), message);
    public object SendMessageWithResponse(ServiceMessage message) => this.SendMessageWithResponse(this.GetPrimaryNodeId(), message);
    public void SendMessage(ServiceMessage message) => this.SendMessage(this.GetPrimaryNodeId(), message);

    public async Task<IEnumerable<object>> SendMessageToAllWithResponseAsync(ServiceMessage message)
    {
        // Applies a ten-second limit to the whole broadcast. The source is disposed only after all
        // sends finish.
        using var cts = new CancellationTokenSource(new TimeSpan(0, 0, 10));
        return await this.SendMessageToAllWithResponseAsync(message, cts.Token).ConfigureAwait(false);
    }
    /// <summary>
    /// Sends to every non-null client in the current snapshot in parallel. A failed or canceled
    /// send yields null in its slot instead of failing the whole call: with three clients where one
    /// times out, the result holds two responses and one null. Nodes without a client get no slot.
    /// </summary>
    public async Task<IEnumerable<object>> SendMessageToAllWithResponseAsync(ServiceMessage message, CancellationToken cancellationToken)
    {
        var tasks = new List<Task<object>>();
        foreach (var client in this.connections.Values)
        {
            if (client is not null)
            {
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        return await client.SendMessageWithResponseAsync(message, cancellationToken).ConfigureAwait(false);
                    }
                    catch
                    {
                        return null;
                    }
                }));
            }
        }

        return await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    public async Task UpdateAsync(bool force = false)
    {
        await this.updateLock.WaitAsync().ConfigureAwait(false);

        try
        {
            // Only nodes flagged live are considered, so a node that goes offline is treated as
            // deleted below and its client is disposed.
            var nodes = (await DB.ClusterNodes_GetNodesAsync("S").ConfigureAwait(false)).Where(n => n.Live_Indicator).ToList();

            // A forced update first disposes and forgets every client. The comparison below then
            // sees all live nodes as new and reconnects to each one.
            if (force)
            {
                foreach (var client in this.connections.Values)
                {
                    client?.Dispose();
                }
                this.connections = ImmutableDictionary<int, ServiceMessenger?>.Empty;
            }

            // Example: with connections for nodes 1 and 2 and live nodes 2 and 3, node 1 is
            // disposed and removed, a client for node 3 is added, and node 2 keeps its existing
            // client.
            if (this.UpdateNeeded(nodes, out var _newNodes, out var deletedNodes, out var primaryId))
            {
                var builder = this.connections.ToBuilder();

                // deleted nodes need to be removed
                if (deletedNodes is not null)
                {
                    foreach (var nodeId in deletedNodes)
                    {
                        try
                        {
                            // A failure while closing one client is swallowed, so the remaining
                            // removals and additions still run.
                            builder[nodeId]?.Dispose();
                        }
                        catch
                        {
                        }
                        builder.Remove(nodeId);
                    }
                }

                // new nodes need to be created and added
                if (_newNodes is not null)
                {
                    foreach (var node in _newNodes)
                    {
                        // A null result is stored as well, which records the node as known so it
                        // is not retried on every tick.
                        builder.Add(node.ClusterNode_Id, this.TryCreateClient(node));
                    }
                }

                // Publishing the rebuilt map in one assignment keeps readers from seeing a
                // half-applied update.
                this.connections = builder.ToImmutable();
            }

            // Set even when the connection set is unchanged, so a change of primary node alone
            // still takes effect.
            this.primaryNodeId = primaryId;
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, because the timer callback discards the returned
            // task.
            Logger.Log(MessageLevel.Error, "Unable to update cluster node list for service messenger.", "Service Messenger", ex.ToString(), ex);
        }
        finally
        {
            this.updateLock.Release();
        }
    }

    public void Dispose()
    {
        // A second call does nothing.
        if (!this.disposed)
        {
            this.updateTimer?.Dispose();
            this.updateTimer = null;

            foreach (var client in this.connections.Values)
            {
                client?.Dispose();
            }
            this.connections = ImmutableDictionary<int, ServiceMessenger?>.Empty;

            this.disposed = true;
        }
    }

    private static void AddHandlerToClient(ServiceMessenger client, Delegate handler)
    {
        // Picks the AddHandler overload by its number of generic arguments. An Action<TMessage>
        // delegate has one type argument and maps to AddHandler<TMessage>. A Func<TMessage,
        // TResponse> has two and maps to AddHandler<TMessage, TResponse>. The method is closed
        // with the same types.
        var generic = typeof(ServiceMessenger).GetMethods().First(
            m => m.Name == nameof(ServiceMessenger.AddHandler)
                && m.GetGenericArguments().Length == handler.GetType().GetGenericArguments().Length).
            MakeGenericMethod(handler.GetType().GetGenericArguments());
        generic.Invoke(client, [handler]);
    }
    private void AddHandlerInternal(Delegate handler)
    {
        // Stored first so that clients created by a later update also receive it; existing clients
        // get it right away below.
        this.handlers = this.handlers.Add(handler);
        foreach (var client in this.connections.Values)
        {
            if (client is not null)
            {
                AddHandlerToClient(client, handler);
            }
        }
    }
    private int GetPrimaryNodeId()
    {
        if (this.primaryNodeId < 0)
            throw new InvalidOperationException("No primary service node has been registered.");

        return this.primaryNodeId;
    }
    /// <summary>
    /// Timer callback. The task is dropped because UpdateAsync handles its own exceptions.
    /// </summary>
    private void UpdateConnectionListAsync(object? _) => _ = this.UpdateAsync();
    /// <summary>
    /// Compares live nodes with the current connection keys. New nodes are those without a key,
    /// deleted connections are keys with no live node, and primaryId is the last live node flagged
    /// primary, or -1 if none is. Returns false when both lists stay null.
    /// </summary>
    private bool UpdateNeeded(List<ClusterNodes2> nodes, out List<ClusterNodes2>? newNodes, out List<int>? deletedConnections, out int primaryId)
    {
        newNodes = null;
        deletedConnections = null;
        primaryId = -1;

        foreach (var node in nodes)
        {
            // A key holding a null client counts as existing, so that node is not recreated here.
            if (!this.connections.ContainsKey(node.ClusterNode_Id))
            {
                // new node that we don't already have a connection to
                (newNodes ??= []).Add(node);
            }

            if (node.Primary_Indicator)
                primaryId = node.ClusterNode_Id;
        }

        foreach (var client in this.connections.Keys)
        {
            if (!nodes.Any(n => n.ClusterNode_Id == client))
            {
                // this connection is no longer needed since the node is gone
                (deletedConnections ??= []).Add(client);
            }
        }

        return newNodes is not null || deletedConnections is not null;
    }
    private ServiceMessenger? TryCreateClient(ClusterNodes2 node)
    {
        var address = this.GetAddressFromNode(node);
        if (!string.IsNullOrWhiteSpace(address))
        {
            Logger.Log(
                MessageLevel.Debug,
                $"Establishing service messenger connection with {node.Node_Name} (ID={node.ClusterNode_Id}) at {address}.",
                "Service Messenger"
            );

            // Handlers are attached before Start. Handlers added later reach this client through
            // AddHandlerInternal once the map holding it is published.
            var client = ServiceMessenger.CreateClient(address, MessengerConfig.GetKey);
            foreach (var handler in this.handlers)
            {
                AddHandlerToClient(client, handler);
            }

            client.Start();
            return client;
        }
        else
        {
            return null;
        }
    }

    private string? GetAddressFromNode(ClusterNodes2 node)
    {
        // An explicit endpoint address on the node takes priority over anything in its
        // configuration.
        if (!string.IsNullOrWhiteSpace(node.MessengerEndpointAddress_Text))
            return node.MessengerEndpointAddress_Text;

        if (Persistence.TryDeserializeFromPersistedObjectXml<ClusterNodeConfiguration>(node.Node_Configuration, out var config) && !string.IsNullOrWhiteSpace(config.DnsHostName))
            return $"tcp://{config.DnsHostName}:{ProGetConfig.Service.MessengerPort}";

        return null;
    }
}
