using System.Data;
using Privobex.Data;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// The ids go by position to the procedure, so swapping the arguments swaps which version id is
    /// kept as canonical.
    /// </summary>
    public static void PackageVersionIds_DeduplicateId(int? Canonical_PackageVersion_Id, int? Duplicate_PackageVersion_Id)
        => Context.Default.PackageVersionIds_DeduplicateId(Canonical_PackageVersion_Id, Duplicate_PackageVersion_Id);

    public static Task PackageVersionIds_DeduplicateIdAsync(int? Canonical_PackageVersion_Id, int? Duplicate_PackageVersion_Id)
        => Context.Default.PackageVersionIds_DeduplicateIdAsync(Canonical_PackageVersion_Id, Duplicate_PackageVersion_Id);

    /// <summary>
    /// ToList runs the whole query before returning, unlike the lazy enumerable from Context.
    /// </summary>
    public static IList<Tables.PackageVersionIds_Extended> PackageVersionIds_GetDuplicates()
        => Context.Default.PackageVersionIds_GetDuplicates().ToList();

    public static Task<IList<Tables.PackageVersionIds_Extended>> PackageVersionIds_GetDuplicatesAsync()
        => Context.Default.PackageVersionIds_GetDuplicatesAsync();

    /// <summary>
    /// PackageVersion_Id is optional and still sent when null. CreateId_Indicator travels as a
    /// YNIndicator, not a bool.
    /// </summary>
    public static int? PackageVersionIds_GetOrCreatePackageVersionId(int? PackageName_Id, string Package_Version, string Qualifier_Text, YNIndicator? CreateId_Indicator = null, int? PackageVersion_Id = null)
        => Context.Default.PackageVersionIds_GetOrCreatePackageVersionId(PackageName_Id, Package_Version, Qualifier_Text, CreateId_Indicator, PackageVersion_Id);

    partial class Context
    {
    }
}
