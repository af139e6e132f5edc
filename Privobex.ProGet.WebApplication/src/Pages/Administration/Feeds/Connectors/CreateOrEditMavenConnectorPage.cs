/*
 * Creates or edits a Maven connector for a feed through a modal form with repository URL, timeout,
 * user name, password and artifact filter. One stored procedure call returns both the feed and its
 * connectors. When MavenConnectorId is given, the matching connector fills the form and its URL
 * box is disabled. Save converts the fields back: credentials to bytes, the timeout to an integer
 * and the filter to comma-separated text. It passes them with the optional id to the
 * create-or-update procedure. Credentials are stored as UTF-8 bytes, the password also with every
 * bit inverted. Each decoding helper undoes its matching encoding helper.
 */
using System;
using System.Linq;
using System.Text;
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
    [CanonicalUrl("/administration/feeds/connectors/edit-maven-connector")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [SecuredTaskRequired(SecuredTask.Admin_ManageConnectors)]
    [PageTitle("Create New Connector")]
    internal sealed class CreateOrEditMavenConnectorPage : ProGetPageBase
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? MavenConnectorId { get; set; }

        public static string BuildUrl(int feedId, int? mavenConnectorId = null)
        {
            return BuildBaseUrl<CreateOrEditMavenConnectorPage>(
                Arg("FeedId", feedId),
                Arg("MavenConnectorId", mavenConnectorId)
            );
        }

        protected override void CreateChildControls()
        {
            var data = StoredProcs.Feeds_GetMavenFeed(this.FeedId, null).Execute();
            // First throws when the result holds no feed row.
            var feed = data.Feeds.First();

            var txtRepositoryUrl = new ValidatingTextBox
            {
                MaxLength = 500,
                ValidationExpression = "^[hH][tT][tT][pP][sS]?://[^/]+",
                DefaultText = "ex: https://repo1.maven.org/maven2"
            };

            var txtFilters = new ValidatingTextBox
            {
                MaxLength = 1000,
                Rows = 5,
                TextMode = TextBoxMode.MultiLine,
                DefaultText = "none"
            };
            
            var txtTimeout = new ValidatingTextBox
            {
                MaxLength = 5,
                Type = ValidationDataType.Integer,
                Text = "10"
            };

            var txtUserName = new ValidatingTextBox
            {
                MaxLength = 50,
                DefaultText = "not required"
            };

            var txtPassword = new ValidatingTextBox
            {
                MaxLength = 50,
                DefaultText = "not required"
            };

            if (this.MavenConnectorId != null)
            {
                // The connector is looked up among the rows already returned with the feed, so no
                // second query runs; First throws if the id is not among them.
                var connector = data.MavenFeedConnectors_Extended.First(c => c.MavenConnector_Id == this.MavenConnectorId);
                this.Title = "Edit Connector";

                txtRepositoryUrl.Text = connector.Repository_Url;
                // As on the Bower form, the disabled box is not posted back, but the reload above
                // on each request refills it before Save reads it.
                txtRepositoryUrl.Enabled = false;

                txtFilters.Text = CsvToFilter(connector.Filter_Csv);
                txtTimeout.Text = connector.Timeout_Period.ToString();
                txtUserName.Text = GetUserName(connector.UserName_Bytes);
                txtPassword.Text = GetPassword(connector.Password_Bytes);
            }
            
            var saveButton = new PostBackButtonLink { InnerText = "Save" };
            saveButton.Click += (s, e) =>
            {
                // int.Parse throws if the timeout text is blank or not a number. The optional
                // connector id goes last here, after the converted credentials and filter.
                StoredProcs.MavenConnectors_CreateOrUpdateConnector(
                    this.FeedId,
                    txtRepositoryUrl.Text, 
                    GetUserNameBytes(txtUserName.Text),
                    GetPasswordBytes(txtPassword.Text),
                    int.Parse(txtTimeout.Text),
                    FilterToCsv(txtFilters.Text), 
                    this.MavenConnectorId
                ).Execute();

                this.CloseModalWindow(false);
            };

            this.MainContent.Add(
                new SlimFormField("Repository URL:", txtRepositoryUrl),
                new SlimFormField("Timeout (seconds):", txtTimeout),
                new SlimFormField("User name:", txtUserName),
                new SlimFormField("Password:", txtPassword),
                new SlimFormField("Artifact filter:", txtFilters),
                new ActionButtonContainer(
                    saveButton,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Same conversion as the Bower form: newline-separated entries are trimmed, blanks dropped
        /// and the rest joined with commas, e.g. " a" and "b " give "a,b".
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
        /// Turns stored comma-separated text back into one trimmed entry per line; null counts as
        /// empty.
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

        /// <summary>
        /// Blank or whitespace-only input gives null, not an empty array, so an empty field stores
        /// no credential. Any other text is encoded as UTF-8.
        /// </summary>
        private static byte[] GetUserNameBytes(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
                return null;

            var enc = new UTF8Encoding(false);
            return enc.GetBytes(userName);
        }
        /// <summary>
        /// Reuses the user-name encoding and then complements every byte in place, e.g. "a" (0x61)
        /// becomes 0x9E. Null stays null.
        /// </summary>
        private static byte[] GetPasswordBytes(string password)
        {
            var bytes = GetUserNameBytes(password);

            if (bytes != null)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = (byte)~bytes[i];
                }
            }

            return bytes;
        }
        /// <summary>
        /// Null and empty arrays both come back as null, so a connector without a stored user name
        /// leaves the box empty.
        /// </summary>
        private static string GetUserName(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return null;

            return Encoding.UTF8.GetString(bytes);
        }
        /// <summary>
        /// Complements into a new array so the caller's bytes are left as they are. This mirrors
        /// GetPasswordBytes because ~~b equals b, e.g. 0x9E goes back to 0x61 before UTF-8
        /// decoding.
        /// </summary>
        private static string GetPassword(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return null;

            var copy = new byte[bytes.Length];

            for (int i = 0; i < bytes.Length; i++)
            {
                copy[i] = (byte)~bytes[i];
            }

            return Encoding.UTF8.GetString(copy);
        }
    }
}
