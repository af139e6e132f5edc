using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;
#nullable enable

namespace Privobex.ProGet.Data;

partial class DB
{
    partial class Context
    {
        /// <summary>
        /// Result sets in order: the build row, its packages, the feeds of those packages, its
        /// issues, its comments and the packages' licenses. Null when the build does not exist.
        /// </summary>
        public Outputs.Projects_GetBuildInfo? Projects_GetBuildInfo(int? ProjectBuild_Id)
        {
            // The args array is kept in a local because the values read back after execution are
            // copied into this same array at the end.
            var args = ArgFactory.Projects_GetBuildInfo(ProjectBuild_Id);
            using var result = this.Execute("Projects_GetBuildInfo", args, DatabaseCommandReturnType.MultipleResults);
            // Only the first result set is read before the existence check. When it has no row the
            // method returns null, and the remaining sets are left unread when the result is
            // disposed.
            var build = ReadAndAdvance<Tables.ProjectBuilds_Extended>(result).FirstOrDefault();
            if (build == null)
                return null;

            // The reads must follow the order in which the procedure emits its result sets. Each
            // ReadAndAdvance maps the current set and moves to the next, so swapping two would
            // bind columns to the wrong row type.
            var outputs = new Outputs.Projects_GetBuildInfo
            {
                ProjectBuilds_Extended = build,
                ProjectBuildPackages_Extended = ReadAndAdvance<Tables.ProjectBuildPackages_Extended>(result),
                ProjectBuildPackages_Feeds = ReadAndAdvance<Tables.ProjectBuildPackages_Feeds>(result),
                ProjectIssues_Extended = ReadAndAdvance<Tables.ProjectIssues_Extended>(result),
                ProjectBuildComments = ReadAndAdvance<Tables.ProjectBuildComments>(result),
                PackageLicenses_Extended = ReadAndAdvance<Tables.PackageLicenses_Extended>(result)
            };
            // This runs after the last set is read, so output values are copied only once every
            // result set has been consumed.
            result.CopyOutputValues(args);
            return outputs;
        }
        public async Task<Outputs.Projects_GetBuildInfo?> Projects_GetBuildInfoAsync(int? ProjectBuild_Id)
        {
            var args = ArgFactory.Projects_GetBuildInfo(ProjectBuild_Id);
            using var result = await this.ExecuteAsync("Projects_GetBuildInfo", args, DatabaseCommandReturnType.MultipleResults).ConfigureAwait(false);
            // Mirrors the synchronous version step for step. ConfigureAwait(false) keeps the
            // continuations off the caller's context.
            var build = (await ReadAndAdvanceAsync<Tables.ProjectBuilds_Extended>(result).ConfigureAwait(false)).FirstOrDefault();
            if (build == null)
                return null;

            var outputs = new Outputs.Projects_GetBuildInfo
            {
                ProjectBuilds_Extended = build,
                ProjectBuildPackages_Extended = await ReadAndAdvanceAsync<Tables.ProjectBuildPackages_Extended>(result).ConfigureAwait(false),
                ProjectBuildPackages_Feeds = await ReadAndAdvanceAsync<Tables.ProjectBuildPackages_Feeds>(result).ConfigureAwait(false),
                ProjectIssues_Extended = await ReadAndAdvanceAsync<Tables.ProjectIssues_Extended>(result).ConfigureAwait(false),
                ProjectBuildComments = await ReadAndAdvanceAsync<Tables.ProjectBuildComments>(result).ConfigureAwait(false),
                PackageLicenses_Extended = await ReadAndAdvanceAsync<Tables.PackageLicenses_Extended>(result).ConfigureAwait(false)
            };
            result.CopyOutputValues(args);
            return outputs;
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] Projects_GetBuildInfo(int? ProjectBuild_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ProjectBuild_Id", DbType.Int32, -1, ParameterDirection.Input, ProjectBuild_Id),
                };
            }
        }
    }
}
