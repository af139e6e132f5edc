/*
 * Serves a Bower feed by combining package rows stored in the database with results from the
 * feed's remote connectors. Listing and search first take local rows sorted by hit count. When
 * they already fill maxResults they are returned alone; otherwise the connectors are queried in
 * parallel and their results are merged with the local list. When both sides have the same name,
 * the local entry wins. Single lookups check the database first and fall back to the connectors.
 */
using System.Threading;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.Feeds.Bower
{
    public sealed class BowerFeed : LegacyFeed<BowerConnector>
    {
        public BowerFeed(Privobex.ProGet.Data.Tables.Feeds feed) : base(feed)
        {
        }

        /// <summary>
        /// Package storage sits in a ".bower" folder under the configured packages root.
        /// </summary>
        public override string DefaultRootStoragePath
        {
            get { return Path.Combine(ProGetConfig.Storage.PackagesRootPath, ".bower"); }
        }

        /// <summary>
        /// Returns null when no feed row matches the ID.
        /// </summary>
        public static BowerFeed GetBowerFeed(int feedId)
        {
            var data = DB.Feeds_GetFeed(feedId, null);
            if (data == null)
                return null;
            return new BowerFeed(data);
        }
        public static BowerFeed GetBowerFeed(string feedName)
        {
            var data = DB.Feeds_GetFeed(null, feedName);
            if (data == null)
                return null;
            return new BowerFeed(data);
        }
        /// <summary>
        /// Local rows come first, sorted by hit count. For example, with maxResults 10, ten local
        /// rows are returned at once, while three local rows cause the connectors to be queried
        /// too.
        /// </summary>
        public IEnumerable<BowerPackage> GetPopularPackages(int? maxResults)
        {
            IEnumerable<BowerPackage> results = DB.BowerPackages_GetPackages(this.FeedId)
                .OrderByDescending(p => p.Hit_Count).Select(p => new BowerPackage(p.Package_Name, p.Repository_Url, p.Hit_Count, true));
            if (maxResults != null)
                results = results.Take(maxResults.Value);

            var list = results.ToList();
            // When maxResults is null this comparison is false, so the connectors are always
            // queried.
            if (list.Count == maxResults)
                return list;

            // Up to four connectors are read at once. Grouping by name keeps the local entry when
            // a remote one shares its name, then orders local entries first and the rest by hits.
            // The result is lazy, so the remote calls run when the caller enumerates it.
            results = (IEnumerable<BowerPackage>)this.Connectors.AsParallel()
                .WithDegreeOfParallelism(4)
                .SelectMany(c => c.EnumerateAllPackages())
                .AsSequential()
                .Concat(list)
                .GroupBy(p => p.Name)
                .Select(g => g.OrderByDescending(p => p.IsLocal).First())
                .OrderByDescending(p => p.IsLocal)
                .ThenByDescending(p => p.Hits);
            if (maxResults != null)
                results = results.Take(maxResults.Value);

            return results;
        }
        public IEnumerable<BowerPackage> Search(string searchText, int? maxResults)
        {
            // Local matching is a case-insensitive substring test on the package name.
            IEnumerable<BowerPackage> results = DB.BowerPackages_GetPackages(this.FeedId).Where(p => p.Package_Name.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderByDescending(p => p.Hit_Count).Select(p => new BowerPackage(p.Package_Name, p.Repository_Url, p.Hit_Count, true));
            if (maxResults != null)
                results = results.Take(maxResults.Value);

            var list = results.ToList();
            if (list.Count == maxResults)
                return list;

            // Each connector runs its own remote search, and the merge works as in
            // GetPopularPackages.
            results = (IEnumerable<BowerPackage>)this.Connectors.AsParallel()
                .WithDegreeOfParallelism(4)
                .SelectMany(c => c.Search(searchText))
                .AsSequential()
                .Concat(list)
                .GroupBy(p => p.Name)
                .Select(g => g.OrderByDescending(p => p.IsLocal).First())
                .OrderByDescending(p => p.IsLocal)
                .ThenByDescending(p => p.Hits);
            if (maxResults != null)
                results = results.Take(maxResults.Value);
            
            return results;
        }
        public BowerPackage TryGetPackage(string packageName)
        {
            // A local row is returned at once, without contacting any connector.
            var localPackage = DB.BowerPackages_GetPackage(this.FeedId, packageName);
            if (localPackage != null)
                return new BowerPackage(localPackage.Package_Name, localPackage.Repository_Url, localPackage.Hit_Count, true);

            // Queries up to four connectors in parallel. The query is not ordered, so any
            // connector that finds the package may supply the result. Returns null when none does.
            return this.Connectors.AsParallel()
                .WithDegreeOfParallelism(4)
                .Select(c => c.TryGetPackage(packageName))
                .Where(p => p != null)
                .FirstOrDefault();
        }
        internal override Connector GetFeedConnector(Privobex.ProGet.Data.Tables.Connectors c) => new BowerConnector(c);
        /// <summary>
        /// Completes immediately, so purging does nothing for this feed type.
        /// </summary>
        internal override Task PurgeFeedAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
