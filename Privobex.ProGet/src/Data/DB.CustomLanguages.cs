using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    public static int? CustomLanguages_CreateOrUpdateLanguage(string Culture_Name, string Language_Name, YNIndicator? Active_Indicator, string CustomLanguage_Xml, int? CustomLanguage_Id = null)
        => Context.Default.CustomLanguages_CreateOrUpdateLanguage(Culture_Name, Language_Name, Active_Indicator, CustomLanguage_Xml, CustomLanguage_Id);

    public static Task<int?> CustomLanguages_CreateOrUpdateLanguageAsync(string Culture_Name, string Language_Name, YNIndicator? Active_Indicator, string CustomLanguage_Xml, int? CustomLanguage_Id = null)
        => Context.Default.CustomLanguages_CreateOrUpdateLanguageAsync(Culture_Name, Language_Name, Active_Indicator, CustomLanguage_Xml, CustomLanguage_Id);

    public static void CustomLanguages_DeleteLanguage(int? CustomLanguage_Id)
        => Context.Default.CustomLanguages_DeleteLanguage(CustomLanguage_Id);

    public static Task CustomLanguages_DeleteLanguageAsync(int? CustomLanguage_Id)
        => Context.Default.CustomLanguages_DeleteLanguageAsync(CustomLanguage_Id);

    public static Tables.CustomLanguages CustomLanguages_GetLanguage(int? CustomLanguage_Id)
        => Context.Default.CustomLanguages_GetLanguage(CustomLanguage_Id);

    public static Task<Tables.CustomLanguages> CustomLanguages_GetLanguageAsync(int? CustomLanguage_Id)
        => Context.Default.CustomLanguages_GetLanguageAsync(CustomLanguage_Id);

    /// <summary>
    /// The list call returns the Slim row type, while GetLanguage returns the full
    /// Tables.CustomLanguages row.
    /// </summary>
    public static IList<Tables.CustomLanguages_Slim> CustomLanguages_GetLanguages()
        => Context.Default.CustomLanguages_GetLanguages().ToList();

    public static Task<IList<Tables.CustomLanguages_Slim>> CustomLanguages_GetLanguagesAsync()
        => Context.Default.CustomLanguages_GetLanguagesAsync();

    partial class Context
    {
        public int? CustomLanguages_CreateOrUpdateLanguage(string Culture_Name, string Language_Name, YNIndicator? Active_Indicator, string CustomLanguage_Xml, int? CustomLanguage_Id = null)
        {
            // 4 is the position of @CustomLanguage_Id in the ArgFactory array, the only
            // InputOutput entry there. Reordering or adding parameters means changing this index.
            return this.ExecuteScalar<int?>("CustomLanguages_CreateOrUpdateLanguage", ArgFactory.CustomLanguages_CreateOrUpdateLanguage(Culture_Name, Language_Name, Active_Indicator, CustomLanguage_Xml, CustomLanguage_Id), 4);
        }
        public Task<int?> CustomLanguages_CreateOrUpdateLanguageAsync(string Culture_Name, string Language_Name, YNIndicator? Active_Indicator, string CustomLanguage_Xml, int? CustomLanguage_Id = null)
        {
            // Shares index 4 with the synchronous call, so the two must be kept in step.
            return this.ExecuteScalarAsync<int?>("CustomLanguages_CreateOrUpdateLanguage", ArgFactory.CustomLanguages_CreateOrUpdateLanguage(Culture_Name, Language_Name, Active_Indicator, CustomLanguage_Xml, CustomLanguage_Id), 4);
        }
        /// <summary>
        /// Only the id is sent, and nothing is returned to show whether a row was removed.
        /// </summary>
        public void CustomLanguages_DeleteLanguage(int? CustomLanguage_Id)
        {
            this.ExecuteNonQuery("CustomLanguages_DeleteLanguage", ArgFactory.CustomLanguages_DeleteLanguage(CustomLanguage_Id));
        }
        public Task CustomLanguages_DeleteLanguageAsync(int? CustomLanguage_Id)
        {
            return this.ExecuteNonQueryAsync("CustomLanguages_DeleteLanguage", ArgFactory.CustomLanguages_DeleteLanguage(CustomLanguage_Id));
        }
        public Tables.CustomLanguages CustomLanguages_GetLanguage(int? CustomLanguage_Id)
        {
            return this.ExecuteRow<Tables.CustomLanguages>("CustomLanguages_GetLanguage", ArgFactory.CustomLanguages_GetLanguage(CustomLanguage_Id));
        }
        public Task<Tables.CustomLanguages> CustomLanguages_GetLanguageAsync(int? CustomLanguage_Id)
        {
            return this.ExecuteRowAsync<Tables.CustomLanguages>("CustomLanguages_GetLanguage", ArgFactory.CustomLanguages_GetLanguage(CustomLanguage_Id));
        }
        public IEnumerable<Tables.CustomLanguages_Slim> CustomLanguages_GetLanguages()
        {
            return this.EnumerateTable<Tables.CustomLanguages_Slim>("CustomLanguages_GetLanguages", ArgFactory.CustomLanguages_GetLanguages());
        }
        public Task<IList<Tables.CustomLanguages_Slim>> CustomLanguages_GetLanguagesAsync()
        {
            return this.ExecuteTableAsync<Tables.CustomLanguages_Slim>("CustomLanguages_GetLanguages", ArgFactory.CustomLanguages_GetLanguages());
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// Arguments bind by position, so this order must match the call sites in Context.
            /// </summary>
            public static GenericDbParameter[] CustomLanguages_CreateOrUpdateLanguage(
                string Culture_Name,
                string Language_Name,
                YNIndicator? Active_Indicator,
                string CustomLanguage_Xml,
                int? CustomLanguage_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Culture_Name", DbType.String, -1, ParameterDirection.Input, Culture_Name),
                    new GenericDbParameter("@Language_Name", DbType.String, -1, ParameterDirection.Input, Language_Name),
                    new GenericDbParameter("@Active_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Active_Indicator),
                    new GenericDbParameter("@CustomLanguage_Xml", DbType.String, -1, ParameterDirection.Input, CustomLanguage_Xml),
                    new GenericDbParameter("@CustomLanguage_Id", DbType.Int32, -1, ParameterDirection.InputOutput, CustomLanguage_Id),
                };
            }
            public static GenericDbParameter[] CustomLanguages_DeleteLanguage(
                int? CustomLanguage_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@CustomLanguage_Id", DbType.Int32, -1, ParameterDirection.Input, CustomLanguage_Id),
                };
            }
            public static GenericDbParameter[] CustomLanguages_GetLanguage(
                int? CustomLanguage_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@CustomLanguage_Id", DbType.Int32, -1, ParameterDirection.Input, CustomLanguage_Id),
                };
            }
            public static GenericDbParameter[] CustomLanguages_GetLanguages()
            {
                // A shared zero-length array, so nothing is allocated on each call.
                return System.Array.Empty<GenericDbParameter>();
            }
        }
    }
}
