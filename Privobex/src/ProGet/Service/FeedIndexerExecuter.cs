/*
 * Keeps one IndexedFeed per feed in step with the feed list from the database, run on a timer by
 * TimedExecuterBase. Each pass compares the fresh list against currentFeeds by Feed_Id. It
 * disposes feeds that disappeared, adds new ones, and replaces changed ones with a new indexer.
 * When the RebuildPackageIndex setting is on, every feed is forced into a full rebuild, and the
 * setting is then turned off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.Service
{
    internal sealed class FeedIndexerExecuter : TimedExecuterBase
    {
        /// <summary>
        /// Feeds being indexed, keyed by Feed_Id; it persists between passes and is the baseline
        /// each scan is compared against.
        /// </summary>
        private SortedList<int, IndexedFeed> currentFeeds = new SortedList<int, IndexedFeed>();

        protected override int Throttle
        {
            get { return 30; }
        }

        protected override void Execute()
        {
            Logger.Debug("Scanning for feeds...");
            // ToDictionary throws if the scan returns two feeds with the same Feed_Id.
            var feeds = StoredProcs
                .Feeds_GetFeeds("N")
                .Execute()
                .ToDictionary(f => f.Feed_Id);

            Logger.Debug("{0} feeds found; checking for differences...", feeds.Count);
            var removedFeeds = currentFeeds.Values.Where(f => !feeds.ContainsKey(f.Feed.Feed_Id)).ToList();
            var newFeeds = feeds.Values.Where(f => !currentFeeds.ContainsKey(f.Feed_Id)).ToList();

            // Feeds present in both sets, kept only when AreFeedsDifferent reports a change; each
            // pair holds the old IndexedFeed so it can be disposed below.
            var changedFeeds = (from c in currentFeeds.Values
                                join f in feeds.Values
                                  on c.Feed.Feed_Id equals f.Feed_Id
                                select new { Current = c, Feed = f }
                                ).Where(f => AreFeedsDifferent(f.Current.Feed, f.Feed)).ToList();

            Logger.Debug("{0} feeds added; {1} feeds deleted; {2} feeds changed", newFeeds.Count, removedFeeds.Count, changedFeeds.Count);

            var rebuildingIndex = ProGetConfig.RebuildPackageIndex;
            if (rebuildingIndex)
            {
                Logger.Debug("RebuildPackageIndex is set; performing a full rebuild");
            }

            // Removals run first so the rebuild pass never touches a disposed feed.
            foreach (var remove in removedFeeds)
            {
                Logger.Debug("Removing feed {0}", remove.Feed.Feed_Id);
                remove.Dispose();
                currentFeeds.Remove(remove.Feed.Feed_Id);
            }

            if (rebuildingIndex)
            {
                var rebuildFeeds = currentFeeds.Values;
                // Changed feeds are skipped because they get a new IndexedFeed below, and new
                // feeds are not in currentFeeds yet, so each feed starts exactly one rebuild.
                foreach (var rebuildFeed in rebuildFeeds.Where(f => !changedFeeds.Any(_f => _f.Current == f)))
                {
                    rebuildFeed.StartRebuildingIndex(true);
                }
            }

            foreach (var add in newFeeds)
            {
                Logger.Debug("Adding feed {0}", add.Feed_Id);
                var indexed = new IndexedFeed(add);
                currentFeeds.Add(add.Feed_Id, indexed);
                indexed.StartRebuildingIndex(rebuildingIndex);
            }

            foreach (var change in changedFeeds)
            {
                Logger.Debug("Updating feed {0}", change.Feed.Feed_Id);
                change.Current.Dispose();
                var indexed = new IndexedFeed(change.Feed);
                // The new indexer replaces the disposed one under the same key.
                currentFeeds[change.Feed.Feed_Id] = indexed;
                indexed.StartRebuildingIndex(rebuildingIndex);
            }

            if (rebuildingIndex)
            {
                // This runs only after every step above, so an exception earlier leaves the
                // setting on for the next pass.
                ProGetConfig.RebuildPackageIndex = false;
                Logger.Debug("RebuildPackageIndex cleared");
            }
        }

        private static bool AreFeedsDifferent(Feeds feed1, Feeds feed2)
        {
            // Only these five fields count; a change to any other column keeps the existing
            // indexer.
            return (feed1.Feed_Name != feed2.Feed_Name
                || feed1.Feed_Description != feed2.Feed_Description
                || feed1.FeedPathOverride_Text != feed2.FeedPathOverride_Text
                || feed1.Cache_Connectors_Indicator != feed2.Cache_Connectors_Indicator
                || feed1.PackageStore_Configuration != feed2.PackageStore_Configuration);
        }
    }
}
