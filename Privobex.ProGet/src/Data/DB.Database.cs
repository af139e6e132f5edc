using System.Data;
using Privobex.Data;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Reads a single row as DatabaseInfo_Extended, and takes no arguments.
    /// </summary>
    public static Tables.DatabaseInfo_Extended Database_GetInfo()
        => Context.Default.Database_GetInfo();

    public static Task<Tables.DatabaseInfo_Extended> Database_GetInfoAsync()
        => Context.Default.Database_GetInfoAsync();

    /// <summary>
    /// Takes no arguments and returns nothing; all the work happens in the procedure.
    /// </summary>
    public static void Database_UpdateStats()
        => Context.Default.Database_UpdateStats();

    public static Task Database_UpdateStatsAsync()
        => Context.Default.Database_UpdateStatsAsync();

    partial class Context
    {
        public Tables.DatabaseInfo_Extended Database_GetInfo()
        {
            return this.ExecuteRow<Tables.DatabaseInfo_Extended>("Database_GetInfo", ArgFactory.Database_GetInfo());
        }
        public Task<Tables.DatabaseInfo_Extended> Database_GetInfoAsync()
        {
            return this.ExecuteRowAsync<Tables.DatabaseInfo_Extended>("Database_GetInfo", ArgFactory.Database_GetInfo());
        }
        public void Database_UpdateStats()
        {
            this.ExecuteNonQuery("Database_UpdateStats", ArgFactory.Database_UpdateStats());
        }
        public Task Database_UpdateStatsAsync()
        {
            return this.ExecuteNonQueryAsync("Database_UpdateStats", ArgFactory.Database_UpdateStats());
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// A shared empty array; these procedures take no parameters.
            /// </summary>
            public static GenericDbParameter[] Database_GetInfo()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] Database_UpdateStats()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
        }
    }
}
