/*
 * Holds query results: a package paired with its version strings, and an opened package whose
 * disposal closes its stream.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;

namespace Privobex.ProGet.Feeds;

public readonly record struct FeedQueryLatestPackage(IFeedQueryPackage Package, IReadOnlyList<string> Versions);

public sealed record FeedQueryOpenPackage(Stream Stream, long Length, string FileName, string? ContentType = null) : IDisposable
{
    public void Dispose() => this.Stream?.Dispose();
}
