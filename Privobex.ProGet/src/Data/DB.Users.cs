using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    partial class Context
    {
        /// <summary>
        /// Sends Group_Name as the single string input of Users_CreateGroup. The user import calls
        /// this only for names not found among the existing groups.
        /// </summary>
        public void Users_CreateGroup(string Group_Name)
        {
            this.ExecuteNonQuery("Users_CreateGroup", ArgFactory.Users_CreateGroup(Group_Name));
        }
        public Task Users_CreateGroupAsync(string Group_Name)
        {
            return this.ExecuteNonQueryAsync("Users_CreateGroup", ArgFactory.Users_CreateGroup(Group_Name));
        }
        /// <summary>
        /// Arguments go to the factory by position, so their order must follow its parameter list.
        /// groupsXml carries the whole group list in one string; for groups Admins and Dev the user
        /// import builds
        /// &lt;groups&gt;&lt;group&gt;Admins&lt;/group&gt;&lt;group&gt;Dev&lt;/group&gt;&lt;/groups&gt;.
        /// </summary>
        public void Users_CreateOrUpdateUser(string userName, string displayName, string emailAddress, string groupsXml)
        {
            this.ExecuteNonQuery("Users_CreateOrUpdateUser", ArgFactory.Users_CreateOrUpdateUser(userName, displayName, emailAddress, groupsXml));
        }
        public Task Users_CreateOrUpdateUserAsync(string userName, string displayName, string emailAddress, string groupsXml)
        {
            return this.ExecuteNonQueryAsync("Users_CreateOrUpdateUser", ArgFactory.Users_CreateOrUpdateUser(userName, displayName, emailAddress, groupsXml));
        }
        public void Users_DeleteGroup(string Group_Name)
        {
            this.ExecuteNonQuery("Users_DeleteGroup", ArgFactory.Users_DeleteGroup(Group_Name));
        }
        public Task Users_DeleteGroupAsync(string Group_Name)
        {
            return this.ExecuteNonQueryAsync("Users_DeleteGroup", ArgFactory.Users_DeleteGroup(Group_Name));
        }
        public void Users_DeleteUser(string User_Name)
        {
            this.ExecuteNonQuery("Users_DeleteUser", ArgFactory.Users_DeleteUser(User_Name));
        }
        public Task Users_DeleteUserAsync(string User_Name)
        {
            return this.ExecuteNonQueryAsync("Users_DeleteUser", ArgFactory.Users_DeleteUser(User_Name));
        }
        public IEnumerable<Tables.Groups> Users_GetGroups()
        {
            return this.EnumerateTable<Tables.Groups>("Users_GetGroups", ArgFactory.Users_GetGroups());
        }
        public Task<IList<Tables.Groups>> Users_GetGroupsAsync()
        {
            return this.ExecuteTableAsync<Tables.Groups>("Users_GetGroups", ArgFactory.Users_GetGroups());
        }
        public IEnumerable<Tables.UserGroups> Users_GetUserGroups(string User_Name = null)
        {
            return this.EnumerateTable<Tables.UserGroups>("Users_GetUserGroups", ArgFactory.Users_GetUserGroups(User_Name));
        }
        public Task<IList<Tables.UserGroups>> Users_GetUserGroupsAsync(string User_Name = null)
        {
            return this.ExecuteTableAsync<Tables.UserGroups>("Users_GetUserGroups", ArgFactory.Users_GetUserGroups(User_Name));
        }
        /// <summary>
        /// This has the same null default as Users_GetUserGroups. The user import calls it with no
        /// name and keys the rows by User_Name.
        /// </summary>
        public IEnumerable<Tables.Users> Users_GetUsers(string User_Name = null)
        {
            return this.EnumerateTable<Tables.Users>("Users_GetUsers", ArgFactory.Users_GetUsers(User_Name));
        }
        public Task<IList<Tables.Users>> Users_GetUsersAsync(string User_Name = null)
        {
            return this.ExecuteTableAsync<Tables.Users>("Users_GetUsers", ArgFactory.Users_GetUsers(User_Name));
        }
        public IEnumerable<Tables.Users> Users_GetUsersInGroup(string Group_Name)
        {
            return this.EnumerateTable<Tables.Users>("Users_GetUsersInGroup", ArgFactory.Users_GetUsersInGroup(Group_Name));
        }
        public Task<IList<Tables.Users>> Users_GetUsersInGroupAsync(string Group_Name)
        {
            return this.ExecuteTableAsync<Tables.Users>("Users_GetUsersInGroup", ArgFactory.Users_GetUsersInGroup(Group_Name));
        }
        /// <summary>
        /// Password_Bytes and Salt_Bytes go as Binary inputs after the name. The user import calls
        /// this only when the JSON supplied password bytes.
        /// </summary>
        public void Users_SetPassword(string User_Name, byte[] Password_Bytes, byte[] Salt_Bytes)
        {
            this.ExecuteNonQuery("Users_SetPassword", ArgFactory.Users_SetPassword(User_Name, Password_Bytes, Salt_Bytes));
        }
        public Task Users_SetPasswordAsync(string User_Name, byte[] Password_Bytes, byte[] Salt_Bytes)
        {
            return this.ExecuteNonQueryAsync("Users_SetPassword", ArgFactory.Users_SetPassword(User_Name, Password_Bytes, Salt_Bytes));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// Each factory's parameter names, including the @ prefix, must match the procedure's
            /// own. The sync and async Context methods share the same factory.
            /// </summary>
            public static GenericDbParameter[] Users_CreateGroup(
                string Group_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Group_Name", DbType.String, -1, ParameterDirection.Input, Group_Name),
                };
            }
            public static GenericDbParameter[] Users_CreateOrUpdateUser(
                string User_Name,
                string Display_Name,
                string Email_Address,
                string Groups_Xml)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@User_Name", DbType.String, -1, ParameterDirection.Input, User_Name),
                    new GenericDbParameter("@Display_Name", DbType.String, -1, ParameterDirection.Input, Display_Name),
                    new GenericDbParameter("@Email_Address", DbType.String, -1, ParameterDirection.Input, Email_Address),
                    new GenericDbParameter("@Groups_Xml", DbType.String, -1, ParameterDirection.Input, Groups_Xml),
                };
            }
            public static GenericDbParameter[] Users_DeleteGroup(
                string Group_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Group_Name", DbType.String, -1, ParameterDirection.Input, Group_Name),
                };
            }
            public static GenericDbParameter[] Users_DeleteUser(
                string User_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@User_Name", DbType.String, -1, ParameterDirection.Input, User_Name),
                };
            }
            /// <summary>
            /// Array.Empty returns a shared empty array, so a call with no parameters allocates
            /// none.
            /// </summary>
            public static GenericDbParameter[] Users_GetGroups()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] Users_GetUserGroups(
                string User_Name = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@User_Name", DbType.String, -1, ParameterDirection.Input, User_Name),
                };
            }
            public static GenericDbParameter[] Users_GetUsers(
                string User_Name = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@User_Name", DbType.String, -1, ParameterDirection.Input, User_Name),
                };
            }
            public static GenericDbParameter[] Users_GetUsersInGroup(
                string Group_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Group_Name", DbType.String, -1, ParameterDirection.Input, Group_Name),
                };
            }
            /// <summary>
            /// The order here is name, password, salt, and the Context methods pass their arguments
            /// in that same order.
            /// </summary>
            public static GenericDbParameter[] Users_SetPassword(
                string User_Name,
                byte[] Password_Bytes,
                byte[] Salt_Bytes)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@User_Name", DbType.String, -1, ParameterDirection.Input, User_Name),
                    new GenericDbParameter("@Password_Bytes", DbType.Binary, -1, ParameterDirection.Input, Password_Bytes),
                    new GenericDbParameter("@Salt_Bytes", DbType.Binary, -1, ParameterDirection.Input, Salt_Bytes),
                };
            }
        }
    }
}
