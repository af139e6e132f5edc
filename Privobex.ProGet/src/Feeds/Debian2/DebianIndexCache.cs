using System.Collections.Concurrent;

namespace Privobex.ProGet.Feeds.Debian2;

/// <summary>
/// Release indexes built on request for feeds that are not polled in the background: each distro's
/// index is kept until <see cref="DebianReleaseFile.IsValidAsync"/> reports a feed or connector
/// change, and is then rebuilt by the next request.
/// </summary>
internal sealed class DebianIndexCache
{
    private readonly ConcurrentDictionary<(int FeedId, string Distro), CachedRelease> cache = new(new KeyComparer());
    private readonly SemaphoreSlim buildLock = new(1, 1);

    private DebianIndexCache()
    {
    }

    public static DebianIndexCache Instance { get; } = new();

    /// <summary>
    /// Returns the current index of the distro, or null when the feed has no such distro. The
    /// returned handle must be disposed; the index stays usable until then even if it is replaced.
    /// </summary>
    public async Task<ReleaseHandle?> GetReleaseAsync(Debian2Feed feed, string distro, CancellationToken cancellationToken)
    {
        if (!feed.GetDistros().Contains(distro, StringComparer.OrdinalIgnoreCase))
            return null;

        var key = (feed.FeedId, distro);
        // Builds are serialized so one stale index is rebuilt once, not by every waiting request.
        await this.buildLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            this.cache.TryGetValue(key, out var current);
            if (current is null || !await current.Index.IsValidAsync(feed).ConfigureAwait(false))
            {
                var built = new CachedRelease(await DebianReleaseFile.BuildAsync(feed, distro).ConfigureAwait(false));
                this.cache[key] = built;
                // Drops the cache's reference; handles still open keep the old index alive.
                current?.Release();
                current = built;
            }

            current.AddReference();
            return new ReleaseHandle(current);
        }
        finally
        {
            this.buildLock.Release();
        }
    }

    public readonly struct ReleaseHandle : IDisposable
    {
        private readonly CachedRelease release;

        internal ReleaseHandle(CachedRelease release) => this.release = release;

        public DebianReleaseFile Index => this.release.Index;

        public void Dispose() => this.release.Release();
    }

    internal sealed class CachedRelease(DebianReleaseFile index)
    {
        // The cache itself holds the first reference.
        private int references = 1;

        public DebianReleaseFile Index { get; } = index;

        public void AddReference() => Interlocked.Increment(ref this.references);
        public void Release()
        {
            if (Interlocked.Decrement(ref this.references) == 0)
                this.Index.Release();
        }
    }

    private sealed class KeyComparer : IEqualityComparer<(int FeedId, string Distro)>
    {
        public bool Equals((int FeedId, string Distro) x, (int FeedId, string Distro) y) => x.FeedId == y.FeedId && string.Equals(x.Distro, y.Distro, StringComparison.OrdinalIgnoreCase);
        public int GetHashCode((int FeedId, string Distro) obj) => HashCode.Combine(obj.FeedId, StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Distro));
    }
}
