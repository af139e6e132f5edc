/*
 * Modal form for a feed connector, with fields for name, URL, timeout, optional credentials and
 * package filter rules. CreateChildControls builds the text boxes and the layout. Derived pages
 * can fill the fields, and they must implement SaveChanges. The Save button serializes the filter
 * lines to XML, passes the XML to SaveChanges and then closes the modal. Passwords cross the data
 * layer as UTF-8 bytes with every bit inverted; GetPasswordBytes and SetPasswordText handle the
 * two directions. CreateConnectorPage, which adds a connector to the feed given in the query
 * string, is declared here as well.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Data;
using Privobex.Licensing;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.FormFields;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Connectors
{
    [ModalPage]
    internal abstract class CreateOrEditConnectorPageBase : ProGetPageBase
    {
        /// <summary>
        /// These fields are null until CreateChildControls runs, so derived pages may read or
        /// prefill them only after calling the base implementation.
        /// </summary>
        protected ValidatingTextBox txtConnectorName;
        protected ValidatingTextBox txtConnectorUrl;
        protected ValidatingTextBox txtConnectorFilters;
        protected ValidatingTextBox txtTimeout;
        protected ValidatingTextBox txtUserName;
        /// <summary>
        /// The password box is private, so derived pages reach it only through GetPasswordBytes and
        /// SetPasswordText.
        /// </summary>
        private PasswordTextBox txtPassword;

        /// <summary>
        /// Receives the filter XML from the Save handler; implementations read the other fields
        /// directly from the text boxes.
        /// </summary>
        protected abstract void SaveChanges(string xml);

        /// <summary>
        /// Returns null for a null or empty password. Otherwise it returns the UTF-8 bytes with
        /// every bit flipped, e.g. "A" (0x41) becomes 0xBE.
        /// </summary>
        protected byte[] GetPasswordBytes()
        {
            var pass = this.txtPassword.Text;
            if (string.IsNullOrEmpty(pass))
                return null;

            var array = Encoding.UTF8.GetBytes(pass);
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = (byte)~array[i];
            }

            return array;
        }
        /// <summary>
        /// Undoes GetPasswordBytes by flipping the bits of the given array in place, so the
        /// caller's array holds plain UTF-8 afterwards. A null array leaves the password box
        /// untouched.
        /// </summary>
        protected void SetPasswordText(byte[] data)
        {
            if (data == null)
                return;

            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)~data[i];
            }

            this.txtPassword.Text = Encoding.UTF8.GetString(data);
        }

        protected override void CreateChildControls()
        {
            // The license type decides whether filters are editable. On the Free edition the
            // filter box is read-only and its field is hidden behind an upgrade notice.
            var licenseKey = new ProGetLicenseKey(ProGetConfig.LicenseKey);
            this.txtConnectorName = new ValidatingTextBox
            {
                Required = true
            };
            this.txtConnectorUrl = new ValidatingTextBox
            {
                Required = true
            };
            // The default "*" is a single allow rule, which is what a new connector saves when no
            // other filter is entered.
            this.txtConnectorFilters = new ValidatingTextBox
            {
                Required = true,
                TextMode = TextBoxMode.MultiLine,
                Rows = 6,
                Text = "*",
                ReadOnly = licenseKey.LicenseType == ProGetLicenseType.Free
            };
            // Validated as an integer with a default of 10. Both SaveChanges implementations call
            // int.Parse on this text and rely on that validation.
            this.txtTimeout = new ValidatingTextBox
            {
                Required = true,
                Type = ValidationDataType.Integer,
                Text = "10"
            };
            this.txtUserName = new ValidatingTextBox();
            this.txtPassword = new PasswordTextBox();
            var btnSave = new PostBackButtonLink { InnerText = "Save Changes" };
            // Turns each non-blank line into one ConnectorFilter element. Sequence numbers count
            // only the kept lines, starting at 1. For example, "JQuery*", an empty line and
            // "!jQuery.Templates" give sequence 1 allowed "JQuery*" and sequence 2 denied
            // "jQuery.Templates".
            btnSave.Click += (s, e) =>
            {
                var sb = new StringBuilder();
                int seq = 1;
                sb.Append("<ConnectorFilters>");
                // Splitting on \r?\n accepts both Windows and Unix line endings. Any stray
                // whitespace is dropped later by the blank check and Trim.
                foreach (var filter in Regex.Split(this.txtConnectorFilters.Text, @"\r?\n"))
                {
                    if (!string.IsNullOrWhiteSpace(filter))
                    {
                        // A leading "!" marks a deny rule (Allow_Indicator No). The "!" is removed
                        // from Rule_Text, and the rest of the line is trimmed.
                        sb.AppendFormat(
                            @"<ConnectorFilter {0}=""{1}"" {2}=""{3}"" {4}=""{5}"" />",
                                "Filter_Sequence",
                                seq++,
                                "Allow_Indicator",
                                filter.StartsWith("!") ? YN.No : YN.Yes,
                                "Rule_Text",
                                filter.StartsWith("!") ? filter.Substring(1).Trim() : filter.Trim()
                            );
                    }
                }
                sb.Append("</ConnectorFilters>");
                // SaveChanges runs before CloseModalWindow, so if saving throws, the modal is not
                // closed.
                this.SaveChanges(sb.ToString());
                this.CloseModalWindow();
            };

            this.MainContent.Add(
                new FormFieldGroup
                {
                    FormFieldSets =
                    {
                        new StyledTwoColumnFormFieldSet
                        {
                            Description = new FormFieldSetDescription
                            {
                                Heading = "Connector Information",
                                Text = "The name is used to uniquely identify a connector within the system; the URL should point to a valid feed."
                            },
                            FormFields =
                            {
                                new StyledFormField { LabelText = "Connector Name:", Controls = { this.txtConnectorName } },
                                new StyledFormField { LabelText = "Connector URL:", Controls = { this.txtConnectorUrl } },
                                new StyledFormField { LabelText = "Timeout (seconds):", Controls = { this.txtTimeout } }
                            }
                        },
                        new StyledTwoColumnFormFieldSet
                        {
                            Description = new FormFieldSetDescription
                            {
                                Heading = "Connector Credentials",
                                Text = "If the remote feed requires authentication, specify an appropriate user name and password here."
                            },
                            FormFields =
                            {
                                new StyledFormField { LabelText = "User Name:", Controls = { this.txtUserName } },
                                new StyledFormField { LabelText = "Password:", Controls = { this.txtPassword } }
                            }
                        },
                        new StyledTwoColumnFormFieldSet
                        {
                            Description = new FormFieldSetDescription
                            {
                                Heading = "Connector Filters",
                                Html = "A filter describes which packages are allowed to be retrieved, and should be listed one per line. Examples: <blockquote><pre>\nJQuery*\n!jQuery.Templates\nMicrosoft.*\n</pre></blockquote>"
                            },
                            FormFields =
                            {
                                new StyledFormField
                                {
                                    // Exactly one of these two fields is visible: the filter box
                                    // for licensed editions, the notice for Free.
                                    LabelText = "Connector Filters:",
                                    Controls = { this.txtConnectorFilters },
                                    Visible = (licenseKey.LicenseType != ProGetLicenseType.Free)
                                },
                                new StyledFormField
                                {
                                    Visible = (licenseKey.LicenseType == ProGetLicenseType.Free),
                                    Controls =
                                    {
                                        new StatusImg { Status = StatusType.Failed },
                                        new LiteralControl(" This edition of ProGet does not support connector filters. Please visit <a href=\"http://privobex.com/proget\" target=\"_blank\">privobex.com/proget</a> or contact Privobex to upgrade to ProGet Enterprise.")
                                    }
                                }
                            }
                        }
                    }
                },
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }

    /// <summary>
    /// Create variant; the new connector is attached to the FeedId taken from the query string.
    /// </summary>
    [CanonicalUrl("/administration/feeds/connectors/add-connector")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageConnectors)]
    [ModalPage]
    [PageTitle("Create New Connector")]
    internal sealed class CreateConnectorPage : CreateOrEditConnectorPageBase, Security.IScopedByFeed
    {
        public override ResourceVersion TargetClientResourceVersion => PrivobexLibCR.Versions.jq171;

        public static string BuildUrl(int feedId) => BuildBaseUrl<CreateConnectorPage>(Arg(nameof(FeedId), feedId));

        /// <summary>
        /// The same FeedId is exposed through IScopedByFeed, so feed-scoped security checks use the
        /// feed from the URL.
        /// </summary>
        [HttpArgs.QueryStringArgument]
        public int FeedId { get; set; }
        int? Security.IScopedByFeed.FeedId => this.FeedId;

        protected override void SaveChanges(string xml)
        {
            // Loads the feed first to get the name used for invalidation. First throws if no feed
            // has this id, and that happens before anything is written.
            var f = StoredProcs.Feeds_GetFeed(this.FeedId).ExecuteDataTable().AsStrongTyped<Data.Tables.Feeds>().First();
            // A null connector id makes the stored procedure create a connector rather than update
            // one.
            StoredProcs.Connectors_CreateOrUpdateConnector(
                null,
                this.txtConnectorName.Text,
                this.txtConnectorUrl.Text,
                xml,
                this.FeedId,
                this.txtUserName.Text,
                this.GetPasswordBytes(),
                int.Parse(this.txtTimeout.Text)
            ).Execute();
            // Runs only after the stored procedure succeeded, and it is keyed by the feed's name,
            // not its id.
            Packages.PackageContext.Invalidate(f.Feed_Name);
        }
    }
}
