using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    public static int? Credentials_CreateOrUpdateCredential(string Credential_Name, string configurationTypeName, string Configuration_Xml, string Value3 = null, string Value4 = null, string serviceType = null, int? credentialId = null)
        => Context.Default.Credentials_CreateOrUpdateCredential(Credential_Name, configurationTypeName, Configuration_Xml, Value3, Value4, serviceType, credentialId);

    public static Task<int?> Credentials_CreateOrUpdateCredentialAsync(string Credential_Name, string configurationTypeName, string Configuration_Xml, string Value3 = null, string Value4 = null, string serviceType = null, int? credentialId = null)
        => Context.Default.Credentials_CreateOrUpdateCredentialAsync(Credential_Name, configurationTypeName, Configuration_Xml, Value3, Value4, serviceType, credentialId);

    /// <summary>
    /// Only the id is sent, and nothing comes back to show whether a row matched.
    /// </summary>
    public static void Credentials_DeleteCredential(int? Credential_Id)
        => Context.Default.Credentials_DeleteCredential(Credential_Id);

    public static Task Credentials_DeleteCredentialAsync(int? Credential_Id)
        => Context.Default.Credentials_DeleteCredentialAsync(Credential_Id);

    public static Tables.Credentials Credentials_GetCredential(int? Credential_Id)
        => Context.Default.Credentials_GetCredential(Credential_Id);

    public static Task<Tables.Credentials> Credentials_GetCredentialAsync(int? Credential_Id)
        => Context.Default.Credentials_GetCredentialAsync(Credential_Id);

    /// <summary>
    /// ToList reads the whole result before returning, so callers get an IList, the same shape the
    /// async variant returns.
    /// </summary>
    public static IList<Tables.Credentials> Credentials_GetCredentials()
        => Context.Default.Credentials_GetCredentials().ToList();

    public static Task<IList<Tables.Credentials>> Credentials_GetCredentialsAsync()
        => Context.Default.Credentials_GetCredentialsAsync();

    partial class Context
    {
        public int? Credentials_CreateOrUpdateCredential(string Credential_Name, string configurationTypeName, string Configuration_Xml, string Value3 = null, string Value4 = null, string serviceType = null, int? credentialId = null)
        {
            // 6 is the position of @Credential_Id in the ArgFactory array, the only InputOutput
            // entry there. If parameters are added to or reordered in that array, this index has
            // to move with them.
            return this.ExecuteScalar<int?>("Credentials_CreateOrUpdateCredential", ArgFactory.Credentials_CreateOrUpdateCredential(Credential_Name, configurationTypeName, Configuration_Xml, Value3, Value4, serviceType, credentialId), 6);
        }
        public Task<int?> Credentials_CreateOrUpdateCredentialAsync(string Credential_Name, string configurationTypeName, string Configuration_Xml, string Value3 = null, string Value4 = null, string serviceType = null, int? credentialId = null)
        {
            // Uses the same index 6 as the synchronous call, so both must change together.
            return this.ExecuteScalarAsync<int?>("Credentials_CreateOrUpdateCredential", ArgFactory.Credentials_CreateOrUpdateCredential(Credential_Name, configurationTypeName, Configuration_Xml, Value3, Value4, serviceType, credentialId), 6);
        }
        public void Credentials_DeleteCredential(int? Credential_Id)
        {
            this.ExecuteNonQuery("Credentials_DeleteCredential", ArgFactory.Credentials_DeleteCredential(Credential_Id));
        }
        public Task Credentials_DeleteCredentialAsync(int? Credential_Id)
        {
            return this.ExecuteNonQueryAsync("Credentials_DeleteCredential", ArgFactory.Credentials_DeleteCredential(Credential_Id));
        }
        public Tables.Credentials Credentials_GetCredential(int? Credential_Id)
        {
            return this.ExecuteRow<Tables.Credentials>("Credentials_GetCredential", ArgFactory.Credentials_GetCredential(Credential_Id));
        }
        public Task<Tables.Credentials> Credentials_GetCredentialAsync(int? Credential_Id)
        {
            return this.ExecuteRowAsync<Tables.Credentials>("Credentials_GetCredential", ArgFactory.Credentials_GetCredential(Credential_Id));
        }
        public IEnumerable<Tables.Credentials> Credentials_GetCredentials()
        {
            return this.EnumerateTable<Tables.Credentials>("Credentials_GetCredentials", ArgFactory.Credentials_GetCredentials());
        }
        public Task<IList<Tables.Credentials>> Credentials_GetCredentialsAsync()
        {
            return this.ExecuteTableAsync<Tables.Credentials>("Credentials_GetCredentials", ArgFactory.Credentials_GetCredentials());
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// Arguments bind by position, not by name. configurationTypeName arrives here as
            /// ConfigurationType_Name, serviceType as Service_Type and credentialId as
            /// Credential_Id. The string in each parameter sets the SQL name.
            /// </summary>
            public static GenericDbParameter[] Credentials_CreateOrUpdateCredential(
                string Credential_Name,
                string ConfigurationType_Name,
                string Configuration_Xml,
                string Value3 = null,
                string Value4 = null,
                string Service_Type = null,
                int? Credential_Id = null)
            {
                // Every string goes as DbType.String with size -1, so no length limit is set on
                // this side.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Credential_Name", DbType.String, -1, ParameterDirection.Input, Credential_Name),
                    new GenericDbParameter("@ConfigurationType_Name", DbType.String, -1, ParameterDirection.Input, ConfigurationType_Name),
                    new GenericDbParameter("@Configuration_Xml", DbType.String, -1, ParameterDirection.Input, Configuration_Xml),
                    new GenericDbParameter("@Value3", DbType.String, -1, ParameterDirection.Input, Value3),
                    new GenericDbParameter("@Value4", DbType.String, -1, ParameterDirection.Input, Value4),
                    new GenericDbParameter("@Service_Type", DbType.String, -1, ParameterDirection.Input, Service_Type),
                    new GenericDbParameter("@Credential_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Credential_Id),
                };
            }
            public static GenericDbParameter[] Credentials_DeleteCredential(
                int? Credential_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Credential_Id", DbType.Int32, -1, ParameterDirection.Input, Credential_Id),
                };
            }
            public static GenericDbParameter[] Credentials_GetCredential(
                int? Credential_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Credential_Id", DbType.Int32, -1, ParameterDirection.Input, Credential_Id),
                };
            }
            public static GenericDbParameter[] Credentials_GetCredentials()
            {
                // Array.Empty returns one shared zero-length instance, so no array is allocated on
                // each call.
                return System.Array.Empty<GenericDbParameter>();
            }
        }
    }
}
