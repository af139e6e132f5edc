namespace Privobex.ProGet.WebApplication.Security
{
    /// <summary>
    /// Implemented by pages whose access is tied to one feed group; a null FeedGroupId means no
    /// single feed group applies.
    /// </summary>
    internal interface IScopedByFeedGroup
    {
        int? FeedGroupId { get; }
    }
}
