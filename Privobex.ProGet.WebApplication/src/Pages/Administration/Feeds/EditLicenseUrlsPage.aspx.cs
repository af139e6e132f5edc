/*
 * Edits the list of license URLs allowed for a feed in a modal form, one URL per line. The text
 * box is filled from the stored list. On save the text is normalized into an XML document and
 * stored, and the package context is invalidated before the modal closes. In the Discovery edition
 * the editor, its description and the save button are hidden and a notice shows instead.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using Privobex.Data;
using Privobex.Licensing;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.FormFields;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds
{
    [PageTitle("Edit License Urls")]
    [ModalPage, CanonicalUrl("/administration/feeds/license-urls")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageFeeds)]
    internal sealed class EditLicenseUrlsPage : ProGetPageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int? FeedId { get; set; }

        public static string BuildUrl(int feedId) => BuildBaseUrl<EditLicenseUrlsPage>(Arg("FeedId", feedId));

        protected override void CreateChildControls()
        {
            // Only the Discovery license type counts as the free edition here; every other type
            // can edit the list.
            bool isFreeEdition = new ProGetLicenseKey(ProGetConfig.LicenseKey).LicenseType == ProGetLicenseType.Discovery;

            // Stored URLs are joined with newlines so the save step can split them back one per
            // line.
            var txtLicenseUrls = new ValidatingTextBox
            {
                TextMode = System.Web.UI.WebControls.TextBoxMode.MultiLine,
                Rows = 10,
                Text = string.Join(Environment.NewLine, StoredProcs.Feeds_GetLicenseUrls(this.FeedId).Execute().Select(ul => ul.LicenseUrl_Text))
            };

            var btnSave = new PostBackButtonLink { InnerText = "Save License Urls", Visible = !isFreeEdition };
            btnSave.Click += delegate
            {
                // Lines are split on LF or CRLF, trimmed, blank lines dropped and duplicates
                // removed ignoring case, keeping the first spelling. E.g. "
                // alpha\r\nALPHA\n\nbeta" stores LicenseUrls holding one LicenseUrl for alpha and
                // one for beta. Empty text stores an empty LicenseUrls element, which the form
                // text treats as allowing every URL.
                StoredProcs.Feeds_SetLicenseUrls(
                    this.FeedId,
                    new XDocument(
                        new XElement(
                            "LicenseUrls",
                            from s in System.Text.RegularExpressions.Regex.Split(txtLicenseUrls.Text, @"\r?\n").Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase)
                            select new XElement("LicenseUrl", s)
                        )
                    ).ToString()
                ).Execute();

                // Runs only after the new list is stored, so anything rebuilt from the package
                // context reads the saved list.
                Packages.PackageContext.Invalidate();

                this.CloseModalWindow();
            };

            this.MainContent.Add(
                new FormFieldGroup
                {
                    FormFieldSets =
                    {
                        new StyledFormFieldSet
                        {
                            Description = new FormFieldSetDescription
                            {
                                Heading = "Allowed License Urls",
                                Text = "When left empty, all license urls will be valid. Enter one URL per line.",
                                Visible = !isFreeEdition
                            },
                            FormFields =
                            {
                                new StyledFormField
                                {
                                    // The editor field and the notice field take opposite Visible
                                    // values, so exactly one of them shows.
                                    Controls = { txtLicenseUrls },
                                    Visible = !isFreeEdition
                                },
                                new StyledFormField
                                {
                                    Visible = isFreeEdition,
                                    Controls = {
                                        new StatusImg { Status = StatusType.Failed },
                                        new System.Web.UI.LiteralControl(" The free edition of ProGet does not support license URLs. Please visit <a href=\"http://vendor.example/proget\" target=\"_blank\">vendor.example/proget</a> or contact Privobex to upgrade to ProGet Enterprise.")
                                    }
                                }
                            }
                        }
                    }
                },
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
