using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// These static shortcuts all forward to Context.Default; code that needs another Context calls
    /// the instance methods directly.
    /// </summary>
    public static void HelmChartDockerImages_CreateImage(string Repository_Name, string Tag_Name, int? DockerFeed_Id, int? DockerRepository_Id, int? Feed_Id, int? PUrl_Id)
        => Context.Default.HelmChartDockerImages_CreateImage(Repository_Name, Tag_Name, DockerFeed_Id, DockerRepository_Id, Feed_Id, PUrl_Id);

    public static Task HelmChartDockerImages_CreateImageAsync(string Repository_Name, string Tag_Name, int? DockerFeed_Id, int? DockerRepository_Id, int? Feed_Id, int? PUrl_Id)
        => Context.Default.HelmChartDockerImages_CreateImageAsync(Repository_Name, Tag_Name, DockerFeed_Id, DockerRepository_Id, Feed_Id, PUrl_Id);

    public static void HelmChartDockerImages_DeleteImage(int? HelmChartDockerImages_Id)
        => Context.Default.HelmChartDockerImages_DeleteImage(HelmChartDockerImages_Id);

    public static Task HelmChartDockerImages_DeleteImageAsync(int? HelmChartDockerImages_Id)
        => Context.Default.HelmChartDockerImages_DeleteImageAsync(HelmChartDockerImages_Id);

    /// <summary>
    /// Copies the rows into a list here, so this returns a filled IList just as the async form
    /// does.
    /// </summary>
    public static IList<Tables.HelmChartDockerImages> HelmChartDockerImages_GetImages(int? Feed_Id, int? PUrl_Id)
        => Context.Default.HelmChartDockerImages_GetImages(Feed_Id, PUrl_Id).ToList();

    public static Task<IList<Tables.HelmChartDockerImages>> HelmChartDockerImages_GetImagesAsync(int? Feed_Id, int? PUrl_Id)
        => Context.Default.HelmChartDockerImages_GetImagesAsync(Feed_Id, PUrl_Id);

    /// <summary>
    /// Looks images up by repository and tag within one feed, where GetImages looks them up by feed
    /// and PUrl id.
    /// </summary>
    public static IList<Tables.HelmChartDockerImages> HelmChartDockerImages_GetImagesByTag(int? Feed_Id, string Repository_Name, string Tag_Name)
        => Context.Default.HelmChartDockerImages_GetImagesByTag(Feed_Id, Repository_Name, Tag_Name).ToList();

    public static Task<IList<Tables.HelmChartDockerImages>> HelmChartDockerImages_GetImagesByTagAsync(int? Feed_Id, string Repository_Name, string Tag_Name)
        => Context.Default.HelmChartDockerImages_GetImagesByTagAsync(Feed_Id, Repository_Name, Tag_Name);

    partial class Context
    {
        /// <summary>
        /// Create and delete run as non-queries, so nothing about the affected row, such as a new
        /// id, comes back to the caller.
        /// </summary>
        public void HelmChartDockerImages_CreateImage(string Repository_Name, string Tag_Name, int? DockerFeed_Id, int? DockerRepository_Id, int? Feed_Id, int? PUrl_Id)
        {
            this.ExecuteNonQuery("HelmChartDockerImages_CreateImage", ArgFactory.HelmChartDockerImages_CreateImage(Repository_Name, Tag_Name, DockerFeed_Id, DockerRepository_Id, Feed_Id, PUrl_Id));
        }
        public Task HelmChartDockerImages_CreateImageAsync(string Repository_Name, string Tag_Name, int? DockerFeed_Id, int? DockerRepository_Id, int? Feed_Id, int? PUrl_Id)
        {
            return this.ExecuteNonQueryAsync("HelmChartDockerImages_CreateImage", ArgFactory.HelmChartDockerImages_CreateImage(Repository_Name, Tag_Name, DockerFeed_Id, DockerRepository_Id, Feed_Id, PUrl_Id));
        }
        public void HelmChartDockerImages_DeleteImage(int? HelmChartDockerImages_Id)
        {
            this.ExecuteNonQuery("HelmChartDockerImages_DeleteImage", ArgFactory.HelmChartDockerImages_DeleteImage(HelmChartDockerImages_Id));
        }
        public Task HelmChartDockerImages_DeleteImageAsync(int? HelmChartDockerImages_Id)
        {
            return this.ExecuteNonQueryAsync("HelmChartDockerImages_DeleteImage", ArgFactory.HelmChartDockerImages_DeleteImage(HelmChartDockerImages_Id));
        }
        /// <summary>
        /// Returns the sequence from EnumerateTable as it is; the static wrapper turns it into a
        /// list.
        /// </summary>
        public IEnumerable<Tables.HelmChartDockerImages> HelmChartDockerImages_GetImages(int? Feed_Id, int? PUrl_Id)
        {
            return this.EnumerateTable<Tables.HelmChartDockerImages>("HelmChartDockerImages_GetImages", ArgFactory.HelmChartDockerImages_GetImages(Feed_Id, PUrl_Id));
        }
        /// <summary>
        /// Uses the same command name and argument builder as the synchronous form, so both always
        /// send identical parameters; change them together.
        /// </summary>
        public Task<IList<Tables.HelmChartDockerImages>> HelmChartDockerImages_GetImagesAsync(int? Feed_Id, int? PUrl_Id)
        {
            return this.ExecuteTableAsync<Tables.HelmChartDockerImages>("HelmChartDockerImages_GetImages", ArgFactory.HelmChartDockerImages_GetImages(Feed_Id, PUrl_Id));
        }
        public IEnumerable<Tables.HelmChartDockerImages> HelmChartDockerImages_GetImagesByTag(int? Feed_Id, string Repository_Name, string Tag_Name)
        {
            return this.EnumerateTable<Tables.HelmChartDockerImages>("HelmChartDockerImages_GetImagesByTag", ArgFactory.HelmChartDockerImages_GetImagesByTag(Feed_Id, Repository_Name, Tag_Name));
        }
        public Task<IList<Tables.HelmChartDockerImages>> HelmChartDockerImages_GetImagesByTagAsync(int? Feed_Id, string Repository_Name, string Tag_Name)
        {
            return this.ExecuteTableAsync<Tables.HelmChartDockerImages>("HelmChartDockerImages_GetImagesByTag", ArgFactory.HelmChartDockerImages_GetImagesByTag(Feed_Id, Repository_Name, Tag_Name));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// Builds a new array on every call, so no parameter object is shared between commands.
            /// Every entry is an input parameter, and nothing is read back after the call.
            /// </summary>
            public static GenericDbParameter[] HelmChartDockerImages_CreateImage(
                string Repository_Name,
                string Tag_Name,
                int? DockerFeed_Id,
                int? DockerRepository_Id,
                int? Feed_Id,
                int? PUrl_Id)
            {
                // All four ids are nullable and passed through unchanged, with no check here that
                // any of them is set.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Repository_Name", DbType.String, -1, ParameterDirection.Input, Repository_Name),
                    new GenericDbParameter("@Tag_Name", DbType.String, -1, ParameterDirection.Input, Tag_Name),
                    new GenericDbParameter("@DockerFeed_Id", DbType.Int32, -1, ParameterDirection.Input, DockerFeed_Id),
                    new GenericDbParameter("@DockerRepository_Id", DbType.Int32, -1, ParameterDirection.Input, DockerRepository_Id),
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PUrl_Id", DbType.Int32, -1, ParameterDirection.Input, PUrl_Id),
                };
            }
            /// <summary>
            /// The id is nullable here too and is sent as it is, without a check before the call.
            /// </summary>
            public static GenericDbParameter[] HelmChartDockerImages_DeleteImage(
                int? HelmChartDockerImages_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@HelmChartDockerImages_Id", DbType.Int32, -1, ParameterDirection.Input, HelmChartDockerImages_Id),
                };
            }
            public static GenericDbParameter[] HelmChartDockerImages_GetImages(
                int? Feed_Id,
                int? PUrl_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@PUrl_Id", DbType.Int32, -1, ParameterDirection.Input, PUrl_Id),
                };
            }
            /// <summary>
            /// The feed, the repository name and the tag together select the rows, and the strings
            /// get the same size argument as the ids.
            /// </summary>
            public static GenericDbParameter[] HelmChartDockerImages_GetImagesByTag(
                int? Feed_Id,
                string Repository_Name,
                string Tag_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Repository_Name", DbType.String, -1, ParameterDirection.Input, Repository_Name),
                    new GenericDbParameter("@Tag_Name", DbType.String, -1, ParameterDirection.Input, Tag_Name),
                };
            }
        }
    }
}
