/*
 * Modal page that configures enforcement of semantically versioned tags on a Docker feed, plus a
 * list of tags exempt from it. It loads the feed from the FeedId query argument, or answers 404,
 * and always shows the explanatory text. For free, edge-node or invalid licenses it shows a
 * warning and stops before building the form. Save reloads the feed, writes both settings,
 * persists them and invalidates the feed cache. When enforcement ends up on, it brings virtual
 * tags up to date before closing the modal with a refresh.
 */
using Privobex.ProGet.WebApplication.Controls;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.DockerProperties;

[PageTitle("Configure Versioning")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[CanonicalUrl("/administration/feeds/docker/configure-versioning")]
internal sealed class ConfigureVersioningPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ConfigureVersioningPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        using var feed = DockerFeed.GetDockerFeed(this.FeedId);
        if (feed is null)
            throw new HttpException(404, "Feed not found.");

        this.MainContent.Add(InfoBox.Info(new P(
            "When enabled, this feature enforces semantically versioned tags when pushed from Docker. Enforcing semantic versioning ",
            "eliminates the confusion of \"loosely tagged\" images (no more time wasted when you accidentally use the wrong “latest latest” version). See ",
            PrivobexDocsLink.DockerSemanticVersioning("Container Versioning"),
            " in the ProGet documentation for more information."
        )));

        // Returning here leaves the page without the checkbox, tag box or Save button, so these
        // licenses cannot change the setting from this page.
        if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
        {
            this.MainContent.Add(
                InfoBox.Warning(
                    new P(PrivobexDocsLink.DockerSemanticVersioning("Container Versioning"), " is not available in ProGet Free. ")
                )
            );

            return;
        }

        var chkEnableVersioning = new AhCheckboxInput
        {
            LabelText = "Enable semantic versioning",
            Checked = feed.EnableStrictVersioning
        };

        var txtTags = new TagTextBox(feed.PermittedInformationalTags, feed.PermittedInformationalTags)
        {
            AllowTagCreation = true,
            Placeholder = "none"
        };

        this.MainContent.Add(
            new SlimFormField("Mode:", chkEnableVersioning),
            new SlimFormField("Permitted tags:", txtTags) { HelpText = "Tags added to this list can be pushed to this repository even if semantic versioning is enabled and the tag is not a valid semantic version." },
            new ActionButtonContainer(
                new PostBackButtonLink()
                {
                    InnerText = "Save",
                    ClickAsync = async () =>
                    {
                        var feed = DockerFeed.GetDockerFeed(this.FeedId)!;
                        feed.FeedConfig.EnableStrictVersioning = chkEnableVersioning.Checked;
                        // The stored list is replaced by the selected tags, not merged; clearing
                        // the box stores an empty list.
                        feed.FeedConfig.PermittedInformationalTags = [.. txtTags.SelectedTags];
                        DB.Feeds_SetFeedProperty(feed.FeedId, FeedConfigPersisted: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                        FeedCache.Invalidate();

                        // This runs whenever enforcement is on after saving, including when it was
                        // already on. A second feed instance is loaded only after the write and
                        // the cache invalidation.
                        if (feed.FeedConfig.EnableStrictVersioning)
                        {
                            using var feed2 = DockerFeed.GetDockerFeed(this.FeedId)!;
                            await feed2.EnsureVirtualTagsAsync();
                        }

                        this.CloseModalWindow(refresh: true);
                    }
                },
                new CloseModalButtonLink()
            )
        );
    }
}
