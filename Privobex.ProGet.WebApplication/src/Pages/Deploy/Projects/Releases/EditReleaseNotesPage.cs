/*
 * Shows a modal that edits the notes of one release. The release comes from the base class's
 * Release property and pre-fills a multiline textbox. Save calls the create-or-update release
 * procedure with the project id, the release number and the entered text, then closes the modal.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Projects.Releases
{
    [CanonicalUrl("/projects/releases/edit-release-notes")]
    [ModalPage]
    [SecuredTaskRequired(SecuredTask.Projects_EditRelease)]
    internal sealed class EditReleaseNotesPage : ReleasePageBase
    {
        /// <summary>
        /// Both arguments are needed because the base class uses the project and release number
        /// together to find the release.
        /// </summary>
        public static string BuildUrl(int projectId, string releaseNumber) => PageBase.BuildBaseUrl<EditReleaseNotesPage>(
            PageBase.Arg(nameof(ProjectId), projectId),
            PageBase.Arg(nameof(ReleaseNumber), releaseNumber)
        );

        protected override void CreateChildControls()
        {
            var release = this.Release;
            this.Title = $"Release Notes for {release.Project_Name} {release.Release_Number}";

            // ReleaseNotes_Text goes in as is, so a release without notes opens with an empty box.
            var txtReleaseNotes = new ValidatingTextBox
            {
                TextMode = System.Web.UI.WebControls.TextBoxMode.MultiLine,
                Text = release.ReleaseNotes_Text,
                Width = System.Web.UI.WebControls.Unit.Percentage(97),
                Rows = 15
            };

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save"
            };
            btnSave.Click += (s, e) =>
            {
                // The text goes through NullIf against string.Empty, so clearing the box is sent
                // as null rather than as an empty string.
                StoredProcs.Releases_CreateOrUpdateRelease(
                    this.ProjectId,
                    this.ReleaseNumber,
                    PrivobexLib.Util.NullIf(txtReleaseNotes.Text, string.Empty)
                ).Execute();

                // Runs only after Execute returns, so a failing procedure call leaves the modal
                // open with the entered text.
                this.CloseModalWindow(false);
            };

            this.MainContent.Add(
                new P("Release notes are optional, and may be used to associate additional information with a release."),
                txtReleaseNotes,
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
