namespace Privobex.ProGet;

/// <summary>
/// Context data of a log message that ties it to a feed or a connector; the database error log
/// stores both ids with the message.
/// </summary>
public interface IProGetLogContext
{
    int? FeedId { get; }
    int? ConnectorId { get; }
}
