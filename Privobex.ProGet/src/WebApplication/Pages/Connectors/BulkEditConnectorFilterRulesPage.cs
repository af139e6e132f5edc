/*
 * Shows all of a connector's name filters in one text area, one per line, with block filters
 * marked by a leading "!", and on Save rebuilds both lists from the text. The allow and deny
 * arrays are replaced outright, so removing a line removes that filter. The connector is saved
 * with its feed type, name and URL unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Privobex.ProGet.Data;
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

namespace Privobex.ProGet.WebApplication.Pages.Connectors;

[PageTitle("Bulk Edit Filter Rules")]
[CanonicalUrl("/connectors/edit-filter-rules")]
[ModalPage]
internal sealed partial class BulkEditConnectorFilterRulesPage : ManageConnectorPageBase
{
    public static string BuildUrl(int connectorId)
    {
        return HttpArgumentProvider.BuildUrl<BulkEditConnectorFilterRulesPage>(Arg("ConnectorId", connectorId));
    }

    protected override void CreateChildControls()
    {
        var connConfig = ConnectorConfig.FromXml(this.Connector.ConnectorConfiguration_Xml);
        // Null lists become empty so the Select and Join below don't fail.
        connConfig.DenyFilter ??= [];
        connConfig.AllowFilter ??= [];

        // Block filters come first, then allow filters, e.g. DenyFilter x and AllowFilter a, b
        // give the three lines !x, a, b. With both lists empty the joined text is just a newline,
        // which Trim reduces to an empty box.
        var txtConnectorFilters = new AhTextArea
        {
            Required = false,
            Rows = 10,
            Placeholder = "no filters defined",
            Value = (string.Join("\n", connConfig.DenyFilter.Select(f => "!" + f)) + "\n" + string.Join("\n", connConfig.AllowFilter)).Trim()
        };

        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Warning,
                PrivobexDocsLink.ConnectorFilters("Connector Filters"),
                " are not available in ProGet free.  Configured filters will be ignored."
            )
            {
                Visible = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
            },
            InfoBox.Info("Enter one filter (e.g. Microsoft.*, JQuery, or !jQuery.Templates) per line. Note that Block filters start with a \"!\"."),
            new SlimFormField("Connector:", this.Connector.Connector_Name),
            new SlimFormField("Filters:", txtConnectorFilters),
            new ActionButtonContainer(
                new PostBackButtonLink("Save", () =>
                {
                    var allowList = new List<string>();
                    var denyList = new List<string>();

                    // Blank lines are dropped and each line is trimmed, so a carriage return from
                    // Windows line endings doesn't end up in a filter.
                    foreach (var line in txtConnectorFilters.Value.Split(['\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        // A bare "!" would give an empty block filter, so it's ignored.
                        if (line == "!")
                            continue;

                        // Only the first character is stripped: "!jQuery.Templates" becomes the
                        // block filter "jQuery.Templates".
                        if (line.StartsWith('!'))
                            denyList.Add(line[1..]);
                        else
                            allowList.Add(line);
                    }

                    connConfig.AllowFilter = allowList.ToArray();
                    connConfig.DenyFilter = denyList.ToArray();

                    DB.Connectors_CreateOrUpdateConnector(
                        this.Connector.FeedType_Name,
                        this.Connector.Connector_Name,
                        this.Connector.Connector_Url,
                        connConfig.ToXml(),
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
