using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data.Tables;
using Newtonsoft.Json;

namespace Privobex.ProGet.Security
{
    /// <summary>
    /// JSON form of all users and their group memberships plus the group list, used for export and
    /// for import validation.
    /// </summary>
    public sealed class AllUsersJsonModel : IEquatable<AllUsersJsonModel>
    {
        /// <summary>
        /// Built-in user and group names; importing a user or group under these names is rejected.
        /// </summary>
        internal static IEnumerable<string> ReservedUserNames { get; } = [UserDirectory.AnonymousUser.Name, UserDirectory.ApiKeyUser.Name];
        internal static IEnumerable<string> ReservedGroupNames = [UserDirectory.EveryoneGroup.Name, UserDirectory.AuthenticatedGroup.Name];

        /// <summary>
        /// Initializes a new instance of the <see cref="AllUsersJsonModel"/> class.
        /// </summary>
        public AllUsersJsonModel()
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="AllUsersJsonModel"/> class.
        /// </summary>
        public AllUsersJsonModel(
            IList<Data.Tables.Users> users,
            IList<Data.Tables.UserGroups> userGroups,
            IList<Data.Tables.Groups> groups,
            bool hidePasswordBytes = false
        )
        {
            // Each user is joined to its memberships by user name; hidePasswordBytes is passed
            // down to each user model.
            this.Users = users.GroupJoin(userGroups, u => u.User_Name, g => g.User_Name, (u, ugroups) => new UserJsonModel(u, ugroups, hidePasswordBytes)).ToArray();
            // Groups come from the groups table only, so group names seen only in memberships are
            // not added.
            this.Groups = groups.Select(g => g.Group_Name).ToArray() ?? [];
        }
        /// <summary>
        /// Gets or sets the users.
        /// </summary>
        [JsonProperty("users")]
        public UserJsonModel[] Users { get; set; }
        /// <summary>
        /// Gets or sets the groups.
        /// </summary>
        [JsonProperty("groups")]
        public string[] Groups { get; set; }
        /// <summary>
        /// Checks if two models are equivalent.
        /// </summary>
        /// <param name="model1">The first model.</param>
        /// <param name="model2">The other model.</param>
        /// <returns>True if the two models are equivalent.</returns>
        public static bool Equals(AllUsersJsonModel model1, AllUsersJsonModel model2)
        {
            if (ReferenceEquals(model1, model2))
                return true;
            if (model1 == null || model2 == null)
                return false;

            return AreEquivalent(model1.Users, model2.Users) && AreEquivalent(model1.Groups, model2.Groups);
        }
        /// <summary>
        /// Determines whether the specified <see cref="AllUsersJsonModel"/> is equal to the current <see cref="AllUsersJsonModel"/>.
        /// </summary>
        /// <param name="other">The other config.</param>
        /// <returns>True if both are equal.</returns>
        public bool Equals(AllUsersJsonModel other) => Equals(this, other);
        /// <inheritdoc />
        public override bool Equals(object obj) => this.Equals(obj as AllUsersJsonModel);
        /// <inheritdoc />
        public override int GetHashCode() => ((this.Users?.Length ?? 0) << 10) | (this.Groups?.Length ?? 0);
        /// <summary>
        /// Writes the object in JSON format.
        /// </summary>
        /// <param name="writer">JSON-serialization <see cref="JsonTextWriter"/>.</param>
        public void Write(JsonTextWriter writer)
        {
            var serializer = new JsonSerializer();
            serializer.Serialize(writer, this);
        }
        /// <summary>
        /// Writes the object in JSON format.
        /// </summary>
        /// <param name="writer">The target <see cref="TextWriter"/>.</param>
        public void Write(TextWriter writer, bool indent)
        {
            // The JsonTextWriter is not closed here, so the caller's TextWriter stays open.
            var jsonWriter = new JsonTextWriter(writer)
            {
                Formatting = indent ? Formatting.Indented : Formatting.None
            };

            this.Write(jsonWriter);
        }
        /// <summary>
        /// Returns a string containing the JSON-serialized configuration.
        /// </summary>
        /// <returns>String containing the JSON-serialized configuration.</returns>
        public override string ToString()
        {
            using var w = new StringWriter();
            this.Write(w, true);
            w.Flush();
            return w.ToString();
        }

        /// <summary>
        /// Treats null and empty as equal and ignores order; with duplicates, [a, a] and [a, b]
        /// compare equal because only array1's items are looked up in array2.
        /// </summary>
        internal static bool AreEquivalent<T>(T[] array1, T[] array2)
            where T : IEquatable<T>
        {
            var length = array1?.Length ?? 0;
            if (length != (array2?.Length ?? 0))
                return false;

            if (length > 0)
            {
                foreach (var item in array1)
                {
                    if (Array.IndexOf(array2, item) < 0)
                        return false;
                }
            }

            return true;
        }

        public void ValidateForImport()
        {
            // Missing lists are imported as empty rather than rejected.
            this.Users ??= [];
            this.Groups ??= [];

            // Uniqueness checks run first so later lookups never meet null or duplicate names.
            ValidateUniqueNames(this.Users);
            ValidateUniqueGroupNames(this.Groups);

            // A user may belong to a reserved group without listing it in Groups; matching is
            // case-insensitive.
            var allValidGroupNames = new HashSet<string>(ReservedGroupNames.Concat(this.Groups), StringComparer.OrdinalIgnoreCase);
            var reservedUserNames = new HashSet<string>(ReservedUserNames, StringComparer.OrdinalIgnoreCase);

            foreach (var user in this.Users)
            {
                // Each user validates itself before the name checks that use UserName.
                user.ValidateForImport();

                if (reservedUserNames.Contains(user.UserName))
                    throw new InvalidOperationException("Cannot import user \"" + user.UserName + "\" because it has the same name as a reserved user name");

                // Reports only the first unknown group of a user.
                string invalidGroupName = GetFirstInvalidName(user.Groups, allValidGroupNames);
                if (invalidGroupName != null)
                    throw new InvalidOperationException($"Unknown group \"{invalidGroupName}\" specified in user {user.UserName}.");
            }

            // A group listed in Groups must not share a name with a reserved group.
            string invalidGroup = this.Groups.FirstOrDefault(g => ReservedGroupNames.Contains(g, StringComparer.OrdinalIgnoreCase));
            if (invalidGroup != null)
                throw new InvalidOperationException("Cannot import group \"" + invalidGroup + "\" because it has the same name as a reserved group name");
        }

        private static void ValidateUniqueNames(UserJsonModel[] items)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in items)
            {
                if (item == null) throw new InvalidOperationException("Null value in list of users.");
                if (string.IsNullOrEmpty(item.UserName)) throw new InvalidOperationException("Missing name of user.");
                if (!names.Add(item.UserName)) throw new InvalidOperationException("Duplicate user: " + item.UserName);
            }
        }

        private static void ValidateUniqueGroupNames(string[] items)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in items)
            {
                if (item == null) throw new InvalidOperationException("Null value in list of groups.");
                if (string.IsNullOrEmpty(item)) throw new InvalidOperationException("Missing name of group.");
                if (!names.Add(item)) throw new InvalidOperationException("Duplicate group: " + item);
            }
        }

        /// <summary>
        /// Returns null when every name is valid.
        /// </summary>
        private static string GetFirstInvalidName(IEnumerable<string> names, HashSet<string> validNames)
        {
            foreach (var name in names)
            {
                if (!validNames.Contains(name))
                    return name;
            }

            return null;
        }
    }
}
