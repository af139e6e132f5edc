/*
 * Edits the license key in a modal form. Saving trims the key, writes it, clears the stored
 * activation code and deletes every recorded licensing violation in one database transaction. It
 * then invalidates the configuration and licensing caches, sends reapply-configuration and
 * refresh-license messages, and redirects to AutoActivatePage so that a code for the new key is
 * obtained. A secondary button opens the edge node configuration page.
 */
using Privobex.Diagnostics;
using Privobex.Licensing;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Messaging;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Licensing;

[CanonicalUrl("/administration/licensing/change-license-key")]
[LicenseNotRequired]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[PageTitle("Change License Key")]
[SecuredTaskRequired(ProGetSecuredTask.Administration_ManageLanguages)]
internal sealed class ChangeLicenseKeyPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ChangeLicenseKeyPage>();

    protected override void CreateChildControls()
    {
        // The field is prefilled with the currently configured key, is required and accepts at
        // most 200 characters.
        var txtLicenseKey = new AhTextInput
        {
            Value = ProGetConfig.Licensing.Key,
            Required = true,
            MaxLength = 200
        };

        var btnSave = new PostBackButtonLink
        {
            InnerText = "Save",
            ClickAsync = async () =>
            {
                // Trimming keeps pasted leading or trailing whitespace out of the stored key.
                var key = txtLicenseKey.Value.Trim();
                using (var trans = new Privobex.ProGet.Data.DB.Context())
                {
                    // The three writes commit together; if any await throws, CommitTransaction is
                    // never reached and the context is disposed by the using block.
                    trans.BeginTransaction();
                    await trans.Configuration_SetValueAsync("Licensing.Key", key);
                    // The old activation code is emptied, so the new key stays unactivated until
                    // AutoActivatePage stores a fresh code.
                    await trans.Configuration_SetValueAsync("Licensing.ActivationCode", string.Empty);
                    await trans.ProGetLicensingViolations_DeleteAllViolationsAsync();
                    trans.CommitTransaction();
                }
                // Caches are cleared only after the commit, so anything that reloads them sees the
                // committed key.
                ProGetConfig.InvalidateCache();
                LicensingInformation.FlushCache();
                ProGetServiceMessenger.Messenger.SendMessage(new ReapplyConfigurationMessage());
                ProGetServiceMessenger.Messenger.SendMessage(new RefreshLicenseMessage());
                // The redirect stays inside the modal and starts activation immediately.
                this.Context.Response.Redirect(AutoActivatePage.BuildUrl());
            }
        };

        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Warning,
                new P(
                    "Setting an incorrect or invalid license key will immediately deactivate most functionality within ProGet. You can access your current license keys or request a new one at ",
                    new A("my.vendor.example") { Href = "https://my.vendor.example/?utm_source=proget&utm_medium=product&utm_campaign=proget5", Target="_blank" },
                    "."
                )
            ) { IsIdRequired = false },
            new SlimFormField("License key:", txtLicenseKey),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(ConfigureEdgeNodePage.BuildUrl(), "Configure As Edge Node...") { Solid = false, Color = ButtonColor.Light }
                ),
                btnSave,
                new CloseModalButtonLink()
            )
        );
    }
}
