/*
 * Shows a modal admin form for creating or editing a NuGet connector of one feed, chosen by FeedId
 * and an optional ConnectorId from the query string. With a connector id, the stored row is loaded
 * into the text boxes; without one, they keep their defaults. Save collects the box values, joins
 * filter lines into a comma list, turns the password into inverted bytes, calls the
 * create-or-update procedure, invalidates PackageContext and closes the modal. GetPasswordBytes
 * and GetPasswordText are inverses, so a password round-trips through storage.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.PrivobexLib;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensibility;
using Privobex.ProGet.Packages;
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
    [PageTitle("Create Connector")]
    [CanonicalUrl("/administration/feeds/edit-nuget-connector")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageConnectors)]
    internal sealed class CreateOrEditNuGetConnectorPage : ProGetPageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ConnectorId { get; set; }

        int? IScopedByFeed.FeedId { get { return this.FeedId; } }

        /// <summary>
        /// connectorId is passed even when null; leaving it out gives the create form.
        /// </summary>
        public static string BuildUrl(int feedId, int? connectorId = null)
        {
            return BuildBaseUrl<CreateOrEditNuGetConnectorPage>(
                Arg("FeedId", feedId),
                Arg("ConnectorId", connectorId)
            );
        }

        /// <summary>
        /// Inverts every UTF-8 byte, so "A" (0x41) is stored as 0xBE; a null or empty password
        /// yields null rather than an empty array.
        /// </summary>
        private static byte[] GetPasswordBytes(string password)
        {
            if (string.IsNullOrEmpty(password))
                return null;

            var data = Encoding.UTF8.GetBytes(password);
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)~data[i];
            }
            return data;
        }
        /// <summary>
        /// Undoes GetPasswordBytes by inverting each byte again; this works in place, so the
        /// caller's array is changed as well. Null stays null.
        /// </summary>
        private static string GetPasswordText(byte[] data)
        {
            if (data == null)
                return null;

            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)~data[i];
            }
            return Encoding.UTF8.GetString(data);
        }

        protected override void CreateChildControls()
        {
            // Standard licenses hide the filter box and show a warning in its place.
            bool hasStandardLicense = new Licensing.ProGetLicenseKey(ProGetConfig.LicenseKey).LicenseType == Licensing.ProGetLicenseType.Standard;

            var txtConnectorName = new ValidatingTextBox { DefaultText = "none", MaxLength = 100 };
            var txtConnectorUrl = new ValidatingTextBox { Required = true, MaxLength = 250 };
            var txtConnectorFilters = new ValidatingTextBox { Required = false, TextMode = TextBoxMode.MultiLine, Rows = 5, DefaultText = "*", Visible = !hasStandardLicense };
            var txtTimeout = new ValidatingTextBox { Required = true, Type = ValidationDataType.Integer, Text = "10" };
            var txtUserName = new ValidatingTextBox { DefaultText = "not required" };
            var txtPassword = new PasswordTextBox { DefaultText = "not required", Protected = true };

            if (this.ConnectorId != null)
            {
                this.Title = "Edit Connector";
                // First throws if the feed has no connector with this id.
                var connector = StoredProcs.NuGetConnectors_GetConnectors(this.FeedId).Enumerate().First(c => c.Connector_Id == this.ConnectorId);

                txtConnectorUrl.Text = connector.Connector_Url;
                txtConnectorName.Text = connector.Connector_Name;
                txtTimeout.Text = connector.Timeout_Period.ToString();
                txtUserName.Text = connector.Connector_User_Name;
                // The stored inverted bytes are turned back into text for the protected box.
                txtPassword.Text = GetPasswordText(connector.Connector_Password);

                if (!string.IsNullOrWhiteSpace(connector.Filter_Csv))
                    txtConnectorFilters.Text = connector.Filter_Csv.Replace(",", Environment.NewLine);
            }

            var saveButton = new PostBackButtonLink { InnerText = "Save" };
            saveButton.Click += delegate
            {
                var feedId = this.FeedId;
                var connectorId = this.ConnectorId;
                var connectorName = txtConnectorName.Text;
                var connectorUrl = txtConnectorUrl.Text;
                // int.Parse throws on text that is not an integer.
                var timeout = int.Parse(txtTimeout.Text);
                // An empty user name is stored as null.
                var userName = Util.NullIf(txtUserName.Text, string.Empty);
                var password = GetPasswordBytes(txtPassword.Text);
                // Splits on LF or CRLF, trims each line, and drops blank lines and a lone "*"; for
                // example "JQuery*\r\n*\r\n Microsoft.* " becomes "JQuery*,Microsoft.*", and "*"
                // alone gives an empty string.
                var filters = string.Join(",", from f in Regex.Split(txtConnectorFilters.Text, @"\r?\n")
                                               let t = f.Trim()
                                               where !string.IsNullOrEmpty(t) && t != "*"
                                               select t);

                // A null connectorId creates a connector; otherwise the connector with that id is
                // updated.
                StoredProcs.NuGetConnectors_CreateOrUpdateConnector(connectorId, connectorName, connectorUrl, filters, feedId, userName, password, timeout).Execute();
                // Cached package data is invalidated so later lookups see the changed connector.
                PackageContext.Invalidate();

                this.CloseModalWindow();
            };

            var hasStandardWarning = new Div(
                new StatusImg { Status = StatusType.Failed },
                new LiteralControl(" This edition of ProGet does not support connector filters. Please visit <a href=\"http://privobex.example/proget\" target=\"_blank\">privobex.example/proget</a> or contact Privobex to upgrade to ProGet Enterprise.")
            )
            {
                // Shown only for Standard licenses, matching the hidden filter box.
                Visible = hasStandardLicense
            };

            this.MainContent.Add(
                new SlimFormField("Connector URL:", txtConnectorUrl),
                new SlimFormField("Connector name:", txtConnectorName),
                new SlimFormField("User name:", txtUserName),
                new SlimFormField("Password:", txtPassword),
                new SlimFormField("Timeout (seconds):", txtTimeout),
                new SlimFormField(
                    "Filters:", txtConnectorFilters, hasStandardWarning
                ) {
                    HelpText = HelpText.FromHtml("A filter describes which packages are allowed to be retrieved, and should be listed one per line. Examples: <blockquote><pre>\nJQuery*\n!jQuery.Templates\nMicrosoft.*\n</pre></blockquote>")
                },
                new ActionButtonContainer(saveButton, new CloseModalButtonLink())
            );

        }
    }
}
