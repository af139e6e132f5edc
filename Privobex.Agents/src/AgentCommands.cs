/*
 * Defines the agent command protocol and the dispatcher that runs it. Each command serializes
 * itself after a header: a single 0x00 byte, or 0x01 followed by a 16-byte Guid id. The dispatcher
 * maps integer message codes to command types through AgentCommandAttribute, creates and
 * deserializes a command from its code, and tracks it by id while it runs so CancelCommand and
 * SubmitDataToCommandAsync can reach it. Only commands that carry an id get a response stream: the
 * 16 id bytes, a status byte, then either the serialized result or the exception text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.Agents.Commands;
using Privobex.Agents.Connections;
using Privobex.Agents.Readers;

#nullable enable

namespace Privobex.Agents;

/// <summary>
/// Base for all commands. Id decides whether the command can be answered and can post data. The
/// dispatcher sets Connection just before execution.
/// </summary>
internal abstract class AgentCommand
{
    internal Guid? Id { get; set; }
    public Action<Stream>? ProcessData { get; set; }

    internal Action<byte[]?>? PostDataInternal { get; set; }
    internal IClientConnection? Connection { get; set; }

    public abstract Task ExecuteAsync();
    public virtual void Cancel() { }
    public virtual Task SubmitDataAsync(byte[] data) => Task.CompletedTask;

    protected abstract void Serialize(Stream stream);
    protected abstract void Deserialize(Stream stream);

    /// <summary>
    /// Writes the header and then the command's own fields. With an id the header is 0x01 plus 16
    /// Guid bytes (17 bytes), without one it is a lone 0x00 (1 byte), and startOffset records that
    /// size.
    /// </summary>
    internal void SerializeInternal(Stream stream)
    {
        int startOffset;
        if (this.Id is Guid id)
        {
            // message format: |0x01|--ID--|...fields...|

            Span<byte> buffer = stackalloc byte[17];
            buffer[0] = 1;
            // TryWriteBytes fills exactly bytes 1 to 16 of the 17-byte buffer.
            id.TryWriteBytes(buffer[1..]);
            stream.Write(buffer);
            startOffset = 17;
        }
        else
        {
            stream.WriteByte(0);
            startOffset = 1;
        }

        this.Serialize(new OffsetStream(stream, startOffset));
    }
    internal void DeserializeInternal(Stream stream)
    {
        // fields start at the beginning of stream and offset by 17 if there's an ID

        int startOffset;
        try
        {
            // Any first byte other than 1, including -1 at end of stream, is read as "no id". Only
            // header-read failures are wrapped as SerializationError; errors from Deserialize
            // reach the caller, which can then check whether Id was already set.
            var id = stream.ReadByte();
            if (id == 1)
            {
                //input includes an id, so we can respond with an error back
                Span<byte> idbytes = stackalloc byte[16];
                stream.ReadBlock(idbytes);
                this.Id = new Guid(idbytes);
                startOffset = 17;
            }
            else
            {
                startOffset = 1;
            }
        }
        catch (Exception ex)
        {
            throw new AgentConnectionException(AgentConnectionError.SerializationError, ex);
        }

        this.Deserialize(new OffsetStream(stream, startOffset));
    }

    protected void PostData(byte[] data)
    {
        // Data is forwarded only for commands with an id, since only those are tracked and
        // answered; the callback itself may also be unset.
        if (this.Id is not null)
        {
            this.PostDataInternal?.Invoke(data ?? []);
        }
    }
}
/// <summary>
/// A command that produces a TResponse. Run by the dispatcher with an id, its result is serialized
/// into the response stream. Run through plain ExecuteAsync, the result is computed and discarded.
/// </summary>
internal abstract class AgentCommand<TResponse> : AgentCommand, IAgentCommandWithResponse
{
    public sealed override Task ExecuteAsync() => this.GetResponseAsync();
    async Task IAgentCommandWithResponse.ExecuteAsync(Stream responseStream)
    {
        var result = await this.GetResponseAsync().ConfigureAwait(false);
        // Only SerializeResponse failures are wrapped as SerializationError. Exceptions from
        // GetResponseAsync propagate unchanged, so the dispatcher reports them as thrown.
        try
        {
            this.SerializeResponse(responseStream, result);
        }
        catch (Exception ex)
        {
            throw new AgentConnectionException(AgentConnectionError.SerializationError, ex);
        }
    }
    object IAgentCommandWithResponse.DeserializeResponse(Stream stream)
    {
        return this.DeserializeResponse(stream)!;
    }

    public abstract void SerializeResponse(Stream stream, TResponse result);
    public abstract TResponse DeserializeResponse(Stream stream);
    public abstract Task<TResponse> GetResponseAsync();
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal sealed class AgentCommandAttribute(int messageTypeCode) : Attribute
{
    public int MessageTypeCode { get; } = messageTypeCode;
}

internal sealed class AgentCommandDispatcher
{
    private static readonly Lazy<AgentCommandDispatcher> metaAgentDispatcher = new(GetMetaAgentCommandDispatcher);
    /// <summary>
    /// Maps each message code to its concrete command type and is built once in the constructor.
    /// GetCommands throws if a type lacks AgentCommandAttribute, and Dictionary.Add throws on a
    /// duplicate code.
    /// </summary>
    private readonly FrozenDictionary<int, Type> commandFactories;

    /// <summary>
    /// Holds commands that have an id while they run, so cancel and submit-data requests can find
    /// them. Entries are removed in ExecuteCommandAsync's finally block.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, AgentCommand> executingCommands;

    public AgentCommandDispatcher(params Type[] commands)
    {
        this.commandFactories = GetCommands(commands);
        this.executingCommands = [];
    }

    /// <summary>
    /// An unknown code and a null from Activator.CreateInstance both raise UnknownCommand. Each
    /// call creates a fresh instance through the parameterless constructor.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trim", "IL2067", Justification = "This is not initialized using reflection from the agent server.")]
    public AgentCommand GetCommand(int code)
        => this.commandFactories.TryGetValue(code, out var type) ? (AgentCommand?)Activator.CreateInstance(type) ?? throw new AgentConnectionException(AgentConnectionError.UnknownCommand) : throw new AgentConnectionException(AgentConnectionError.UnknownCommand);

    public static AgentCommandDispatcher MetaDispatcher => metaAgentDispatcher.Value;

    /// <summary>
    /// Writes two length-prefixed strings: the short Message, then ToString with the type and stack
    /// trace.
    /// </summary>
    public static void SerializeException(Exception exception, BinaryWriter writer)
    {
        writer.Write(exception.Message);
        writer.Write(exception.ToString());
    }

    public Task<Stream?> ExecuteCommandAsync(int code, Stream data) => this.ExecuteCommandAsync(code, data, null);
    public Task<Stream?> ExecuteCommandAsync(AgentCommand command) => this.ExecuteCommandAsync(command, null);
    /// <summary>
    /// GetCommand runs outside the try, so an unknown code throws to the caller. A deserialization
    /// failure other than AgentConnectionException becomes an error response if the id was already
    /// read, or no response if it was not; an AgentConnectionException propagates.
    /// </summary>
    public Task<Stream?> ExecuteCommandAsync(int code, Stream data, IClientConnection? connection)
    {
        var command = this.GetCommand(code);
        try
        {
            command.DeserializeInternal(data);
        }
        catch (Exception ex) when (ex is not AgentConnectionException)
        {
            if (command.Id.HasValue)
            {
                return Task.FromResult<Stream?>(GetExceptionResponse(command, ex));
            }
            else
            {
                return Task.FromResult<Stream?>(null);
            }
        }

        return this.ExecuteCommandAsync(command, connection);
    }
    public async Task<Stream?> ExecuteCommandAsync(AgentCommand command, IClientConnection? connection)
    {
        if (command.Id is Guid id)
        {
            // The indexer overwrites, so a second command with the same id replaces the first in
            // the tracking map.
            this.executingCommands[id] = command;
        }

        try
        {
            command.Connection = connection;
            // Only commands that have both a typed response and an id build a response here. A
            // typed command without an id takes the plain ExecuteAsync path below.
            if (command is IAgentCommandWithResponse responder && command.Id.HasValue)
            {
                // This command ends the process by writing its response to a stream.

                var responseStream = new MemoryStream();
                var writer = new BinaryWriter(responseStream);
                // Layout so far: bytes 0 to 15 hold the id and byte 16 the status (0 = success);
                // the payload starts at 17.
                writer.Write(command.Id.Value.ToByteArray());

                writer.Write((byte)0);

                try
                {
                    await responder.ExecuteAsync(new OffsetStream(responseStream, responseStream.Position)).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // On failure the status byte at 16 is overwritten with 1 and the exception is
                    // written right after it. SetLength then trims any partial payload left beyond
                    // that point.
                    responseStream.Position = 16;
                    responseStream.WriteByte(1);
                    SerializeException(ex, writer);
                    responseStream.SetLength(responseStream.Position);
                }

                responseStream.Position = 0;
                return responseStream;
            }

            Exception? error = null;
            try
            {
                await command.ExecuteAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                error = ex;
            }

            // For commands that have an id but no typed response, the reply is 17 bytes (id plus
            // status 0) on success, or carries the exception when error is set.
            if (command.Id.HasValue)
            {
                // The command did not write a response; this will return an empty response or exception.
                return GetExceptionResponse(command, error);
            }
            else
            {
                // This command does not send a response.
                return null;
            }
        }
        finally
        {
            // This runs on every path, including exceptions, so the tracking entry never outlives
            // the command. IDisposable commands are disposed only after the response is built.
            if (command.Id.HasValue)
            {
                this.executingCommands.TryRemove(command.Id.Value, out _);
            }

            if (command is IDisposable d)
            {
                d.Dispose();
            }
        }
    }
    public void CancelCommand(Guid id)
    {
        if (this.executingCommands.TryGetValue(id, out var command))
        {
            command.Cancel();
        }
    }
    public Task SubmitDataToCommandAsync(Guid id, byte[] data)
    {
        if (this.executingCommands.TryGetValue(id, out var command))
        {
            return command.SubmitDataAsync(data);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Uses the same layout as the typed response: 16 id bytes, a status byte, then the exception
    /// strings when error is non-null. Callers only pass commands whose Id has a value.
    /// </summary>
    private static MemoryStream GetExceptionResponse(AgentCommand command, Exception? error)
    {
        var responseStream = new MemoryStream();
        var writer = new BinaryWriter(responseStream);
        writer.Write(command.Id!.Value.ToByteArray());

        if (error == null)
        {
            writer.Write((byte)0);
        }
        else
        {
            writer.Write((byte)1);
            SerializeException(error, writer);
        }

        responseStream.Position = 0;

        return responseStream;
    }
    /// <summary>
    /// Backs the lazy MetaDispatcher, which is built on first access with the seven meta-agent
    /// command types.
    /// </summary>
    private static AgentCommandDispatcher GetMetaAgentCommandDispatcher() => new(
        typeof(CreateSessionCommand),
        typeof(GetAgentRootPathCommand),
        typeof(GetMetaAgentEnvironmentInfoCommand),
        typeof(HostedProcessHealthCheckCommand),
        typeof(SetConnectionContextCommand),
        typeof(TerminateSessionCommand),
        typeof(UpdateAgentCommand)
    );
    private static FrozenDictionary<int, Type> GetCommands(params Type[] commands)
    {
        var result = new Dictionary<int, Type>(commands.Length);

        foreach (var c in commands)
        {
            var attr = c.GetCustomAttribute<AgentCommandAttribute>() ?? throw new InvalidOperationException($"Agent command {c.Name} is missing {nameof(AgentCommandAttribute)}.");
            result.Add(attr.MessageTypeCode, c);
        }

        return result.ToFrozenDictionary();
    }
}
