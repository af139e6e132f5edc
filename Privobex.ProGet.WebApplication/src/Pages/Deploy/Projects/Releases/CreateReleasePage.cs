/*
 * Runs a modal form that creates a release for the current project, with the next patch version
 * already filled in. The suggestion comes from the first release that Releases_GetReleases returns
 * when given 1. Saving validates the text as a semantic version, stores it, and sends the user to
 * the details page of the new release.
 */
using System;
using System.Linq;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.NuGet.Packages.Details;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.NuGet;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Projects.Releases
{
    [CanonicalUrl("/projects/version/edit")]
    [SecuredTaskRequired(SecuredTask.Projects_CreateRelease)]
    [ModalPage(Height=300)]
    internal sealed class CreateReleasePage : ProjectPageBase
    {
        public static string BuildUrl(int projectId)
        {
            return BuildBaseUrl<CreateReleasePage>(Arg("ProjectId", projectId));
        }

        protected override void CreateChildControls()
        {
            var project = Project;
            this.Title = string.Format("Create {0} Version", project.Project_Name);

            // Takes only the first row returned, or null when the project has no releases, which
            // leads to the "1.0.0" default.
            var latestNumber = (
                    from e in StoredProcs.Releases_GetReleases(this.ProjectId, 1).Execute()
                    select new SemanticVersion(e.Release_Number)
                ).FirstOrDefault();

            var txtNumber = new ValidatingTextBox { 
                Required = true, 
                MaxLength = 50,
                Text = latestNumber != null ? new SemanticVersion(string.Join(".", latestNumber.Version.Major, latestNumber.Version.Minor, latestNumber.Version.Build + 1)).ToString() : "1.0.0"
            };

            var btnSave = new PostBackButtonLink { InnerText = "Save" };
            btnSave.Click += (s, e) => {
                // The typed text is stored as entered once it parses as a semantic version; the textbox
                // checks only that it is present and at most 50 characters.
                new SemanticVersion(txtNumber.Text);
                StoredProcs.Releases_CreateOrUpdateRelease(this.ProjectId, txtNumber.Text, null).Execute();
                // The redirect uses the exact text entered, the same text just passed to the
                // stored procedure.
                this.CloseModalWindow(DetailsPageBase.BuildUrl(project.Feed_Name, project.Project_Name, txtNumber.Text));
            };

            this.MainContent.Add(
                new SlimFormField("Version number:", txtNumber) { HelpText = "This will be used as the version for the Chocolatey package generated for this release, and must be a standard semantic version as defined on semver.org." },
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
