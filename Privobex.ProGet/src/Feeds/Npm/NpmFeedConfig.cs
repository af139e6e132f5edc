using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.Npm;

/// <summary>
/// Settings of an npm feed: how "npm audit" requests are answered.
/// </summary>
public sealed class NpmFeedConfig : FeedConfig
{
    /// <summary>
    /// Audit requests are refused with an error.
    /// </summary>
    [Persistent]
    public bool DisableAuditRequests { get; set; }
    /// <summary>
    /// Audit requests are passed to this registry URL (or "connector://name" for a connector's
    /// URL) instead of being answered from the server's own vulnerability data.
    /// </summary>
    [Persistent]
    public string? AuditRequestProxyUrl { get; set; }
}
