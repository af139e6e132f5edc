/*
 * A disposable channel that receives whole messages as streams and sends a header plus a payload.
 */
using System;

namespace Privobex.Agents.Hosting
{
    internal interface IAgentMessenger : IDisposable
    {
        Task<Stream> GetNextMessageAsync();
        Task SendMessageAsync(ReadOnlyMemory<byte> header, Stream payload);
    }
}
