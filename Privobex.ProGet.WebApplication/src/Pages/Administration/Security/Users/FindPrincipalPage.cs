/*
 * Renders a modal search page where an administrator finds users or groups and hands the picks
 * back to the add-privilege page. The page state (directory choice, principals already chosen,
 * grant/deny, feed scope, roles) arrives in the query string. That state passes unchanged to both
 * the Add and Cancel destinations, so the add-privilege form survives the round trip. Searching
 * runs in the browser through the included user-directory script. The server only lays out the
 * controls, wires the script to their client IDs and merges the selection on postback.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Privobex.Diagnostics;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Security.Privileges;
using Privobex.ProGet.WebApplication.Resources;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.Users
{
    [PageTitle("Find Users or Groups")]
    [ModalPage]
    [CanonicalUrl("/administration/security/users/find-principal")]
    [SecuredTaskRequired(SecuredTask.Admin_Configure)]
    internal sealed class FindPrincipalPage : ProGetPageBase
    {
        /// <summary>
        /// Produces this page's URL with each argument placed in the query string; the matching
        /// properties below are filled from those same names when the page loads.
        /// </summary>
        public static string BuildUrl(bool useBuiltInDirectory, string[] principals = null, string grantDeny = null, int? feedScope = null, int[] roles = null)
        {
            return BuildBaseUrl<FindPrincipalPage>(Arg("UseBuiltInDirectory", useBuiltInDirectory), Arg("Principals", principals), Arg("GrantDeny", grantDeny), Arg("FeedScope", feedScope), Arg("Roles", roles));
        }

        [YNQueryStringArgument]
        public bool UseBuiltInDirectory { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string[] Principals { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string GrantDeny { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? FeedScope { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int[] Roles { get; set; }

        protected override void CreateChildControls()
        {
            this.IncludeClientResource(ClientResources.proget.proget_userdirectory_js);
            this.IncludeClientResource(ClientResources.proget.proget_userdirectory_css);

            var txtSearchText = new TextBox { ID = "txtSearchText", MaxLength = 200, Width = 300 };
            var btnFindButton = new ButtonLink { ID = "btnSearch", InnerText = "Find" };
            var ulResult = new HtmlGenericControl("ul") { ID = "ctlResults" };
            // Holds the names picked in the browser, separated by '|'. It is hidden with CSS but
            // still posted, so the Add handler can read its Text.
            var txtSelectedNames = new TextBox { ID = "txtSelectedNames" };
            txtSelectedNames.Style.Add("display", "none");

            var btnAddPrincipal = new PostBackButtonLink
            {
                InnerText = "Add",
            };
            // Merges the picks with the principals already carried in the URL and redirects to the
            // add-privilege page. For example, Principals ["alice"] and posted text "Bob|ALICE|"
            // give ["alice", "Bob"]: empty pieces are dropped, and Distinct keeps the first
            // spelling of names that are equal ignoring case.
            btnAddPrincipal.Click += (s, e) =>
                {
                    this.RedirectAndCompleteRequest(AddPrivilegePage.BuildUrl(
                        this.UseBuiltInDirectory,
                        (this.Principals ?? new string [0]).Concat(txtSelectedNames.Text.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                        this.GrantDeny,
                        this.FeedScope,
                        this.Roles
                    ));
                };

            this.MainContent.Add(
                new PageHeading { Title = this.Title, Description = "Type all or part of a user or group name in the box below and click Find. Select any users or groups you would like to add and click the Add button." },
                txtSearchText,
                btnFindButton,
                ulResult,
                txtSelectedNames,
                btnAddPrincipal,
                new ButtonLink
                {
                    InnerText = "Cancel",
                    Href = AddPrivilegePage.BuildUrl(this.UseBuiltInDirectory, this.Principals, this.GrantDeny, this.FeedScope, this.Roles)
                }
            );

            // Starts the client script once the DOM is ready. Each value is encoded as a quoted
            // JavaScript string, and the doubled braces are literal braces escaped for
            // string.Format. Multi-domain mode is "y" only when an LDAP directory is in use and
            // multiple-domain LDAP is enabled in configuration.
            this.AdditionalHeadContent.Add(new JavascriptBlock(string.Format(
@"$(function() {{ proget_userdirectory({{""searchTextId"": {0}, ""findButtonId"": {1}, ""resultsContainerId"": {2}, ""directoryUrl"": {3}, ""useBuiltIn"": {4}, ""resultIdsId"": {5}, ""useMultiDomain"": {6}}}); }});",
                HttpUtility.JavaScriptStringEncode(txtSearchText.ClientID, true),
                HttpUtility.JavaScriptStringEncode(btnFindButton.ClientID, true),
                HttpUtility.JavaScriptStringEncode(ulResult.ClientID, true),
                HttpUtility.JavaScriptStringEncode("/administration/security/browse-directory", true),
                HttpUtility.JavaScriptStringEncode(this.UseBuiltInDirectory ? "y" : "n", true),
                HttpUtility.JavaScriptStringEncode(txtSelectedNames.ClientID, true),
                HttpUtility.JavaScriptStringEncode(this.UseBuiltInDirectory || !WebAppConfig.LDAPMultipleDomainEnabled ? "n" : "y", true)
            )));
        }
    }
}
