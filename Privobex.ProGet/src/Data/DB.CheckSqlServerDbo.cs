using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Whether the database user holds the db_owner role (null when the database cannot tell).
    /// </summary>
    public static bool? CheckSqlServerDbo()
        => Context.Default.CheckSqlServerDbo();

    partial class Context
    {
        public bool? CheckSqlServerDbo()
        {
            // The 0 is the zero-based position of @Dbo_Indicator in the ArgFactory array. That is
            // the return-value parameter whose content becomes the bool? result.
            return this.ExecuteScalar<bool?>("CheckSqlServerDbo", ArgFactory.CheckSqlServerDbo(), 0);
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] CheckSqlServerDbo(
                YNIndicator? Dbo_Indicator = null)
            {
                // The caller passes no argument, so this always goes out null. Like other
                // YNIndicator parameters, it is typed AnsiStringFixedLength rather than Boolean.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Dbo_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.ReturnValue, Dbo_Indicator),
                };
            }
        }
    }
}
