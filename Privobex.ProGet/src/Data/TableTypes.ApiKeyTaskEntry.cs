#nullable enable

namespace Privobex.ProGet.Data.TableTypes;

/// <summary>
/// One row of the ApiKeyTasks_Table argument: a task granted to an API key for one feed, one
/// feed group, or (both null) the whole instance.
/// </summary>
public interface IApiKeyTaskEntry
{
    int? Feed_Id { get; }
    int? FeedGroup_Id { get; }
    int Task_Id { get; }
}

public sealed class ApiKeyTaskEntry : IApiKeyTaskEntry
{
    public int? Feed_Id { get; set; }
    public int? FeedGroup_Id { get; set; }
    public int Task_Id { get; set; }
}
