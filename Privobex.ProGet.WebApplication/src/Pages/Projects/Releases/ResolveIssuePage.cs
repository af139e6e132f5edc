/*
 * Shows one release issue in a modal dialog and lets the user delete it or, if it is still open,
 * resolve it with an optional comment. It loads the issue and the release's package details, and
 * it takes vulnerability or license details from those package details according to the issue's
 * type code. Which fields are visible depends on that code and on whether a resolution date
 * exists. Either action writes to the database and then closes the modal with true.
 */
using System;
using System.Linq;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Releases
{
    [CanonicalUrl("/projects/releases/issues/resolve")]
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.ResolveReleaseIssues)]
    internal sealed class ResolveIssuePage : ProGetSimplePage
    {
        [QueryStringArgument]
        public int ProjectReleaseId { get; set; }
        [QueryStringArgument]
        public int IssueSequence { get; set; }
        public static string BuildUrl(int projectReleaseId, int issueSequence)
        {
            return HttpArgumentProvider.BuildUrl<ResolveIssuePage>(
                Arg("ProjectReleaseId", projectReleaseId),
                Arg("IssueSequence", issueSequence)
            );
        }
        protected override void CreateChildControls()
        {
            this.Title = $"Resolve Issue #{this.IssueSequence}";

            // Both lookups use the same release id and issue sequence taken from the query string.
            var issue = DB.Projects_GetReleaseIssue(this.ProjectReleaseId, this.IssueSequence);
            var pkgDetails = DB.Projects_GetReleasePackagesWithDetails(this.ProjectReleaseId);

            var txtComment = new AhTextArea();

            // A group name, when present, becomes a prefix: group "acme" and package "core"
            // display as "acme/core".
            var name = issue.Package_Name;
            if (!string.IsNullOrEmpty(issue.PackageGroup_Name))
                name = issue.PackageGroup_Name + "/" + name;

            // Only type "V" looks up a vulnerability, matched by id within this release's details;
            // for any other type vuln stays null, and the null-conditional uses below keep the
            // hidden link from failing.
            var vuln = (issue.IssueType_Code == "V")
                ? pkgDetails.PackageVulnerabilities_Extended.FirstOrDefault(v => v.Vulnerability_Id == issue.Vulnerability_Id)
                : null;

            // For "L", every license External_Id on the issue's package version is gathered; for
            // other types the list is empty, so the hidden field joins to an empty string.
            var licenses = (issue.IssueType_Code == "L")
                ? pkgDetails.PackageLicenses_Extended.Where(l => l.PackageVersion_Id == issue.PackageVersion_Id).Select(l => l.External_Id).ToArray()
                : Array.Empty<string>();

            // Each type code maps to a label, and any code not listed shows as "Unknown".
            this.MainContent.Add(
                new SlimFormField("Type:", issue.IssueType_Code switch
                {
                    "V" => "Vulnerable Package",
                    "O" => "Outdated Package",
                    "L" => "License Violation",
                    "M" => "Missing Package",
                    _ => "Unknown"
                }),
                new SlimFormField("Created On:", issue.CreatedOn_Date),
                new SlimFormField("Package:", name),
                new SlimFormField("Package Version:", issue.Package_Version),
                new SlimFormField("Vulnerability:", new A(VulnerabilityDetailsPage.BuildUrl(vuln?.Vulnerability_Id ?? 0), vuln?.External_Id) { Target = "_blank", Title = vuln?.Title_Text }) { Visible = issue.IssueType_Code == "V" },
                new SlimFormField("Latest Version:", issue.MostRecent_Package_Version) { Visible = issue.IssueType_Code == "O" },
                new SlimFormField("License:", string.Join(", ", licenses)) { Visible = issue.IssueType_Code == "L" },
                new SlimFormField("Comment:", txtComment) { Visible = !issue.ResolvedOn_Date.HasValue },
                new SlimFormField("Resolved On:", issue.ResolvedOn_Date) { Visible = issue.ResolvedOn_Date.HasValue },
                new SlimFormField("Resolved By:", issue.ResolvedBy_User_Name) { Visible = issue.ResolvedOn_Date.HasValue },
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new PostBackButtonLink("Delete", async () =>
                        {
                            // Delete is offered whether or not the issue is resolved; closing with
                            // true signals the opener that data changed.
                            await DB.Projects_DeleteReleaseIssueAsync(this.ProjectReleaseId, this.IssueSequence);
                            this.CloseModalWindow(true);
                        })
                        {
                            Color = ButtonColor.Red
                        }
                    ),
                    new PostBackButtonLink("Resolve", async () =>
                    {
                        // The resolver's name comes from the current user, or null when there is
                        // no user info. The suffix ": " plus the comment is compared against bare
                        // ": ", so an empty comment is handled differently from a filled one; for
                        // issue 3 with comment "ok" the text is "Resolved issues (#3): ok".
                        await DB.Projects_ResolveReleaseIssueAsync(
                            this.ProjectReleaseId,
                            this.IssueSequence,
                            resolvedByUserName: WebUserContext.UserInfo?.Name,
                            resolutionComment: $"Resolved issues (#{this.IssueSequence})" + AH.NullIf(": " + txtComment.Value, ": ")
                        );

                        this.CloseModalWindow(true);
                    })
                    {
                        // An issue that is already resolved shows its resolution fields instead,
                        // and this button is hidden.
                        Visible = !issue.ResolvedOn_Date.HasValue
                    },
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
