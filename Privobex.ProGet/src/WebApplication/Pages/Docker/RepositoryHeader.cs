/*
 * Builds the heading block above Docker repository and tag pages: icon, title, subtitle, a row of
 * action links and a tab strip. Which links and tabs appear depends on whether the repository or
 * tag is local, remote or cached, and on the current user's rights on its feed. The private
 * constructor lays out the shared markup and keeps the subtitle div, so each public constructor
 * can append a cached or remote note. Two AJAX methods serve the cached-image links: one deletes
 * the image through its feed, the other stores it as local inside a database transaction.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Pages.Docker;

internal sealed class RepositoryHeader : Div
{
    /// <summary>
    /// Picks the highlighted tab for the repository-level constructor; Vulnerabilities never gets a
    /// tab here, and Images and Usage get none when the repository is remote.
    /// </summary>
    public enum RepositoryTabs
    {
        Overview,
        Tags,
        Images,
        Vulnerabilities,
        Usage
    }
    /// <summary>
    /// Picks the highlighted tab for the tag-level constructor.
    /// </summary>
    public enum TagTabs
    {
        Overview,
        Metadata,
        Layers,
        SubImages,
        Packages,
        Vulnerabilities,
        History,
        Usage
    }

    private readonly Img imgConnectorIcon;
    /// <summary>
    /// Kept so the public constructors can append an italic cached or remote note after the plain
    /// subtitle text.
    /// </summary>
    private readonly Div divSubtitle;

    protected override IEnumerable<ClientResource> GetClientResources()
    {
        yield return this.GetSideBySideStyleSheetResource();
    }

    private RepositoryHeader(string? iconUrl, string title, string subtitle, bool remote)
    {
        this.Classes.Add("repository-header");

        // The remote badge is built for every header but is visible only when the repository is
        // not local.
        this.imgConnectorIcon = new Img("/Resources/Images/Icons/package-remote.30.png", "Connector/Remote Repository") { Visible = remote };

        var divIconContainer = new Div(
            this.imgConnectorIcon
        )
        { Class = "icon-container" };
        // A null or empty URL leaves the container with no background image, so only the badge, if
        // visible, shows.
        if (!string.IsNullOrEmpty(iconUrl))
            divIconContainer.Style = "background-image: url('" + iconUrl + "');";

        this.Controls.Add(
            divIconContainer,
            new Div(
                new H1(title),
                this.divSubtitle = new Div(subtitle)
            ) { Class = "heading-container" }
        );
    }
    /// <summary>
    /// Tag-level header; subImagTag is only tested for null, and when isFatManifest is set it
    /// decides whether the Metadata, Layers, Packages and Vulnerabilities tabs appear for a local
    /// tag.
    /// </summary>
    public RepositoryHeader(DockerRepositories_Extended repository, DockerRepositoryTags_Extended tag, bool isFatManifest, DockerRepositoryTags_Extended? subImagTag, TagTabs selectedTab)
        : this(repository.RepositoryIcon_Url, repository.Repository_Name, repository.ShortDescription_Text, !repository.IsLocal)
    {
        if (tag.Cached_Indicator)
        {
            this.divSubtitle.Controls.Add(new I("Cached container image"));
        }
        else if (tag.IsRemote)
        {
            this.divSubtitle.Controls.Add(new I("Remote container image"));
        }

        // Cached tags get two confirmed links that call the AJAX methods below and then return to
        // the repository overview; the permission checks for these run inside those methods, not
        // here.
        if (tag.Cached_Indicator)
        {
            this.Controls.Add(
                new MultiButtonLink(
                    new ActionHyperLink
                    {
                        ActionHandler = ActionHandlerDirective.CreateAsync(DeleteCachedImage, repository.Feed_Id, repository.Repository_Name, tag.Image_Digest),
                        InnerText = "Delete Cached Image",
                        ConfirmationMessage = "Are you sure you want to delete this cached image?",
                        RedirectToOnClose = RepositoryOverviewPage.BuildUrl(repository.Feed_Id, repository.Repository_Name)
                    },
                    new ActionHyperLink
                    {
                        ActionHandler = ActionHandlerDirective.CreateAsync(CreateLocalImage, tag.DockerImage_Id),
                        InnerText = "Store as Local Image",
                        ConfirmationMessage = "Are you sure you want to store this cached image as a local image?",
                        RedirectToOnClose = RepositoryOverviewPage.BuildUrl(repository.Feed_Id, repository.Repository_Name)
                    }
                )
            );
        }
        else if (!tag.IsRemote)
        {
            var buttons = new List<A>();
            // Each local-tag action is added only if the user may perform its task on this feed;
            // with no rights, an empty MultiButtonLink is still added.
            if (Privobex.Security.UserContext.Current.CanPerformTask(ProGetSecuredTask.CreateEditDockerImage, repository.Feed_Id))
                buttons.Add(new ModalHyperLink(CreateTagPage.BuildUrl(repository.DockerRepository_Id, tag.Tag_Name), "Add Alternate Tag"));
            if (Privobex.Security.UserContext.Current.CanPerformTask(ProGetSecuredTask.CreatePromoteDockerImage, repository.Feed_Id))
                buttons.Add(new ModalHyperLink(PromoteTagPage.BuildUrl(repository.DockerRepository_Id, tag.Tag_Name), "Promote"));
            if (Privobex.Security.UserContext.Current.CanPerformTask(ProGetSecuredTask.CreateDeleteDockerImage, repository.Feed_Id))
                buttons.Add(new ModalHyperLink(DeleteTagsPage.BuildUrl(repository.DockerRepository_Id, new[] { tag.Tag_Name }), "Delete Tag"));

            this.Controls.Add(new MultiButtonLink(buttons));
        }
        else
        {
            // Remaining case is a remote, uncached tag, whose only action is pulling it, gated by
            // the edit task.
            var buttons = new List<A>();
            if (Privobex.Security.UserContext.Current.CanPerformTask(ProGetSecuredTask.CreateEditDockerImage, repository.Feed_Id))
                buttons.Add(new ModalHyperLink(PullTagPage.BuildUrl(repository.Feed_Id, repository.Repository_Name, tag.Tag_Name), "Pull Tag"));

            this.Controls.Add(new MultiButtonLink(buttons));
        }

        // Example: a local uncached tag with isFatManifest true and no sub-image tag gets
        // Overview, Sub Images, History, Usage & Statistics. Passing a sub-image tag adds
        // Metadata, Layers, Packages and Vulnerabilities after Sub Images. A remote tag gets only
        // Overview and Metadata.
        var tabs = new SolidTabs();
        tabs.Add("Overview", TagOverviewPage.BuildUrl(repository.Feed_Id, repository.Repository_Name, tag.Tag_Name), selectedTab == TagTabs.Overview);
        if (isFatManifest && !tag.IsRemote)
            tabs.Add("Sub Images", ListImageSubImagesPage.BuildUrl(repository.Feed_Id, repository.Repository_Name, tag.Tag_Name), selectedTab == TagTabs.SubImages);

        if (!isFatManifest || subImagTag != null || tag.IsRemote)
            tabs.Add("Metadata", ImageMetadataPage.BuildUrl(repository.Feed_Id, repository.Repository_Name, tag.Tag_Name), selectedTab == TagTabs.Metadata);

        if (!tag.IsRemote)
        {
            if (!isFatManifest || subImagTag != null)
            {
                tabs.Add("Layers", ListImageLayersPage.BuildUrl(repository.Feed_Id, repository.Repository_Name, tag.Tag_Name), selectedTab == TagTabs.Layers);
                tabs.Add("Packages", ListImagePackagesPage.BuildUrl(repository.Feed_Id, repository.Repository_Name, tag.Tag_Name), selectedTab == TagTabs.Packages);
                tabs.Add("Vulnerabilities", ListImageVulnerabilitiesPage.BuildUrl(repository.Feed_Id, repository.Repository_Name, tag.Tag_Name), selectedTab == TagTabs.Vulnerabilities);
            }
            // Cached tags lose History and Usage but keep the layer, package and vulnerability
            // tabs above.
            if (!tag.Cached_Indicator)
            {
                tabs.Add("History", ImageHistoryPage.BuildUrl(repository.Feed_Id, repository.Repository_Name, tag.Tag_Name), selectedTab == TagTabs.History);
                tabs.Add("Usage & Statistics", ImageUsagePage.BuildUrl(repository.Feed_Id, repository.Repository_Name, tag.Tag_Name), selectedTab == TagTabs.Usage);
            }
        }

        this.Controls.Add(tabs);
    }
    /// <summary>
    /// Repository-level header. Local repositories get edit and delete links as permissions allow;
    /// others may get a create-local link and, when cached, a delete link.
    /// </summary>
    public RepositoryHeader(DockerRepositories_Extended repository, RepositoryTabs selectedTab)
        : this(repository.RepositoryIcon_Url, repository.Repository_Name, repository.ShortDescription_Text, !repository.IsLocal)
    {
        if (repository.Cached_Indicator == true)
        {
            this.divSubtitle.Controls.Add(new I("Cached repository"));
        }
        else if (repository.IsRemote)
        {
            this.divSubtitle.Controls.Add(new I("Remote repository"));
        }

        var buttons = new List<A>();
        if (repository.IsLocal)
        {
            if (Privobex.Security.UserContext.Current.CanPerformTask(ProGetSecuredTask.CreateEditDockerImage, repository.Feed_Id))
            {
                buttons.Add(new ModalHyperLink(EditRepositoryPage.BuildUrl(repository.DockerRepository_Id), "Edit Repository"));
                buttons.Add(new ModalHyperLink(CreateTagPage.BuildUrl(repository.DockerRepository_Id), "Add Tag"));
            }
            if (Privobex.Security.UserContext.Current.CanPerformTask(ProGetSecuredTask.CreateDeleteDockerImage, repository.Feed_Id))
            {
                buttons.Add(new ModalHyperLink(DeleteTagsPage.BuildUrl(repository.DockerRepository_Id, null), "Delete Tags"));
                buttons.Add(new ModalHyperLink(DeleteRepositoryPage.BuildUrl(repository.DockerRepository_Id), "Delete Repository"));
            }
        }
        else
        {
            if (Privobex.Security.UserContext.Current.CanPerformTask(ProGetSecuredTask.CreateEditDockerImage, repository.Feed_Id))
            {
                buttons.Add(new ModalHyperLink(EditRepositoryPage.BuildUrl(repository.Feed_Id, repository.Repository_Name), "Create Local Repository"));
            }
            if (repository.Cached_Indicator == true)
            {
                // Not permission-gated here; DeleteRepositoryPage itself closes without acting
                // when the user lacks the delete task on the feed.
                buttons.Add(new ModalHyperLink(DeleteRepositoryPage.BuildUrl(repository.DockerRepository_Id), "Delete Cached Repository"));
            }
        }
        // Unlike the tag header, an empty button row is left out entirely.
        if (buttons.Count > 0)
        {
            this.Controls.Add(new MultiButtonLink(buttons.ToArray()));
        }

        // Example: a repository with IsRemote set shows Overview and Remote Tags. Otherwise,
        // Cached_Indicator true gives Overview, Cached Tags and Cached Images, and anything else
        // gives Overview, All Tags, All Images and Statistics.
        var tabs = new SolidTabs(new Tab("Overview", RepositoryOverviewPage.BuildUrl(repository.Feed_Id, repository.Repository_Name), selectedTab == RepositoryTabs.Overview));
        if (repository.IsRemote)
        {
            tabs.Add("Remote Tags", ListTagsPage.BuildUrl(repository.Feed_Id, repository.Repository_Name), selectedTab == RepositoryTabs.Tags);
        }
        else
        {
            // Only an explicit true selects the Cached prefix.
            string sectionPrefix = (repository.Cached_Indicator == true) ? "Cached" : "All";
            tabs.Add($"{sectionPrefix} Tags", ListTagsPage.BuildUrl(repository.Feed_Id, repository.Repository_Name), selectedTab == RepositoryTabs.Tags);
            tabs.Add($"{sectionPrefix} Images", ListImagesPage.BuildUrl(repository.Feed_Id, repository.Repository_Name), selectedTab == RepositoryTabs.Images);
            if (repository.Cached_Indicator != true)
            {
                tabs.Add($"Statistics", ListImageUsagePage.BuildUrl(repository.Feed_Id, repository.Repository_Name), selectedTab == RepositoryTabs.Usage);
            }
        }

        this.Controls.Add(tabs);
    }

    /// <summary>
    /// Called by the Delete Cached Image link with the feed id, repository name and digest string
    /// bound at render time; the privilege check comes before the feed is opened or the digest
    /// parsed.
    /// </summary>
    [AjaxMethod]
    internal static async Task DeleteCachedImage(int feedId, string name, string digest)
    {
        WebUserContext.ValidatePrivileges(ProGetSecuredTask.CreateDeleteDockerImage, feedId);

        using var feed = DockerFeed.GetDockerFeed(feedId);
        await feed.DeleteImageAsync(name, DockerDigest.Parse(digest, null));
    }
    /// <summary>
    /// Called by the Store as Local Image link with the image id bound at render time.
    /// </summary>
    [AjaxMethod]
    private static async Task CreateLocalImage(int dockerImageId)
    {
        using var db = new DB.Context();
        // Lookup, privilege check and pull share one transaction, committed only after the pull
        // completes; an unknown image id returns without a privilege check or commit.
        db.BeginTransaction();

        var image = await db.DockerImages_GetImageByIdAsync(dockerImageId);
        if (image is not null)
        {
            // The feed to check against comes from the loaded image, which is why this check
            // follows the lookup.
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.CreateEditDockerImage, image.Feed_Id);
            await db.DockerImages_PullCachedAsync(dockerImageId);

            db.CommitTransaction();
        }
    }
}
