/*
 * Edits the translated strings of one custom language. It builds a table with one text box for
 * every key of the built-in default dictionary. Each box shows the default text as its placeholder
 * and the custom value, if any, as its content. Which language is edited comes from
 * GetCurrentCustomLanguage, and a 404 is raised when none resolves. Save rebuilds the dictionary
 * from the non-blank boxes only, writes it back under the same culture, name and custom id, then
 * invalidates the language cache.
 */
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Localization;

[CanonicalUrl("/administration/localization/edit-language")]
[SecuredTaskRequired(ProGetSecuredTask.Admin_ConfigureProGet)]
internal sealed class EditLanguagePage : ProGetSimplePage
{
    [QueryStringArgument(IsOptional = true)]
    public int? CustomLanguageId { get; set; }
    /// <summary>
    /// A non-blank entryKey is appended as a URI-escaped fragment. For example, "a/b" gives
    /// "#a%2Fb". A null or whitespace key leaves the URL unchanged.
    /// </summary>
    public static string BuildUrl(int? customLanguageId = null, string entryKey = null)
    {
        var url = HttpArgumentProvider.BuildUrl<EditLanguagePage>(Arg(nameof(CustomLanguageId), customLanguageId));
        if (!string.IsNullOrWhiteSpace(entryKey))
        {
            url += "#" + System.Uri.EscapeDataString(entryKey);
        }

        return url;
    }

    protected override void CreateChildControls()
    {
        var customLanguage = this.GetCurrentCustomLanguage();
        if (customLanguage == null)
        {
            throw new HttpException(404, "Language not found.");
        }

        this.Title = $"Edit {customLanguage.NativeName} ({customLanguage.Culture})";

        IReadOnlyDictionary<string, string> customDictionary = customLanguage.LoadDictionary().ToRawDictionary();
        var fallback = RuntimeLocalizationDictionary.Default.ToRawDictionary();
        // Custom entries whose key is not in the default dictionary are dropped here. They get no
        // text box, so they are not written back on the next save.
        customDictionary = customDictionary.Where(item => fallback.ContainsKey(item.Key)).ToDictionary(item => item.Key, item => item.Value);

        var table = new StyledTable(
            new StyledTableHeaderRow("Name", "Value")
        );

        var inputs = new Dictionary<string, AhTextInput>();
        foreach (var entry in fallback)
        {
            var input = new AhTextInput
            {
                ID = "txt_" + entry.Key.Replace('/', '_'),
                Placeholder = entry.Value,
                Value = customDictionary.GetValueOrDefault(entry.Key)
            };
            // The inputs are keyed by the unmodified entry key, so Save can rebuild the dictionary
            // with the original keys.
            inputs.Add(entry.Key, input);
            table.Rows.Add(
                new StyledTableRow(entry.Key, input)
                {
                    ID = entry.Key.Replace('/', '.')
                }
            );
        }

        var breadcrumb = new Breadcrumb();
        breadcrumb.Add("Administration", AdministrationOverviewPage.BuildUrl());
        breadcrumb.Add("Languages", ListLanguagesPage.BuildUrl());

        this.MainContent.Add(
            new Banner(
                new BannerSection(
                    breadcrumb,
                    new H1(this.Title)
                )
            ),
            new ContentContainer(
                table,
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () =>
                    {
                        var rawDictionary = new Dictionary<string, string>();
                        foreach (var entry in inputs)
                        {
                            // A blank box is left out of the saved dictionary rather than stored
                            // as an empty string. Clearing a box removes the override. Non-blank
                            // values are saved without trimming.
                            if (!string.IsNullOrWhiteSpace(entry.Value.Value))
                            {
                                rawDictionary.Add(entry.Key, entry.Value.Value);
                            }
                        }

                        var dictionary = new RuntimeLocalizationDictionary(customLanguage.Culture, customLanguage.NativeName, rawDictionary);
                        // Passing the language's CustomId, where CreateLanguagePage passes null,
                        // targets the existing record. Culture and name stay as loaded because
                        // this page has no inputs for them.
                        Data.DB.CustomLanguages_CreateOrUpdateLanguage(customLanguage.Culture, customLanguage.NativeName, true, dictionary.ToXmlString(), customLanguage.CustomId);
                        LanguageCache.Invalidate();
                    })
                )
            )
        );
    }

    /// <summary>
    /// Resolution order is: the explicit query id; then a custom language whose culture matches the
    /// user's current culture, ignoring case; then the configured default custom language id;
    /// otherwise null. When an id is supplied, the lookup result is returned as-is, so a null
    /// result also ends in the 404.
    /// </summary>
    private LanguageInfo GetCurrentCustomLanguage()
    {
        if (this.CustomLanguageId != null)
        {
            return LanguageInfo.GetCustomLanguage(this.CustomLanguageId.Value);
        }

        var customLanguages = LanguageInfo.GetLanguages().Where(l => l.CustomId != null).ToList();
        if (!string.IsNullOrWhiteSpace(UserConfig.CurrentCulture))
        {
            var match = customLanguages.FirstOrDefault(l => l.Culture.Equals(UserConfig.CurrentCulture, System.StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                return match;
            }
        }

        if (ProGetConfig.Web.CustomLanguageId != null)
        {
            // First throws InvalidOperationException if the configured id is not among the custom
            // languages.
            return customLanguages.First(l => l.CustomId == ProGetConfig.Web.CustomLanguageId);
        }

        return null;
    }
}
