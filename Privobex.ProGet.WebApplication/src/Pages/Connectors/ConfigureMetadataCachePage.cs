/*
 * Edits the metadata caching settings in a connector's XML config: whether caching is on, the
 * cache period in minutes, and the maximum number of entries. Unset values are shown as 30 minutes
 * and 100 entries. On Save the config is parsed again from the connector loaded for this request
 * and changed. It is then written back with the connector's existing name, feed type and URL,
 * after which the modal closes and refreshes its parent. A page-specific script is included
 * through AddSideBySideResources.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Components;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Connectors;

[ModalPage]
[PageTitle("Configure Metadata Caching")]
[CanonicalUrl("/connectors/configure-metadata-cache")]
internal sealed class ConfigureMetadataCachePage : ManageConnectorPageBase
{
    public static string BuildUrl(int connectorId) => HttpArgumentProvider.BuildUrl<ConfigureMetadataCachePage>(Arg("ConnectorId", connectorId));

    protected override void CreateChildControls()
    {
        var config = ConnectorConfig.FromXml(this.Connector.ConnectorConfiguration_Xml);
        var chkMetadataCacheEnabled = new AhCheckboxInput
        {
            ID = nameof(chkMetadataCacheEnabled),
            LabelText = "Cache metadata queries",
            Checked = config.MetadataCacheEnabled
        };
        var txtCachePeriod = new AhTextInput
        {
            Type = ValidationType.Integer,
            Value = (config.MetadataCacheMinutes ?? 30).ToString()
        };
        var txtCacheCount = new AhTextInput
        {
            Type = ValidationType.Integer,
            Value = (config.MetadataCacheEntryCount ?? 100).ToString()
        };

        this.MainContent.Add(
            new InfoBox(InfoBoxType.Warning, PrivobexDocsLink.Connectors("Connector Metadata Caching", null), " is not available in ProGet free.  Configured metadata caching will be ignored.") { Visible = LicensingInformation.IsFreeEditionOrInvalid },
            new SlimFormField("Enabled:", chkMetadataCacheEnabled),
            new SlimFormField("Cache period (minutes):", txtCachePeriod) { Classes = { "metadata-cache" } },
            new SlimFormField("Maximum cache entries:", txtCacheCount) { Classes = { "metadata-cache" } },
            new ActionButtonContainer(
                new PostBackButtonLink("Save", () =>
                {
                    // Parsing the stored XML again means every other setting in it is written back
                    // unchanged, and only the three cache values change.
                    var config = ConnectorConfig.FromXml(this.Connector.ConnectorConfiguration_Xml);

                    if (chkMetadataCacheEnabled.Checked)
                    {
                        config.MetadataCacheEnabled = true;
                        // When AH.ParseInt yields null, the default is saved instead: 30 minutes
                        // here and 100 entries below.
                        config.MetadataCacheMinutes = AH.ParseInt(txtCachePeriod.Value) ?? 30;
                        config.MetadataCacheEntryCount = AH.ParseInt(txtCacheCount.Value) ?? 100;
                    }
                    else
                    {
                        // Disabling clears both numbers to null, so reopening the page shows the
                        // 30 and 100 defaults again rather than the old values.
                        config.MetadataCacheEnabled = false;
                        config.MetadataCacheMinutes = null;
                        config.MetadataCacheEntryCount = null;
                    }

                    DB.Connectors_CreateOrUpdateConnector(this.Connector.FeedType_Name, this.Connector.Connector_Name, this.Connector.Connector_Url, config.ToXml(), this.ConnectorId);
                    this.CloseModalWindow(refreshParent: true, forceNextLocation: null);
                }),
                new CloseModalButtonLink()
            )
        );
    }
    /// <summary>
    /// Adds the page's own script, whose path follows the page's source file name with a .js
    /// suffix.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new JavascriptResource("/pages/connectors/configuremetadatacachepage.cs.js"));
    }
}
