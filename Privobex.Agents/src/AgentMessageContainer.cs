/*
 * Holds one agent message: its type code, a session id (0 when built with the two-argument
 * constructor), the payload stream, and an AgentType set after construction.
 */
using System.IO;

#nullable enable

namespace Privobex.Agents;

internal sealed class AgentMessageContainer
{
    public AgentMessageContainer(int messageTypeCode, int sessionId, Stream messageData)
    {
        this.MessageTypeCode = messageTypeCode;
        this.SessionId = sessionId;
        this.MessageData = messageData;
    }
    public AgentMessageContainer(int messageTypeCode, Stream messageData)
        : this(messageTypeCode, 0, messageData)
    {
    }

    public int SessionId { get; }
    public int MessageTypeCode { get; }
    public Stream MessageData { get; }

    public AgentType AgentType { get; set; }
}
