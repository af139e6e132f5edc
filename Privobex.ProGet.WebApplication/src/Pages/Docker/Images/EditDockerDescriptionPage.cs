/*
 * Modal page for editing a Docker repository's short and full descriptions. It loads the
 * repository row whose name matches the query-string name case-insensitively and fills two text
 * boxes from it. On Save it writes both trimmed values back and then closes the modal.
 */
using System;
using System.Linq;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Images
{
    [CanonicalUrl("/docker-images/edit-description")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [SecuredTaskRequired(ProGetSecuredTask.Edit_DockerRepositories)]
    internal sealed class EditDockerDescriptionPage : ProGetSimplePageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string RepositoryName { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string repositoryName)
        {
            return HttpArgumentProvider.BuildUrl<EditDockerDescriptionPage>(Arg(nameof(FeedId), feedId), Arg(nameof(RepositoryName), repositoryName));
        }

        protected override void CreateChildControls()
        {
            this.Title = "Edit " + this.RepositoryName + " Description";

            // The lookup result is filtered again by name, so only a row equal to RepositoryName,
            // ignoring case, is used.
            var row = DB.DockerImages_GetRepositories(this.FeedId, this.RepositoryName).FirstOrDefault(r => string.Equals(r.Repository_Name, this.RepositoryName, StringComparison.OrdinalIgnoreCase));

            // A missing repository throws instead of rendering an empty form that would save to
            // nothing.
            if (row == null)
                throw new InvalidOperationException($"Repository {this.RepositoryName} not found.");

            var txtShortDescription = new ValidatingTextBox
            {
                MaxLength = 100,
                DefaultText = "none",
                Text = row.ShortDescription_Text ?? string.Empty
            };
            var txtFullDescription = new ValidatingTextBox
            {
                DefaultText = "none",
                Text = row.FullDescription_Text ?? string.Empty,
                TextMode = TextBoxMode.MultiLine,
                Rows = 10
            };
            var btnSubmit = new PostBackButtonLink(
                "Save",
                () =>
                {
                    // Trimming followed by NullIf stores null for blank or whitespace-only input;
                    // for example "  " becomes "" and then null, so clearing a box removes the
                    // description instead of saving empty text.
                    DB.DockerImages_UpdateDescription(this.FeedId, this.RepositoryName, AH.NullIf(txtShortDescription.Text?.Trim(), string.Empty), AH.NullIf(txtFullDescription.Text?.Trim(), string.Empty));
                    // The modal closes only after the update call returns.
                    this.CloseModalWindow();
                }
            );

            this.MainContent.Add(
                new SlimFormField("Short description:", txtShortDescription),
                new SlimFormField("Full description:", txtFullDescription),
                new ActionButtonContainer(
                    btnSubmit,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
