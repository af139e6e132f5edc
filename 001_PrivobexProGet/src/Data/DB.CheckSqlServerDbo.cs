using System.Data;
using Privobex.Data;

namespace Privobex.ProGet.Data;

partial class DB
{
    partial class Context
    {
        private static partial class ArgFactory
        {
            public static GenericDbParameter[] CheckSqlServerDbo()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
        }
    }
}
