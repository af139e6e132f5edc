using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// ToList reads every row before returning, so callers get a complete list rather than the
    /// IEnumerable that Context hands back. The async overload already returns an IList.
    /// </summary>
    public static IList<Tables.Configuration> Configuration_GetConfiguration()
        => Context.Default.Configuration_GetConfiguration().ToList();

    public static Task<IList<Tables.Configuration>> Configuration_GetConfigurationAsync()
        => Context.Default.Configuration_GetConfigurationAsync();

    /// <summary>
    /// Like every static member in this class, this goes through Context.Default, so all callers
    /// share that one context.
    /// </summary>
    public static Tables.Configuration Configuration_GetValue(string Key_Name)
        => Context.Default.Configuration_GetValue(Key_Name);

    public static Task<Tables.Configuration> Configuration_GetValueAsync(string Key_Name)
        => Context.Default.Configuration_GetValueAsync(Key_Name);

    public static void Configuration_SetValue(string Key_Name, string Value_Text)
        => Context.Default.Configuration_SetValue(Key_Name, Value_Text);

    /// <summary>
    /// This builds the same parameter array as the sync overload; only the execution path differs.
    /// </summary>
    public static Task Configuration_SetValueAsync(string Key_Name, string Value_Text)
        => Context.Default.Configuration_SetValueAsync(Key_Name, Value_Text);

    partial class Context
    {
        public IEnumerable<Tables.Configuration> Configuration_GetConfiguration()
        {
            return this.EnumerateTable<Tables.Configuration>("Configuration_GetConfiguration", ArgFactory.Configuration_GetConfiguration());
        }
        public Task<IList<Tables.Configuration>> Configuration_GetConfigurationAsync()
        {
            return this.ExecuteTableAsync<Tables.Configuration>("Configuration_GetConfiguration", ArgFactory.Configuration_GetConfiguration());
        }
        public Tables.Configuration Configuration_GetValue(string Key_Name)
        {
            return this.ExecuteRow<Tables.Configuration>("Configuration_GetValue", ArgFactory.Configuration_GetValue(Key_Name));
        }
        public Task<Tables.Configuration> Configuration_GetValueAsync(string Key_Name)
        {
            return this.ExecuteRowAsync<Tables.Configuration>("Configuration_GetValue", ArgFactory.Configuration_GetValue(Key_Name));
        }
        public void Configuration_SetValue(string Key_Name, string Value_Text)
        {
            this.ExecuteNonQuery("Configuration_SetValue", ArgFactory.Configuration_SetValue(Key_Name, Value_Text));
        }
        public Task Configuration_SetValueAsync(string Key_Name, string Value_Text)
        {
            return this.ExecuteNonQueryAsync("Configuration_SetValue", ArgFactory.Configuration_SetValue(Key_Name, Value_Text));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// Array.Empty returns one shared zero-length array, so a procedure with no parameters
            /// costs no allocation per call.
            /// </summary>
            public static GenericDbParameter[] Configuration_GetConfiguration()
            {
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] Configuration_GetValue(
                string Key_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Key_Name", DbType.String, -1, ParameterDirection.Input, Key_Name),
                };
            }
            /// <summary>
            /// Both values go as DbType.String with size -1. A null Value_Text is not rejected here
            /// and reaches the procedure as passed.
            /// </summary>
            public static GenericDbParameter[] Configuration_SetValue(
                string Key_Name,
                string Value_Text)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Key_Name", DbType.String, -1, ParameterDirection.Input, Key_Name),
                    new GenericDbParameter("@Value_Text", DbType.String, -1, ParameterDirection.Input, Value_Text),
                };
            }
        }
    }
}
