/*
 * Frames agent messages on the base stream as three 32-bit fields (session id, type code and
 * payload length), followed by the payload bytes. SendMessageAsync writes that frame and flushes
 * it. ReceiveMessageAsync reads the 12-byte header, then reads the payload in chunks of at most 64
 * KiB, and returns it as an in-memory message. Both methods require the connection to be open and
 * not disposed.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents.Connections;

internal abstract class PullAgentConnection : AgentConnection
{
    protected static readonly Guid PullProtocolGuid = new("8e67306b-75f2-453b-ab92-1bb208d48d92");

    protected PullAgentConnection(Stream stream) : base(stream)
    {
    }

    public virtual async Task SendMessageAsync(AgentMessageContainer message, CancellationToken cancellationToken)
    {
        if (message == null)
            throw new ArgumentNullException(nameof(message));

        if (this.Disposed)
            throw new ObjectDisposedException(nameof(PullAgentConnection));

        if (!this.IsConnected)
            throw new InvalidOperationException("The channel is not connected.");

        // The field order must match the parsing in ReceiveMessageAsync: session id at byte 0,
        // type code at byte 4, length at byte 8.
        await this.Stream.WriteInt32Async(message.SessionId, cancellationToken).ConfigureAwait(false);
        await this.Stream.WriteInt32Async(message.MessageTypeCode, cancellationToken).ConfigureAwait(false);
        await this.Stream.WriteInt32Async(unchecked((int)message.MessageData.Length), cancellationToken).ConfigureAwait(false);
        await message.MessageData.CopyToAsync(this.Stream, 64 * 1024, cancellationToken).ConfigureAwait(false);
        await this.Stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
    public async Task<AgentMessageContainer?> ReceiveMessageAsync(CancellationToken cancellationToken)
    {
        if (this.Disposed)
            throw new ObjectDisposedException(nameof(PullAgentConnection));

        if (!this.IsConnected)
            throw new Exception("The channel is not connected.");

        var buffer = new byte[12];
        var read = 0;

        try
        {
            read = await this.Stream.ReadBlockAsync(buffer, 0, 12, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex)
        {
            // Cancelling the header wait surfaces as a timeout. A stream disposed underneath the
            // read yields null without raising Disconnected.
            throw new TimeoutException("Connection timed out while receiving message header.", ex);
        }
        catch (ObjectDisposedException)
        {
            return null;
        }

        // Zero bytes at a message boundary means the peer closed normally. A header that is cut
        // short counts as a dropped connection.
        if (read == 0)
        {
            this.OnDisconnected(true);
            return null;
        }

        if (read != 12)
            throw new AgentConnectionException(AgentConnectionError.ConnectionDropped);

        var sessionId = BitConverter.ToInt32(buffer, 0);
        var messageTypeCode = BitConverter.ToInt32(buffer, 4);
        var length = BitConverter.ToInt32(buffer, 8);

        if (length < 0)
            throw new AgentConnectionException(AgentConnectionError.ConnectionDropped);

        // Example: length 150000 gives a 65536-byte chunk and reads of 65536, 65536 and 18928
        // bytes. Length 0 skips the loop and returns an empty stream.
        var chunk = new byte[Math.Min(length, 64 * 1024)];
        var data = new MemoryStream(chunk.Length);
        var remaining = length;

        while (remaining > 0)
        {
            var count = Math.Min(remaining, chunk.Length);
            // Payload reads pass a default token, so the caller's token only governs the header
            // wait.
            read = await this.Stream.ReadBlockTimeoutAsync(chunk, 0, count, default).ConfigureAwait(false);

            if (read != count)
                throw new AgentConnectionException(AgentConnectionError.ConnectionDropped);

            data.Write(chunk, 0, read);
            remaining -= read;
        }

        // GetBuffer can be longer than the data, so the view is limited to length bytes and made
        // read-only.
        return new AgentMessageContainer(messageTypeCode, sessionId, new MemoryStream(data.GetBuffer(), 0, length, writable: false));
    }
}
