/*
 * Modal form that edits the announcement banner's message and expiry in ProGetConfig.Web. Save
 * writes both values, invalidates the config cache and closes the modal with a true result.
 */
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.ProGet.WebApplication.Pages.Administration;

[ModalPage]
[PageTitle("Announcement Banner Configuration")]
[CanonicalUrl("/administration/announcement-banner")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSettings)]
internal sealed class ConfigureAnnouncementBannerPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConfigureAnnouncementBannerPage>();

    protected override void CreateChildControls()
    {
        var txtBannerText = new AhTextInput
        {
            Value = ProGetConfig.Web.AdminBannerMessage,
            Placeholder = "(do not show a banner)",
        };
        var txtBannerExpiry = new AhTextInput
        {
            Value = ProGetConfig.Web.AdminBannerExpiry?.ToString(),
            Placeholder = "does not expire",
        };

        this.MainContent.Add(
            new InfoBox(InfoBoxType.Informational, "This text will be shown at the top of all pages until the expiry is reached."),
            new SlimFormField("Banner Text:", txtBannerText),
            new SlimFormField("Expiry (UTC):", txtBannerExpiry),
            new ActionButtonContainer(
                new PostBackButtonLink("Save", () =>
                {
                    ProGetConfig.Web.AdminBannerMessage = txtBannerText.Value;
                    ProGetConfig.Web.AdminBannerExpiry = AH.ParseDate(txtBannerExpiry.Value);
                    // Called only after both values are written, so a reload of the cached config
                    // picks up both changes together.
                    ProGetConfig.InvalidateCache();
                    CloseModalWindow(true);
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
