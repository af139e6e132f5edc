/*
 * Asks the user to confirm deleting one release, which is identified by project id and release
 * number. Confirming runs Releases_DeleteRelease, closes the modal, and returns the user to the
 * project's details page.
 */
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.NuGet.Packages.Details;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Projects.Releases
{
    [CanonicalUrl("/projects/release/delete")]
    [ModalPage]
    [SecuredTaskRequired(SecuredTask.Projects_DeleteRelease)]
    internal sealed class DeleteReleasePage : ReleasePageBase
    {
        public static string BuildUrl(int projectId, string releaseNumber)
        {
            return BuildBaseUrl<DeleteReleasePage>(Arg("ProjectId", projectId), Arg("ReleaseNumber", releaseNumber));
        }

        protected override void CreateChildControls()
        {
            // The release is read while the page is built, so its feed and project names are still
            // at hand for the redirect after the row is deleted.
            var release = this.Release;
            this.Title = string.Format("Delete Release {0} of {1}", release.Release_Number, release.Project_Name);

            var btnDelete = new PostBackButtonLink { InnerText = "Yes, delete release" };
            btnDelete.Click += (s, e) => {
                Data.StoredProcs.Releases_DeleteRelease(this.ProjectId, this.ReleaseNumber).Execute();
                // Redirects to the project page without a release number, because the release page
                // would no longer resolve.
                this.CloseModalWindow(DetailsPageBase.BuildUrl(release.Feed_Name, release.Project_Name));
            };

            this.MainContent.Add(
                new InfoBox(
                    InfoBox.InfoBoxTypes.Warning,
                    new P(new B("All release information, including variables and deployment history, will be deleted.")), 
                    new P("Are you sure you want to delete release ", new B(release.Release_Number), " of ", new B(release.Project_Name), "?")
                ),
                new ActionButtonContainer(btnDelete, new CloseModalButtonLink())
            );
        }
    }
}
