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
            /// All four arguments must be given, though each may be null. Package, Group and
            /// Version are sent as strings under the same names.
            /// </summary>
            public static GenericDbParameter[] PackageDependents_GetPackageDependents(
                int? Feed_Id,
                string Package,
                string Group,
                string Version)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Package", DbType.String, -1, ParameterDirection.Input, Package),
                    new GenericDbParameter("@Group", DbType.String, -1, ParameterDirection.Input, Group),
                    new GenericDbParameter("@Version", DbType.String, -1, ParameterDirection.Input, Version),
                };
            }
        }
    }
}
