using System.Data;
using Privobex.Data;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Materialized with ToList so callers get an IList, matching what the async overload returns.
    /// </summary>
    public static IList<Tables.EventTypes> EventTypes_GetEventTypes()
        => Context.Default.EventTypes_GetEventTypes().ToList();

    public static Task<IList<Tables.EventTypes>> EventTypes_GetEventTypesAsync()
        => Context.Default.EventTypes_GetEventTypesAsync();

    partial class Context
    {
        public IEnumerable<Tables.EventTypes> EventTypes_GetEventTypes()
        {
            return this.EnumerateTable<Tables.EventTypes>("EventTypes_GetEventTypes", ArgFactory.EventTypes_GetEventTypes());
        }
        public Task<IList<Tables.EventTypes>> EventTypes_GetEventTypesAsync()
        {
            return this.ExecuteTableAsync<Tables.EventTypes>("EventTypes_GetEventTypes", ArgFactory.EventTypes_GetEventTypes());
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] EventTypes_GetEventTypes()
            {
                // The procedure takes no parameters, and the shared empty array avoids an
                // allocation on each call.
                return System.Array.Empty<GenericDbParameter>();
            }
        }
    }
}
