/*
 * These are the message types exchanged with the service, marked SlimSerializable so that
 * SlimBinaryFormatter can carry them as queue payloads.
 */
using Privobex.Serialization;

namespace Privobex.ProGet.Messaging;

[SlimSerializable]
public abstract class ServiceMessage
{
}

[SlimSerializable]
public sealed class GetExecuterStatusMessage : ServiceMessage
{
}

[SlimSerializable]
public sealed class GetExecutionStatusMessage : ServiceMessage
{
    public GetExecutionStatusMessage()
    {
    }
    /// <summary>
    /// The parameterless constructor remains for deserialization, and this one sets the execution
    /// to query.
    /// </summary>
    public GetExecutionStatusMessage(int executionId) => this.ExecutionId = executionId;

    /// <summary>
    /// Only members with this attribute are carried in the serialized bytes.
    /// </summary>
    [SlimSerializable]
    public int ExecutionId { get; set; }
}

[SlimSerializable]
public sealed class HeartbeatMessage : ServiceMessage
{
}

[SlimSerializable]
public sealed class ReapplyConfigurationMessage : ServiceMessage
{
}

[SlimSerializable]
public sealed class RefreshLicenseMessage : ServiceMessage
{
}

[SlimSerializable]
public sealed class ReloadExtensionsMessage : ServiceMessage
{
}

[SlimSerializable]
public sealed class RestartServiceMessage : ServiceMessage
{
}

[SlimSerializable]
public sealed class RunExecuterMessage : ServiceMessage
{
    [SlimSerializable]
    public required string ExecuterName { get; set; }
    [SlimSerializable]
    public object? Arguments { get; set; }
}
