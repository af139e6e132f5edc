/*
 * Shows a modal confirmation page for deleting one license rule, with the rule's ID and display
 * text passed in the query string by BuildUrl. Before the page runs, ValidatePrivileges finds the
 * rule with that ID and requires ManageLicenses for the rule's feed. The confirm button posts
 * back, deletes the rule by ID and closes the modal.
 */
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.ProGet.WebApplication.Pages.Licenses
{
    [PageTitle("Delete License Rule")]
    [CanonicalUrl("/licenses/rules/delete")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 350)]
    internal sealed class DeleteLicenseRulePage : ProGetSimplePageBase, IPrivilegesValidator
    {
        /// <summary>
        /// The rule is identified and deleted by this ID alone; Rule below is shown in the prompt
        /// and plays no part in the deletion.
        /// </summary>
        [QueryStringArgument]
        public int LicenseRuleId { get; set; }
        [QueryStringArgument]
        public string Rule { get; set; }

        public static string BuildUrl(int licenseRuleId, string rule)
        {
            return HttpArgumentProvider.BuildUrl<DeleteLicenseRulePage>(Arg(nameof(LicenseRuleId), licenseRuleId), Arg(nameof(Rule), rule));
        }

        public void ValidatePrivileges()
        {
            // Takes the rule's Feed_Id from the full rule list by matching the query-string ID, so
            // permission is checked against that rule's feed.
            var rule = DB.Context.Default.LicenseRules_GetLicenseRules(null, false)
                .FirstOrDefault(r => r.LicenseRule_Id == this.LicenseRuleId);

            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageLicenses, rule.Feed_Id);
        }

        protected override void CreateChildControls()
        {
            var actionLink = new PostBackButtonLink("Delete Rule", this.DeleteGlobalFilter);

            this.MainContent.Add(
                new P("Are you sure you want to delete the ", new B(this.Rule), " license rule?"),
                new ActionButtonContainer(actionLink, new CloseModalButtonLink())
            );
        }

        private void DeleteGlobalFilter()
        {
            // Deletes before closing, so the modal closes only after the delete call returns.
            DB.LicenseRules_DeleteLicenseRule(this.LicenseRuleId);
            this.CloseModalWindow();
        }
    }
}
