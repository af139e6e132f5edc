/*
 * Builds the storage overview admin page from the configured total size, all feeds and their
 * recorded sizes. The total is split into package, asset and Docker shares, and the page shows a
 * summary table, a pie chart, an optional quota box and one table per category. The Docker share
 * is not summed from feeds; it is whatever the total leaves after packages and assets. The part of
 * it held in individual (non-common) blob storage is subtracted to size the common-storage row.
 * Each feed is opened through Feed.GetFeed to find its storage path and kind, and a category table
 * is shown only when at least one feed of that kind exists.
 */
using Privobex.Data;
using Privobex.ProGet;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensions.FileSystems;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Pages.Administration;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Storage;

[PageTitle("Storage Overview")]
[CanonicalUrl("/administration/storage")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
internal sealed class StorageOverviewPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<StorageOverviewPage>();

    protected override void CreateChildControls()
    {
        var allSize = ProGetConfig.Storage.TotalSize;

        var allFeeds = DB.Feeds_GetFeeds(true);
        var allSizes = DB.Feeds_GetFeedSizes();

        // Inner join: feeds with no size row are dropped here and add nothing to the asset or
        // package totals. Docker feeds are excluded because their share is derived below.
        var packageAndAssetSizes = (from feed in allFeeds
                                    join size in allSizes on feed.Feed_Id equals size.Feed_Id
                                    select (feed: feed, size: size.Feed_Size))
                                    .Where(f => f.feed.FeedType != FeedType.Docker)
                                    .ToList();

        var assetSize = packageAndAssetSizes.Where(f => f.feed.FeedType == FeedType.Asset).Sum(f => f.size);
        var packageSize = packageAndAssetSizes.Where(f => f.feed.FeedType != FeedType.Asset).Sum(f => f.size);

        // Docker is the remainder: a 100 GB total with 10 GB of assets and 30 GB of packages gives
        // 60 GB. Anything in the total not counted as package or asset feed size ends up in this
        // figure.
        var dockerSize = allSize - assetSize - packageSize;

        var individualBlobSize = 0L;
        // The left join with DefaultIfEmpty keeps Docker feeds that have no size row, using 0 for
        // them, so every Docker feed is still opened and checked.
        foreach (var (dockerFeedInfo, dockerFeedSize) in from dockerFeed in allFeeds
                                   where dockerFeed.FeedType == FeedType.Docker
                                   join size in allSizes on dockerFeed.Feed_Id equals size.Feed_Id into dockerSizes
                                   from size in dockerSizes.DefaultIfEmpty()
                                   select (dockerFeed, size?.Feed_Size ?? 0))
        {
            // The using declaration disposes each opened feed at the end of its iteration.
            using var feed = (DockerFeed)Feed.GetFeed(dockerFeedInfo);
            if (!feed.UseCommonBlobStorage)
            {
                // Only feeds with their own blob storage are summed, so the common row shows
                // dockerSize minus this sum. For example, 60 GB of Docker with 15 GB in individual
                // feeds shows 45 GB of 60 GB.
                individualBlobSize += dockerFeedSize;
            }
        }

        var feedsTable = new AhTable(
            new AhTableHeaderRow("Feed", "Storage", "Path")
        );

        var assetsTable = new AhTable(
            new AhTableHeaderRow("Asset Directory", "Current", "Previous", "Deleted", "Path")
        );

        var dockerTable = new AhTable(
            new AhTableHeaderRow("Feed", "Blobs", "Manifests", "Path"),
            new AhTableRow(
                new AhToolTip("Common Storage", "This is used across multiple docker feeds to store blobs (layers) that are common across images. As such, the sum of blob storage on individual feeds may exceed 100%."),
                new InlineStorageBar(dockerSize - individualBlobSize, dockerSize, InlineStatusBarColor.Blue),
                "-",
                ProGetConfig.Storage.DockerBlobStorageLibrary
            )
        );

        // Same left join over every feed type, ordered largest first and then by name, so each
        // table lists feeds by descending size. Feeds without a size row sort as 0.
        var feeds = (from feed in allFeeds
                     join size in allSizes on feed.Feed_Id equals size.Feed_Id into withSizes
                     from size in withSizes.DefaultIfEmpty()
                     select (feed, size)
                     ).OrderByDescending(f => f.size?.Feed_Size ?? 0)
                     .ThenBy(f => f.feed.Feed_Name)
                     .ToList();

        bool anyPackageFeedWithSize = false, anyAssetFeedWithSize = false, anyDockerFeedWithSize = false;
        foreach (var (feed, size) in feeds)
        {
            string path;
            bool overridden = false;
            var feedSize = size?.Feed_Size ?? 0;

            // The feed object is opened only to learn its type and storage path. A
            // DirectoryFileSystem supplies a root directory, and the Overridden marker appears
            // only when the feed's path override text is non-blank. Other file systems show their
            // description and never the marker.
            using (var f = Feed.GetFeed(feed))
            {
                if (f.RawFileSystem is DirectoryFileSystem dirFs)
                {
                    path = dirFs.RootDirectory;
                    overridden = !string.IsNullOrWhiteSpace(feed.FeedPathOverride_Text);
                }
                else
                {
                    path = f.RawFileSystem.GetDescription().ToString();
                }

                if (f is IPackageFeed)
                {
                    // Each package feed's bar is scaled against packageSize, the sum over
                    // non-asset, non-Docker feeds that had a size row.
                    feedsTable.AddRow(
                        new FeedLink(feed),
                        new InlineStorageBar(feedSize, packageSize, InlineStatusBarColor.Blue),
                        new AhTableCell(
                            new A(ManageFeedStoragePage.BuildUrl(feed.Feed_Id), path),
                            new InfoBlock(InfoBlockType.Information, "Overridden") { Visible = overridden }
                        )
                    );
                    // Set for every package feed listed, even one with size 0, so the Packages
                    // section appears whenever such a feed exists. The asset and Docker flags
                    // below work the same way.
                    anyPackageFeedWithSize = true;
                }
                else if (f is AssetFeed)
                {
                    var oldVersions = size?.OldVersions_Size ?? 0;
                    var deletedItems = size?.DeletedItems_Size ?? 0;

                    // Current is derived as feed size minus old versions and deleted items. For
                    // example, 50 GB with 8 GB old and 2 GB deleted shows 40 GB. All three bars
                    // are scaled against assetSize.
                    assetsTable.AddRow(
                        new FeedLink(feed),
                        new InlineStorageBar(feedSize - oldVersions - deletedItems, assetSize, InlineStatusBarColor.Blue),
                        new InlineStorageBar(oldVersions, assetSize, InlineStatusBarColor.Blue),
                        new InlineStorageBar(deletedItems, assetSize, InlineStatusBarColor.Blue),
                        new AhTableCell(
                            new A(ManageFeedStoragePage.BuildUrl(feed.Feed_Id), path),
                            new InfoBlock(InfoBlockType.Information, "Overridden") { Visible = overridden }
                        )
                    );
                    anyAssetFeedWithSize = true;
                }
                else if (f is DockerFeed dockerFeed)
                {
                    var manifestsSize = size?.Manifests_Size ?? 0;
                    // Feeds on common blob storage get a gray blob bar and the others blue. Both
                    // bars are scaled against the derived dockerSize, not against this feed's own
                    // size.
                    dockerTable.AddRow(
                        new FeedLink(feed),
                        new InlineStorageBar(feedSize, dockerSize, dockerFeed.UseCommonBlobStorage ? InlineStatusBarColor.Gray : InlineStatusBarColor.Blue),
                        new InlineStorageBar(manifestsSize, dockerSize, InlineStatusBarColor.Blue),
                        new AhTableCell(
                            new A(ManageFeedStoragePage.BuildUrl(feed.Feed_Id), path),
                            new InfoBlock(InfoBlockType.Information, "Overridden") { Visible = overridden })
                    );
                    anyDockerFeedWithSize = true;
                }
            }
        }

        var localTable = new AhTable(
            new AhTableRow("Packages:", WUtil.FormatSize(packageSize)),
            new AhTableRow("Docker:", WUtil.FormatSize(dockerSize)),
            new AhTableRow("Assets:", WUtil.FormatSize(assetSize)),
            new AhTableRow("Total:", WUtil.FormatSize(allSize))
        );

        var storageFormat = new List<PieChartItem>
        {
            new("Packages", packageSize),
            new("Docker", dockerSize),
            new("Assets", assetSize)
        };

        var chart = new Controls.PieChart(storageFormat);

        InfoBoxType quotaBoxType;
        Div globalQuotaInfo;

        if (StorageQuotaSize.TryParse(ProGetConfig.Storage.GlobalQuota, out var quota))
        {
            var maxSize = quota.ToByteSize();

            globalQuotaInfo = new Div(
                new P($"You are using {WUtil.FormatSize(allSize)} out of a maximum allowed size of {WUtil.FormatSize(maxSize)}."),
                new P(new InlineStorageBar(allSize, maxSize, InlineStatusBarColor.Dynamic)),
                new P()
            );

            // Thresholds against the parsed quota: 90% or more shows an error box, 80% up to 90% a
            // warning, and below that neutral. For example, 85 GB of a 100 GB quota yields
            // Warning.
            if (allSize >= maxSize * 0.9)
            {
                quotaBoxType = InfoBoxType.Error;
            }
            else if (allSize >= maxSize * 0.8)
            {
                quotaBoxType = InfoBoxType.Warning;
            }
            else
            {
                quotaBoxType = InfoBoxType.NeutralFeedback;
            }
        }
        else
        {
            // A quota setting that fails to parse is treated as no quota, and the None type hides
            // the whole quota box below.
            quotaBoxType = InfoBoxType.None;
            globalQuotaInfo = new Div(new P("A global storage quota is not configured."));
        }

        var content = this.MainContent;

        content.Add(
            new SimpleAdministrationBanner(this.Title),
            new ContentContainer(
                new ActionButtonContainer(new MultiButtonLink(
                    new A(RecalculateSizesPage.BuildUrl(), "Recalculate Sizes").ToModalLink(),
                    new A(RootStoragePathPage.BuildUrl(), "Configure Paths").ToModalLink(),
                    new A(ConfigureGlobalQuotaPage.BuildUrl(), "Configure Quota")
                    {
                        Visible = !LicensingInformation.IsSandboxEdition
                    }.ToModalLink()
                )),
                new InfoBox(
                    quotaBoxType,
                    globalQuotaInfo,
                    new ActionButtonContainer(new ButtonLink(ConfigureGlobalQuotaPage.BuildUrl(), "Configure Quota").ToModalLink())
                    {
                        // Configure Quota is hidden in the sandbox edition, both here and in the
                        // button bar at the top.
                        Visible = !LicensingInformation.IsSandboxEdition
                    }
                )
                {
                    Visible = quotaBoxType != InfoBoxType.None
                },
                new TitledContainer(
                    "Storage Usage",
                    new TwoColumnContainer(localTable, chart)
                ),
                new TitledContainer(
                    "Packages",
                    feedsTable
                )
                {
                    Visible = anyPackageFeedWithSize
                },
                new TitledContainer(
                    "Assets",
                    assetsTable
                )
                {
                    Visible = anyAssetFeedWithSize
                },
                new TitledContainer(
                    "Docker",
                    dockerTable
                )
                {
                    Visible = anyDockerFeedWithSize
                }
            )
        );
    }
}
