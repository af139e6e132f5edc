/*
 * Shows a confirmation modal for deleting one custom language by id. The Delete post back removes
 * the row, invalidates LanguageCache and closes the modal.
 */
using Privobex.ProGet.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Localization;

[ModalPage, SecuredTaskRequired(ProGetSecuredTask.AdministerPackages), CanonicalUrl("/administration/localization/delete-language")]
internal sealed class DeleteLanguagePage : ProGetSimplePage
{
    [QueryStringArgument]
    public int CustomLanguageId { get; set; }

    public static string BuildUrl(int customLanguageId) => HttpArgumentProvider.BuildUrl<DeleteLanguagePage>(Arg(nameof(CustomLanguageId), customLanguageId));

    protected override void CreateChildControls()
    {
        var lang = DB.CustomLanguages_GetLanguage(this.CustomLanguageId);
        // An unknown id leaves the page with no title override and no controls, so there is
        // nothing to confirm or delete.
        if (lang == null)
            return;

        this.Title = $"Delete {lang.Language_Name} ({lang.Culture_Name})";

        this.MainContent.AhControls
        (
            InfoBox.Warning("Are you sure you want to delete this custom language? This cannot be undone."),
            new ActionButtonContainer
            (
                new PostBackButtonLink("Delete Custom Language", () =>
                {
                    DB.CustomLanguages_DeleteLanguage(this.CustomLanguageId);
                    // Invalidated after the delete so later lookups through LanguageCache stop
                    // returning the removed language.
                    LanguageCache.Invalidate();
                    this.CloseModalWindow();
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
