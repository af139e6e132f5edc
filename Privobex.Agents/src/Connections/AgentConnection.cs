/*
 * Base for agent connections over one Stream: it owns and disposes that stream, tracks connection
 * and disposal state, and raises Disconnected with a flag telling whether the close was graceful.
 */
using System;
using System.IO;

namespace Privobex.Agents.Connections;

internal abstract class AgentConnection : IDisposable
{
    internal static readonly Guid ProtocolGuid = new("6ceBD24E-4AF7-4A13-B9AF-81D3DFC644BE");
    protected AgentConnection(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        this.Stream = stream;
    }

    public event EventHandler<AgentDisconnectedEventArgs>? Disconnected;

    public bool IsConnected { get; protected set; }
    public Stream Stream { get; protected set; }

    protected bool Disposed { get; private set; }

    public void Dispose()
    {
        this.Dispose(true);
    }

    /// <summary>
    /// Only the first call does anything. The stream is disposed only when disposing is true, but
    /// Disposed is set either way, and subclasses check it before doing I/O.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!this.Disposed)
        {
            if (disposing)
            {
                this.Stream.Dispose();
            }

            this.Disposed = true;
        }
    }
    protected virtual void OnDisconnected(bool graceful)
    {
        this.Disconnected?.Invoke(this, new AgentDisconnectedEventArgs(graceful));
    }

}
