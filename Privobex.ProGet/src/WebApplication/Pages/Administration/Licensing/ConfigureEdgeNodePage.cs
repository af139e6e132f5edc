/*
 * Edits the edge-node settings: the instance name, a category and an optional subcategory. Each
 * text box starts with the stored value. Save switches on edge-node mode and writes the trimmed
 * values. It then deletes every recorded licensing violation, clears the configuration and
 * licensing caches and closes the modal. The Disable button only clears the edge-node flag, and it
 * appears only while that flag is set.
 */
using System;
using Privobex.Licensing;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Pages.Administration.Credentials;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Licensing;

using Web = Privobex.Web;

[PageTitle("Configure Edge Node")]
[SecuredTaskRequired(ProGetSecuredTask.ManageGlobalConfiguration)]
[LicenseNotRequired]
[ModalPage]
[CanonicalUrl("/administration/licensing/configure-edge-node")]
internal sealed class ConfigureEdgeNodePage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConfigureEdgeNodePage>();

    protected override void CreateChildControls()
    {
        // The placeholder is the machine name, which is also the name LicensingOverviewPage shows
        // when the stored name is empty.
        var txtInstanceName = new AhTextInput
        {
            Placeholder = Environment.MachineName,
            Value = ProGetConfig.Licensing.EdgeNodeName
        };

        var txtCategoryName = new AhTextInput
        {
            Placeholder = "e.g. region, city, etc.",
            Value = ProGetConfig.Licensing.EdgeNodeCategory
        };

        var txtSubcategoryName = new AhTextInput
        {
            Placeholder = "optional",
            Value = ProGetConfig.Licensing.EdgeNodeSubcategory
        };

        var lbSave = new PostBackButtonLink(
            "Save",
            () =>
            {
                // All four settings are written before the caches are cleared, so the next read of
                // the configuration and licensing state picks up the new values.
                ProGetConfig.Licensing.EdgeNode = true;
                ProGetConfig.Licensing.EdgeNodeName = txtInstanceName.Value.Trim();
                ProGetConfig.Licensing.EdgeNodeCategory = txtCategoryName.Value.Trim();
                ProGetConfig.Licensing.EdgeNodeSubcategory = txtSubcategoryName.Value.Trim();
                // Existing violation records are deleted as part of entering edge-node mode.
                DB.ProGetLicensingViolations_DeleteAllViolations();
                // The configuration cache is cleared before the licensing cache is flushed, so
                // licensing data is rebuilt from the fresh configuration.
                ProGetConfig.InvalidateCache();
                LicensingInformation.FlushCache();

                // Closes the dialog with the same arguments as the Disable path.
                this.CloseModalWindow(true, null, null);
            }
        );

        var lbDisable = new PostBackButtonLink(
            "Disable Edge Node",
            () =>
            {
                // Disabling keeps the stored name, category and subcategory, so they pre-fill the
                // form if edge-node mode is turned on again. It also clears no cache and deletes
                // no violations, unlike Save.
                ProGetConfig.Licensing.EdgeNode = false;
                this.CloseModalWindow(true, null, null);
            }
        )
        {
            // Visibility is read when the page is built, so the button appears only if the
            // instance is already an edge node.
            Color = Web.Controls.ButtonLinks.ButtonColor.Blue,
            Visible = ProGetConfig.Licensing.EdgeNode
        };

        this.MainContent.AhAdd(
            new InfoBox(
                InfoBoxType.Information,
                new P(new I("Using this feature requires configuring a separate, \"ProGet Enterprise Edge Hub\" instance. This type of license is available on a preview basis; let us know if you'd like to try it out.")),
                new P("When configured as an Edge Node, this instance of ProGet will be able to pull packages, container images, and assets from another ProGet Edge Hub instance. Nearly all other functionality, including adding packages to feeds using the API, will be disabled.")
            ),
            new SlimFormField("Instance name:", txtInstanceName),
            new SlimFormField("Category:", txtCategoryName)
            {
                HelpText = (LiteralHtml)"This is for display purposes on the ProGet Hub Instance"
            },
            new SlimFormField("Subcategory:", txtSubcategoryName),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    lbDisable
                ),
                lbSave,
                new CloseModalButtonLink()
            )
        );
    }
}
