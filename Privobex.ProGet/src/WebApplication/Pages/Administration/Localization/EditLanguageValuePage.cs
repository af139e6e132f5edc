/*
 * Shows a modal that edits one translation entry of a custom language and saves the whole
 * dictionary back. CreateChildControls resolves the language through GetCurrentCustomLanguage; if
 * none is found, it shows an error box and stops. Otherwise it reads the language's raw dictionary
 * and the default dictionary, and shows the default text both above the field and as its
 * placeholder. Save writes the filtered dictionary as XML under the language's culture, name and
 * ID, then invalidates LanguageCache and closes the modal.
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
using Privobex.ProGet.WebApplication.Pages.Users;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Localization;

/// <summary>
/// Modal dialog for editing one translation entry, opened with the dotted key form.
/// </summary>
[PageTitle("Edit Language Value")]
[CanonicalUrl("/administration/localization/edit-language-value")]
[SecuredTaskRequired(ProGetSecuredTask.ManageLanguages)]
[ModalPage(MinimumHeight = 350)]
internal sealed class EditLanguageValuePage : ProGetSimplePage
{
    [QueryStringArgument(IsOptional = true)]
    public int? CustomLanguageId { get; set; }

    [QueryStringArgument(IsOptional = false)]
    public string EntryKey { get; set; } = null!;

    /// <summary>
    /// entryKey should be in the dotted form, because CreateChildControls turns dots into slashes
    /// to find the stored key.
    /// </summary>
    public static string BuildUrl(string entryKey, int? customLanguageId = null)
    {
        var url = HttpArgumentProvider.BuildUrl<EditLanguageValuePage>(
            Arg(nameof(EntryKey), entryKey),
            Arg(nameof(CustomLanguageId), customLanguageId)
        );

        return url;
    }

    protected override void CreateChildControls()
    {
        this.Title = "Edit Language Value - " + this.EntryKey;

        var language = GetCurrentCustomLanguage();
        if (language == null)
        {
            AhControls.Add(
                this.MainContent,
                InfoBox.Error(
                    new H2("Custom Language Required"),
                    new P(
                        "In order to customize a language, you first will need a clone of that language and then select the cloned language in your ",
                        new A(UserPreferencesPage.BuildUrl(), "User Preferences"),
                        ".",
                        new P("View our ", PrivobexDocsLink.Localization(nameof(Localization)), " documentation for more information.")
                    ),
                    new ActionButtonContainer(new ButtonLink(ListLanguagesPage.BuildUrl(), "View Languages") { Target = "_blank" })
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
            // Returning here keeps the editor and its Save handler from being built around a null
            // language.
            return;
        }

        // EntryKey arrives in the dotted row-ID form; the dictionary stores keys with slashes, so
        // "a.b" is looked up as "a/b".
        string dataKey = this.EntryKey.Replace(@".", @"/");
        // rawData supplies the field's current value, while the filtered copy built below is what
        // Save writes.
        FrozenDictionary<string, string> rawData = language.LoadDictionary().ToRawDictionary();
        FrozenDictionary<string, string> fallback = RuntimeLocalizationDictionary.Default.ToRawDictionary();

        // Only keys the default dictionary knows are kept, so the save cannot carry stale keys
        // forward.
        var data = rawData.Where(item => fallback.ContainsKey(item.Key)).ToDictionary(item => item.Key, item => item.Value);

        // The control ID swaps dots for underscores, so the entry key "a.b" gives "txt_a_b".
        var txtTranslation = new AhTextArea
        {
            ID = "txt_" + this.EntryKey.Replace('.', '_'),
            Placeholder = fallback.GetValueOrDefault(dataKey),
            Value =  rawData.GetValueOrDefault(dataKey),
            Rows = 4
        };

        AhControls.Add(
            this.MainContent,
            new P(fallback.GetValueOrDefault(dataKey)),
            new SlimFormField("Translation:", txtTranslation),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(new ButtonLink(EditLanguagePage.BuildUrl(this.CustomLanguageId, this.EntryKey), "View All Values") { Target = "_blank" }),
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {
                        // Unlike the full editor, an empty value is stored as given rather than
                        // removed.
                        if (data.ContainsKey(dataKey))
                            data[dataKey] = txtTranslation.Value;
                        else
                            data.Add(dataKey, txtTranslation.Value);

                        // Culture and NativeName are reused unchanged, so only the entry values
                        // differ from what was loaded.
                        var dictionary = new RuntimeLocalizationDictionary(language.Culture, language.NativeName, data);
                        var customLanguageId = language.CustomId;
                        // Passing the language's own CustomId makes this write target the existing
                        // language rather than add a new one.
                        DB.CustomLanguages_CreateOrUpdateLanguage(language.Culture, language.NativeName, Privobex.Data.YNIndicator.Yes, dictionary.ToXmlString(), customLanguageId);
                        // The cache is cleared only after the database write, so a reload reads
                        // the new dictionary.
                        LanguageCache.Invalidate();
                        this.CloseModalWindow();
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }

    private LanguageInfo? GetCurrentCustomLanguage()
    {
        // An explicit ID wins outright: its lookup result is returned even if null, with no
        // fallback to the user's culture or configuration.
        if (this.CustomLanguageId != null)
            return LanguageInfo.GetCustomLanguage(this.CustomLanguageId.Value);

        // Only non-system languages are candidates here, so a built-in culture matching the user's
        // preference yields the "Custom Language Required" box.
        List<LanguageInfo> customLanguages = LanguageInfo.GetLanguages().Where(l => !l.System).ToList();

        if (!string.IsNullOrWhiteSpace(UserConfig.CurrentCulture))
        {
            // The culture match ignores case, so "de-de" finds "de-DE"; if several custom
            // languages share a culture, the first one listed is used.
            var lang = customLanguages.FirstOrDefault(l => l.Culture.Equals(UserConfig.CurrentCulture, StringComparison.OrdinalIgnoreCase));
            if (lang != null)
                return lang;
        }

        // The site-wide configured language is tried only when the user has no culture preference
        // or no custom language matches it.
        if (ProGetConfig.Web.CustomLanguageId != null)
        {
            // Yields null if the configured ID is not among the custom languages.
            var lang = customLanguages.FirstOrDefault(l => l.CustomId == ProGetConfig.Web.CustomLanguageId);
            return lang;
        }

        // A null result makes CreateChildControls show the "Custom Language Required" box.
        return null;
    }
}
