using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Privobex.ProGet.Data.Tables;
using Newtonsoft.Json;

namespace Privobex.ProGet.Security
{
    /// <summary>
    /// JSON form of all privilege tasks, each with its privileges, used for export and for import
    /// validation.
    /// </summary>
    public sealed class AllPrivilegesJsonModel : IEquatable<AllPrivilegesJsonModel>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AllPrivilegesJsonModel"/> class.
        /// </summary>
        public AllPrivilegesJsonModel()
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="AllPrivilegesJsonModel"/> class.
        /// </summary>
        public AllPrivilegesJsonModel(IList<Data.Tables.RoleTasks_Extended> roleTasks, IList<Data.Tables.Privileges_Extended> privileges)
        {
            // Role tasks are grouped by role, and each group is joined to that role's privileges
            // by role ID; a role that has no role tasks never appears, even if it has privileges.
            this.Tasks = roleTasks
                .GroupBy(r => new { r.Role_Id, r.Role_Name, r.Role_Description })
                .GroupJoin(privileges, roleGroups => roleGroups.Key.Role_Id, p => p.Role_Id, (roleGroups, privs) => new TaskJsonModel(roleGroups.Key.Role_Name, roleGroups.Key.Role_Description, privs.ToArray(), roleGroups.ToArray()))
                .ToArray();
        }
        /// <summary>
        /// Gets or sets the tasks.
        /// </summary>
        [JsonProperty("tasks", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public TaskJsonModel[] Tasks { get; set; }
        /// <summary>
        /// Checks if two models are equivalent.
        /// </summary>
        /// <param name="model1">The first model.</param>
        /// <param name="model2">The other model.</param>
        /// <returns>True if the two models are equivalent.</returns>
        public static bool Equals(AllPrivilegesJsonModel model1, AllPrivilegesJsonModel model2)
        {
            if (ReferenceEquals(model1, model2))
                return true;
            if (model1 == null || model2 == null)
                return false;

            // Task order does not matter for equality.
            return AreEquivalent(model1.Tasks, model2.Tasks);
        }
        /// <summary>
        /// Determines whether the specified <see cref="AllPrivilegesJsonModel"/> is equal to the current <see cref="AllPrivilegesJsonModel"/>.
        /// </summary>
        /// <param name="other">The other config.</param>
        /// <returns>True if both are equal.</returns>
        public bool Equals(AllPrivilegesJsonModel other) => Equals(this, other);
        /// <inheritdoc />
        public override bool Equals(object obj) => this.Equals(obj as AllPrivilegesJsonModel);
        /// <inheritdoc />
        public override int GetHashCode() => this.Tasks?.Length ?? 0;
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
            // A missing tasks list is imported as empty rather than rejected.
            this.Tasks ??= [];

            // Names are checked before per-task validation so a null entry raises a clear error
            // instead of a null reference.
            ValidateUniqueNames(this.Tasks);

            foreach (var t in this.Tasks)
                t.ValidateForImport();
        }

        private static void ValidateUniqueNames(TaskJsonModel[] items)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in items)
            {
                if (item == null) throw new InvalidOperationException("Null value in list of tasks.");
                if (string.IsNullOrEmpty(item.Name)) throw new InvalidOperationException("Missing name of task.");
                // Case-insensitive, so "Admin" and "admin" count as duplicates.
                if (!names.Add(item.Name)) throw new InvalidOperationException("Duplicate task: " + item.Name);
            }
        }
    }
}
