/*
 * Builds an API user from a Users row and a lookup of group names keyed by user name.
 */
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Security;
internal sealed class SecurityUser
{
    public required string Name { get; init; }
    public string? DisplayName { get; init; }
    public string? Email { get; init; }
    /// <summary>
    /// FromDb never sets Password, so users read from the database always carry a null password.
    /// </summary>
    public string? Password { get; init; }

    public string[]? Groups { get; init; }

    public static SecurityUser FromDb(Users u, ILookup<string, string> groups)
    {
        // A user in no group gets null Groups instead of an empty array.
        var m = groups[u.User_Name].ToArray();
        return new SecurityUser
        {
            Name = u.User_Name,
            DisplayName = u.Display_Name,
            Email = u.Email_Address,
            Groups = m.Length == 0 ? null : m
        };
    }
}
