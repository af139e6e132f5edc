using System.Net;
using System.Security;
using Privobex.Agents.Commands;
using Privobex.Agents.Connections;
using Privobex.Agents.Hosting;

namespace Privobex.Agents.Tests;

public class AgentCommandDispatcherTests
{
    [Fact]
    public async Task CreateSession_HandsContextWithPasswordToPullEnvironment()
    {
        var env = new PullEnvironment();
        var command = new CreateSessionCommand { Id = Guid.NewGuid(), Product = AgentType.Otter, InstanceId = "i1", UserName = "bob", Password = new NetworkCredential("", "pä55").SecurePassword };

        var response = await ExecuteAsync(MessageTypeCodes.CreateSession, Serialize(command), env);

        Assert.Equal([.. command.Id.Value.ToByteArray(), 0, 42, 0, 0, 0], response!.ToArray());
        Assert.Equal((AgentType.Otter, "i1", "bob", "pä55"), (env.Context!.Product, env.Context.InstanceId, env.Context.UserName, new NetworkCredential("", env.Context.Password).Password));
    }

    [Fact]
    public async Task Failures_AreAnsweredUnderTheCommandId()
    {
        var id = Guid.NewGuid();
        // A response command that throws, a command without response that throws, and a parse failure.
        var responder = await ExecuteAsync(MessageTypeCodes.CreateSession, Serialize(new CreateSessionCommand { Id = id }), new PushEnvironment());
        var plain = await ExecuteAsync(MessageTypeCodes.TerminateSession, Serialize(new TerminateSessionCommand { Id = id }), new PushEnvironment());
        var truncated = await ExecuteAsync(MessageTypeCodes.TerminateSession, new MemoryStream([1, .. id.ToByteArray(), 7]), new PullEnvironment());

        Assert.StartsWith("System.NotSupportedException: CreateSession command is only supported using the Pull Agent.", ReadError(responder!, id));
        Assert.StartsWith("System.NotSupportedException: TerminateSession command is only supported using the Pull Agent.", ReadError(plain!, id));
        Assert.StartsWith("System.IO.EndOfStreamException:", ReadError(truncated!, id));
        // Without an ID there is nothing to answer.
        Assert.Null(await ExecuteAsync(MessageTypeCodes.TerminateSession, new MemoryStream([0, 7]), new PullEnvironment()));
        var unknown = await Assert.ThrowsAsync<AgentConnectionException>(() => ExecuteAsync(99, new MemoryStream([0]), new PullEnvironment()));
        Assert.Equal(AgentConnectionError.UnknownCommand, unknown.Reason);
    }

    private static MemoryStream Serialize(AgentCommand command)
    {
        var stream = new MemoryStream();
        command.SerializeInternal(stream);
        stream.Position = 0;
        return stream;
    }
    private static async Task<MemoryStream?> ExecuteAsync(int code, Stream data, IMetaAgentEnvironment env)
        => (MemoryStream?)await AgentCommandDispatcher.MetaDispatcher.ExecuteCommandAsync(code, data, new Client(env));
    private static string ReadError(MemoryStream response, Guid id)
    {
        var reader = new BinaryReader(response);
        Assert.Equal(id, new Guid(reader.ReadBytes(16)));
        Assert.Equal(1, reader.ReadByte());
        var message = reader.ReadString();
        var text = reader.ReadString();
        Assert.Contains(message, text);
        return text;
    }

    private sealed class Client(IMetaAgentEnvironment env) : IClientConnection
    {
        public IMetaAgentEnvironment MetaAgentEnvironment => env;
        public string GetDefaultInstanceId() => "";
    }
    private sealed class PullEnvironment : IMetaPullAgentEnvironment
    {
        public IConnectionContext? Context { get; private set; }
        public string GetAgentRootPath(AgentType agentType) => "";
        public int CreateSession(IConnectionContext context)
        {
            this.Context = context;
            return 42;
        }
        public void TerminateSession(int sessionId) { }
    }
    private sealed class PushEnvironment : IMetaPushAgentEnvironment
    {
        public string GetAgentRootPath(AgentType agentType) => "";
        public void SetConnectionContext(IConnectionContext context) { }
    }
}
