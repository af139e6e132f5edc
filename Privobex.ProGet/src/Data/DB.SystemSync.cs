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
        /// VulnSync_State goes in and comes back through one InputOutput parameter. The trailing 0
        /// is that entry's position in the one-element array, and the value in that slot is what is
        /// returned.
        /// </summary>
        public int? SystemSync_IncrementVulnState(int? VulnSync_State = null)
        {
            return this.ExecuteScalar<int?>("SystemSync_IncrementVulnState", ArgFactory.SystemSync_IncrementVulnState(VulnSync_State), 0);
        }
        public Task<int?> SystemSync_IncrementVulnStateAsync(int? VulnSync_State = null)
        {
            return this.ExecuteScalarAsync<int?>("SystemSync_IncrementVulnState", ArgFactory.SystemSync_IncrementVulnState(VulnSync_State), 0);
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// This stays the only entry, so index 0 in both callers holds only while nothing is
            /// added in front of it.
            /// </summary>
            public static GenericDbParameter[] SystemSync_IncrementVulnState(
                int? VulnSync_State = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@VulnSync_State", DbType.Int32, -1, ParameterDirection.InputOutput, VulnSync_State),
                };
            }
        }
    }
}
