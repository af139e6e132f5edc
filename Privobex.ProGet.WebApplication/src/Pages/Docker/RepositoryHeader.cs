/*
 * Builds the header shown above Docker repository and tag pages: icon, title, subtitle, an action
 * menu and a row of tabs. Both public constructors first run the private one. That constructor
 * lays out the icon and heading and keeps the subtitle div as a field, so the public constructors
 * can append a cached or remote label to it. The tag constructor picks its actions by whether the
 * tag is cached, local or remote, and the repository constructor picks them by local, cached or
 * other. Two Ajax methods serve the cached-image actions: one deletes the cached image through the
 * feed, the other stores it as a local image inside a database transaction. The two enums tell
 * each constructor which tab to mark as selected.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.AdminLte;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Pages.Docker
{
    internal sealed class RepositoryHeader : Div
    {
        /// <summary>
        /// Its visibility is fixed in the constructor from the remote argument, which the public
        /// constructors pass as the negation of IsLocal.
        /// </summary>
        private readonly Img imgConnectorIcon;
        /// <summary>
        /// Kept as a field so the public constructors can add an italic label after the subtitle
        /// text.
        /// </summary>
        private readonly Div divSubtitle;

        protected override IEnumerable<Web.ClientResources.ClientResource> GetClientResources()
        {
            yield return this.GetSideBySideStyleSheetResource();
        }

        /// <summary>
        /// Shared by both public constructors; it places the icon container beside a container
        /// holding the title and subtitle.
        /// </summary>
        private RepositoryHeader(string iconUrl, string title, string subtitle, bool remote)
        {
            this.Class = "repository-header";

            this.imgConnectorIcon = new Img("/Resources/Images/Icons/package-remote.30.png", "Connector/Remote Repository")
            {
                Visible = remote
            };

            var iconDiv = new Div(this.imgConnectorIcon)
            {
                Class = "icon-container"
            };

            // With a null or empty URL the container gets no background image and shows only the
            // remote icon, when that is visible.
            if (!string.IsNullOrEmpty(iconUrl))
            {
                iconDiv.Style = "background-image: url('" + iconUrl + "');";
            }

            this.divSubtitle = new Div(subtitle);

            this.Controls.Add(
                iconDiv,
                new Div(
                    new H1(title),
                    this.divSubtitle
                )
                {
                    Class = "heading-container"
                }
            );
        }
        /// <summary>
        /// The title joins repository and tag, for example repository "app" with tag "1.0" gives
        /// "app:1.0".
        /// </summary>
        public RepositoryHeader(DockerRepositories_Extended repository, DockerRepositoryTags_Extended tag, bool isFatManifest, TagTabs selectedTab)
            : this(repository.RepositoryIcon_Url, $"{repository.Repository_Name}:{tag.Tag_Name}", repository.ShortDescription_Text, !repository.IsLocal)
        {
            // The cached check comes first, so a tag that is both cached and remote is labelled as
            // cached.
            if (tag.Cached_Indicator)
            {
                this.divSubtitle.Controls.Add(new I("Cached container image"));
            }
            else if (tag.IsRemote)
            {
                this.divSubtitle.Controls.Add(new I("Remote container image"));
            }

            // There are three cases. A cached tag offers delete or store-as-local, a tag that is
            // not remote gets privilege-gated management links, and a remote tag gets a pull link.
            // Both cached actions redirect to the repository overview on close.
            if (tag.Cached_Indicator)
            {
                this.Controls.Add(
                    new MultiButtonLink(
                        new ActionHyperLink()
                        {
                            ActionHandler = ActionHandlerDirective.CreateAsync<int, string, string>(DeleteCachedImage, repository.Feed_Id, repository.Repository_Name, tag.Image_Digest),
                            InnerText = "Delete Cached Image",
                            ConfirmationMessage = "Are you sure you want to delete this cached image?",
                            RedirectToOnClose = RepositoryOverviewPage.BuildUrl(repository.Feed_Id, repository.Repository_Name)
                        },
                        new ActionHyperLink()
                        {
                            ActionHandler = ActionHandlerDirective.CreateAsync<int>(CreateLocalImage, tag.DockerImage_Id),
                            InnerText = "Store as Local Image",
                            ConfirmationMessage = "Are you sure you want to store this cached image as a local image?",
                            RedirectToOnClose = RepositoryOverviewPage.BuildUrl(repository.Feed_Id, repository.Repository_Name)
                        }
                    )
                );
            }
            else if (!tag.IsRemote)
            {
                // Each link is added only if the current user holds that privilege on this feed,
                // and the menu is added even when the list stays empty.
                var manageLinks = new List<A>();

                if (UserContext.Current.CanPerformTask(PrivilegeName.AddPackage, repository.Feed_Id))
                    manageLinks.Add(new ModalHyperLink(CreateTagPage.BuildUrl(repository.DockerRepository_Id, tag.Tag_Name), "Add Alternate Tag"));

                if (UserContext.Current.CanPerformTask(PrivilegeName.Promote, repository.Feed_Id))
                    manageLinks.Add(new ModalHyperLink(PromoteTagPage.BuildUrl(repository.DockerRepository_Id, tag.Tag_Name), "Promote"));

                if (UserContext.Current.CanPerformTask(PrivilegeName.ManageFeed, repository.Feed_Id))
                    manageLinks.Add(new ModalHyperLink(DeleteTagsPage.BuildUrl(repository.DockerRepository_Id, new[] { tag.Tag_Name }), "Delete Tag"));

                this.Controls.Add(new MultiButtonLink(manageLinks));
            }
            else
            {
                // Remote tags offer only the pull link, and only to users with AddPackage.
                var manageLinks = new List<A>();

                if (UserContext.Current.CanPerformTask(PrivilegeName.AddPackage, repository.Feed_Id))
                    manageLinks.Add(new ModalHyperLink(PullTagPage.BuildUrl(repository.Feed_Id, repository.Repository_Name, tag.Tag_Name), "Pull Tag"));

                this.Controls.Add(new MultiButtonLink(manageLinks));
            }

            // Overview and Metadata are always present; the other tabs depend on IsRemote,
            // isFatManifest and Cached_Indicator.
            var tabs = new SolidTabs();
            tabs.Add("Overview", TagOverviewPage.BuildUrl(repository.Feed_Id, repository.Repository_Name, tag.Tag_Name), selectedTab == TagTabs.Overview);
            tabs.Add("Metadata", ImageMetadataPage.BuildUrl(repository.Feed_Id, repository.Repository_Name, tag.Tag_Name), selectedTab == TagTabs.Metadata);
            if (!tag.IsRemote)
            {
                // For example, a local tag that is not cached, with isFatManifest false, gets
                // seven tabs: Overview, Metadata, Layers, Packages, Vulnerabilities, History, and
                // Usage & Statistics.
                if (!isFatManifest)
                {
                    tabs.Add("Layers", ListImageLayersPage.BuildUrl(repository.Feed_Id, repository.Repository_Name, tag.Tag_Name), selectedTab == TagTabs.Layers);
                    tabs.Add("Packages", ListImagePackagesPage.BuildUrl(repository.Feed_Id, repository.Repository_Name, tag.Tag_Name), selectedTab == TagTabs.Packages);
                    tabs.Add("Vulnerabilities", ListImageVulnerabilitiesPage.BuildUrl(repository.Feed_Id, repository.Repository_Name, tag.Tag_Name), selectedTab == TagTabs.Vulnerabilities);
                }

                // When isFatManifest is true, Sub Images replaces Layers, Packages and
                // Vulnerabilities.
                if (isFatManifest)
                    tabs.Add("Sub Images", ListImageSubImagesPage.BuildUrl(repository.Feed_Id, repository.Repository_Name, tag.Tag_Name), selectedTab == TagTabs.SubImages);

                // A cached tag that is not remote keeps the image tabs but gets no History or
                // Usage & Statistics.
                if (!tag.Cached_Indicator)
                {
                    tabs.Add("History", ImageHistoryPage.BuildUrl(repository.Feed_Id, repository.Repository_Name, tag.Tag_Name), selectedTab == TagTabs.History);
                    tabs.Add("Usage & Statistics", ImageUsagePage.BuildUrl(repository.Feed_Id, repository.Repository_Name, tag.Tag_Name), selectedTab == TagTabs.Usage);
                }
            }
            this.Controls.Add(tabs);
        }
        /// <summary>
        /// Here the title is the repository name alone, with no tag suffix.
        /// </summary>
        public RepositoryHeader(DockerRepositories_Extended repository, RepositoryTabs selectedTab)
            : this(repository.RepositoryIcon_Url, repository.Repository_Name, repository.ShortDescription_Text, !repository.IsLocal)
        {
            // Cached_Indicator is nullable and null counts as not cached, both here and in the
            // checks below.
            if (repository.Cached_Indicator.GetValueOrDefault())
            {
                this.divSubtitle.Controls.Add(new I("Cached repository"));
            }
            else if (repository.IsRemote)
            {
                this.divSubtitle.Controls.Add(new I("Remote repository"));
            }

            var dropDown = new List<A>();

            // In local repositories, edit and add-tag need AddPackage, while both delete links
            // need ManageFeed.
            if (repository.IsLocal)
            {
                if (UserContext.Current.CanPerformTask(PrivilegeName.AddPackage, repository.Feed_Id))
                {
                    dropDown.Add(new ModalHyperLink(EditRepositoryPage.BuildUrl(repository.DockerRepository_Id), "Edit Repository"));
                    dropDown.Add(new ModalHyperLink(CreateTagPage.BuildUrl(repository.DockerRepository_Id), "Add Tag"));
                }

                if (UserContext.Current.CanPerformTask(PrivilegeName.ManageFeed, repository.Feed_Id))
                {
                    // Passes null where the tag header passes a one-element tag array.
                    dropDown.Add(new ModalHyperLink(DeleteTagsPage.BuildUrl(repository.DockerRepository_Id, null), "Delete Tags"));
                    dropDown.Add(new ModalHyperLink(DeleteRepositoryPage.BuildUrl(repository.DockerRepository_Id), "Delete Repository"));
                }
            }
            else
            {
                if (UserContext.Current.CanPerformTask(PrivilegeName.AddPackage, repository.Feed_Id))
                    dropDown.Add(new ModalHyperLink(EditRepositoryPage.BuildUrl(repository.Feed_Id, repository.Repository_Name), "Create Local Repository"));
                // No privilege is checked here; DeleteRepositoryPage checks ManageFeed when it
                // renders.
                if (repository.Cached_Indicator.GetValueOrDefault())
                    dropDown.Add(new ModalHyperLink(DeleteRepositoryPage.BuildUrl(repository.DockerRepository_Id), "Delete Cached Repository"));
            }

            // Unlike the tag header, the menu is added only when it holds at least one link.
            if (dropDown.Count > 0)
                this.Controls.Add(new MultiButtonLink(dropDown.ToArray()));

            var tabs = new SolidTabs(
                new Tab("Overview", RepositoryOverviewPage.BuildUrl(repository.Feed_Id, repository.Repository_Name), selectedTab == RepositoryTabs.Overview)
            );

            // Remote repositories get only Overview and Remote Tags.
            if (repository.IsRemote)
            {
                tabs.Add("Remote Tags", ListTagsPage.BuildUrl(repository.Feed_Id, repository.Repository_Name), selectedTab == RepositoryTabs.Tags);
            }
            else
            {
                // A cached repository gets "Cached Tags", "Cached Images" and Vulnerabilities; any
                // other gets "All Tags", "All Images", Vulnerabilities and Statistics.
                string labelPrefix = repository.Cached_Indicator.GetValueOrDefault() ? "Cached" : "All";
                tabs.Add(labelPrefix + " Tags", ListTagsPage.BuildUrl(repository.Feed_Id, repository.Repository_Name), selectedTab == RepositoryTabs.Tags);
                tabs.Add(labelPrefix + " Images", ListImagesPage.BuildUrl(repository.Feed_Id, repository.Repository_Name), selectedTab == RepositoryTabs.Images);
                tabs.Add("Vulnerabilities", ListVulnerabilitiesPage.BuildUrl(repository.Feed_Id, repository.Repository_Name), selectedTab == RepositoryTabs.Vulnerabilities);

                if (!repository.Cached_Indicator.GetValueOrDefault())
                    tabs.Add("Statistics", ListImageUsagePage.BuildUrl(repository.Feed_Id, repository.Repository_Name), selectedTab == RepositoryTabs.Usage);
            }

            this.Controls.Add(tabs);
        }

        [AjaxMethod]
        internal static async Task DeleteCachedImage(int feedId, string name, string digest)
        {
            // The privilege check runs against the feed id sent by the client, before the feed is
            // opened.
            WebUserContext.ValidatePrivileges(Security.PrivilegeName.ManageFeed, feedId);
            using var feed = DockerFeed.GetDockerFeed(feedId);
            // The digest arrives as a string and is parsed back into a DockerDigest before the
            // delete.
            await feed.DeleteImageAsync(name, DockerDigest.Parse(digest));
        }
        /// <summary>
        /// The image is read, the privilege checked and the pull done inside one transaction. If no
        /// image has the id, the method returns without a privilege check or commit.
        /// </summary>
        [AjaxMethod]
        private static async Task CreateLocalImage(int dockerImageId)
        {
            using var db = new DB.Context();
            db.BeginTransaction();
            var image = await db.DockerImages_GetImageByIdAsync(dockerImageId);
            if (image is not null)
            {
                // This checks AddPackage, which is a different privilege from the one the delete
                // action checks.
                WebUserContext.ValidatePrivileges(Security.PrivilegeName.AddPackage, image.Feed_Id);
                await db.DockerImages_PullCachedAsync(dockerImageId);
                // The commit is reached only after the privilege check and the pull have both
                // completed.
                db.CommitTransaction();
            }
        }

        /// <summary>
        /// Each constructor compares these values with selectedTab to mark one tab active; Usage
        /// corresponds to the Statistics tab.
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
        /// Usage corresponds to the "Usage &amp; Statistics" tab and SubImages to the "Sub Images"
        /// tab.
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
    }
}
