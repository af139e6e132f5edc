using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    partial class Context
    {
        private static partial class ArgFactory
        {
            /// <summary>
            /// Feed_Id has no default and must be given, though it may be null. The stable-only
            /// flag goes as fixed-length ANSI text.
            /// </summary>
            public static GenericDbParameter[] OpenVsx_GetLatestPackageVersions(
                int? Feed_Id,
                YNIndicator? StableOnly_Indicator = null,
                string SearchTerm_Text = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@StableOnly_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, StableOnly_Indicator),
                    new GenericDbParameter("@SearchTerm_Text", DbType.String, -1, ParameterDirection.Input, SearchTerm_Text),
                };
            }
            /// <summary>
            /// Feed_Id and PackageVersion_Id must both be passed, though either may be null. The
            /// five name parts default to null.
            /// </summary>
            public static GenericDbParameter[] OpenVsx_GetPackageVersion(
                int? Feed_Id,
                int? PackageVersion_Id,
                string PackageType_Name = null,
                string PackageGroup_Name = null,
                string Package_Name = null,
                string Package_Version = null,
                string Qualifier_Text = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageVersion_Id", DbType.Int32, -1, ParameterDirection.Input, PackageVersion_Id),
                    new GenericDbParameter("@PackageType_Name", DbType.String, -1, ParameterDirection.Input, PackageType_Name),
                    new GenericDbParameter("@PackageGroup_Name", DbType.String, -1, ParameterDirection.Input, PackageGroup_Name),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                    new GenericDbParameter("@Package_Version", DbType.String, -1, ParameterDirection.Input, Package_Version),
                    new GenericDbParameter("@Qualifier_Text", DbType.String, -1, ParameterDirection.Input, Qualifier_Text),
                };
            }
            /// <summary>
            /// Same name parts as OpenVsx_GetPackageVersion, but keyed by PackageName_Id, which
            /// here is optional.
            /// </summary>
            public static GenericDbParameter[] OpenVsx_GetPackageVersions(
                int? Feed_Id,
                int? PackageName_Id = null,
                string PackageType_Name = null,
                string PackageGroup_Name = null,
                string Package_Name = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageName_Id", DbType.Int32, -1, ParameterDirection.Input, PackageName_Id),
                    new GenericDbParameter("@PackageType_Name", DbType.String, -1, ParameterDirection.Input, PackageType_Name),
                    new GenericDbParameter("@PackageGroup_Name", DbType.String, -1, ParameterDirection.Input, PackageGroup_Name),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                };
            }
            /// <summary>
            /// All extension ids go in one string parameter, so the procedure receives a single
            /// value however many ids are asked for.
            /// </summary>
            public static GenericDbParameter[] OpenVsx_GetPackageVersionsByExtensionId(
                int? Feed_Id,
                string ExtensionIds_Csv)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@ExtensionIds_Csv", DbType.String, -1, ParameterDirection.Input, ExtensionIds_Csv),
                };
            }
            /// <summary>
            /// Both arguments must be passed; a null Qualifier_Text is handed on unchanged.
            /// </summary>
            public static GenericDbParameter[] OpenVsx_GetPackageVersionsByQualifier(
                int? Feed_Id,
                string Qualifier_Text)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Qualifier_Text", DbType.String, -1, ParameterDirection.Input, Qualifier_Text),
                };
            }
        }
    }
}
