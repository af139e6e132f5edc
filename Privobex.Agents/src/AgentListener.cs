/*
 * Accepts TCP clients in a loop and hands each one to a handler that is not awaited. The handler
 * runs the handshake under a timeout and a cap on concurrent handshakes, then moves the connection
 * on to message processing. Subclasses supply connection creation, the handshake reply, message
 * processing, logging and both limits. Accepting wraps BeginAcceptTcpClient in a
 * TaskCompletionSource; after Dispose stops the listener, a pending accept that fails with
 * ObjectDisposedException ends the loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents.Connections;

#nullable enable

namespace Privobex.Agents;

internal abstract class AgentListener<TConnection> : IDisposable
    where TConnection : AgentConnection, IIncomingConnection
{
    private readonly TcpListener tcpListener;
    /// <summary>
    /// Guards handshakesInProgress, which every connection handler shares. Only handshakes are
    /// counted, not established connections.
    /// </summary>
    private readonly object handshakeCountLock = new();
    private volatile int handshakesInProgress;

    private bool disposed;

    protected AgentListener(IPAddress address, int port)
    {
        this.tcpListener = new TcpListener(address, port);
    }

    public bool IsStarted { get; private set; }

    public abstract TimeSpan HandshakeTimeout { get; }
    public abstract int MaxConcurrentHandshakes { get; }

    public async Task WaitForConnectionsAsync()
    {
        // Throws if the loop is already running. IsStarted turns false only when an accept is
        // canceled or disposed.
        if (this.IsStarted)
            throw new InvalidOperationException("Already started.");

        this.IsStarted = true;
        
        this.LogInfo("Listening for connections...");

        this.tcpListener.Start();
        while (this.IsStarted)
        {
            try
            {
                var channel = await this.AcceptConnectionAsync().ConfigureAwait(false);
                this.LogInfo("Connection request from " + channel.TcpEndPoint?.ToString());
                // This call is not awaited, so each connection's handshake runs concurrently while
                // the loop goes back to accepting.
                this.ProcessIncomingConnection(channel);
            }
            catch (Exception ex)
            {
                // A canceled accept task, produced from ObjectDisposedException in
                // HandleEndAcceptTcpClient, surfaces here as OperationCanceledException and stops
                // the loop. Any other error is logged and accepting continues.
                if (ex is OperationCanceledException or ObjectDisposedException)
                {
                    this.IsStarted = false;
                    break;
                }

                this.LogError("Unable to establish connection: " + ex.Message);
            }
        }
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }
    protected virtual void Dispose(bool disposing)
    {
        // The disposed flag makes repeated calls no-ops, and errors from Stop are swallowed so
        // disposal does not throw.
        if (!this.disposed)
        {
            if (disposing)
            {
                try
                {
                    this.tcpListener.Stop();
                }
                catch
                {
                }
            }

            this.disposed = true;
        }
    }

    protected abstract void LogDebug(string message);
    protected abstract void LogInfo(string message);
    protected abstract void LogError(string message);

    protected abstract TConnection CreateConnection(TcpClient tcpClient);
    protected abstract Task OnHandshakeReceivedAsync(TConnection channel, CancellationToken cancellationToken);
    protected abstract Task ProcessIncomingMessagesAsync(TConnection channel);

    /// <summary>
    /// This is async void, so callers cannot await it or observe its result. Over the limit, the
    /// connection is dropped without changing the counter. Otherwise the counter is incremented,
    /// and the finally block decrements it on success, failure or timeout before message processing
    /// begins.
    /// </summary>
    private async void ProcessIncomingConnection(TConnection channel)
    {
        lock (this.handshakeCountLock)
        {
            if (this.handshakesInProgress >= this.MaxConcurrentHandshakes)
            {
                // Blow it out; too many simultaeous inbound connections to process.
                this.LogError($"Exceeded maximum number of concurrent handshakes. Connection from {channel.TcpEndPoint} dropped.");
                try
                {
                    channel.Dispose();
                    return;
                }
                catch
                {
                    return;
                }
            }

            this.handshakesInProgress++;
        }

        try
        {
            // Don't block SSL handshake wait while processing loop
            await Task.Yield();

            // One token bounds both receiving the handshake and OnHandshakeReceivedAsync, so
            // HandshakeTimeout covers the whole exchange.
            using (var cts = new CancellationTokenSource(this.HandshakeTimeout))
            {
                // Receive the handshake from connected channel.
                try
                {
                    await channel.ReceiveHandshakeAsync(cts.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    this.LogError($"Bad handshake from {channel.TcpEndPoint}: " + ex.ToString());
                    try
                    {
                        channel.Dispose();
                        return;
                    }
                    catch
                    {
                        return;
                    }
                }

                // Optionally send a handshake to the client the channel was just created.
                try
                {
                    await this.OnHandshakeReceivedAsync(channel, cts.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    this.LogError($"Error sending handshake response to {channel.TcpEndPoint}: " + ex.ToString());
                    try
                    {
                        channel.Dispose();
                        return;
                    }
                    catch
                    {
                        return;
                    }
                }

                this.LogInfo("Connection established with " + channel.TcpEndPoint?.ToString());
            }
        }
        finally
        {
            lock (this.handshakeCountLock)
            {
                this.handshakesInProgress--;
            }
        }

        await this.ProcessIncomingMessagesAsync(channel).ConfigureAwait(false);
    }

    private Task<TConnection> AcceptConnectionAsync()
    {
        var tcs = new TaskCompletionSource<TConnection>();
        this.tcpListener.BeginAcceptTcpClient(this.HandleEndAcceptTcpClient, tcs);
        return tcs.Task;
    }
    /// <summary>
    /// Callback for BeginAcceptTcpClient; the TaskCompletionSource travels in AsyncState.
    /// ObjectDisposedException marks the task canceled rather than faulted, which the accept loop
    /// treats as shutdown.
    /// </summary>
    private void HandleEndAcceptTcpClient(IAsyncResult result)
    {
        var tcs = (TaskCompletionSource<TConnection>)result.AsyncState!;
        try
        {
            var tcpClient = this.tcpListener.EndAcceptTcpClient(result);
            tcs.TrySetResult(this.CreateConnection(tcpClient));
        }
        catch (ObjectDisposedException)
        {
            tcs.TrySetCanceled();
        }
        catch (Exception ex)
        {
            tcs.TrySetException(ex);
        }
    }
}
