using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// FeedId and PackageNameId here become Feed_Id and PackageName_Id in ArgFactory. Values are
    /// forwarded by position, so the order of the arguments, not their names, decides which @
    /// parameter gets each one.
    /// </summary>
    public static void RubyGems_CreateOrUpdatePackage(int? FeedId, int? PackageNameId, string Project_Url = null, string Homepage_Url = null, string Wiki_Url = null, string Documentation_Url = null, string MailingList_Url = null, string SourceCode_Url = null, string BugTracker_Url = null)
        => Context.Default.RubyGems_CreateOrUpdatePackage(FeedId, PackageNameId, Project_Url, Homepage_Url, Wiki_Url, Documentation_Url, MailingList_Url, SourceCode_Url, BugTracker_Url);

    public static Task RubyGems_CreateOrUpdatePackageAsync(int? FeedId, int? PackageNameId, string Project_Url = null, string Homepage_Url = null, string Wiki_Url = null, string Documentation_Url = null, string MailingList_Url = null, string SourceCode_Url = null, string BugTracker_Url = null)
        => Context.Default.RubyGems_CreateOrUpdatePackageAsync(FeedId, PackageNameId, Project_Url, Homepage_Url, Wiki_Url, Documentation_Url, MailingList_Url, SourceCode_Url, BugTracker_Url);

    /// <summary>
    /// Looks the gem up by the string Package_Name, not by the PackageName_Id that
    /// RubyGems_CreateOrUpdatePackage takes. The single row comes back through ExecuteRow.
    /// </summary>
    public static Tables.RubyGemFeedPackages RubyGems_GetGem(int? Feed_Id, string Package_Name)
        => Context.Default.RubyGems_GetGem(Feed_Id, Package_Name);

    public static Task<Tables.RubyGemFeedPackages> RubyGems_GetGemAsync(int? Feed_Id, string Package_Name)
        => Context.Default.RubyGems_GetGemAsync(Feed_Id, Package_Name);

    partial class Context
    {
        /// <summary>
        /// All seven URL strings default to null. A call that names only some of them still sends
        /// every slot, with null in the rest. To add or reorder a URL, change every overload and
        /// the ArgFactory array in step.
        /// </summary>
        public void RubyGems_CreateOrUpdatePackage(int? FeedId, int? PackageNameId, string Project_Url = null, string Homepage_Url = null, string Wiki_Url = null, string Documentation_Url = null, string MailingList_Url = null, string SourceCode_Url = null, string BugTracker_Url = null)
        {
            this.ExecuteNonQuery("RubyGems_CreateOrUpdatePackage", ArgFactory.RubyGems_CreateOrUpdatePackage(FeedId, PackageNameId, Project_Url, Homepage_Url, Wiki_Url, Documentation_Url, MailingList_Url, SourceCode_Url, BugTracker_Url));
        }
        public Task RubyGems_CreateOrUpdatePackageAsync(int? FeedId, int? PackageNameId, string Project_Url = null, string Homepage_Url = null, string Wiki_Url = null, string Documentation_Url = null, string MailingList_Url = null, string SourceCode_Url = null, string BugTracker_Url = null)
        {
            return this.ExecuteNonQueryAsync("RubyGems_CreateOrUpdatePackage", ArgFactory.RubyGems_CreateOrUpdatePackage(FeedId, PackageNameId, Project_Url, Homepage_Url, Wiki_Url, Documentation_Url, MailingList_Url, SourceCode_Url, BugTracker_Url));
        }
        public Tables.RubyGemFeedPackages RubyGems_GetGem(int? Feed_Id, string Package_Name)
        {
            return this.ExecuteRow<Tables.RubyGemFeedPackages>("RubyGems_GetGem", ArgFactory.RubyGems_GetGem(Feed_Id, Package_Name));
        }
        public Task<Tables.RubyGemFeedPackages> RubyGems_GetGemAsync(int? Feed_Id, string Package_Name)
        {
            return this.ExecuteRowAsync<Tables.RubyGemFeedPackages>("RubyGems_GetGem", ArgFactory.RubyGems_GetGem(Feed_Id, Package_Name));
        }
        /// <summary>
        /// This call has no static DB shortcut and must be made on a Context. Gem_Name, Value2 and
        /// GemPlatform are three adjacent strings, so a transposed pair compiles without complaint.
        /// </summary>
        public void RubyGems_IncrementDownloadCount(int? Feed_Id, string Gem_Name, string Value2, string GemPlatform)
        {
            this.ExecuteNonQuery("RubyGems_IncrementDownloadCount", ArgFactory.RubyGems_IncrementDownloadCount(Feed_Id, Gem_Name, Value2, GemPlatform));
        }
        public Task RubyGems_IncrementDownloadCountAsync(int? Feed_Id, string Gem_Name, string Value2, string GemPlatform)
        {
            return this.ExecuteNonQueryAsync("RubyGems_IncrementDownloadCount", ArgFactory.RubyGems_IncrementDownloadCount(Feed_Id, Gem_Name, Value2, GemPlatform));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] RubyGems_CreateOrUpdatePackage(
                int? Feed_Id,
                int? PackageName_Id,
                string Project_Url = null,
                string Homepage_Url = null,
                string Wiki_Url = null,
                string Documentation_Url = null,
                string MailingList_Url = null,
                string SourceCode_Url = null,
                string BugTracker_Url = null)
            {
                // Each "@" string must match the stored procedure's parameter name. The C#
                // parameter names never reach the database, so renaming them here changes nothing
                // on the wire.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PackageName_Id", DbType.Int32, -1, ParameterDirection.Input, PackageName_Id),
                    new GenericDbParameter("@Project_Url", DbType.String, -1, ParameterDirection.Input, Project_Url),
                    new GenericDbParameter("@Homepage_Url", DbType.String, -1, ParameterDirection.Input, Homepage_Url),
                    new GenericDbParameter("@Wiki_Url", DbType.String, -1, ParameterDirection.Input, Wiki_Url),
                    new GenericDbParameter("@Documentation_Url", DbType.String, -1, ParameterDirection.Input, Documentation_Url),
                    new GenericDbParameter("@MailingList_Url", DbType.String, -1, ParameterDirection.Input, MailingList_Url),
                    new GenericDbParameter("@SourceCode_Url", DbType.String, -1, ParameterDirection.Input, SourceCode_Url),
                    new GenericDbParameter("@BugTracker_Url", DbType.String, -1, ParameterDirection.Input, BugTracker_Url),
                };
            }
            public static GenericDbParameter[] RubyGems_GetGem(
                int? Feed_Id,
                string Package_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Package_Name", DbType.String, -1, ParameterDirection.Input, Package_Name),
                };
            }
            public static GenericDbParameter[] RubyGems_IncrementDownloadCount(
                int? Feed_Id,
                string Gem_Name,
                string Value2,
                string GemPlatform)
            {
                // The array order follows the method signature. Each value lands in its slot
                // purely by the caller's argument position.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Gem_Name", DbType.String, -1, ParameterDirection.Input, Gem_Name),
                    new GenericDbParameter("@Value2", DbType.String, -1, ParameterDirection.Input, Value2),
                    new GenericDbParameter("@GemPlatform", DbType.String, -1, ParameterDirection.Input, GemPlatform),
                };
            }
        }
    }
}
