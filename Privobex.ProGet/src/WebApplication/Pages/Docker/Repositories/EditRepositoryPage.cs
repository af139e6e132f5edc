/*
 * Modal form for creating a container repository or editing its description and icon. A FeedId in
 * the query string selects create mode. Otherwise RepositoryId loads an existing repository and
 * supplies the feed, and the modal closes if nothing is found. The privilege check runs once the
 * feed is known, then the form is built, and its Save postback writes the values and closes the
 * modal.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories;

#nullable enable

[ModalPage, CanonicalUrl("/docker-pages/repositories/edit")]
internal sealed class EditRepositoryPage : ProGetSimplePage, IPrivilegesValidator
{
    [IdQueryStringArgument(IsOptional = true)]
    public FeedId FeedId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public int? RepositoryId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public string? InitialRepositoryName { get; set; }

    /// <summary>
    /// Create-mode link; the optional name prefills the name box.
    /// </summary>
    public static string BuildUrl(FeedId feedId, string? initialRepositoryName = null) => HttpArgumentProvider.BuildUrl<EditRepositoryPage>(
        Arg(nameof(FeedId), feedId),
        Arg(nameof(InitialRepositoryName), initialRepositoryName)
    );
    /// <summary>
    /// Edit-mode link; the feed comes from the loaded repository, not from the URL.
    /// </summary>
    public static string BuildUrl(int repositoryId) => HttpArgumentProvider.BuildUrl<EditRepositoryPage>(
        Arg(nameof(RepositoryId), repositoryId)
    );

    protected override void CreateChildControls()
    {
        DockerRepositories_Extended? repository = null;
        // FeedId is tested first, so a URL carrying both arguments opens in create mode with no
        // repository loaded.
        if (this.FeedId != default)
        {
            this.Title = "Create Repository";
        }
        else
        {
            this.Title = "Edit Repository";
            if (this.RepositoryId != null)
                repository = DB.DockerImages_GetRepository(this.RepositoryId);

            if (repository == null)
            {
                this.CloseModalWindow();
                return;
            }

            // Overwriting FeedId here lets the privilege check below and the save call use the
            // repository's own feed.
            this.FeedId = repository.Feed_Id;
        }

        WebUserContext.ValidatePrivileges(ProGetSecuredTask.ContainerFeed_Operation_EditRepositoryWorkaround, feedId: this.FeedId);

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

        // The handler runs on postback and reads the inputs' posted values; the text is trimmed
        // before being passed through AH.NullIf against the empty string.
        var lb = new PostBackButtonLink("Save", () =>
        {
            DB.DockerImages_CreateOrUpdateRepository(
                this.FeedId,
                repository?.Repository_Name ?? txtRepositoryName.Value,
                AH.NullIf(txtImageUrl.Value?.Trim(), string.Empty),
                AH.NullIf(txtShortDescription.Value?.Trim(), string.Empty),
                AH.NullIf(txtFullDescription.Value?.Trim(), string.Empty),
                repositoryId: this.RepositoryId
            );

            this.CloseModalWindow();
        });

        this.MainContent.Add(
            new InfoBox("Container images are pushed to a \"container repository\". Although it's not necessary to create a repository before pushing, "
                + "as one will be created if it doesn't exist on push, but this will allow you to specify a user-friendly description and icon.")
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
                lb,
                new CloseModalButtonLink()
            )
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
        // privileges are validated in CreateChildControls because FeedId may come from the repository and not the URL
    }
}
