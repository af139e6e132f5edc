using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Privobex.ProGet.Security
{
    /// <summary>
    /// JSON form of one user with the names of the groups it belongs to.
    /// </summary>
    public sealed class UserJsonModel : IEquatable<UserJsonModel>
    {
        public UserJsonModel()
        {
        }
        /// <summary>
        /// With hidePasswordBytes, the password hash and salt are left out.
        /// </summary>
        public UserJsonModel(Data.Tables.Users user, IEnumerable<Data.Tables.UserGroups> userGroups, bool hidePasswordBytes = false)
        {
            this.UserName = user.User_Name;
            this.DisplayName = user.Display_Name;
            this.EmailAddress = user.Email_Address;
            if (!hidePasswordBytes)
            {
                this.PasswordBytes = user.Password_Bytes;
                this.SaltBytes = user.Salt_Bytes;
            }
            this.Groups = userGroups.Select(g => g.Group_Name).ToArray();
        }

        [JsonProperty("name")]
        public string UserName { get; set; }
        [JsonProperty("displayName", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string DisplayName { get; set; }
        [JsonProperty("email", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string EmailAddress { get; set; }
        [JsonProperty("password", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public byte[] PasswordBytes { get; set; }
        [JsonProperty("salt", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public byte[] SaltBytes { get; set; }
        [JsonProperty("groups")]
        public string[] Groups { get; set; }

        /// <summary>
        /// Names compare without regard to case; group order does not matter.
        /// </summary>
        public bool Equals(UserJsonModel other)
        {
            return other != null
                && string.Equals(this.UserName, other.UserName, StringComparison.OrdinalIgnoreCase)
                && this.DisplayName == other.DisplayName
                && this.EmailAddress == other.EmailAddress
                && (this.PasswordBytes ?? []).AsSpan().SequenceEqual(other.PasswordBytes ?? [])
                && (this.SaltBytes ?? []).AsSpan().SequenceEqual(other.SaltBytes ?? [])
                && AllUsersJsonModel.AreEquivalent(this.Groups, other.Groups);
        }
        public override bool Equals(object obj) => this.Equals(obj as UserJsonModel);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.UserName ?? string.Empty);

        /// <summary>
        /// A user needs a name; a missing group list is imported as empty, and a password hash
        /// needs its salt.
        /// </summary>
        public void ValidateForImport()
        {
            if (string.IsNullOrEmpty(this.UserName))
                throw new InvalidOperationException("Missing name of user.");

            this.Groups ??= [];
            if (this.Groups.Any(string.IsNullOrEmpty))
                throw new InvalidOperationException("Missing group name in user " + this.UserName + ".");

            if ((this.PasswordBytes == null) != (this.SaltBytes == null))
                throw new InvalidOperationException("User " + this.UserName + " must have both a password and a salt, or neither.");
        }
    }
}
