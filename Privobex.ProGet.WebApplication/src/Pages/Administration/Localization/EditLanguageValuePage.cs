/*
 * Edits one localization entry of a custom language in a modal. The page first resolves the
 * language: an explicit ID, otherwise a custom language matching the user's culture, otherwise the
 * configured default custom language. If none is found it shows guidance and stops. Otherwise it
 * shows the default text and a text area. Save merges the value into the language's dictionary,
 * stores the whole dictionary as XML and invalidates the language cache.
 */
using System.Collections.Frozen;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Users;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Localization;

[CanonicalUrl("/administration/localization/edit-language-value")]
[PageTitle("Edit Language Value")]
[SecuredTaskRequired(ProGetSecuredTask.Administration_ManageLanguages)]
[ModalPage(MinimumHeight = 350)]
internal sealed class EditLanguageValuePage : ProGetSimplePage
{
    /// <summary>
    /// When omitted, GetCurrentCustomLanguage chooses the language from the user's culture or the
    /// site configuration.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? CustomLanguageId { get; set; }
    /// <summary>
    /// The entry key arrives in dotted form and is converted to slash-separated dictionary keys
    /// below.
    /// </summary>
    [QueryStringArgument(IsOptional = false)]
    public string? EntryKey { get; set; }

    public static string BuildUrl(string? entryKey, int? customLanguageId = null) => HttpArgumentProvider.BuildUrl<EditLanguageValuePage>(Arg(nameof(EntryKey), entryKey), Arg(nameof(CustomLanguageId), customLanguageId));

    protected override void CreateChildControls()
    {
        this.Title = "Edit Language Value - " + this.EntryKey;

        var customLanguage = this.GetCurrentCustomLanguage();
        // Without a custom language there is nothing to save into, so the page renders only
        // guidance and a close button.
        if (customLanguage == null)
        {
            this.MainContent.Add(
                InfoBox.Error(
                    new H2("Custom Language Required"),
                    new P(
                        "In order to customize a language, you first will need a clone of that language and then select the cloned language in your ",
                        new A(UserPreferencesPage.BuildUrl(), "User Preferences"),
                        ".",
                        new P(
                            "View our ",
                            PrivobexDocsLink.Localization(),
                            " documentation for more information."
                        )
                    ),
                    new ActionButtonContainer(
                        new ButtonLink(ListLanguagesPage.BuildUrl(), "View Languages") { Target = "_blank" }
                    )
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );

            return;
        }

        // Dictionary keys use slashes, for example "Feeds.Title" becomes "Feeds/Title".
        var dataKey = this.EntryKey!.Replace(".", "/");
        var existingEntries = customLanguage.LoadDictionary().ToRawDictionary();
        var fallback = RuntimeLocalizationDictionary.Default.ToRawDictionary();
        // Only entries whose keys also exist in the default dictionary are kept, so saving writes
        // back just those keys plus the edited one.
        var data = existingEntries.Where(item => fallback.ContainsKey(item.Key)).ToDictionary(item => item.Key, item => item.Value);
        // For "Feeds.Title" the ID is "txt_Feeds_Title"; the placeholder shows the default text
        // when no translation exists.
        var txtTranslation = new AhTextArea
        {
            ID = "txt_" + this.EntryKey.Replace('.', '_'),
            Placeholder = fallback.GetValueOrDefault(dataKey),
            Value = existingEntries.GetValueOrDefault(dataKey),
            Rows = 4
        };

        this.MainContent.Add(
            new P(fallback.GetValueOrDefault(dataKey)),
            new SlimFormField("Translation:", txtTranslation),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(new ButtonLink(EditLanguagePage.BuildUrl(this.CustomLanguageId, this.EntryKey), "View All Values") { Target = "_blank" }),
                new PostBackButtonLink("Save", () =>
                {
                    if (data.ContainsKey(dataKey))
                        data[dataKey] = txtTranslation.Value;
                    else
                        data.Add(dataKey, txtTranslation.Value);

                    // The dictionary is rebuilt with the language's own culture and native name;
                    // passing its custom ID makes the call update that language.
                    var loc = new RuntimeLocalizationDictionary(customLanguage.Culture, customLanguage.NativeName, data);
                    int? customLanguageId = customLanguage.CustomId;
                    DB.CustomLanguages_CreateOrUpdateLanguage(customLanguage.Culture, customLanguage.NativeName, true, loc.ToXmlString(), customLanguageId);

                    // Invalidation makes the new translation take effect without waiting for the
                    // cache to expire.
                    LanguageCache.Invalidate();

                    this.CloseModalWindow();
                }),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Resolution order matters. An explicit ID wins even for an ID the other paths would skip.
    /// Next comes a non-system language whose culture equals the user's culture ignoring case, so
    /// "DE-de" matches "de-DE". Last is the configured default custom ID. The result is null when
    /// no path applies.
    /// </summary>
    private LanguageInfo GetCurrentCustomLanguage()
    {
        if (this.CustomLanguageId != null)
            return LanguageInfo.GetCustomLanguage(this.CustomLanguageId.Value);

        var customLanguages = LanguageInfo.GetLanguages().Where(l => !l.System).ToList();
        if (!string.IsNullOrWhiteSpace(UserConfig.CurrentCulture))
        {
            var match = customLanguages.FirstOrDefault(l => l.Culture.Equals(UserConfig.CurrentCulture, StringComparison.OrdinalIgnoreCase));
            if (match != null)
                return match;
        }

        if (ProGetConfig.Web.CustomLanguageId != null)
            return customLanguages.First(l => l.CustomId == ProGetConfig.Web.CustomLanguageId);

        return null;
    }
}
