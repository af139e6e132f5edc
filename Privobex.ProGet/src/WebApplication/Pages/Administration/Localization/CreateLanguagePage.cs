/*
 * Renders a modal form that creates a custom language by copying an existing language's culture,
 * native name and localization dictionary. CreateChildControls picks the source language and
 * prefills the two inputs from it. The Create post back stores the trimmed inputs and the source
 * dictionary as XML, then closes the modal by opening EditLanguagePage for the new id.
 */
using Privobex.ExecutionEngine.Variables;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Localization;

[ModalPage, PageTitle("Create Custom Language"), SecuredTaskRequired(ProGetSecuredTask.AdministerPackages), CanonicalUrl("/administration/localization/create-language")]
internal sealed class CreateLanguagePage : ProGetSimplePage
{
    [QueryStringArgument]
    public string Culture { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? CustomLanguageId { get; set; }

    public static string BuildUrl(string culture, int? customLanguageId = null) => HttpArgumentProvider.BuildUrl<CreateLanguagePage>(Arg(nameof(Culture), culture), Arg(nameof(CustomLanguageId), customLanguageId));

    protected override void CreateChildControls()
    {
        // Example: Culture "de-de" with no CustomLanguageId matches a "de-DE" entry; if neither
        // that nor en-US exists, language is null and both inputs start empty.
        var languages = LanguageInfo.GetLanguages().ToList();
        // The source language is chosen by custom id first, then by a case-insensitive culture
        // match, then en-US. A null CustomLanguageId skips the custom id match.
        var language = (CustomLanguageId.HasValue ? languages.FirstOrDefault(l => l.CustomId == CustomLanguageId) : null)
            ?? languages.FirstOrDefault(l => l.Culture.Equals(this.Culture, StringComparison.OrdinalIgnoreCase))
            ?? languages.FirstOrDefault(l => l.Culture.Equals("en-US", StringComparison.OrdinalIgnoreCase));

        var txtCulture = new AhTextInput { Value = language?.Culture, Required = true };
        var txtName = new AhTextInput { Value = language?.NativeName, Required = true };

        this.MainContent.AhControls
        (
            new SlimFormField("Culture:", txtCulture),
            new SlimFormField("Native language name:", txtName),
            new ActionButtonContainer
            (
                new PostBackButtonLink("Create", () =>
                {
                    // With no source language, the new language starts from
                    // RuntimeLocalizationDictionary.Default instead of a copied dictionary.
                    var dictionary = language?.LoadDictionary() ?? RuntimeLocalizationDictionary.Default;

                    // Inputs are trimmed so stray spaces don't become part of the stored culture
                    // or name, and the returned id, unwrapped with .Value, builds the edit page
                    // URL.
                    var id = DB.CustomLanguages_CreateOrUpdateLanguage(txtCulture.Value.Trim(), txtName.Value.Trim(), true, dictionary.ToXmlString()).Value;

                    this.CloseModalWindow(EditLanguagePage.BuildUrl(id));
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
