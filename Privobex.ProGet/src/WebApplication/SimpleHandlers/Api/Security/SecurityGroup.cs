/*
 * Builds an API group from a Groups row, taking its member user names from a lookup keyed by group
 * name.
 */
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Security;

internal sealed class SecurityGroup
{
    public required string Name { get; init; }
    public string[]? Users { get; init; }

    public static SecurityGroup FromDb(Groups g, ILookup<string, string> users)
    {
        // A group name with no entry in the lookup yields an empty sequence, so Users becomes null
        // rather than an empty array.
        var u = users[g.Group_Name].ToArray();
        return new SecurityGroup
        {
            Name = g.Group_Name,
            Users = u.Length == 0 ? null : u
        };
    }
}
