/*
 * Lets a user edit a connector's allow and block filter lists as one block of text, one rule per
 * line. The connector's stored XML config is parsed once, when the controls are built. Block rules
 * are shown first with a leading "!", then the allow rules. On Save the text is split back into
 * the two lists and written into that same parsed config object. The config is then stored with
 * the connector's existing name, feed type and URL, and the modal closes and refreshes its parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Connectors;

[ModalPage]
[PageTitle("Bulk Edit Filter Rules")]
[CanonicalUrl("/connectors/edit-filter-rules")]
internal sealed class BulkEditConnectorFilterRulesPage : ManageConnectorPageBase
{
    public static string BuildUrl(int connectorId) => HttpArgumentProvider.BuildUrl<BulkEditConnectorFilterRulesPage>(Arg("ConnectorId", connectorId));

    protected override void CreateChildControls()
    {
        var connConfig = ConnectorConfig.FromXml(this.Connector.ConnectorConfiguration_Xml);
        // Missing lists become empty, so the join below never sees null.
        connConfig.DenyFilter ??= [];
        connConfig.AllowFilter ??= [];

        var txtConnectorFilters = new AhTextArea
        {
            Required = false,
            Rows = 10,
            Placeholder = "no filters defined",
            Value = (string.Join("\n", connConfig.DenyFilter.Select(f => "!" + f)) + "\n" + string.Join("\n", connConfig.AllowFilter)).Trim()
        };

        this.MainContent.Add(
            new InfoBox(InfoBoxType.Warning, PrivobexDocsLink.ConnectorFilters("Connector Filters", null), " are not available in ProGet free.  Configured filters will be ignored.") { Visible = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid },
            InfoBox.Info("Enter one filter (e.g. Microsoft.*, JQuery, or !jQuery.Templates) per line. Note that Block filters start with a \"!\"."),
            new SlimFormField("Connector:", this.Connector.Connector_Name),
            new SlimFormField("Filters:", txtConnectorFilters),
            new ActionButtonContainer(
                new PostBackButtonLink("Save", () =>
                {
                    var allowFilter = new List<string>();
                    var denyFilter = new List<string>();

                    // Blank lines are dropped and surrounding whitespace is trimmed, so "  Foo
                    // \n\n" yields only "Foo".
                    foreach (var filter in txtConnectorFilters.Value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        // A bare "!" would become an empty block rule, so it is skipped.
                        if (filter == "!")
                        {
                            continue;
                        }
                        if (filter.StartsWith("!"))
                        {
                            // Only the first "!" is stripped, so "!!x" stores the block rule "!x".
                            denyFilter.Add(filter[1..]);
                        }
                        else
                        {
                            allowFilter.Add(filter);
                        }
                    }

                    // Both lists are replaced outright, so any rule removed from the text is
                    // removed from the config.
                    connConfig.AllowFilter = [.. allowFilter];
                    connConfig.DenyFilter = [.. denyFilter];

                    DB.Connectors_CreateOrUpdateConnector(this.Connector.FeedType_Name, this.Connector.Connector_Name, this.Connector.Connector_Url, connConfig.ToXml(), this.ConnectorId);
                    this.CloseModalWindow(refreshParent: true, forceNextLocation: null);
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
