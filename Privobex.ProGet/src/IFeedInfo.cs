namespace Privobex.ProGet;

/// <summary>
/// A row that names the feed it belongs to.
/// </summary>
public interface IFeedInfo
{
    int Feed_Id { get; }
    string Feed_Name { get; }
    string FeedType_Name { get; }
}
