/*
 * Renders a modal for a Docker feed's semantic-versioning rules: whether pushed tags must be
 * semantic versions, whether latest and latest-unstable tags are generated, and which non-semantic
 * tags stay allowed. The page loads the feed from the FeedId query-string argument and always
 * shows an explanatory box. On a free or invalid license it stops there, so no form or Save button
 * is built. Save reloads the feed, overwrites all three settings in its configuration, persists it
 * as serialized XML and invalidates the feed cache before optionally rebuilding virtual tags.
 */
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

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
        // The feed loaded here only seeds the form controls. It is disposed when
        // CreateChildControls returns, and the Save handler fetches its own copy on postback.
        using var feed = DockerFeed.GetDockerFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

        this.MainContent.Add(
            InfoBox.Info(
                new P(
                    "When enabled, this feature enforces semantically versioned tags when pushed from Docker. Enforcing semantic versioning ",
                    "eliminates the confusion of \"loosely tagged\" images (no more time wasted when you accidentally use the wrong “latest latest” version). See ",
                    PrivobexDocsLink.DockerSemanticVersioning("Container Versioning"),
                    " in the ProGet documentation for more information."
                )
            )
        );

        if (LicensingInformation.IsFreeEditionOrInvalid)
        {
            this.MainContent.Add(InfoBox.Warning(new P(PrivobexDocsLink.DockerSemanticVersioning("Container Versioning"), " is not available in ProGet Free. ")));
            return;
        }

        var chkEnableVersioning = new AhCheckboxInput { LabelText = "Enable semantic versioning", Checked = feed.EnableStrictVersioning };
        var chkDisableLatest = new AhCheckboxInput { LabelText = "Disable generation of latest and latest-unstable tags", Checked = feed.DisableLatestTagGeneration };
        // The currently permitted tags are passed as both constructor arguments, and
        // AllowTagCreation lets the user enter tags beyond them.
        var txtTags = new TagTextBox(feed.PermittedInformationalTags, feed.PermittedInformationalTags) { AllowTagCreation = true, Placeholder = "none" };

        AhControls.Add(
            this.MainContent,

            new SlimFormField("Mode:", chkEnableVersioning),
            new SlimFormField("Tag Generation:", chkDisableLatest),
            new SlimFormField("Permitted tags:", txtTags)
            {
                HelpText = "Tags added to this list can be pushed to this repository even if semantic versioning is enabled and the tag is not a valid semantic version."
            },

            new ActionButtonContainer(
                new PostBackButtonLink
                {
                    InnerText = "Save",
                    ClickAsync = async () =>
                    {
                        var feed = DockerFeed.GetDockerFeed(this.FeedId);
                        feed.FeedConfig.EnableStrictVersioning = chkEnableVersioning.Checked;
                        // The collection expression copies the selected tags into a new
                        // collection, replacing the whole permitted list rather than merging with
                        // it.
                        feed.FeedConfig.PermittedInformationalTags = [.. txtTags.SelectedTags];
                        feed.FeedConfig.DisableLatestTagGeneration = chkDisableLatest.Checked;

                        DB.Feeds_SetFeedProperty(this.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                        FeedCache.Invalidate();

                        // Virtual tags are rebuilt only when strict versioning is on after saving.
                        // The feed is fetched again after the cache invalidation and disposed once
                        // EnsureVirtualTagsAsync finishes.
                        if (feed.FeedConfig.EnableStrictVersioning)
                        {
                            using var feed2 = DockerFeed.GetDockerFeed(this.FeedId);
                            await feed2.EnsureVirtualTagsAsync();
                        }

                        this.CloseModalWindow(true);
                    }
                },
                new CloseModalButtonLink()
            )
        );
    }
}
