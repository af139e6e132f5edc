/*
 * Lists the container images in the Docker feeds the current user can deploy from, in a sortable,
 * pageable table whose rows are fetched on demand from DockerImages_GetLocalImages. Optional
 * query-string arguments filter the list by feed, repository name and cache status, and a
 * SimpleFilter binds those arguments to the banner's selects and text box. In bulk edit mode the
 * rows become selectable, and each row's DataId, built by GetDataId, is what the bulk delete modal
 * reads back from the table with ID "containers". Delete controls in each row are shown only to
 * users who may manage that row's feed.
 */
using Privobex.Data;
using Privobex.Extensibility.Credentials;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.QuickFind;
using Privobex.Web.Security;
using Privobex.Web.SideBySide;
using Privobex.Web.Reporting;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensibility;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;
using Privobex.Web.ClientResources;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Microsoft.Data.SqlClient;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories;

namespace Privobex.ProGet.WebApplication.Pages.Docker
{
    [CanonicalUrl("/containers")]
    [PageTitle("Local Containers")]
    internal sealed class ListLocalRepositoriesPage : ProGetSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument(IsOptional = true)]
        public int? FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public DateTime? BeforeDate { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string ContainerSearch { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public bool BulkEdit { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Cache { get; set; }

        public static string BuildUrl(int? feedId = null, bool? bulkEdit = null)
        {
            return HttpArgumentProvider.BuildUrl<ListLocalRepositoriesPage>(
                Arg(nameof(FeedId), feedId),
                Arg(nameof(BulkEdit), bulkEdit)
            );
        }

        protected override void CreateChildControls()
        {
            this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);

            // Only Docker feeds the user may deploy from are offered in the feed select and
            // queried when no feed is given.
            var feeds = FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.FeedDeploy).Where(f => f.FeedType_Name == "Docker").ToList();

            string feedIdCsv = null;
            // Without a FeedId the query covers every authorized Docker feed as a comma-separated
            // list; for example, feeds 3 and 7 give "3,7". With a FeedId, only that one id is
            // passed.
            if (!this.FeedId.HasValue)
            {
                feedIdCsv = string.Join(",", feeds.Select(f => f.Feed_Id));
            }
            else
            {
                feedIdCsv = this.FeedId?.ToString();
            }

            var tblPackages = new AhTable(
                new AhTableHeaderRow(
                    new AhTableHeaderCell("Feed"),
                    new AhTableHeaderCell("Repository")
                    {
                        OrderByKey = "Repository"
                    },
                    new AhTableHeaderCell("Image Size")
                    {
                        OrderByKey = "ImageSize"
                    },
                    new AhTableHeaderCell("Published Date")
                    {
                        OrderByKey = "Date"
                    },
                    new AhTableHeaderCell("Downloads")
                    {
                        OrderByKey = "Downloads"
                    },
                    ""
                ),

                Array.Empty<AhTableRow>()
            )
            {
                // BulkDeleteImagesPage's script reads selections through
                // parent.AhTable.GetValues('containers'), so this ID and that script must change
                // together.
                ID = "containers",
                AllowOrdering = true,
                AllowPaging = true,
                AllowSelecting = this.BulkEdit,
                EmptyRowMessage = this.FeedId > 0 ? "There are no container images that match the specified criteria." : "There are no local container images in the system."
            };

            // Runs whenever the table needs rows, and each call queries the database again with
            // the page's current filter values.
            tblPackages.GetRows = async input =>
            {
                // Cache maps to a nullable flag: "cached" gives true, "all" gives null, and any
                // other value, including none, gives false. The input tuple's items are passed in
                // the order 3, 4, 1, 2.
                var results = DB.DockerImages_GetLocalImages(feedIdCsv, this.ContainerSearch, this.Cache == "cached" ? true : (this.Cache == "all" ? null : false), input.Item3, input.Item4, input.Item1, input.Item2);

                // An image with no recorded size shows as zero. A row shows at most one delete
                // control: the modal tag delete for local images or the action link for cached
                // ones. Both are hidden in bulk edit mode and when the user lacks FeedManage on
                // the row's feed. The cached-image delete refreshes this table when it closes.
                var rows = results.Select(p => new AhTableRow(
                        new FeedLink(p, null),
                        new A(TagOverviewPage.BuildUrl(p.Feed_Id, p.Repository_Name, p.Tag_Name), $"{p.Repository_Name}:{p.Tag_Name}"),
                        new Span(WUtil.FormatSize(p.DockerImage_Size ?? 0)),
                        new Span(p.Published_Date.ToLocalTime()),
                        new Span(p.Download_Count),
                        new ActionButtonContainer(
                            new ModalHyperLink(DeleteTagsPage.BuildUrl(p.DockerRepository_Id, p.Tag_Name), " ")
                            {
                                Class = "icon delete",
                                Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedManage, p.Feed_Id) && !this.BulkEdit && !p.Cached_Indicator,
                            },

                            new ActionHyperLink()
                            {
                                ActionHandler = ActionHandlerDirective.CreateAsync(RepositoryHeader.DeleteCachedImage, p.Feed_Id, p.Repository_Name, p.Image_Digest),
                                ConfirmationMessage = "Are you sure you want to delete this cached image?",
                                Class = "icon delete",
                                Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedManage, p.Feed_Id) && !this.BulkEdit && p.Cached_Indicator,
                                UpdateOnClose = tblPackages
                            }
                        )
                   ){DataId = GetDataId(p) });

                // ToList builds every row before the call returns.
                return rows.ToList().AsEnumerable();
            };

            // The option values are the strings the row query maps to cache flags.
            var cboCached = new Select(
                new Option("Local", ""),
                new Option("Cached", "cached"),
                new Option("Local and Cached", "all")
            );

            // Feed options come from the same authorized list that feedIdCsv is built from.
            Select cboFeeds = new Select(new Option("any", ""), feeds.Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString())));

            var txtName = new AhTextInput
            {
                Placeholder = "all names"
            };

            InfoBox confirmDeleteBox = null;
            // The bulk buttons exist only in bulk edit mode. The exit link rebuilds the URL with
            // the current FeedId and bulkEdit left null.
            if (BulkEdit)
            {
                confirmDeleteBox = new InfoBox(
                    InfoBoxType.Warning,
                    new P("Bulk Edit Mode is currently enabled, which allows you to promote or delete multiple images by selecting them and using one of the buttons below. "),
                    new ActionButtonContainer(
                        new ButtonLink(BulkDeleteImagesPage.BuildUrl(), "Delete selected")
                        {
                            Color = ButtonColor.Red,
                            Solid = true
                        }.ToModalLink(),
                        new ButtonLink(BulkPromoteImagesPage.BuildUrl(), "Promote selected")
                        {
                            Color = ButtonColor.Blue,
                            Solid = true
                        }.ToModalLink(),
                        new ButtonLink(BuildUrl(this.FeedId), "Exit bulk edit")
                        {
                            Solid = false,
                            Color = ButtonColor.Gray
                        }
                    )
                );
            }

            // The filter keys match the query-string property names, linking each control to
            // FeedId, Cache and ContainerSearch.
            AhControls.Add(this.HeadContent,
                new SimpleFilter(tblPackages) { { "FeedId", cboFeeds }, { "Cache", cboCached }, { "ContainerSearch", txtName } }
            );
            AhControls.Add(this.MainContent,
                new ProGetBanner(
                    Title,
                    new BannerSection("Feed:", cboFeeds),
                    new BannerSection("Status:", cboCached),
                    new BannerSection("Repository:", txtName)
                ),
                new ContentContainer(
                    confirmDeleteBox,
                    new TitledContainer(
                        new TitledContainerHeading(
                            "Local Containers",
                            new A(BuildUrl(this.FeedId, true), "bulk edit").ToSecuredLink(ProGetSecuredTask.FeedPromote)
                        ),
                        tblPackages
                    )
                )
            );
        }

        /// <summary>
        /// Only a privilege on at least one feed is required here; per-feed rights are applied
        /// through the feed list and the row-level checks.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            WebUserContext.ValidatePrivilegesForAtLeastOneFeed();
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(
                new StylesheetResource("/pages/docker/listlocalrepositoriespage.cs.css")
            );
        }

        /// <summary>
        /// Builds "feed:image:tag"; for example, feed 4, image 12 and tag "v1" give "4:12:v1".
        /// BulkDeleteImagesPage.parseDataId splits the id on colons.
        /// </summary>
        internal static string GetDataId(DockerRepositoryTags_Extended p)
        {
            return $"{p.Feed_Id}:{p.DockerImage_Id}:{escTagPart(p.Tag_Name)}";
        }
        /// <summary>
        /// Backticks are doubled before colons are escaped, so the backticks added for colons are
        /// not doubled again; for example, "a`b:c" becomes "a``b`:c". Null stays null.
        /// </summary>
        internal static string escTagPart(string s)
        {
            return s?.Replace("`", "``")?.Replace(":", "`:");
        }

    }
}
