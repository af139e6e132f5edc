/*
 * Maps a Roles row into an API task, taking its attribute names from RoleTasks_Extended rows
 * grouped by role id.
 */
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Security;

internal sealed class SecurityTask
{
    public required string Name { get; init; }
    public string? Description { get; init; }
    public bool FeedScoped { get; init; }
    public required string[] Attributes { get; init; }

    /// <summary>
    /// A role id with no rows in the lookup gets an empty Attributes array, never null, unlike the
    /// user and group member lists.
    /// </summary>
    public static SecurityTask FromDb(Roles r, ILookup<int, RoleTasks_Extended> tasks) => new SecurityTask
    {
        Name = r.Role_Name,
        Description = r.Role_Description,
        FeedScoped = r.FeedScopable_Indicator,
        Attributes = [.. tasks[r.Role_Id].Select(t => t.Task_Name)]
    };
}
