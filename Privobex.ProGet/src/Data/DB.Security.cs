using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// The names change on the way to ArgFactory: objectInstance becomes Privilege_Id (bound
    /// InputOutput), principalType becomes PrincipalType_Code, and accessLevel becomes
    /// PrivilegeType_Code. All seven arguments are optional, and four share int?, so positional
    /// calls can easily shift a value into the wrong slot.
    /// </summary>
    public static void Security_AddPrivilege(int? objectInstance = null, string principalName = null, string principalType = null, int? roleId = null, int? feedId = null, int? feedGroupId = null, string accessLevel = null)
        => Context.Default.Security_AddPrivilege(objectInstance, principalName, principalType, roleId, feedId, feedGroupId, accessLevel);

    public static Task Security_AddPrivilegeAsync(int? objectInstance = null, string principalName = null, string principalType = null, int? roleId = null, int? feedId = null, int? feedGroupId = null, string accessLevel = null)
        => Context.Default.Security_AddPrivilegeAsync(objectInstance, principalName, principalType, roleId, feedId, feedGroupId, accessLevel);

    /// <summary>
    /// Value0 is bound as Int32 and Value1 as String. Their order is the whole contract of this
    /// call.
    /// </summary>
    public static void Security_CopyPrivileges(int? Value0, string Value1)
        => Context.Default.Security_CopyPrivileges(Value0, Value1);

    public static Task Security_CopyPrivilegesAsync(int? Value0, string Value1)
        => Context.Default.Security_CopyPrivilegesAsync(Value0, Value1);

    /// <summary>
    /// The result is whatever ExecuteScalar yields as int?, so callers must handle null. roleId is
    /// sent InputOutput, so the same slot carries an id in and can carry one back.
    /// </summary>
    public static int? Security_CreateOrUpdateRole(int? roleId = null, string name = null, string description = null, string taskIds = null)
        => Context.Default.Security_CreateOrUpdateRole(roleId, name, description, taskIds);

    public static Task<int?> Security_CreateOrUpdateRoleAsync(int? roleId = null, string name = null, string description = null, string taskIds = null)
        => Context.Default.Security_CreateOrUpdateRoleAsync(roleId, name, description, taskIds);

    /// <summary>
    /// Only the synchronous delete has a static shortcut. The async form exists on Context alone.
    /// </summary>
    public static void Security_DeleteRole(int? Role_Id)
        => Context.Default.Security_DeleteRole(Role_Id);

    partial class Context
    {
        public void Security_AddPrivilege(int? objectInstance = null, string principalName = null, string principalType = null, int? roleId = null, int? feedId = null, int? feedGroupId = null, string accessLevel = null)
        {
            this.ExecuteNonQuery("Security_AddPrivilege", ArgFactory.Security_AddPrivilege(objectInstance, principalName, principalType, roleId, feedId, feedGroupId, accessLevel));
        }
        public Task Security_AddPrivilegeAsync(int? objectInstance = null, string principalName = null, string principalType = null, int? roleId = null, int? feedId = null, int? feedGroupId = null, string accessLevel = null)
        {
            return this.ExecuteNonQueryAsync("Security_AddPrivilege", ArgFactory.Security_AddPrivilege(objectInstance, principalName, principalType, roleId, feedId, feedGroupId, accessLevel));
        }
        public void Security_CopyPrivileges(int? Value0, string Value1)
        {
            this.ExecuteNonQuery("Security_CopyPrivileges", ArgFactory.Security_CopyPrivileges(Value0, Value1));
        }
        public Task Security_CopyPrivilegesAsync(int? Value0, string Value1)
        {
            return this.ExecuteNonQueryAsync("Security_CopyPrivileges", ArgFactory.Security_CopyPrivileges(Value0, Value1));
        }
        public int? Security_CreateOrUpdateRole(int? roleId = null, string name = null, string description = null, string taskIds = null)
        {
            return this.ExecuteScalar<int?>("Security_CreateOrUpdateRole", ArgFactory.Security_CreateOrUpdateRole(roleId, name, description, taskIds), 0);
        }
        public Task<int?> Security_CreateOrUpdateRoleAsync(int? roleId = null, string name = null, string description = null, string taskIds = null)
        {
            return this.ExecuteScalarAsync<int?>("Security_CreateOrUpdateRole", ArgFactory.Security_CreateOrUpdateRole(roleId, name, description, taskIds), 0);
        }
        public void Security_DeleteRole(int? Role_Id)
        {
            this.ExecuteNonQuery("Security_DeleteRole", ArgFactory.Security_DeleteRole(Role_Id));
        }
        public Task Security_DeleteRoleAsync(int? Role_Id)
        {
            return this.ExecuteNonQueryAsync("Security_DeleteRole", ArgFactory.Security_DeleteRole(Role_Id));
        }
        /// <summary>
        /// A null PrincipalType_Code is still sent as a parameter. What a null filter returns is
        /// decided by the procedure.
        /// </summary>
        public IEnumerable<Tables.Privileges_Extended> Security_GetPrivileges(string PrincipalType_Code = null)
        {
            return this.EnumerateTable<Tables.Privileges_Extended>("Security_GetPrivileges", ArgFactory.Security_GetPrivileges(PrincipalType_Code));
        }
        public Task<IList<Tables.Privileges_Extended>> Security_GetPrivilegesAsync(string PrincipalType_Code = null)
        {
            return this.ExecuteTableAsync<Tables.Privileges_Extended>("Security_GetPrivileges", ArgFactory.Security_GetPrivileges(PrincipalType_Code));
        }
        /// <summary>
        /// Role_Id defaults to null and is sent as null. Its meaning as a filter is up to the
        /// procedure, as in Security_GetRoles.
        /// </summary>
        public IEnumerable<Tables.RoleTasks_Extended> Security_GetRoleTasks(int? Role_Id = null)
        {
            return this.EnumerateTable<Tables.RoleTasks_Extended>("Security_GetRoleTasks", ArgFactory.Security_GetRoleTasks(Role_Id));
        }
        public Task<IList<Tables.RoleTasks_Extended>> Security_GetRoleTasksAsync(int? Role_Id = null)
        {
            return this.ExecuteTableAsync<Tables.RoleTasks_Extended>("Security_GetRoleTasks", ArgFactory.Security_GetRoleTasks(Role_Id));
        }
        public IEnumerable<Tables.Roles> Security_GetRoles(int? Role_Id = null)
        {
            return this.EnumerateTable<Tables.Roles>("Security_GetRoles", ArgFactory.Security_GetRoles(Role_Id));
        }
        public Task<IList<Tables.Roles>> Security_GetRolesAsync(int? Role_Id = null)
        {
            return this.ExecuteTableAsync<Tables.Roles>("Security_GetRoles", ArgFactory.Security_GetRoles(Role_Id));
        }
        public IEnumerable<Tables.Tasks> Security_GetTasks()
        {
            return this.EnumerateTable<Tables.Tasks>("Security_GetTasks", ArgFactory.Security_GetTasks());
        }
        public Task<IList<Tables.Tasks>> Security_GetTasksAsync()
        {
            return this.ExecuteTableAsync<Tables.Tasks>("Security_GetTasks", ArgFactory.Security_GetTasks());
        }
        /// <summary>
        /// Here Privilege_Id is Input only. Security_AddPrivilege sends a parameter with the same
        /// name as InputOutput.
        /// </summary>
        public void Security_RemovePrivilege(int? Privilege_Id)
        {
            this.ExecuteNonQuery("Security_RemovePrivilege", ArgFactory.Security_RemovePrivilege(Privilege_Id));
        }
        public Task Security_RemovePrivilegeAsync(int? Privilege_Id)
        {
            return this.ExecuteNonQueryAsync("Security_RemovePrivilege", ArgFactory.Security_RemovePrivilege(Privilege_Id));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] Security_AddPrivilege(
                int? Privilege_Id = null,
                string Principal_Name = null,
                string PrincipalType_Code = null,
                int? Role_Id = null,
                int? Feed_Id = null,
                int? FeedGroup_Id = null,
                string PrivilegeType_Code = null)
            {
                // @Privilege_Id is the only InputOutput entry in this list; the other six are
                // input only.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Privilege_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Privilege_Id),
                    new GenericDbParameter("@Principal_Name", DbType.String, -1, ParameterDirection.Input, Principal_Name),
                    new GenericDbParameter("@PrincipalType_Code", DbType.String, -1, ParameterDirection.Input, PrincipalType_Code),
                    new GenericDbParameter("@Role_Id", DbType.Int32, -1, ParameterDirection.Input, Role_Id),
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@FeedGroup_Id", DbType.Int32, -1, ParameterDirection.Input, FeedGroup_Id),
                    new GenericDbParameter("@PrivilegeType_Code", DbType.String, -1, ParameterDirection.Input, PrivilegeType_Code),
                };
            }
            public static GenericDbParameter[] Security_CopyPrivileges(
                int? Value0,
                string Value1)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Value0", DbType.Int32, -1, ParameterDirection.Input, Value0),
                    new GenericDbParameter("@Value1", DbType.String, -1, ParameterDirection.Input, Value1),
                };
            }
            public static GenericDbParameter[] Security_CreateOrUpdateRole(
                int? Role_Id = null,
                string Role_Name = null,
                string Role_Description = null,
                string TaskIds_Csv = null)
            {
                // @Role_Id is InputOutput here, unlike the Input-only @Role_Id sent by
                // Security_DeleteRole, Security_GetRoles and Security_GetRoleTasks.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Role_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Role_Id),
                    new GenericDbParameter("@Role_Name", DbType.String, -1, ParameterDirection.Input, Role_Name),
                    new GenericDbParameter("@Role_Description", DbType.String, -1, ParameterDirection.Input, Role_Description),
                    new GenericDbParameter("@TaskIds_Csv", DbType.String, -1, ParameterDirection.Input, TaskIds_Csv),
                };
            }
            public static GenericDbParameter[] Security_DeleteRole(
                int? Role_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Role_Id", DbType.Int32, -1, ParameterDirection.Input, Role_Id),
                };
            }
            public static GenericDbParameter[] Security_GetPrivileges(
                string PrincipalType_Code = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@PrincipalType_Code", DbType.String, -1, ParameterDirection.Input, PrincipalType_Code),
                };
            }
            public static GenericDbParameter[] Security_GetRoleTasks(
                int? Role_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Role_Id", DbType.Int32, -1, ParameterDirection.Input, Role_Id),
                };
            }
            public static GenericDbParameter[] Security_GetRoles(
                int? Role_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Role_Id", DbType.Int32, -1, ParameterDirection.Input, Role_Id),
                };
            }
            public static GenericDbParameter[] Security_GetTasks()
            {
                // The procedure takes no parameters. Array.Empty returns a shared zero-length
                // array, so no array is allocated per call.
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] Security_RemovePrivilege(
                int? Privilege_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Privilege_Id", DbType.Int32, -1, ParameterDirection.Input, Privilege_Id),
                };
            }
        }
    }
}
