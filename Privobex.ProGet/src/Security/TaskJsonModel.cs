using System;
using System.Linq;
using Newtonsoft.Json;

namespace Privobex.ProGet.Security
{
    /// <summary>
    /// JSON form of one task (a role): its permissions and the privileges that grant or deny it.
    /// </summary>
    public sealed class TaskJsonModel : IEquatable<TaskJsonModel>
    {
        public TaskJsonModel()
        {
        }
        /// <summary>
        /// A principal type other than "U" or "G" leaves both User and Group null, which
        /// ValidateForImport rejects. Any privilege type other than "D" becomes a grant.
        /// </summary>
        public TaskJsonModel(string name, string description, Data.Tables.Privileges_Extended[] privileges, Data.Tables.RoleTasks_Extended[] roleTasks)
        {
            this.Name = name;
            this.Description = description;
            this.Permissions = roleTasks.Select(t => t.Task_Name).ToArray();
            this.Privileges = privileges.Select(p => new PrivilegeJsonModel
            {
                User = p.PrincipalType_Code == "U" ? p.Principal_Name : null,
                Group = p.PrincipalType_Code == "G" ? p.Principal_Name : null,
                Feed = p.Feed_Name,
                FeedGroup = p.FeedGroup_Name,
                Deny = p.PrivilegeType_Code == "D"
            }).ToArray();
        }

        [JsonProperty("name")]
        public string Name { get; set; }
        /// <summary>
        /// A null description is left out of the JSON rather than written as null.
        /// </summary>
        [JsonProperty("description", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Description { get; set; }
        [JsonProperty("permissions")]
        public string[] Permissions { get; set; }
        [JsonProperty("privileges")]
        public PrivilegeJsonModel[] Privileges { get; set; }

        /// <summary>
        /// Names compare without regard to case; permission and privilege order does not matter.
        /// </summary>
        public bool Equals(TaskJsonModel other)
        {
            // Description compares ordinally and with case, so a null description and an empty one
            // count as different.
            return other != null
                && string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase)
                && this.Description == other.Description
                && AllPrivilegesJsonModel.AreEquivalent(this.Permissions, other.Permissions)
                && AllPrivilegesJsonModel.AreEquivalent(this.Privileges, other.Privileges);
        }
        public override bool Equals(object obj) => this.Equals(obj as TaskJsonModel);
        /// <summary>
        /// Only the name feeds the hash, with the same case rule as Equals, so equal tasks always
        /// hash alike. A null name hashes like an empty one.
        /// </summary>
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name ?? string.Empty);

        /// <summary>
        /// Missing lists are imported as empty; each privilege names exactly one user or group.
        /// </summary>
        public void ValidateForImport()
        {
            this.Permissions ??= [];
            this.Privileges ??= [];

            if (this.Permissions.Any(string.IsNullOrEmpty))
                throw new InvalidOperationException("Missing permission name in task " + this.Name + ".");

            foreach (var p in this.Privileges)
            {
                if (p == null)
                    throw new InvalidOperationException("Null value in list of privileges of task " + this.Name + ".");
                // This is true when both are empty or both are set, so a privilege with neither a
                // user nor a group, or with both, is rejected.
                if (string.IsNullOrEmpty(p.User) == string.IsNullOrEmpty(p.Group))
                    throw new InvalidOperationException("A privilege of task " + this.Name + " must name either a user or a group.");
            }
        }

        /// <summary>
        /// One privilege: a user or group granted (or denied) the task, optionally only in a feed
        /// or feed group.
        /// </summary>
        public sealed record PrivilegeJsonModel
        {
            [JsonProperty("user", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string User { get; set; }
            [JsonProperty("group", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string Group { get; set; }
            [JsonProperty("feed", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string Feed { get; set; }
            [JsonProperty("feedGroup", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string FeedGroup { get; set; }
            /// <summary>
            /// With Ignore, false is omitted, so only denials write a deny property.
            /// </summary>
            [JsonProperty("deny", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public bool Deny { get; set; }
        }
    }
}
