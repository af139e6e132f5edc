using System.Data;
using Privobex.Data;

namespace Privobex.ProGet.Data;

partial class DB
{
    public static Tables.CustomLanguages CustomLanguages_GetLanguage(int? CustomLanguage_Id)
        => Context.Default.CustomLanguages_GetLanguage(CustomLanguage_Id);

    public static Task<Tables.CustomLanguages> CustomLanguages_GetLanguageAsync(int? CustomLanguage_Id)
        => Context.Default.CustomLanguages_GetLanguageAsync(CustomLanguage_Id);

    public static IList<Tables.CustomLanguages_Slim> CustomLanguages_GetLanguages()
        => Context.Default.CustomLanguages_GetLanguages().ToList();

    public static Task<IList<Tables.CustomLanguages_Slim>> CustomLanguages_GetLanguagesAsync()
        => Context.Default.CustomLanguages_GetLanguagesAsync();

    partial class Context
    {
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
                return System.Array.Empty<GenericDbParameter>();
            }
        }
    }
}
