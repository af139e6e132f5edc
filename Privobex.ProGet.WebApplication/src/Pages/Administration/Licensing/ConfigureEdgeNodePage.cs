/*
 * Configures the instance as an edge node, or turns that mode off, in a modal form. The three text
 * fields are prefilled from the licensing configuration. Save sets the edge-node flag and the
 * trimmed name, category and subcategory, deletes all licensing violations, invalidates the
 * configuration and licensing caches, and closes the modal. The Disable button is shown only while
 * the flag is on, and it only clears the flag.
 */
using Privobex.Diagnostics;
using Privobex.Licensing;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Licensing;

[CanonicalUrl("/administration/licensing/configure-edge-node")]
[LicenseNotRequired]
[ModalPage]
[PageTitle("Configure Edge Node")]
[SecuredTaskRequired(ProGetSecuredTask.Administration_ManageLanguages)]
internal sealed class ConfigureEdgeNodePage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConfigureEdgeNodePage>();

    protected override void CreateChildControls()
    {
        // The machine name is only a placeholder hint; an empty field saves an empty string, not
        // the machine name.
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

        // The configuration values are assigned before the caches are invalidated, so the reload
        // picks up the new settings.
        var btnSave = new PostBackButtonLink("Save", () =>
        {
            ProGetConfig.Licensing.EdgeNode = true;
            ProGetConfig.Licensing.EdgeNodeName = txtInstanceName.Value.Trim();
            ProGetConfig.Licensing.EdgeNodeCategory = txtCategoryName.Value.Trim();
            ProGetConfig.Licensing.EdgeNodeSubcategory = txtSubcategoryName.Value.Trim();
            
            // Unlike ChangeLicenseKeyPage, this deletion runs synchronously and outside any
            // transaction.
            DB.ProGetLicensingViolations_DeleteAllViolations();
            ProGetConfig.InvalidateCache();
            LicensingInformation.FlushCache();
            this.CloseModalWindow();
        });

        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Warning,
                new P(new I("Using this feature requires configuring a separate, \"ProGet Enterprise Edge Hub\" instance. This type of license is available on a preview basis; let us know if you'd like to try it out.")),
                new P("When configured as an Edge Node, this instance of ProGet will be able to pull packages, container images, and assets from another ProGet Edge Hub instance. Nearly all other functionality, including adding packages to feeds using the API, will be disabled.")
            ),
            new SlimFormField("Instance name:", txtInstanceName),
            new SlimFormField("Category:", txtCategoryName){HelpText = "This is for display purposes on the ProGet Hub Instance"},
            new SlimFormField("Subcategory:", txtSubcategoryName),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new PostBackButtonLink("Disable Edge Node", () =>
                    {
                        // The stored name, category and subcategory are kept, so re-enabling shows
                        // them prefilled.
                        ProGetConfig.Licensing.EdgeNode = false;
                        this.CloseModalWindow();
                    })
                    {
                        // Visibility is decided when the page is built, from the flag's value at
                        // that moment.
                        Color = ButtonColor.Light,
                        Visible = ProGetConfig.Licensing.EdgeNode
                    }
                ),
                btnSave,
                new CloseModalButtonLink()
            )
        );
    }
}
