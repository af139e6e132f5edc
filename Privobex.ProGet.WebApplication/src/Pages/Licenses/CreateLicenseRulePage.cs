/*
 * Shows a modal form for picking a license and marking it allowed or blocked, and saves that
 * choice as a license rule either for one feed or, when no feed id is given, with no feed. The
 * page first checks privileges against the optional feed id. It then builds the license and rule
 * dropdowns and wires the Create button to a postback handler. That handler finds any rule the
 * license already has in the same scope and updates it in place, otherwise it creates one, and
 * then closes the modal.
 */
using System.Linq;
using Privobex.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Licenses
{
    [CanonicalUrl("/licenses/rules/create")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 500)]
    [PageTitle("Create License Filter Rule")]
    internal sealed class CreateLicenseRulePage : ProGetSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Left null when the query string omits it. The rule is then saved with no feed, and the
        /// broader ManageLicenses privilege is required.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? FeedId { get; set; }

        public static string BuildUrl(int? feedId = null) => HttpArgs.HttpArgumentProvider.BuildUrl<CreateLicenseRulePage>(Arg(nameof(FeedId), feedId));

        /// <summary>
        /// A feed-scoped rule needs only ManageFeedLicenses on that feed, while a rule with no feed
        /// needs the global ManageLicenses task.
        /// </summary>
        public void ValidatePrivileges()
        {
            if (this.FeedId == null)
                Security.WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageLicenses);
            else
                Security.WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeedLicenses, this.FeedId);
        }

        protected override void CreateChildControls()
        {
            var licenses = DB.Licenses_GetLicenses().Licenses_Extended;

            var ddlLicenses = new SelectList(
                new[] { new SelectListItem("(select)", string.Empty) }.Concat(
                from l in licenses
                orderby l.External_Id
                select new SelectListItem(l.External_Id, l.License_Id.ToString())));

            // "Y" and "N" are passed straight through as the rule's allow value when the rule is
            // saved.
            var ddlType = new SelectList(
                new SelectListItem("Allow this license", "Y"),
                new SelectListItem("Block this license", "N")
            );

            var ctlSelectLicenseError = new InfoBox(InfoBoxType.Error, "Please select a license.")
            {
                Visible = false
            };

            var lnkCreate = new PostBackButtonLink("Create Rule", () =>
            {
                // Shows the inline error and skips saving. Without this check, int.Parse would
                // throw on the empty placeholder value.
                if (string.IsNullOrEmpty(ddlLicenses.SelectedValue))
                {
                    ctlSelectLicenseError.Visible = true;
                    return;
                }

                // Looks for a rule the license already has in the same scope. When one exists, its
                // id is passed on so that rule is updated instead of a second one being created.
                var existing = DB.LicenseRules_GetLicenseRules(this.FeedId, this.FeedId == null).FirstOrDefault(r => r.License_Id == int.Parse(ddlLicenses.SelectedValue));

                DB.LicenseRules_CreateOrUpdateLicenseRule(
                    this.FeedId,
                    int.Parse(ddlLicenses.SelectedValue),
                    ddlType.SelectedValue,
                    existing?.LicenseRule_Id
                );

                this.CloseModalWindow(true);
            });

            // Only when there are no rules anywhere, the form suggests blocking GPL-3.0. This
            // happens only if that license exists.
            var hasNoRules = !DB.LicenseRules_GetLicenseRules().Any();
            if (hasNoRules)
            {
                // set defaults
                var gpl = licenses.FirstOrDefault(l => l.External_Id == "GPL-3.0");
                if (gpl != null)
                {
                    ddlLicenses.SelectedValue = gpl.License_Id.ToString();
                    ddlType.SelectedValue = "N";
                }
            }

            // The notice is always added but is visible only on Free, edge-node or invalid
            // licensing. The rules are still saved there.
            this.MainContent.Add(
                new InfoBox(
                    LicensingInformation.IsFreeEditionEdgeNodeOrInvalid ? InfoBoxType.Warning : InfoBoxType.Information,
                    PrivobexDocsLink.LicenseDetectionAndBlocking("License Detection and Blocking"), " is not available in ProGet Free. You can still configure license blocking, but they will be ignored."
                )
                {
                    Visible = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
                },
                ctlSelectLicenseError,
                new SlimFormField("License:", ddlLicenses),
                new SlimFormField("Rule:", ddlType),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(new ButtonLink(ListLicenseTypesPage.BuildUrl(), "License Types...") { Target = "_top" }),
                    lnkCreate,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
