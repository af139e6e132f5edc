/*
 * Lets a command write its response to a stream and read a response back as an untyped object.
 */
using System.IO;
using System.Threading.Tasks;

namespace Privobex.Agents
{
    internal interface IAgentCommandWithResponse
    {
        Task ExecuteAsync(Stream responseStream);
        object DeserializeResponse(Stream stream);
    }
}
