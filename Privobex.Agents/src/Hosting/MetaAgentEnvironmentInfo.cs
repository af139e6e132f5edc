#nullable enable

namespace Privobex.Agents.Hosting;

/// <summary>
/// Operating system and runtime that a meta agent reports.
/// </summary>
internal sealed record MetaAgentEnvironmentInfo(PrivobexAgentPlatform Platform, PrivobexAgentFramework Framework);
