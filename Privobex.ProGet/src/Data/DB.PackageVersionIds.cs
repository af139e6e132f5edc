/*
 * Exposes package-version id lookups as static members of the partial DB class, each passing its
 * arguments unchanged and in order to the matching method on Context.Default. The get-or-create
 * call exists only in an asynchronous form, while the plain lookup has both forms.
 */
using Privobex.Data;
using Privobex.Diagnostics;

#nullable enable

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// The task from Context.Default is handed back without being awaited here, and omitted
    /// CreateId_Indicator and PackageVersion_Id are passed on as null.
    /// </summary>
    public static Task<int?> PackageVersionIds_GetOrCreatePackageVersionIdAsync(int? PackageName_Id, string Package_Version, string Qualifier_Text, YNIndicator? CreateId_Indicator = null, int? PackageVersion_Id = null)
        => Context.Default.PackageVersionIds_GetOrCreatePackageVersionIdAsync(PackageName_Id, Package_Version, Qualifier_Text, CreateId_Indicator, PackageVersion_Id);

    public static int? PackageVersionIds_GetPackageVersionId(string? PackageType_Name, string? PackageGroup_Name, string? Package_Name, string? Package_Version, string? Qualifier_Text, int? PackageVersion_Id = null)
        => Context.Default.PackageVersionIds_GetPackageVersionId(PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text, PackageVersion_Id);

    public static Task<int?> PackageVersionIds_GetPackageVersionIdAsync(string? PackageType_Name, string? PackageGroup_Name, string? Package_Name, string? Package_Version, string? Qualifier_Text, int? PackageVersion_Id = null)
        => Context.Default.PackageVersionIds_GetPackageVersionIdAsync(PackageType_Name, PackageGroup_Name, Package_Name, Package_Version, Qualifier_Text, PackageVersion_Id);
}
