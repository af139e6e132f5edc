// Stands in for Privobex.UPack.Net.UniversalFeedEndpoint from the maker's UPack library: the
// address of a universal package feed, either an HTTP feed or (when allowed) a local directory of
// .upack files given as a file:// URL.
namespace Privobex.UPack.Net;

public sealed class UniversalFeedEndpoint
{
    public UniversalFeedEndpoint(string uri, bool allowFileSystem = false)
    {
        this.Uri = new Uri(uri);
        if (this.Uri.IsFile && !allowFileSystem)
            throw new ArgumentException("A file system feed is not allowed here.", nameof(uri));
    }

    public Uri Uri { get; }
    public bool IsLocalDirectory => this.Uri.IsFile;
}
