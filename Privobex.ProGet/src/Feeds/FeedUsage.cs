namespace Privobex.ProGet.Feeds;

/// <summary>
/// What a feed is used for, chosen when it is created; decides which tips it expects.
/// </summary>
public enum FeedUsage
{
    PrivateOnly,
    PublicOnly,
    Mixed,
    Promoted
}
