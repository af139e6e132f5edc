/*
 * Holds a settable global instance whose implementations install agent updates.
 */
namespace Privobex.Agents.Hosting;

internal abstract class SlimHostedProcessManager
{
    public static SlimHostedProcessManager? Instance { get; set; }

    public abstract void InstallAgentUpdate(Commands.UpdateAgentCommand update);
}
