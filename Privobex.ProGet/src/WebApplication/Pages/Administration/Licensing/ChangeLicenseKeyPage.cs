/*
 * Shows a modal form for replacing the license key, pre-filled with the key currently configured.
 * Save trims the input and stores it, then calls ProGetServiceMessenger.RestartNodes and redirects
 * to AutoActivatePage, so an activation attempt for the new key follows at once. A left-aligned
 * button leads to ConfigureEdgeNodePage instead.
 */
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Licensing;

using Web = Privobex.Web;

[PageTitle("Change License Key")]
[SecuredTaskRequired(ProGetSecuredTask.ManageGlobalConfiguration)]
[LicenseNotRequired]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[CanonicalUrl("/administration/licensing/change-license-key")]
internal sealed class ChangeLicenseKeyPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ChangeLicenseKeyPage>();

    protected override void CreateChildControls()
    {
        // The field must not be empty and is capped at 200 characters on the form.
        var txtLicenseKey = new AhTextInput
        {
            Value = ProGetConfig.Licensing.Key,
            Required = true,
            MaxLength = 200
        };

        var lbSubmit = new PostBackButtonLink
        {
            InnerText = "Save",
            Click = () =>
            {
                // Trimming removes stray whitespace from a pasted key, so " ABC-123 " is stored as
                // "ABC-123".
                var key = txtLicenseKey.Value.Trim();
                // The key is stored before the restart call and the redirect, so both of them see
                // the new key.
                ProGetConfig.Licensing.SetKey(key);
                ProGetServiceMessenger.RestartNodes();
                Context.Response.Redirect(AutoActivatePage.BuildUrl());
            }
        };

        this.MainContent.AhAdd(
            new InfoBox(
                InfoBoxType.Information,
                new P(
                    "Setting an incorrect or invalid license key will immediately deactivate most functionality within ProGet. You can access your current license keys or request a new one at ",
                    new A("portal.example")
                    {
                        Href = "https://portal.example/?utm_source=proget&utm_medium=product&utm_campaign=proget26",
                        Target = "_blank"
                    },
                    "."
                )
                {
                    // This paragraph is static and is never looked up by ID, so it is rendered
                    // without one.
                    IsIdRequired = false
                }
            ),

            new SlimFormField("License key:", txtLicenseKey),

            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(ConfigureEdgeNodePage.BuildUrl(), "Configure As Edge Node...")
                    {
                        Solid = false,
                        Color = Web.Controls.ButtonLinks.ButtonColor.Blue
                    }
                ),
                lbSubmit,
                new CloseModalButtonLink()
            )
        );
    }
}
