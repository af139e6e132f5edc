/*
 * Represents a directory user with a user name, optional display name and e-mail address, and
 * compares users by user name ignoring case. Group membership is empty here; derived types such as
 * the multiple-domain LDAP user override Groups to supply real memberships.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ProGet.WebApplication.Security.UserDirectory
{
    internal class UserInfo : IEquatable<UserInfo>, IPrincipal
    {
        public UserInfo(string userName, string displayName, string emailAddress)
        {
            if (userName == null)
                throw new ArgumentNullException("userName");

            // Interning makes repeated user names share one string instance. Only a null name is
            // rejected; display name and e-mail may be null.
            this.UserName = string.Intern(userName);
            this.DisplayName = displayName;
            this.EmailAddress = emailAddress;
        }

        public string UserName { get; private set; }
        public string DisplayName { get; private set; }
        public string EmailAddress { get; private set; }
        public virtual IEnumerable<string> Groups
        {
            get { return Enumerable.Empty<string>(); }
        }
        
        string IPrincipal.Name
        {
            get { return this.UserName; }
        }
        /// <summary>
        /// Falls back to the user name when no display name is set, so sorting and display always
        /// have text.
        /// </summary>
        string IPrincipal.DisplayName
        {
            get { return string.IsNullOrEmpty(this.DisplayName) ? this.UserName : this.DisplayName; }
        }
        /// <summary>
        /// A GroupInfo never equals a user, even when it has the same name.
        /// </summary>
        bool IEquatable<IPrincipal>.Equals(IPrincipal other)
        {
            return this.Equals(other as UserInfo);
        }

        public override string ToString()
        {
            return this.UserName;
        }

        public bool Equals(UserInfo other)
        {
            if (object.ReferenceEquals(other, null))
                return false;

            if (object.ReferenceEquals(other, this))
                return true;

            // Case is ignored, so "Alice" and "alice" are the same user. GetHashCode uses the same
            // comparer to stay consistent.
            return string.Equals(this.UserName, other.UserName, StringComparison.OrdinalIgnoreCase);
        }
        public override bool Equals(object obj)
        {
            return this.Equals(obj as UserInfo);
        }
        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(this.UserName);
        }

        /// <summary>
        /// Null operands are handled before calling Equals, so two nulls are equal and null never
        /// equals a user.
        /// </summary>
        public static bool operator ==(UserInfo user1, UserInfo user2)
        {
            if (object.ReferenceEquals(user1, null))
                return object.ReferenceEquals(user2, null);

            return user1.Equals(user2);
        }
        public static bool operator !=(UserInfo user1, UserInfo user2)
        {
            if (object.ReferenceEquals(user1, null))
                return !object.ReferenceEquals(user2, null);

            return !user1.Equals(user2);
        }
    }
}
