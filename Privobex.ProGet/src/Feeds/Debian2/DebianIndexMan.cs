using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;

namespace Privobex.ProGet.Feeds.Debian2;

internal static class DebianIndexMan
{
    public interface IReleaseHandle : IDisposable
    {
        public DebianReleaseFile ReleaseFile { get; }
    }

    private readonly struct IndexKey(int feedId, string distro) : IEquatable<IndexKey>
    {
        public int FeedId { get; } = feedId;
        public string Distro { get; } = distro;
        /// <summary>
        /// Distribution names match case-insensitively, and the hash uses the same comparer to stay
        /// consistent with Equals.
        /// </summary>
        public bool Equals(IndexKey other) => FeedId == other.FeedId && string.Equals(this.Distro, other.Distro, StringComparison.OrdinalIgnoreCase);
        public override bool Equals([NotNullWhen(true)] object? obj) => (obj is IndexKey other) && this.Equals(other);
        public override int GetHashCode() => HashCode.Combine(FeedId, StringComparer.OrdinalIgnoreCase.GetHashCode(Distro));
    }

    private sealed class OpenReleaseFile(DebianReleaseFile releaseFile) : IReleaseHandle
    {
        // The cache's own reference, dropped when a newer index replaces this one.
        private volatile int acquiredCount = 1;

        public DebianReleaseFile ReleaseFile { get; } = releaseFile;
        public DateTime LastUpdateCheck { get; set; }

        // Fails once the count has reached zero: the index is then released and no longer cached.
        public bool TryAddReference()
        {
            for (var count = this.acquiredCount; count > 0; count = this.acquiredCount)
            {
                if (Interlocked.CompareExchange(ref this.acquiredCount, count + 1, count) == count)
                    return true;
            }

            return false;
        }

        public void Dispose()
        {
            // Each holder disposes this shared object once, dropping one reference; the underlying
            // file is released only when the count reaches zero, so the last holder frees it.
            if (Interlocked.Decrement(ref this.acquiredCount) <= 0)
                this.ReleaseFile.Release();
        }
    }

    private static readonly ConcurrentDictionary<IndexKey, OpenReleaseFile> cache = [];
    private static ImmutableHashSet<IndexKey> distrosInProgress = [];
    private static readonly HashSet<int> feedsInProgress = [];

    public static IReleaseHandle? GetRelease(int feedId, string distro, out bool building)
    {
        var key = new IndexKey(feedId, distro);

        building = distrosInProgress.Contains(key);
        // An index released by an update since the lookup has already been replaced, so the
        // lookup is repeated.
        while (cache.TryGetValue(key, out var releaseFile))
        {
            // The caller now owns a reference and must dispose the returned handle.
            if (releaseFile.TryAddReference())
                return releaseFile;
        }

        return null;
    }

    public static DateTime? GetLastUpdateCheck(int feedId)
    {
        // Returns null when the feed has no cached indexes; otherwise the oldest check time across
        // its distros.
        return cache.Where(i => i.Key.FeedId == feedId).Min(i => (DateTime?)i.Value.LastUpdateCheck);
    }

    public static async Task UpdateAsync(int feedId, ILogSink log)
    {
        // A feed already being updated is skipped rather than queued; only one update per feed
        // runs at a time.
        lock (feedsInProgress)
            if (!feedsInProgress.Add(feedId))
                return;

        try
        {
            using var feed = Debian2Feed.GetDebianFeed(feedId);
            if (feed == null)
                return;

            feed.SetLogger(log);
            var distros = feed.GetDistros().ToList();

            foreach (var distro in distros)
            {
                var key = new IndexKey(feedId, distro);
                if (cache.TryGetValue(key, out var existingReleaseFile) && await existingReleaseFile.ReleaseFile.IsValidAsync(feed))
                {
                    // if previously created release file has a file timestamp public indices equal to db, it is valid
                    // and can be skipped.
                    existingReleaseFile.LastUpdateCheck = DateTime.UtcNow;
                    continue;
                }

                // Records a check on an index that was stale and is about to be replaced.
                if (existingReleaseFile != null)
                    existingReleaseFile.LastUpdateCheck = DateTime.UtcNow;

                ImmutableInterlocked.Update(ref distrosInProgress, (c, k) => c.Add(k), key);
                try
                {
                    LogSink.LogDebug(log, $"Updating release index for {feed.FeedName} {distro}...");

                    var releaseFileData = await DebianReleaseFile.BuildAsync(feed, distro);
                    var newReleaseFile = new OpenReleaseFile(releaseFileData) { LastUpdateCheck = DateTime.UtcNow };
                    LogSink.LogDebug(log, $"Release index for {feed.FeedName} {distro} finished generation.");

                    // Publish the new index before disposing the old one, so a concurrent
                    // GetRelease never finds the key empty mid-rebuild.
                    cache[key] = newReleaseFile;

                    // The cache's own reference on the old index is dropped here; handles already
                    // given out keep it alive until they are disposed too.
                    existingReleaseFile?.Dispose();
                }
                finally
                {
                    // Always cleared, even if the build throws, so callers do not see a distro as
                    // building forever.
                    ImmutableInterlocked.Update(ref distrosInProgress, (c, k) => c.Remove(k), key);
                }
            }
        }
        finally
        {
            lock (feedsInProgress)
                feedsInProgress.Remove(feedId);
        }
    }
}
