/*
 * Base for message framers that wrap a message code and payload for sending and unwrap incoming
 * bytes into an AgentMessageContainer; the factories choose the framer by protocol version.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Privobex.Agents.Connections
{
    internal abstract class MessageFormatter : IDisposable
    {
        public abstract Stream GetOutgoingMessageStream(AgentType agentType, int messageTypeCode, Stream messageData);
        public abstract Stream GetOutgoingMessageStream(int messageTypeCode, Stream messageData);
        public abstract AgentMessageContainer GetIncomingMessage(Stream messageData);

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// 1000 picks the version-1 framer and 2000 the version-2 one; any other value throws
        /// ArgumentException. PullAgent1 shares the value 1000, so it maps to version 1.
        /// </summary>
        public static MessageFormatter CreateStandard(int protocolVersion)
        {
            return protocolVersion switch
            {
                AgentProtocolVersions.Agent1 => new StandardMessageFormatter(),
                AgentProtocolVersions.Agent2 => new StandardMessageFormatter2(),
                _ => throw new ArgumentException()
            };
        }
        /// <summary>
        /// Version 2 draws a fresh IV per message, so iv is used only for version 1.
        /// </summary>
        public static MessageFormatter CreateAes(int protocolVersion, byte[] key, byte[] iv)
        {
            return protocolVersion switch
            {
                AgentProtocolVersions.Agent1 => new AesMessageFormatter(key, iv),
                AgentProtocolVersions.Agent2 => new AesMessageFormatter2(key),
                _ => throw new ArgumentException(),
            };
        }

        protected static Aes GetAesProvider() => Aes.Create();
    }
}
