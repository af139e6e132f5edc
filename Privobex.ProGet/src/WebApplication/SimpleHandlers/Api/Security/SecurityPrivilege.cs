/*
 * Converts a Privileges_Extended row into an API privilege, splitting the principal into a user or
 * a group and reducing the privilege type to a deny flag.
 */
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Security;

internal sealed class SecurityPrivilege
{
    public int? Id { get; init; }

    public string? User { get; init; }
    public string? Group { get; init; }

    public string? Task { get; init; }

    public string? Feed { get; init; }
    public string? FeedGroup { get; init; }

    public bool Deny { get; init; }

    /// <summary>
    /// Principal type "U" fills User and "G" fills Group, and any other code leaves both null. Deny
    /// is true only when the type code is "D".
    /// </summary>
    public static SecurityPrivilege FromDb(Privileges_Extended p) => new()
    {
        Id = p.Privilege_Id,
        User = p.PrincipalType_Code == "U" ? p.Principal_Name : null,
        Group = p.PrincipalType_Code == "G" ? p.Principal_Name : null,
        Task = p.Role_Name,
        Feed = p.Feed_Name,
        FeedGroup = p.FeedGroup_Name,
        Deny = p.PrivilegeType_Code == "D"
    };
}
