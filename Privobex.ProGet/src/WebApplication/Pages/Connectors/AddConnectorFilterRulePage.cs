/*
 * Adds one name filter to a connector's allow or block list. The connector's XML configuration is
 * read, and the typed pattern is appended to AllowFilter or DenyFilter depending on the Behavior
 * choice. The connector is then saved again with its feed type, name and URL unchanged and only
 * the configuration replaced. A warning shows when the license is free, edge node or invalid, and
 * a link leads to the bulk editor for the same connector.
 */
using System;
using System.Web;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Connectors;

[PageTitle("Add Filter Rule")]
[CanonicalUrl("/connectors/add-filter-rule")]
[ModalPage]
internal sealed partial class AddConnectorFilterRulePage : ManageConnectorPageBase
{
    public static string BuildUrl(int connectorId)
    {
        return HttpArgumentProvider.BuildUrl<AddConnectorFilterRulePage>(Arg("ConnectorId", connectorId));
    }

    protected override void CreateChildControls()
    {
        // Returns a one-element array when the list is null or empty. Otherwise Array.Resize
        // copies into a new array one slot longer and the value goes last, e.g. A plus B gives A,
        // B. Duplicates are not checked.
        static string[] AppendRule(string[] array, string value)
        {
            if (array == null || array.Length == 0)
                return new[] { value };

            Array.Resize(ref array, array.Length + 1);
            array[array.Length - 1] = value;
            return array;
        }

        var txtName = new AhTextInput
        {
            Required = true,
            MaxLength = 200,
            Placeholder = "e.g. Microsoft.* or JQuery"
        };
        var ddlBehavior = new SelectList(
            new SelectListItem("Allow", "allow", true),
            new SelectListItem("Block", "block")
        );

        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Warning,
                PrivobexDocsLink.ConnectorFilters("Connector Filters"),
                " are not available in ProGet free.  Configured filters will be ignored."
            )
            {
                Visible = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
            },
            new SlimFormField("Connector name:", this.Connector.Connector_Name),
            new SlimFormField("Name filter:", txtName),
            new SlimFormField("Behavior:", ddlBehavior),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(BulkEditConnectorFilterRulesPage.BuildUrl(this.ConnectorId), "Bulk Edit Filters") { Color = ButtonColor.Light }
                ),
                new PostBackButtonLink("Save", () =>
                {
                    // Parsing the stored XML and writing the whole object back keeps every other
                    // setting in it, so only the one filter array changes.
                    var config = ConnectorConfig.FromXml(this.Connector.ConnectorConfiguration_Xml);

                    // Any value other than "allow" goes to the block list; "allow" is the default
                    // selection.
                    if (ddlBehavior.SelectedValue == "allow")
                    {
                        config.AllowFilter = AppendRule(config.AllowFilter, txtName.Value);   
                    }
                    else
                    {
                        config.DenyFilter = AppendRule(config.DenyFilter, txtName.Value);
                    }

                    DB.Connectors_CreateOrUpdateConnector(
                        this.Connector.FeedType_Name,
                        this.Connector.Connector_Name,
                        this.Connector.Connector_Url,
                        config.ToXml(),
                        ConnectorId: this.ConnectorId
                    );
                    this.CloseModalWindow(true);
                }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}
