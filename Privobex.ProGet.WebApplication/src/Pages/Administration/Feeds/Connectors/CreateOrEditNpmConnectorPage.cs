/*
 * Shows a modal form for adding an npm connector to a feed, or for editing one when a registry URL
 * arrives in the query string. CreateChildControls loads the feed and builds a URL box and a
 * multi-line filter box, filling them from the matching connector in edit mode. On Save it stores
 * the URL with the filters joined into CSV, asks the messenger to run the npm connector indexer,
 * and closes the modal. FilterToCsv and CsvToFilter convert filters between one-per-line text and
 * the comma-separated form that is stored.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Connectors
{
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [PageTitle("Create New Connector")]
    [CanonicalUrl("/administration/feeds/connectors/edit-npm-connector")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageConnectors)]
    internal sealed class CreateOrEditNpmConnectorPage : ProGetPageBase
    {
        [QueryStringArgument(IsOptional = false)]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string RegistryUrl { get; set; }

        public static string BuildUrl(int feedId, string registryUrl = null) => BuildBaseUrl<CreateOrEditNpmConnectorPage>(Arg("FeedId", feedId), Arg(nameof(RegistryUrl), registryUrl));

        protected override void CreateChildControls()
        {
            // First() throws when the result holds no feed row, so an unknown FeedId fails before
            // any control is built.
            var feed = StoredProcs.Feeds_GetNpmFeed(this.FeedId, null).Execute();
            feed.Feeds.First();

            var txtFeedUrl = new ValidatingTextBox
            {
                MaxLength = 1000,
                ValidationExpression = "^[hH][tT][tT][pP][sS]?://[^/]+.*$",
                DefaultText = "ex: https://registry.npmjs.org"
            };

            var txtFilters = new ValidatingTextBox
            {
                MaxLength = 1000,
                Rows = 5,
                TextMode = System.Web.UI.WebControls.TextBoxMode.MultiLine,
                DefaultText = "none"
            };

            // A non-empty RegistryUrl switches the page to edit mode; without it the form starts
            // empty for a new connector.
            if (!string.IsNullOrEmpty(this.RegistryUrl))
            {
                // The URL match ignores case, and First() throws if no connector of this feed has
                // that URL.
                var connector = feed.NpmFeedConnectors_Extended.First(c => string.Equals(c.Registry_Url, RegistryUrl, StringComparison.OrdinalIgnoreCase));

                this.Title = "Edit Connector";

                txtFeedUrl.Text = connector.Registry_Url;
                // The URL is locked while editing because it is the value used to find the
                // connector here.
                txtFeedUrl.Enabled = false;
                txtFilters.Text = CsvToFilter(connector.Filter_Csv);
            }

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save",
            };
            btnSave.Click += (s, e) =>
            {
                // Multi-line filter text is converted to CSV before saving, the reverse of the
                // CsvToFilter step used on load.
                StoredProcs.NpmConnectors_CreateOrUpdateConnector(this.FeedId, txtFeedUrl.Text, FilterToCsv(txtFilters.Text)).Execute();
                // Any exception from sending the message is swallowed, so the connector is saved
                // and the modal still closes even if the indexer cannot be started.
                try
                {
                    WUtil.Service.Messenger.SendMessage(new Messaging.RunExecuterMessage("NpmConnectorIndexerExecuter"));
                }
                catch { }
                this.CloseModalWindow(false);
            };

            this.MainContent.Add(
                new SlimFormField("Registry URL:", txtFeedUrl),
                new SlimFormField("Package filter:", txtFilters),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }

        /// <summary>
        /// Splits on Environment.NewLine, trims each line and drops blanks: "a\r\n b \r\n\r\nc"
        /// becomes "a,b,c". Input with only blank lines joins to an empty string, which is passed
        /// to NullIf together with string.Empty.
        /// </summary>
        private static string FilterToCsv(string text)
        {
            const string delim = ",";
            return PrivobexLib.Util.NullIf(string.Join(delim, (text).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim()).Where(f => !string.IsNullOrEmpty(f))), string.Empty);
        }
        /// <summary>
        /// Splits the stored CSV on commas, trims and drops blanks, then joins with CRLF: "a, b,,c"
        /// becomes "a\r\nb\r\nc", and a null CSV yields an empty string.
        /// </summary>
        private static string CsvToFilter(string csv)
        {
            const string newline = "\r\n";
            char[] delim = { ',' };
            return string.Join(
                newline,
                (csv ?? string.Empty).Split(delim).Select(f => f.Trim()).Where(f => !string.IsNullOrEmpty(f))
            );
        }
    }
}
