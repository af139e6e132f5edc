/*
 * Creates or edits a Bower connector for a feed in a modal form with a registry URL and a package
 * filter. With no SequenceNumber in the query string the form starts blank. With one, the matching
 * connector fills the form and its URL box is disabled. Save passes the SequenceNumber, null for a
 * new connector, to the create-or-update procedure. The filter is edited as one entry per line but
 * stored as comma-separated text; FilterToCsv and CsvToFilter convert between the two forms.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Connectors
{
    [SecuredTaskRequired(SecuredTask.Admin_ManageConnectors)]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [CanonicalUrl("/administration/feeds/connectors/edit-bower-connector")]
    [PageTitle("Create New Connector")]
    internal sealed class CreateOrEditBowerConnectorPage : ProGetPageBase
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? SequenceNumber { get; set; }

        public static string BuildUrl(int feedId, int? sequenceNumber = null)
        {
            return BuildBaseUrl<CreateOrEditBowerConnectorPage>(
                Arg("FeedId", feedId),
                Arg("SequenceNumber", sequenceNumber)
            );
        }

        protected override void CreateChildControls()
        {
            // Called for its effect only; the result is not used.
            StoredProcs.Feeds_GetFeed(this.FeedId, null).Execute();

            var txtRegistryUrl = new ValidatingTextBox
            {
                MaxLength = 1000,
                ValidationExpression = "^[hH][tT][tT][pP][sS]?://[^/]+",
                DefaultText = "ex: https://bower.herokuapp.com"
            };

            var txtFilters = new ValidatingTextBox
            {
                MaxLength = 1000,
                Rows = 5,
                DefaultText = "none",
                TextMode = TextBoxMode.MultiLine
            };

            if (this.SequenceNumber != null)
            {
                // First throws if no connector of this feed has the given sequence number.
                var connector = StoredProcs.BowerConnectors_GetConnectors(this.FeedId).Execute().First(c => c.Sequence_Number == this.SequenceNumber);
                this.Title = "Edit Connector";

                txtRegistryUrl.Text = connector.Registry_Url;
                // A disabled input is not submitted by the browser, but this method reloads the
                // connector on every request, including the Save postback, so the stored URL is
                // what Save sends.
                txtRegistryUrl.Enabled = false;

                txtFilters.Text = CsvToFilter(connector.Filter_Csv);
            }

            var saveButton = new PostBackButtonLink { InnerText = "Save" };
            saveButton.Click += (s, e) =>
            {
                StoredProcs.BowerConnectors_CreateOrUpdateConnector(this.FeedId, this.SequenceNumber, txtRegistryUrl.Text, FilterToCsv(txtFilters.Text)).Execute();
                this.CloseModalWindow(false);
            };

            this.MainContent.Add(
                new SlimFormField("Registry URL:", txtRegistryUrl),
                new SlimFormField("Package filter:", txtFilters),
                new ActionButtonContainer(
                    saveButton,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Splits on Environment.NewLine, trims each line and joins the non-blank ones with commas,
        /// e.g. lines " a", "" and "b " give "a,b". Text with no non-blank lines joins to an empty
        /// string, which is handed to NullIf with string.Empty.
        /// </summary>
        private static string FilterToCsv(string text)
        {
            const string delim = ",";

            var lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            return PrivobexLib.Util.NullIf(string.Join(
                delim,
                from line in lines
                let trimmed = line.Trim()
                where trimmed.Length > 0
                select trimmed
            ), string.Empty);
        }
        /// <summary>
        /// Reverses FilterToCsv. Null is read as empty, the text is split on the comma, and trimmed
        /// non-empty pieces go one per line, e.g. "a, b,,c" gives a, b and c on three lines.
        /// </summary>
        private static string CsvToFilter(string csv)
        {
            const string delim = ",";

            var lines = (csv ?? string.Empty).Split(delim[0]);

            return string.Join(
                Environment.NewLine,
                from line in lines
                let trimmed = line.Trim()
                where trimmed.Length > 0
                select trimmed
            );
        }

    }
}
