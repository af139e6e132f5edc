/*
 * Shows a modal form that creates a custom language by copying the string dictionary of an
 * existing language. The source language is chosen once, when the controls are built, and supplies
 * the default culture and native name. On Create, the source dictionary is serialized to XML and
 * stored under the culture and name typed into the form. The modal then closes with the edit-page
 * URL for the new custom language id.
 */
using System.Linq;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Localization;

[ModalPage]
[PageTitle("Create Custom Language")]
[SecuredTaskRequired(ProGetSecuredTask.Admin_ConfigureProGet)]
[CanonicalUrl("/administration/localization/create-language")]
internal sealed class CreateLanguagePage : ProGetSimplePage
{
    [QueryStringArgument]
    public string Culture { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? CustomLanguageId { get; set; }

    public static string BuildUrl(string culture, int? customLanguageId = null) => HttpArgumentProvider.BuildUrl<CreateLanguagePage>(Arg(nameof(Culture), culture), Arg(nameof(CustomLanguageId), customLanguageId));

    protected override void CreateChildControls()
    {
        var languages = LanguageInfo.GetLanguages().ToList();
        // The source is the first language whose CustomId equals the query id. Failing that, it is
        // the first whose culture matches the query culture ignoring case, and then en-US. If none
        // match, language stays null and both inputs start empty.
        var language = languages.FirstOrDefault(l => l.CustomId == this.CustomLanguageId)
            ?? languages.FirstOrDefault(l => l.Culture.Equals(this.Culture, System.StringComparison.OrdinalIgnoreCase))
            ?? languages.FirstOrDefault(l => l.Culture.Equals("en-US", System.StringComparison.OrdinalIgnoreCase));

        var txtCulture = new AhTextInput
        {
            Value = language?.Culture,
            Required = true
        };

        var txtName = new AhTextInput
        {
            Value = language?.NativeName,
            Required = true
        };

        this.MainContent.Add(
            new SlimFormField("Culture:", txtCulture),
            new SlimFormField("Native language name:", txtName),
            new ActionButtonContainer(
                new PostBackButtonLink("Create", () =>
                {
                    // With no source language found, the built-in default dictionary is copied
                    // instead. The new language therefore always starts with a full set of
                    // strings.
                    var dictionary = language?.LoadDictionary() ?? RuntimeLocalizationDictionary.Default;
                    var culture = txtCulture.Value.Trim();
                    var name = txtName.Value.Trim();
                    var xml = dictionary.ToXmlString();

                    // Null goes in the last argument, where EditLanguagePage passes an existing
                    // CustomId. The returned nullable id is unwrapped with .Value, which throws
                    // InvalidOperationException if the call returns null.
                    int customLanguageId = Data.DB.CustomLanguages_CreateOrUpdateLanguage(culture, name, true, xml, null).Value;
                    this.CloseModalWindow(EditLanguagePage.BuildUrl(customLanguageId));
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
