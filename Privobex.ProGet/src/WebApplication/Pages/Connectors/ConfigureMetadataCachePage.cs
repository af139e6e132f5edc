/*
 * A modal page that edits a connector's metadata cache settings: an enabled flag, a cache period
 * in minutes and a maximum entry count. Connector and ConnectorId come from
 * ManageConnectorPageBase. On Save the stored XML configuration is parsed again, and the three
 * cache values are either set or cleared. The connector is then written back with its other fields
 * unchanged and the modal closes. A warning appears for free or invalid licenses, but saving still
 * works there.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.UPack;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;

namespace Privobex.ProGet.WebApplication.Pages.Connectors
{
    [PageTitle("Configure Metadata Caching")]
    [ModalPage]
    [CanonicalUrl("/connectors/configure-metadata-cache")]
    internal sealed class ConfigureMetadataCachePage : ManageConnectorPageBase
    {
        public static string BuildUrl(int connectorId) => HttpArgumentProvider.BuildUrl<ConfigureMetadataCachePage>(Arg(nameof(ConnectorId), connectorId));

        protected override void CreateChildControls()
        {

            var config = ConnectorConfig.FromXml(this.Connector.ConnectorConfiguration_Xml);

            var chkMetadataCacheEnabled = new AhCheckboxInput()
            {
                ID = "chkMetadataCacheEnabled",
                LabelText = "Cache metadata queries",
                Checked = config.MetadataCacheEnabled
            };

            // Defaults of 30 minutes and 100 entries fill the boxes when the configuration has no
            // value, which is the case after caching was disabled here.
            var txtCachePeriod = new AhTextInput
            {
                Type = ValidationType.IntegerPositive,
                Value = (config.MetadataCacheMinutes ?? 30).ToString()
            };

            var txtCacheCount = new AhTextInput
            {
                Type = ValidationType.IntegerPositive,
                Value = (config.MetadataCacheEntryCount ?? 100).ToString()
            };

            // The warning only informs; the form below stays usable and saves whatever the license
            // allows.
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning, PrivobexDocsLink.Connectors("Connector Metadata Caching"), " is not available in ProGet free.  Configured metadata caching will be ignored.") { Visible = LicensingInformation.IsFreeEditionOrInvalid },
                new SlimFormField("Enabled:", chkMetadataCacheEnabled),
                new SlimFormField("Cache period (minutes):", txtCachePeriod) { Classes = { "metadata-cache" } },
                new SlimFormField("Maximum cache entries:", txtCacheCount) { Classes = { "metadata-cache" } },
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () =>
                    {
                        // The configuration is parsed again from the stored XML rather than
                        // reusing the copy used for display, so only the cache fields change in
                        // the XML that is saved.
                        var config = ConnectorConfig.FromXml(this.Connector.ConnectorConfiguration_Xml);
                        if (chkMetadataCacheEnabled.Checked)
                        {
                            config.MetadataCacheEnabled = true;
                            // When AH.ParseInt yields null, the period falls back to 30 and the
                            // entry count to 100, the same defaults shown on the form.
                            config.MetadataCacheMinutes = AH.ParseInt(txtCachePeriod.Value) ?? 30;
                            config.MetadataCacheEntryCount = AH.ParseInt(txtCacheCount.Value) ?? 100;
                        }
                        else
                        {
                            // Disabling clears both numbers to null, so re-opening the page later
                            // shows the 30 and 100 defaults again.
                            config.MetadataCacheEnabled = false;
                            config.MetadataCacheMinutes = null;
                            config.MetadataCacheEntryCount = null;
                        }
                        DB.Connectors_CreateOrUpdateConnector(this.Connector.FeedType_Name, this.Connector.Connector_Name, this.Connector.Connector_Url, config.ToXml(), this.ConnectorId);
                        this.CloseModalWindow(true);
                    }),
                    new CloseModalButtonLink()
                )
            );
        }

        protected override void AddSideBySideResources()
        {
            // Adds the shared connector page script to this page.
            this.IncludeClientResource(new JavascriptResource("~/pages/ConnectorCommon.cs.js"));
        }
    }
}
