/*
 * Shows a modal confirmation for permanently deleting one custom language, looked up by the id in
 * the query string. Confirming removes the database record, clears the language cache and closes
 * the modal.
 */
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Localization;

[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.Admin_ConfigureProGet)]
[CanonicalUrl("/administration/localization/delete-language")]
internal sealed class DeleteLanguagePage : ProGetSimplePage
{
    [QueryStringArgument]
    public int CustomLanguageId { get; set; }

    public static string BuildUrl(int customLanguageId) => HttpArgumentProvider.BuildUrl<DeleteLanguagePage>(Arg(nameof(CustomLanguageId), customLanguageId));

    protected override void CreateChildControls()
    {
        var language = Data.DB.CustomLanguages_GetLanguage(this.CustomLanguageId);
        // An unknown id leaves the page with no title, warning or buttons, so nothing can be
        // deleted.
        if (language == null)
        {
            return;
        }

        this.Title = $"Delete {language.Language_Name} ({language.Culture_Name})";
        this.MainContent.Add(
            InfoBox.Warning("Are you sure you want to delete this custom language? This cannot be undone."),
            new ActionButtonContainer(
                new PostBackButtonLink("Delete Custom Language", () =>
                {
                    Data.DB.CustomLanguages_DeleteLanguage(this.CustomLanguageId);
                    // The cache is cleared after the delete so that later language lookups reload
                    // and no longer include the removed entry.
                    LanguageCache.Invalidate();
                    this.CloseModalWindow(true);
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
