/*
 * Adds one name filter to an existing connector's allow or block list from a modal. On Save the
 * connector's configuration XML is parsed and the name is appended to the list chosen in the
 * drop-down. The connector is then written back with its current feed type, name and URL plus the
 * new XML. AddFilter does the append.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Connectors
{
    [PageTitle("Add Filter Rule")]
    [CanonicalUrl("/connectors/add-filter-rule")]
    [ModalPage]
    internal sealed class AddConnectorFilterRulePage : ManageConnectorPageBase
    {
        public static string BuildUrl(int connectorId) => HttpArgumentProvider.BuildUrl<AddConnectorFilterRulePage>(Arg(nameof(ConnectorId), connectorId));

        protected override void CreateChildControls()
        {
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

            // The warning box is always built but is shown only when the licensing check reports a
            // free edition, an edge node or an invalid license; the rule is saved either way.
            AhControls.Add(
                this.MainContent,
                new InfoBox(InfoBoxType.Warning, PrivobexDocsLink.ConnectorFilters("Connector Filters"), " are not available in ProGet free.  Configured filters will be ignored.") { Visible = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid },
                new SlimFormField("Connector name:", this.Connector.Connector_Name),
                new SlimFormField("Name filter:", txtName),
                new SlimFormField("Behavior:", ddlBehavior),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(BulkEditConnectorFilterRulesPage.BuildUrl(this.ConnectorId), "Bulk Edit Filters") { Color = ButtonColor.TealLight }
                    ),
                    new PostBackButtonLink("Save", () =>
                    {
                        var config = ConnectorConfig.FromXml(this.Connector.ConnectorConfiguration_Xml);

                        // Any value other than "allow" goes to the deny list, so "block" is the
                        // only other value the drop-down can send.
                        if (ddlBehavior.SelectedValue == "allow")
                        {
                            config.AllowFilter = AddFilter(config.AllowFilter, txtName.Value);
                        }
                        else
                        {
                            config.DenyFilter = AddFilter(config.DenyFilter, txtName.Value);
                        }

                        // Feed type, name and URL are resent from the loaded connector, so only
                        // the configuration XML differs from what is stored.
                        DB.Connectors_CreateOrUpdateConnector(
                            feedType: this.Connector.FeedType_Name,
                            name: this.Connector.Connector_Name,
                            url: this.Connector.Connector_Url,
                            config: config.ToXml(),
                            connectorId: this.ConnectorId
                        );

                        this.CloseModalWindow(true);
                    }),
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Returns the list with value appended at the end. A null or empty input gives a new
        /// one-element array. Otherwise Array.Resize allocates a longer array and copies the old
        /// items into it. For example ["Microsoft.*"] plus "JQuery" gives ["Microsoft.*",
        /// "JQuery"]. Duplicates are not checked, so adding the same name twice stores it twice.
        /// </summary>
        internal static string[] AddFilter(string[]? array, string value)
        {
            if (array is null || array.Length == 0)
            {
                return new[] { value };
            }

            // Resize points the parameter at a new array one element longer, and the caller's
            // array keeps its old length, which is why the result is returned and assigned back by
            // the caller.
            System.Array.Resize(ref array, array.Length + 1);
            array[array.Length - 1] = value;
            return array;
        }
    }
}
