/*
 * Maps a Tasks row into an API attribute that keeps only the task name and whether it can be
 * scoped to a feed.
 */
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Security;

internal sealed class SecurityAttribute
{
    public required string Name { get; init; }
    public bool FeedScoped { get; init; }

    public static SecurityAttribute FromDb(Tasks t) => new()
    {
        Name = t.Task_Name,
        FeedScoped = t.Feed_Scopeable_Indicator
    };
}
