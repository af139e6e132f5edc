using System.Data;
using Privobex.Data;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// ToList reads the whole result before returning, so callers get an IList, as the async
    /// variant does.
    /// </summary>
    public static IList<Tables.DashboardFeeds> DashboardFeeds_GetWithCombinedBlobStorage()
        => Context.Default.DashboardFeeds_GetWithCombinedBlobStorage().ToList();

    public static Task<IList<Tables.DashboardFeeds>> DashboardFeeds_GetWithCombinedBlobStorageAsync()
        => Context.Default.DashboardFeeds_GetWithCombinedBlobStorageAsync();

    partial class Context
    {
        public IEnumerable<Tables.DashboardFeeds> DashboardFeeds_GetWithCombinedBlobStorage()
        {
            return this.EnumerateTable<Tables.DashboardFeeds>("DashboardFeeds_GetWithCombinedBlobStorage", ArgFactory.DashboardFeeds_GetWithCombinedBlobStorage());
        }
        public Task<IList<Tables.DashboardFeeds>> DashboardFeeds_GetWithCombinedBlobStorageAsync()
        {
            return this.ExecuteTableAsync<Tables.DashboardFeeds>("DashboardFeeds_GetWithCombinedBlobStorage", ArgFactory.DashboardFeeds_GetWithCombinedBlobStorage());
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] DashboardFeeds_GetWithCombinedBlobStorage()
            {
                // The procedure takes no parameters, and the shared empty array saves an
                // allocation on each call.
                return System.Array.Empty<GenericDbParameter>();
            }
        }
    }
}
