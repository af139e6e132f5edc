/*
 * Shows and saves the translations of one custom language. GetCurrentCustomLanguage picks the
 * language, and the page builds one row per key of the default dictionary. Each row's input is
 * prefilled with the language's saved value and shows the default text as its placeholder. The
 * Save postback reads the inputs map that the rows filled, writes the non-blank values as
 * dictionary XML through the database call, and then invalidates the language cache.
 */
using System.Collections.Frozen;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;
using static Privobex.Web.PageFree.SimplePageBase;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Localization;

[CanonicalUrl("/administration/localization/edit-language")]
[SecuredTaskRequired(ProGetSecuredTask.ManageLanguages)]
internal sealed class EditLanguagePage : ProGetSimplePage
{
    [QueryStringArgument(IsOptional = true)]
    public int? CustomLanguageId { get; set; }

    /// <summary>
    /// The optional entry key is escaped and appended as a URL fragment, so a key of "a b" adds
    /// "#a%20b" after the query string.
    /// </summary>
    public static string BuildUrl(int? customLanguageId = null, string? entryKey = null)
    {
        var url = HttpArgumentProvider.BuildUrl<EditLanguagePage>(
            Arg(nameof(CustomLanguageId), customLanguageId)
        );

        if (!string.IsNullOrWhiteSpace(entryKey))
            url += "#" + Uri.EscapeDataString(entryKey);

        return url;
    }

    protected override void CreateChildControls()
    {
        var language = GetCurrentCustomLanguage();
        // A request whose id, user culture and configured default all fail to resolve a language
        // ends here with a 404.
        if (language == null)
            throw new HttpException(404, "Language not found.");

        this.Title = $"Edit {language.NativeName} ({language.Culture})";

        IReadOnlyDictionary<string, string> data = language.LoadDictionary().ToRawDictionary();
        FrozenDictionary<string, string> fallback = RuntimeLocalizationDictionary.Default.ToRawDictionary();

        // Saved keys that the default dictionary lacks are dropped here, so they never get an
        // input and a later Save does not write them back.
        data = data.Where(item => fallback.ContainsKey(item.Key)).ToDictionary(item => item.Key, item => item.Value);

        var table = new StyledTable(new StyledTableHeaderRow("Name", "Value"));
        var inputs = new Dictionary<string, AhTextInput>();

        // Rows come from the default dictionary, so each known key gets an input even when the
        // language has no translation for it.
        foreach (var item in fallback)
        {
            var txt = new AhTextInput
            {
                ID = "txt_" + item.Key.Replace('/', '_'),
                Placeholder = item.Value,
                Value =  data.GetValueOrDefault(item.Key),
            };

            // The Save handler reads the typed values back through this key-to-input map.
            inputs.Add(item.Key, txt);

            table.Rows.Add(
                new StyledTableRow(item.Key, txt)
                {
                    ID = item.Key.Replace('/', '.')
                }
            );
        }

        AhControls.Add(
            this.MainContent,
            new Banner(
                new BannerSection(
                    new Breadcrumb {
                        { "Administration", AdministrationOverviewPage.BuildUrl() },
                        { "Languages", ListLanguagesPage.BuildUrl() },
                    },
                    new H1(this.Title)
                )
            ),
            new ContentContainer(
                table,
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Save",
                        () =>
                        {
                            Dictionary<string, string> dict = new Dictionary<string, string>();
                            foreach (var item in inputs)
                            {
                                // Blank or whitespace-only inputs are left out, so clearing a
                                // field removes that key's override when saving.
                                if (!string.IsNullOrWhiteSpace(item.Value.Value))
                                    dict.Add(item.Key, item.Value.Value);
                            }

                            var dictionary = new RuntimeLocalizationDictionary(language.Culture, language.NativeName, dict);
                            var customLanguageId = language.CustomId;
                            // The culture and native name are kept unchanged, and the language's
                            // CustomId is passed with the new XML.
                            DB.CustomLanguages_CreateOrUpdateLanguage(language.Culture, language.NativeName, Privobex.Data.YNIndicator.Yes, dictionary.ToXmlString(), customLanguageId);
                            // The cache is invalidated only after the write returns.
                            LanguageCache.Invalidate();
                        }
                    )
                )
            )
        );
    }

    /// <summary>
    /// Resolution order: the explicit query id, then a non-system language whose culture matches
    /// the user's culture ignoring case, then the configured custom language id. Only the first
    /// step can return a system language.
    /// </summary>
    private LanguageInfo? GetCurrentCustomLanguage()
    {
        if (this.CustomLanguageId != null)
            return LanguageInfo.GetCustomLanguage(this.CustomLanguageId.Value);

        List<LanguageInfo> customLanguages = LanguageInfo.GetLanguages().Where(l => !l.System).ToList();

        if (!string.IsNullOrWhiteSpace(UserConfig.CurrentCulture))
        {
            var lang = customLanguages.FirstOrDefault(l => l.Culture.Equals(UserConfig.CurrentCulture, StringComparison.OrdinalIgnoreCase));
            if (lang != null)
                return lang;
        }

        if (ProGetConfig.Web.CustomLanguageId != null)
        {
            // Yields null if the configured ID matches no listed language.
            var lang = customLanguages.FirstOrDefault(l => l.CustomId == ProGetConfig.Web.CustomLanguageId);
            return lang;
        }

        return null;
    }
}
