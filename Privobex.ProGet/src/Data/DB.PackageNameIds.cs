using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    public static void PackageNameIds_DeduplicateId(int? Canonical_PackageName_Id, int? Duplicate_PackageName_Id)
        => Context.Default.PackageNameIds_DeduplicateId(Canonical_PackageName_Id, Duplicate_PackageName_Id);

    public static Task PackageNameIds_DeduplicateIdAsync(int? Canonical_PackageName_Id, int? Duplicate_PackageName_Id)
        => Context.Default.PackageNameIds_DeduplicateIdAsync(Canonical_PackageName_Id, Duplicate_PackageName_Id);

    /// <summary>
    /// ToList reads every row before returning, so callers get a complete list rather than the lazy
    /// sequence from Context.
    /// </summary>
    public static IList<Tables.PackageNameIds_Duplicates> PackageNameIds_GetDuplicates()
        => Context.Default.PackageNameIds_GetDuplicates().ToList();

    public static Task<IList<Tables.PackageNameIds_Duplicates>> PackageNameIds_GetDuplicatesAsync()
        => Context.Default.PackageNameIds_GetDuplicatesAsync();

    /// <summary>
    /// The optional arguments are still sent when null. PackageName_Id is bound InputOutput, so the
    /// procedure can replace the value passed in.
    /// </summary>
    public static int? PackageNameIds_GetOrCreatePackageNameId(string PackageType_Name, string PackageGroup_Name, string Package_Name, YNIndicator? CreateId_Indicator = null, int? PackageName_Id = null)
        => Context.Default.PackageNameIds_GetOrCreatePackageNameId(PackageType_Name, PackageGroup_Name, Package_Name, CreateId_Indicator, PackageName_Id);

    /// <summary>
    /// Takes the same arguments as the synchronous form. The Context method already returns an
    /// IList, so no ToList is needed here.
    /// </summary>
    public static Task<int?> PackageNameIds_GetOrCreatePackageNameIdAsync(string PackageType_Name, string PackageGroup_Name, string Package_Name, YNIndicator? CreateId_Indicator = null, int? PackageName_Id = null)
        => Context.Default.PackageNameIds_GetOrCreatePackageNameIdAsync(PackageType_Name, PackageGroup_Name, Package_Name, CreateId_Indicator, PackageName_Id);

    partial class Context
    {
        private static partial class ArgFactory
        {
            /// <summary>
            /// Both ids are plain Int32 inputs. Nothing here checks that they differ or are
            /// non-null.
            /// </summary>
            public static GenericDbParameter[] PackageNameIds_DeduplicateId(
                int? Canonical_PackageName_Id,
                int? Duplicate_PackageName_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Canonical_PackageName_Id", DbType.Int32, -1, ParameterDirection.Input, Canonical_PackageName_Id),
                    new GenericDbParameter("@Duplicate_PackageName_Id", DbType.Int32, -1, ParameterDirection.Input, Duplicate_PackageName_Id),
                };
            }
            public static GenericDbParameter[] PackageNameIds_GetDuplicates()
            {
                // Returns a shared zero-length array, so no array is allocated per call. The
                // procedure runs with no parameters.
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] PackageNameIds_GetOrCreatePackageNameId(
                string PackageType_Name,
                string PackageGroup_Name,
                string Package_Name,
                YNIndicator? CreateId_Indicator = null,
                int? PackageName_Id = null)
            {
                // The @ names must match the procedure's parameter names. The YN indicator is
                // bound as a fixed-length ANSI string. The id is InputOutput so the value the
                // procedure writes can be read back.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@PackageType_Name", DbType.String, -1, ParameterDirection.Input, PackageType_Name),
                    new GenericDbParameter("@PackageGroup_Name", DbType.String, -1, ParameterDirection.Input, PackageGroup_Name),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                    new GenericDbParameter("@CreateId_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, CreateId_Indicator),
                    new GenericDbParameter("@PackageName_Id", DbType.Int32, -1, ParameterDirection.InputOutput, PackageName_Id),
                };
            }
            /// <summary>
            /// The id and both names are passed as given, with no trimming or case change made
            /// here.
            /// </summary>
            public static GenericDbParameter[] PackageNameIds_UpdateCasing(
                int? PackageName_Id,
                string PackageGroup_Name,
                string Package_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@PackageName_Id", DbType.Int32, -1, ParameterDirection.Input, PackageName_Id),
                    new GenericDbParameter("@PackageGroup_Name", DbType.String, -1, ParameterDirection.Input, PackageGroup_Name),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                };
            }
        }
    }
}
