/*
 * Shows the tags of one Docker repository in a feed, chosen by the FeedId and RepositoryName query
 * arguments. When the feed uses strict versioning, tags are split into release, virtual and
 * informational groups, each sorted on its own rule. Otherwise they appear in one table sorted by
 * name. GetTagTable renders every group as rows with a shortened digest and edit and delete
 * buttons. The delete button calls DeleteTagAsync over ajax, which checks the privilege again and
 * removes the tag through DockerFeed. The permission flags are computed once in
 * CreateChildControls and passed down to each table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Tags
{
    [CanonicalUrl("/containers/respository-tags")]
    [PageTitle("Repository Tags")]
    [SecuredTaskRequired(SecuredTasks.Feeds_ViewFeeds)]
    internal sealed class DockerRepositoryTagListPage : ProGetSimplePageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string RepositoryName { get; set; }

        /// <summary>
        /// Exposes the query-string feed id through the interface as a nullable value, so
        /// feed-scoped handling can see which feed this page belongs to.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string repositoryName)
        {
            return BuildUrl<DockerRepositoryTagListPage>(Arg("FeedId", feedId), Arg("RepositoryName", repositoryName));
        }

        protected override void CreateChildControls()
        {
            // The feed is disposed when the block ends, so every read of its name and
            // strict-versioning setting must happen inside it.
            using (var feed = DockerFeed.GetDockerFeed(this.FeedId))
            {
                var tags = DB.DockerImages_GetTags(feedId: this.FeedId, imageName: this.RepositoryName);

                // Each action checks a different task: deleting needs ManagePackageTags, editing
                // needs OverwritePackages, and adding needs DeployPackages, all scoped to this
                // feed.
                var canDeleteTag = WebUserContext.IsAuthorizedForTask(SecuredTasks.Feeds_ManagePackageTags, this.FeedId);
                var canEditTag = WebUserContext.IsAuthorizedForTask(SecuredTasks.Feeds_OverwritePackages, this.FeedId);
                var canAddTag = WebUserContext.IsAuthorizedForTask(SecuredTasks.Feeds_DeployPackages, this.FeedId);

                this.Title = this.RepositoryName + " Tags";

                this.MainContent.Add(new Banner(
                    new BannerSection(
                        new Breadcrumb()
                        {
                            { "Feeds", FeedsOverviewPage.BuildUrl() },
                            { feed.FeedName, BrowseFeedPage.BuildUrl(feed.FeedName)},
                            { this.RepositoryName, PackageVersionPage.BuildDockerUrl(feed.FeedName, this.RepositoryName) }
                        },
                        new H1("Tags")
                    )));

                if (feed.EnableStrictVersioning)
                {
                    var releaseTags = new List<(DockerTag tag, string digest)>();
                    var virtualTags = new List<(DockerVirtualTag tag, string digest)>();
                    var informationalTags = new List<(string tag, string digest)>();

                    foreach(var t in tags)
                    {
                        // Classification order matters. A tag that parses as a strict release tag
                        // is never tried as a virtual tag, and anything that is neither becomes
                        // informational.
                        var releaseTag = DockerTag.Create(t.Tag_Name, true);
                        if (releaseTag.IsStrict)
                        {
                            releaseTags.Add((releaseTag, t.Image_Digest));
                        }
                        else if (DockerVirtualTag.TryParse(t.Tag_Name, out var vTag))
                        {
                            virtualTags.Add((vTag, t.Image_Digest));
                        }
                        else
                        {
                            informationalTags.Add((t.Tag_Name, t.Image_Digest));
                        }
                    }

                    // Negating the comparer sorts release tags in descending order. Virtual tags
                    // are also descending because b is compared to a. Informational tags are
                    // ascending by string.Compare, which is culture-sensitive.
                    releaseTags.Sort((a, b) => -DockerTag.Compare(a.tag, b.tag));
                    virtualTags.Sort((a, b) => b.tag.CompareTo(a.tag));
                    informationalTags.Sort((a, b) => string.Compare(a.tag, b.tag));

                    var tblInformational = this.GetTagTable(informationalTags, canEditTag, canDeleteTag);
                    // Virtual tags are passed false for both edit and delete, so their rows never
                    // show those buttons whatever the user's rights.
                    var tblVirtual = this.GetTagTable(virtualTags.Select(t => (t.tag.ToString(), t.digest)), false, false);
                    var tblRelease = this.GetTagTable(releaseTags.Select(t => (t.tag.ToString(), t.digest)), canEditTag, canDeleteTag);

                    this.MainContent.Add(new ContentContainer(
                        new H2("Informational Tags"),
                        tblInformational,
                        new ActionButtonContainer(new OpenModalButtonLink(CreateOrEditDockerTagPage.BuildUrl(this.FeedId, this.RepositoryName, null), "Create Tag") { Visible = canAddTag }),
                        new H2("Virtual Tags"),
                        tblVirtual,
                        new H2("Release Tags"),
                        tblRelease
                    ));
                }
                else
                {
                    // Without strict versioning, one table lists all tags ordered by name with the
                    // default string comparer.
                    var table = tags.OrderBy(t => t.Tag_Name).Select(t => (t.Tag_Name, t.Image_Digest));


                    var tblVersions = this.GetTagTable(table, canEditTag, canDeleteTag);

                    this.MainContent.Add(new ContentContainer(
                        tblVersions,
                        new ActionButtonContainer(new OpenModalButtonLink(CreateOrEditDockerTagPage.BuildUrl(this.FeedId, this.RepositoryName, null), "Create Tag") { Visible = canAddTag })
                    ));
                }
            }
        }

        /// <summary>
        /// Each tuple is (tag name, digest string). The same edit and delete flags apply to every
        /// row of the table.
        /// </summary>
        private StyledTable GetTagTable(IEnumerable<(string, string)> tags, bool canEdit, bool canDelete)
        {
            var tblVersions = new StyledTable(new StyledTableHeaderRow("Tag", "Digest", new StyledTableHeaderCell()));


            foreach (var t in tags)
            {
                var name = t.Item1;
                // The digest is parsed, and only the first 12 characters of its hash string are
                // shown. This needs a hash string of at least 12 characters, or Substring throws.
                var digest = DockerDigest.Parse(t.Item2).ToHashString().Substring(0, 12);

                tblVersions.Rows.Add(new StyledTableRow(
                    name,
                    new Element("code", digest),
                    new ActionButtonContainer(
                        new SmallEditButton()
                        {
                            Visible = canEdit,
                            Href = CreateOrEditDockerTagPage.BuildUrl(this.FeedId, this.RepositoryName, name)
                        },
                        new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync(DeleteTagAsync, this.FeedId, this.RepositoryName, name))
                        {
                            Visible = canDelete
                        }
                    )
                ));
            }

            // With zero tags the table has fewer than two rows, so one placeholder row spanning
            // all three columns is added.
            if (tblVersions.Rows.Count < 2)
            {
                tblVersions.Rows.Add(new StyledTableRow(new StyledTableCell("There are no tags to display.") { ColumnSpan = 3 }));
            }

            return tblVersions;
        }

        [AjaxMethod]
        private static async Task DeleteTagAsync(int feedId, string repositoryName, string tagName)
        {
            // Button visibility only hides the control in the page, so the privilege is checked
            // again here before the feed is opened or anything is deleted.
            WebUserContext.ValidatePrivileges(SecuredTasks.Feeds_ManagePackageTags, feedId);

            using (var feed = DockerFeed.GetDockerFeed(feedId))
            {
                await feed.DeleteTagAsync(repositoryName, tagName);
            }
        }
    }
}
