/*
 * Exposes a package feed to the OData layer by forwarding each endpoint call to one
 * PackageContext. The QueryOptions fixed at construction are passed along with each call, so one
 * handler instance serves one set of query options. No result is filtered or changed here.
 */
using Privobex.NuGet.Packages;
using Privobex.ProGet.OData;
using Privobex.ProGet.Packages;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.OData
{
    internal sealed class ODataQueryHandler : IODataEndpoint<ProGetFeedPackage>
    {
        /// <summary>
        /// Both arguments are stored as given, with no null check, so a null context fails only
        /// when an endpoint method is first called.
        /// </summary>
        public ODataQueryHandler(PackageQueryOptions queryOptions, PackageContext packageContext)
        {
            this.QueryOptions = queryOptions;
            this.PackageContext = packageContext;
        }

        public PackageQueryOptions QueryOptions { get; private set; }
        public PackageContext PackageContext { get; private set; }

        public ICombinedQueryResults<ProGetFeedPackage> Packages()
        {
            return this.PackageContext.Query(this.QueryOptions);
        }

        public ICombinedQueryResults<ProGetFeedPackage> Search(string searchTerm, string targetFramework, bool includePrerelease)
        {
            return this.PackageContext.Search(this.QueryOptions, searchTerm, targetFramework, includePrerelease);
        }

        public ICombinedQueryResults<ProGetFeedPackage> FindPackagesById(string id)
        {
            return this.PackageContext.FindPackagesById(this.QueryOptions, id);
        }

        public ICombinedQueryResults<ProGetFeedPackage> GetUpdates(string packageIds, string versions, bool includePrerelease, bool includeAllVersions, string targetFrameworks, string versionConstraints)
        {
            // PackageContext.GetUpdates takes targetFrameworks before the two flags, so the
            // arguments are reordered from this method's own signature.
            return this.PackageContext.GetUpdates(this.QueryOptions, packageIds, versions, targetFrameworks, includePrerelease, includeAllVersions, versionConstraints);
        }
    }
}
