/*
 * Represents a directory group identified only by its name. Equality and hashing ignore case, so
 * the same group read with different casing compares equal and collapses in sets.
 */
using System;

namespace Privobex.ProGet.WebApplication.Security.UserDirectory
{
    internal class GroupInfo : IEquatable<GroupInfo>, IPrincipal
    {
        public GroupInfo(string groupName)
        {
            if (groupName == null)
                throw new ArgumentNullException("groupName");

            this.GroupName = groupName;
        }

        public string GroupName { get; private set; }

        string IPrincipal.Name
        {
            get { return this.GroupName; }
        }
        string IPrincipal.DisplayName
        {
            get { return this.GroupName; }
        }
        /// <summary>
        /// Comparing against an IPrincipal that is not a GroupInfo, such as a user with the same
        /// name, yields false.
        /// </summary>
        bool IEquatable<IPrincipal>.Equals(IPrincipal other)
        {
            return this.Equals(other as GroupInfo);
        }

        public bool Equals(GroupInfo other)
        {
            if (object.ReferenceEquals(other, null))
                return false;

            if (object.ReferenceEquals(other, this))
                return true;

            // Names compare ordinally ignoring case. GetHashCode uses the same comparer, so equal
            // groups hash alike.
            return string.Equals(this.GroupName, other.GroupName, StringComparison.OrdinalIgnoreCase);
        }
        public override bool Equals(object obj)
        {
            return this.Equals(obj as GroupInfo);
        }
        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(this.GroupName);
        }
        public override string ToString()
        {
            return this.GroupName;
        }

        /// <summary>
        /// Handles a null left operand itself, so two nulls are equal and null never equals a
        /// group, without calling Equals on null.
        /// </summary>
        public static bool operator ==(GroupInfo group1, GroupInfo group2)
        {
            if (object.ReferenceEquals(group1, null))
                return object.ReferenceEquals(group2, null);

            return group1.Equals(group2);
        }
        public static bool operator !=(GroupInfo group1, GroupInfo group2)
        {
            if (object.ReferenceEquals(group1, null))
                return !object.ReferenceEquals(group2, null);

            return !group1.Equals(group2);
        }
    }
}
