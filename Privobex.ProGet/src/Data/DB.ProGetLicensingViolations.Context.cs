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
        /// No arguments and no filter are passed. The procedure runs for every violation row it
        /// covers.
        /// </summary>
        public void ProGetLicensingViolations_DeleteAllViolations()
        {
            this.ExecuteNonQuery("ProGetLicensingViolations_DeleteAllViolations", ArgFactory.ProGetLicensingViolations_DeleteAllViolations());
        }
        public Task ProGetLicensingViolations_DeleteAllViolationsAsync()
        {
            return this.ExecuteNonQueryAsync("ProGetLicensingViolations_DeleteAllViolations", ArgFactory.ProGetLicensingViolations_DeleteAllViolations());
        }
        /// <summary>
        /// The synchronous form returns the lazy sequence from EnumerateTable, and the async form
        /// returns a filled IList. Both filters are optional and still sent when null.
        /// </summary>
        public IEnumerable<Tables.ProGetLicensingViolations_Extended> ProGetLicensingViolations_GetViolations(int? Feed_Id = null, int? Violation_Count = null)
        {
            return this.EnumerateTable<Tables.ProGetLicensingViolations_Extended>("ProGetLicensingViolations_GetViolations", ArgFactory.ProGetLicensingViolations_GetViolations(Feed_Id, Violation_Count));
        }
        public Task<IList<Tables.ProGetLicensingViolations_Extended>> ProGetLicensingViolations_GetViolationsAsync(int? Feed_Id = null, int? Violation_Count = null)
        {
            return this.ExecuteTableAsync<Tables.ProGetLicensingViolations_Extended>("ProGetLicensingViolations_GetViolations", ArgFactory.ProGetLicensingViolations_GetViolations(Feed_Id, Violation_Count));
        }
        /// <summary>
        /// The six values are forwarded in order. Every parameter is nullable and none is checked
        /// here.
        /// </summary>
        public void ProGetLicensingViolations_RecordViolation(int? Feed_Id, int? Connector_Id, byte[]? Lookup_Hash, string? ConnectedTo_Url, string? ConnectedFrom_IP, string? ConnectedFrom_UserAgent)
        {
            this.ExecuteNonQuery("ProGetLicensingViolations_RecordViolation", ArgFactory.ProGetLicensingViolations_RecordViolation(Feed_Id, Connector_Id, Lookup_Hash, ConnectedTo_Url, ConnectedFrom_IP, ConnectedFrom_UserAgent));
        }
        public Task ProGetLicensingViolations_RecordViolationAsync(int? Feed_Id, int? Connector_Id, byte[]? Lookup_Hash, string? ConnectedTo_Url, string? ConnectedFrom_IP, string? ConnectedFrom_UserAgent)
        {
            return this.ExecuteNonQueryAsync("ProGetLicensingViolations_RecordViolation", ArgFactory.ProGetLicensingViolations_RecordViolation(Feed_Id, Connector_Id, Lookup_Hash, ConnectedTo_Url, ConnectedFrom_IP, ConnectedFrom_UserAgent));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// The parameter order follows the method signature. Each @ name must match the
            /// procedure's own parameter name.
            /// </summary>
            public static GenericDbParameter[] ProGetLicensingViolations_RecordViolation(
                int? Feed_Id,
                int? Connector_Id,
                byte[]? Lookup_Hash,
                string? ConnectedTo_Url,
                string? ConnectedFrom_IP,
                string? ConnectedFrom_UserAgent)
            {
                // Every parameter is a plain input, so this call returns nothing to the caller.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Connector_Id", DbType.Int32, -1, ParameterDirection.Input, Connector_Id),
                    new GenericDbParameter("@Lookup_Hash", DbType.String, -1, ParameterDirection.Input, Lookup_Hash),
                    new GenericDbParameter("@ConnectedTo_Url", DbType.String, -1, ParameterDirection.Input, ConnectedTo_Url),
                    new GenericDbParameter("@ConnectedFrom_IP", DbType.String, -1, ParameterDirection.Input, ConnectedFrom_IP),
                    new GenericDbParameter("@ConnectedFrom_UserAgent", DbType.String, -1, ParameterDirection.Input, ConnectedFrom_UserAgent),
                };
            }
        }
    }
}
