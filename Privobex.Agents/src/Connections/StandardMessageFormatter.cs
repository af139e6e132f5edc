/*
 * Frames version-1 messages without encryption: a 4-byte code in BitConverter's machine byte
 * order, an optional agent type byte, then the data unchanged.
 */
using System;
using System.IO;

namespace Privobex.Agents.Connections
{
    internal sealed class StandardMessageFormatter : MessageFormatter
    {
        public override Stream GetOutgoingMessageStream(int messageTypeCode, Stream messageData)
        {
            // Capacity is the remaining data plus 4 code bytes, and messageData must be seekable
            // for Length; the MemoryStream grows if more is written.
            var ms = new MemoryStream((int)(messageData.Length - messageData.Position) + 4);
            ms.Write(BitConverter.GetBytes(messageTypeCode), 0, 4);
            messageData.CopyTo(ms);
            ms.Position = 0;
            return ms;
        }
        public override Stream GetOutgoingMessageStream(AgentType agentType, int messageTypeCode, Stream messageData)
        {
            var ms = new MemoryStream((int)(messageData.Length - messageData.Position) + 4);
            ms.Write(BitConverter.GetBytes(messageTypeCode), 0, 4);
            ms.WriteByte((byte)agentType);
            messageData.CopyTo(ms);
            ms.Position = 0;
            return ms;
        }
        /// <summary>
        /// Reads the code and a type byte, then exposes the rest of messageData from its current
        /// position as the payload.
        /// </summary>
        public override AgentMessageContainer GetIncomingMessage(Stream messageData)
        {
            var reader = new BinaryReader(messageData);
            var code = reader.ReadInt32();
            var agentType = (AgentType)reader.ReadByte();
            return new AgentMessageContainer(code, new OffsetStream(messageData, messageData.Position)) { AgentType = agentType };
        }
    }
}
