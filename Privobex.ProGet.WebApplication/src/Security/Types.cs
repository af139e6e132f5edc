/*
 * Declares interfaces that expose an optional environment or project scope.
 */
using Privobex.ProGet.Data.Domains;

namespace Privobex.ProGet.WebApplication.Security
{
    interface IScopedByEnvironment
    {
        int? EnvironmentId { get; }
    }

    interface IScopedByProject : IScopedByFeed
    {
        int? ProjectId { get; }
    }
}
