using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// The lowercase isPrerelease and isDeprecated bind by position to IsPrerelease and
    /// IsDeprecated in ArgFactory. The argument order, not the names, must line up across DB,
    /// Context and ArgFactory.
    /// </summary>
    public static IList<Tables.NpmFeedPackageTags_Extended> Npm_GetPackageTags(int? Feed_Id, int? Name_Id, YNIndicator? isPrerelease, YNIndicator? Value3 = null, string isDeprecated = null)
        => Context.Default.Npm_GetPackageTags(Feed_Id, Name_Id, isPrerelease, Value3, isDeprecated).ToList();

    public static Task<IList<Tables.NpmFeedPackageTags_Extended>> Npm_GetPackageTagsAsync(int? Feed_Id, int? Name_Id, YNIndicator? isPrerelease, YNIndicator? Value3 = null, string isDeprecated = null)
        => Context.Default.Npm_GetPackageTagsAsync(Feed_Id, Name_Id, isPrerelease, Value3, isDeprecated);

    /// <summary>
    /// Npm_Date defaults to null. That null is sent as the parameter value, and its meaning is left
    /// to the stored procedure.
    /// </summary>
    public static void Npm_SetTagVersion(int? Feed_Id, int? Name_Id, string Tag_Name, string Tag_Version, DateTime? Npm_Date = null)
        => Context.Default.Npm_SetTagVersion(Feed_Id, Name_Id, Tag_Name, Tag_Version, Npm_Date);

    public static Task Npm_SetTagVersionAsync(int? Feed_Id, int? Name_Id, string Tag_Name, string Tag_Version, DateTime? Npm_Date = null)
        => Context.Default.Npm_SetTagVersionAsync(Feed_Id, Name_Id, Tag_Name, Tag_Version, Npm_Date);

    partial class Context
    {
        public IEnumerable<Tables.NpmFeedPackageTags_Extended> Npm_GetPackageTags(int? Feed_Id, int? Name_Id, YNIndicator? isPrerelease, YNIndicator? Value3 = null, string isDeprecated = null)
        {
            return this.EnumerateTable<Tables.NpmFeedPackageTags_Extended>("Npm_GetPackageTags", ArgFactory.Npm_GetPackageTags(Feed_Id, Name_Id, isPrerelease, Value3, isDeprecated));
        }
        public Task<IList<Tables.NpmFeedPackageTags_Extended>> Npm_GetPackageTagsAsync(int? Feed_Id, int? Name_Id, YNIndicator? isPrerelease, YNIndicator? Value3 = null, string isDeprecated = null)
        {
            return this.ExecuteTableAsync<Tables.NpmFeedPackageTags_Extended>("Npm_GetPackageTags", ArgFactory.Npm_GetPackageTags(Feed_Id, Name_Id, isPrerelease, Value3, isDeprecated));
        }
        public void Npm_SetTagVersion(int? Feed_Id, int? Name_Id, string Tag_Name, string Tag_Version, DateTime? Npm_Date = null)
        {
            this.ExecuteNonQuery("Npm_SetTagVersion", ArgFactory.Npm_SetTagVersion(Feed_Id, Name_Id, Tag_Name, Tag_Version, Npm_Date));
        }
        public Task Npm_SetTagVersionAsync(int? Feed_Id, int? Name_Id, string Tag_Name, string Tag_Version, DateTime? Npm_Date = null)
        {
            return this.ExecuteNonQueryAsync("Npm_SetTagVersion", ArgFactory.Npm_SetTagVersion(Feed_Id, Name_Id, Tag_Name, Tag_Version, Npm_Date));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// IsPrerelease and Value3 are YNIndicator values sent as AnsiStringFixedLength.
            /// IsDeprecated is a plain string sent as DbType.String, so its values are not limited
            /// to the indicator type.
            /// </summary>
            public static GenericDbParameter[] Npm_GetPackageTags(
                int? Feed_Id,
                int? Name_Id,
                YNIndicator? IsPrerelease,
                YNIndicator? Value3 = null,
                string IsDeprecated = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Name_Id", DbType.Int32, -1, ParameterDirection.Input, Name_Id),
                    new GenericDbParameter("@IsPrerelease", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, IsPrerelease),
                    new GenericDbParameter("@Value3", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Value3),
                    new GenericDbParameter("@IsDeprecated", DbType.String, -1, ParameterDirection.Input, IsDeprecated),
                };
            }
            /// <summary>
            /// Tag_Name and Tag_Version are both strings sent as DbType.String. Swapping the two
            /// arguments would still compile, so check their order at each call.
            /// </summary>
            public static GenericDbParameter[] Npm_SetTagVersion(
                int? Feed_Id,
                int? Name_Id,
                string Tag_Name,
                string Tag_Version,
                DateTime? Npm_Date = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Name_Id", DbType.Int32, -1, ParameterDirection.Input, Name_Id),
                    new GenericDbParameter("@Tag_Name", DbType.String, -1, ParameterDirection.Input, Tag_Name),
                    new GenericDbParameter("@Tag_Version", DbType.String, -1, ParameterDirection.Input, Tag_Version),
                    new GenericDbParameter("@Npm_Date", DbType.DateTime, -1, ParameterDirection.Input, Npm_Date),
                };
            }
        }
    }
}
