/*
 * Modal form that creates or edits a container repository's name, descriptions and icon. Without a
 * feed id it edits the repository given by id, taking the feed from it and closing the modal if
 * none is found. With a feed id it creates a repository, optionally with the name pre-filled. In
 * both modes the user must be allowed to manage that feed before the form is built, and saving
 * writes all fields in one create-or-update call and then closes the modal.
 */
using System.ComponentModel;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories
{
    [ModalPage]
    [CanonicalUrl("/docker-pages/repositories/edit")]
    internal sealed class EditRepositoryPage : ProGetSimplePage, IPrivilegesValidator
    {
        [IdQueryStringArgument(IsOptional = true)]
        public FeedId FeedId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public int? RepositoryId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string InitialRepositoryName { get; set; }

        /// <summary>
        /// Create-mode link: passing a feed id is what selects create mode in CreateChildControls.
        /// </summary>
        public static string BuildUrl(FeedId feedId, string initialRepositoryName = null)
        {
            return HttpArgumentProvider.BuildUrl<EditRepositoryPage>(
                Arg(nameof(FeedId), feedId),
                Arg(nameof(InitialRepositoryName), initialRepositoryName)
            );
        }

        /// <summary>
        /// Edit-mode link: no feed id is passed, so the feed is read from the stored repository.
        /// </summary>
        public static string BuildUrl(int repositoryId)
        {
            return HttpArgumentProvider.BuildUrl<EditRepositoryPage>(Arg(nameof(RepositoryId), repositoryId));
        }

        protected override void CreateChildControls()
        {
            Data.Tables.DockerRepositories_Extended repository = null;
            // An unset FeedId means edit mode. A RepositoryId that is missing or matches no
            // repository closes the modal without rendering.
            if (this.FeedId == default)
            {
                this.Title = "Edit Repository";

                if (this.RepositoryId.HasValue)
                    repository = DockerImages_GetRepository(this.RepositoryId);

                if (repository == null)
                {
                    this.CloseModalWindow();
                    return;
                }

                this.FeedId = repository.Feed_Id;
            }
            else
            {
                this.Title = "Create Repository";
            }

            // Runs after the edit branch, so in edit mode the check uses the repository's own feed
            // rather than one from the query string.
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeeds, this.FeedId);

            // Required only when creating; in edit mode the name is shown as plain text and cannot
            // change.
            var txtRepositoryName = new AhTextInput
            {
                Required = repository == null,
                MaxLength = 255,
                Value = this.InitialRepositoryName
            };

            var txtShortDescription = new AhTextInput
            {
                MaxLength = 100,
                Placeholder = "none",
                Value = repository?.ShortDescription_Text
            };

            var txtImageUrl = new AhTextInput
            {
                MaxLength = 1000,
                Placeholder = "default icon",
                Value = repository?.RepositoryIcon_Url
            };

            var txtFullDescription = new AhTextArea
            {
                Placeholder = "none",
                Value = repository?.FullDescription_Text,
                Rows = 3
            };

            var btnSave = new PostBackButtonLink("Save", () =>
            {
                // Edit mode keeps the stored name and passes RepositoryId, while create mode uses
                // the typed name. Text fields are trimmed before saving.
                DockerImages_CreateOrUpdateRepository(
                    this.FeedId,
                    repository?.Repository_Name ?? txtRepositoryName.Value,
                    AH.NullIf(txtImageUrl.Value?.Trim(), string.Empty),
                    AH.NullIf(txtShortDescription.Value?.Trim(), string.Empty),
                    AH.NullIf(txtFullDescription.Value?.Trim(), string.Empty),
                    null,
                    this.RepositoryId
                );

                this.CloseModalWindow();
            });

            // The info box and the editable name field appear only when creating.
            AhControls.Add(this.MainContent,
                new InfoBox(InfoBoxType.Information, "Container images are pushed to a \"container repository\". Although it's not necessary to create a repository before pushing, ", "as one will be created if it doesn't exist on push, but this will allow you to specify a user-friendly description and icon.")
                {
                    Visible = repository == null
                },
                repository == null
                    ? new SlimFormField("Name:", txtRepositoryName)
                    : new SlimFormField("Name:", repository.Repository_Name),
                new SlimFormField("Short description:", txtShortDescription),
                new SlimFormField("Icon url:", txtImageUrl),
                new SlimFormField("Full description:", txtFullDescription),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
