using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    partial class Context
    {
        private static partial class ArgFactory
        {
            /// <summary>
            /// Builds the one Int32 input of Vulnerabilities_GetVulnerability; its name must match
            /// that procedure's parameter.
            /// </summary>
            public static GenericDbParameter[] Vulnerabilities_GetVulnerability(
                int? Vulnerability_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Vulnerability_Id", DbType.Int32, -1, ParameterDirection.Input, Vulnerability_Id),
                };
            }
        }
    }
}
