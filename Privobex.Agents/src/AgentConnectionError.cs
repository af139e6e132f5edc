/*
 * Reasons an agent connection can fail, from handshake, certificate or key problems to dropped
 * links and unreadable messages.
 */
using System.Security;

namespace Privobex.Agents
{
    public enum AgentConnectionError
    {
        Unknown,
        BadHandshake,
        BadCertificate,
        BadEncryptionKey,
        ConnectionRefused,
        DestinationUnreachable,
        ConnectionDropped,
        UnknownCommand,
        SerializationError,
    }
}
