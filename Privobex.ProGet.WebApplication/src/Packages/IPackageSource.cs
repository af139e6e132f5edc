/*
 * Disposable source of packages. Every method takes OData query options, and the search pair also
 * takes a term, a target framework and a prerelease flag. Each listing method has a matching count
 * method with the same arguments.
 */
using System;
using System.Collections.Generic;
using Privobex.ProGet.WebApplication.OData;

namespace Privobex.ProGet.WebApplication.Packages
{
    internal interface IPackageSource : IDisposable
    {
        IEnumerable<IPackage> Query(QueryOptions options);
        IEnumerable<IPackage> Search(QueryOptions options, string searchTerm, string targetFramework, bool includePrerelease);
        int QueryCount(QueryOptions options);
        int SearchCount(QueryOptions options, string searchTerm, string targetFramework, bool includePrerelease);
    }
}
