using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.WebApplication.Data;
using Privobex.ProGet.WebApplication.OData;
using ConnectorsRow = Privobex.ProGet.WebApplication.Data.TableDefs.Connectors.Row;

namespace Privobex.ProGet.WebApplication.Packages
{
    /// <summary>
    /// Makes package queries for a specific installation.
    /// </summary>
    internal sealed class PackageContext
    {
        private static readonly object contextLock = new object();
        private static PackageContext currentContext;
        /// <summary>
        /// Packages count as equal when both id and version match. The hash uses only the id, so
        /// all versions of one id fall in the same bucket.
        /// </summary>
        private static readonly PackageComparer PackageNameComparer = new PackageComparer();

        private List<IPackageSource> galleries;

        private PackageContext()
        {
        }

        /// <summary>
        /// Gets the current context for the installation.
        /// </summary>
        public static PackageContext Current
        {
            // The first access after startup or after Invalidate reads the connectors from the
            // database and builds a new context under the lock, so only one context is built at a
            // time.
            get
            {
                lock (contextLock)
                {
                    if (currentContext == null)
                        currentContext = InitializeFromDatabase();

                    return currentContext;
                }
            }
        }

        /// <summary>
        /// Gets a collection of all local packages.
        /// </summary>
        public IEnumerable<IPackage> LocalPackages
        {
            get
            {
                return this.galleries.OfType<LocalPackageSource>()
                    .SelectMany(s => s.AllPackages)
                    .Distinct(PackageNameComparer);
            }
        }

        /// <summary>
        /// Gets the package galleries managed by this installation.
        /// </summary>
        public IEnumerable<IPackageSource> Galleries
        {
            get { return this.galleries.AsReadOnly(); }
        }

        /// <summary>
        /// Returns a list of packages that match the specified filter criteria.
        /// </summary>
        /// <param name="options">OData options.</param>
        /// <returns>Packages that match the specified filter criteria.</returns>
        public IEnumerable<IPackage> Query(QueryOptions options)
        {
            // Packages from all galleries are merged in gallery order, so the local source comes
            // first and its copy wins when the same id and version also appear on a remote feed.
            // Top is applied again after duplicates are removed, which caps the merged result.
            var results = this.galleries.SelectMany(g => g.Query(options)).Distinct(PackageNameComparer);

            if (options.Top != null)
                results = results.Take(options.Top.Value);

            return results;
        }
        /// <summary>
        /// Searches for packages that contain the specified search term, match the specified target framework, and if
        /// specified, include prerelease packages.
        /// </summary>
        /// <param name="options">OData options.</param>
        /// <param name="searchTerm">The string to search for.</param>
        /// <param name="targetFramework">The target framework that packages must target.</param>
        /// <param name="includePrerelease">Whether to include prerelease packages in the search results.</param>
        /// <returns>Packages that match the specified search term, target framework, and if specified prerelease.</returns>
        public IEnumerable<IPackage> Search(QueryOptions options, string searchTerm, string targetFramework, bool includePrerelease)
        {
            return this.galleries.SelectMany(g => g.Search(options, searchTerm, targetFramework, includePrerelease)).Distinct(PackageNameComparer);
        }
        /// <summary>
        /// Returns the count of packages that match the specified filter criteria.
        /// </summary>
        /// <param name="options">OData options.</param>
        /// <returns>The count of packages that match the specified filter criteria.</returns>
        public int QueryCount(QueryOptions options)
        {
            // Adds up the count from each gallery. Duplicates across galleries are not removed
            // here, unlike in Query.
            return this.galleries.Sum(g => g.QueryCount(options));
        }
        /// <summary>
        /// Returns the count of packages that contain the specified search term, match the specified
        /// target framework, and if specified, include prerelease packages.
        /// </summary>
        /// <param name="options">OData options.</param>
        /// <param name="searchTerm">The string to search for.</param>
        /// <param name="targetFramework">The target framework that packages must target.</param>
        /// <param name="includePrerelease">Whether to include prerelease packages in the search results.</param>
        /// <returns>The count of packages that match the specified search term, target framework, and if specified prerelease.</returns>
        public int SearchCount(QueryOptions options, string searchTerm, string targetFramework, bool includePrerelease)
        {
            // Adds up the count from each gallery. Duplicates across galleries are not removed
            // here, unlike in Search.
            return this.galleries.Sum(g => g.SearchCount(options, searchTerm, targetFramework, includePrerelease));
        }

        /// <summary>
        /// Invalidates cached package instances so that subsequent methods will retrieve the latest information.
        /// </summary>
        public static void Invalidate()
        {
            lock (contextLock)
            {
                if (currentContext != null)
                {
                    foreach (var gallery in currentContext.galleries)
                        gallery.Dispose();
                }

                currentContext = null;
            }
        }

        private static PackageContext InitializeFromDatabase()
        {
            var connectors = StoredProcs.Connectors_GetConnectors().ExecuteDataTable().AsStrongTyped<ConnectorsRow>();

            string packageFolder = ProGetConfig.PackagesRootPath;
            // Creates the package folder if it is missing, because the local source's
            // FileSystemWatcher needs the directory to exist.
            System.IO.Directory.CreateDirectory(packageFolder);

            var packageSources = new List<IPackageSource>();
            // The local source is added first, so it takes priority when duplicates are dropped in
            // Query, Search and LocalPackages.
            packageSources.Add(new LocalPackageSource(packageFolder));

            foreach (var connector in connectors)
                packageSources.Add(new RemotePackageSource(connector.Connector_Id));

            return new PackageContext { galleries = packageSources };
        }

        private sealed class PackageComparer : IEqualityComparer<IPackage>
        {
            public bool Equals(IPackage x, IPackage y)
            {
                // Two nulls count as equal, and a null never equals a non-null package.
                if (x == null && y == null)
                    return true;
                else if (x == null || y == null)
                    return false;
                else
                    return x.Id == y.Id && x.Version == y.Version;
            }

            public int GetHashCode(IPackage obj)
            {
                if (obj == null)
                    return 0;
                else
                    return (obj.Id ?? "").GetHashCode();
            }
        }
    }
}
