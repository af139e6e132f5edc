using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
using Privobex.Security;

namespace Privobex.ProGet.Web.Security
{
    /// <summary>
    /// ProGet's privileges: each privilege gives (or denies) a principal the tasks of one role,
    /// system-wide, for one feed or for one feed group.
    /// </summary>
    public sealed class TaskChecker : TaskCheckerBase
    {
        public TaskChecker()
        {
        }
        /// <summary>
        /// Privileges are no longer kept per user directory, so every directory has the same ones.
        /// </summary>
        public TaskChecker(int directoryId)
        {
        }

        /// <summary>
        /// The tasks the user may perform, system-wide or (with a feed) in that feed.
        /// </summary>
        public IEnumerable<ProGetSecuredTask> GetEffectivePrivileges(IUserDirectoryUser user, int? feedId)
        {
            return DB.Security_GetTasks()
                .Select(t => (ProGetSecuredTask)t.Task_Id)
                .Where(t => this.CanPerformTask(user, t, feedId))
                .ToList();
        }

        protected override IEnumerable<Privilege> LoadPrivileges()
        {
            var roleTasks = DB.Security_GetRoleTasks().ToLookup(t => t.Role_Id, t => t.Task_Id);

            return DB.Security_GetPrivileges()
                .Select(p => new Privilege(p.Principal_Name, p.PrincipalType_Code == "G", p.PrivilegeType_Code == "D", roleTasks[p.Role_Id].ToList(), p.Feed_Id, p.FeedGroup_Id))
                .ToList();
        }
        protected override int? GetFeedGroupId(int feedId) => FeedCache.GetFeed(feedId)?.FeedGroup_Id;
    }
}
