/*
 * Lets a user hand-edit the package list of one release as package URLs (purls), one per line.
 * CreateChildControls loads the release's current packages as purls and fills a text area with
 * them. A validator rejects any line that does not parse as a purl. On save, the text is parsed
 * again and compared with the original list, and only the differences are written back inside one
 * database transaction.
 */
using System.Text.RegularExpressions;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Projects;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Projects.Releases;

[ModalPage, CanonicalUrl("/projects/releases/packages/edit"), SecuredTaskRequired(ProGetSecuredTask.ManageReleases)]
internal sealed class EditReleasePackagesPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int ProjectReleaseId { get; set; }

    public static string BuildUrl(int projectReleaseId)
    {
        return HttpArgumentProvider.BuildUrl<EditReleasePackagesPage>(
            Arg(nameof(ProjectReleaseId), projectReleaseId)
        );
    }

    protected override void CreateChildControls()
    {
        // Zero or negative ids are rejected before any lookup, so the database is never queried
        // with them.
        if (this.ProjectReleaseId <= 0)
            throw new ArgumentNullException(nameof(ProjectReleaseId));

        var projectRelease = DB.Projects_GetRelease(ProjectReleaseId);

        this.Title = "Edit Release " + projectRelease.Version_Number + " Packages";

        // This list is captured once, when the controls are built, and the save handler later
        // compares against it to work out which packages were added and which were removed.
        var originalPurls = DB.Projects_GetReleasePackages(projectRelease.ProjectRelease_Id).Select(r => r.GetPUrl()).ToList();

        var txtPurls = new AhTextArea
        {
            Rows = 5,
            Value = string.Join(Environment.NewLine, originalPurls),
            ServerValidate = v =>
            {
                // An empty or blank box passes validation, and on save that empty text removes
                // every existing package.
                if (string.IsNullOrWhiteSpace(v)) return true;

                // Splitting on '\n' together with TrimEntries also strips the '\r' that a "\r\n"
                // line break leaves at the end of a line, and RemoveEmptyEntries drops blank
                // lines. For example, "a\r\n\r\nb" yields just "a" and "b".
                var lines = v.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    // The first line that fails to parse stops validation, and its text appears in
                    // the error message.
                    if (!PUrl.TryParse(line, out var parsed))
                        return new Privobex.Web.ValidationResults(false, "Invalid purl: " + line);
                }

                return true;
            }
        };

        this.MainContent.Add(
            InfoBox.Warning(
                new P(
                    "If you need to add, remove, or change packages to this release, you can modify the package list below. This should rarely be done as packages are intended to be automatically added during the build process.",
                    " See the ",
                    PrivobexDocsLink.ScaSbomCiCd("SCA and Continuous Integration (CI)"),
                    " to learn more"
                )
            ),
            new SlimFormField("Package URLs:", txtPurls),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {
                        using var scope = new DB.Context();
                        scope.BeginTransaction();

                        var newPurls = new List<PackageVersionId>();
                        // This uses the same split options as the validator, so both see the same
                        // set of lines.
                        var lines = txtPurls.Value.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                        foreach (var line in lines) newPurls.Add((PackageVersionId)PUrl.Parse(line));

                        // Except uses default equality and removes duplicates. For example,
                        // original [a, b] and new [b, c] give added [c] and removed [a], and b is
                        // left untouched.
                        var added = newPurls.Except(originalPurls);
                        var removed = originalPurls.Except(newPurls);

                        // Removals run before additions, within the transaction opened above.
                        foreach (var p in removed)
                            scope.Projects_DeleteReleasePackage(projectRelease.ProjectRelease_Id, p.Id);

                        foreach (var p in added)
                            scope.Projects_CreateReleasePackage(
                                projectRelease.ProjectRelease_Id,
                                p.Name.Type,
                                p.Name.Group,
                                p.Name.Name,
                                p.Version,
                                (string?)p.Qualifier
                            );

                        // The changes are committed together only after both loops finish, and
                        // only then does the modal close.
                        scope.CommitTransaction();

                        this.CloseModalWindow(true);
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}
