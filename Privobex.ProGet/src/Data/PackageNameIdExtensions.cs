/*
 * Adds an extension that turns any IPackageNameId into a PackageNameId through
 * PackageNameId.FromTable.
 */
#nullable enable

namespace Privobex.ProGet.Data;

public static class PackageNameIdExtensions
{
    public static PackageNameId ToPackageName(this IPackageNameId name) => PackageNameId.FromTable(name);
}
