/*
 * Supplies two equality comparers for packages, one matching on Id and Version and one on Id
 * alone, for sets, dictionaries and Distinct. Both treat two nulls or the same reference as equal
 * and a single null as unequal, and both hash null to 0.
 */
#nullable enable

using System;
using System.Collections.Generic;

namespace Privobex.ProGet.Feeds.NuGet.V2;

internal sealed class NuGetPackageComparer
{
    public static readonly IEqualityComparer<NuGetPackageV2> IdVersion = new NameVersionComparer();
    public static readonly IEqualityComparer<NuGetPackageV2> Id = new NameComparer();

    private sealed class NameVersionComparer : IEqualityComparer<NuGetPackageV2>
    {
        public bool Equals(NuGetPackageV2? x, NuGetPackageV2? y)
        {
            if ((object?)x == (object?)y)
                return true;
            else if (x == null || y == null)
                return false;
            else
                return x.Id == y.Id && x.Version == y.Version;
        }

        public int GetHashCode(NuGetPackageV2? obj)
        {
            if (obj == null)
                return 0;
            else
                return HashCode.Combine(obj.Id, obj.Version);
        }
    }

    private sealed class NameComparer : IEqualityComparer<NuGetPackageV2>
    {
        public bool Equals(NuGetPackageV2? x, NuGetPackageV2? y)
        {
            if ((object?)x == (object?)y)
                return true;
            else if (x == null || y == null)
                return false;
            else
                return x.Id == y.Id;
        }

        public int GetHashCode(NuGetPackageV2? obj)
        {
            if (obj == null)
                return 0;
            else
                return obj.Id.GetHashCode();
        }
    }
}
