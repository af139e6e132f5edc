/*
 * Adds GetPUrl, which turns any IPackageVersionId into a PackageVersionId through
 * PackageVersionId.FromTable.
 */
#nullable enable

namespace Privobex.ProGet.Data;

public static class PackageVersionIdExtensions
{
    public static PackageVersionId GetPUrl(this IPackageVersionId version) => PackageVersionId.FromTable(version);
}
