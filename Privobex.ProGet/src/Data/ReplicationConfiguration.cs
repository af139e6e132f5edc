/*
 * Stores the persisted settings for feed replication: the local feeds involved, the direction, the
 * remote endpoint and token, which pull and push actions apply, and an optional content filter.
 * The sync token is marked for encrypted persistence. GetMode reduces the four pull/push flags and
 * the filter to a named mode. Validate checks the settings in a fixed order and returns the first
 * failure message, with the GetMode result as the last check.
 */
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.Data;

public sealed class ReplicationConfiguration : IReplicationConfiguration
{
    [Persistent]
    public int[]? FeedIds { get; set; }
    /// <summary>
    /// Exposes the array as a read-only list; a null array stays null.
    /// </summary>
    IReadOnlyList<int>? IReplicationConfiguration.FeedIds => this.FeedIds;

    [Persistent]
    public ReplicationDirection Direction { get; set; }

    [Persistent]
    public string? RemoteUrl { get; set; }

    [Persistent(Encrypted = true)]
    public string? SyncToken { get; set; }

    [Persistent]
    public string[]? RemoteFeedNames { get; set; }
    IReadOnlyList<string>? IReplicationConfiguration.RemoteFeedNames => this.RemoteFeedNames;

    [Persistent]
    public bool PullContent { get; set; }

    [Persistent]
    public bool PullDeletes { get; set; }

    [Persistent]
    public bool PushContent { get; set; }

    [Persistent]
    public bool PushDeletes { get; set; }

    [Persistent]
    public string? ContentFilter { get; set; }

    [Persistent]
    public bool ContentFilterExclude { get; set; }

    [Persistent]
    public bool UseNewPackageReplication { get; set; }

    /// <summary>
    /// A new instance starts with this flag true, while every other bool flag here starts false.
    /// </summary>
    [Persistent]
    public bool UseNewDockerReplication { get; set; } = true;

    public ReplicationMode GetMode()
    {
        // All four flags off gives None whatever the filter is. The three named modes need a null
        // filter, so pulling content and deletes with ContentFilter "x" is Custom. Any other mix,
        // such as pulling content without deletes, is also Custom.
        return (this?.PullContent ?? true, this?.PullDeletes ?? false, this?.PushContent ?? false, this?.PushDeletes ?? false, this?.ContentFilter) switch
        {
            (false, false, false, false, _) => ReplicationMode.None,
            (true, true, true, true, null) => ReplicationMode.MirrorContent,
            (true, true, false, false, null) => ReplicationMode.PullContent,
            (false, false, true, true, null) => ReplicationMode.PushContent,
            _ => ReplicationMode.Custom
        };
    }

    public ValidationResults Validate()
    {
        if (FeedIds == null || FeedIds.Length == 0)
            return new ValidationResults(false, "At least one or more feeds must be selected.");

        if (Direction == ReplicationDirection.None)
            return new ValidationResults(false, "Communication mode must be Incoming or Outgoing.");

        if (Direction == ReplicationDirection.Outgoing)
        {
            if (string.IsNullOrEmpty(RemoteUrl))
                return new ValidationResults(false, "Remote URL is required when replication direction is Outgoing.");

            if (!Uri.TryCreate(RemoteUrl, UriKind.Absolute, out var baseUri))
                return new ValidationResults(false, "Remote URL is invalid");

            if (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps)
                return new ValidationResults(false, "Remote URL must be http:// or https://");

            if (baseUri.PathAndQuery != "/")
                return new ValidationResults(false, "Remote URL must be a base URL (e.g. https://other-proget.corp.local/");
        }

        if (Direction == ReplicationDirection.Outgoing && string.IsNullOrEmpty(SyncToken))
            return new ValidationResults(false, "Sync token is required when replication direction is Outgoing.");

        // Remote feed names are optional, but if any are given there must be exactly one per feed
        // id. FeedIds is non-null here because of the first check.
        if (RemoteFeedNames?.Length > 0 && RemoteFeedNames.Length != FeedIds.Length)
            return new ValidationResults(false, "Must specify all remote feed names if specifying one.");

        // Checked last, so a config with no pull or push option reports any earlier problem first.
        if (this.GetMode() == ReplicationMode.None)
            return new ValidationResults(false, "Replication mode is invalid (must select at least one pull or push option).");

        return true;
    }
}
