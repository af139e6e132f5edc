/*
 * Shows a modal that confirms pulling one package version into a feed from a connector, then runs
 * the pull in the background and sends the user to a status page that polls its progress. The form
 * resolves the feed, connector and package files, and its button creates a PackagePuller, stores
 * it in a static in-memory cache under a new id and starts it. PullPackageStatusPage reads that
 * same cache by id on every refresh, so status exists only in this process and only for the cache
 * lifetime. The puller's volatile fields are the only state the background work and the status
 * page share.
 */
using System.Runtime.Caching;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Cran;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.Web.Controls.AhControls;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[PageTitle("Pull Package")]
[CanonicalUrl("/packages/pull")]
[ModalPage(Width = 640, Height = 480)]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal class PullPackagePage : ProGetSimplePage, IScopedByFeed
{
    /// <summary>
    /// Shared by both pages in this process; entries are keyed by the pull id carried in the status
    /// page URL and expire an hour after creation.
    /// </summary>
    private static readonly MemoryCache pullers = new("PullPackagePage_Pullers");

    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? PackageGroup { get; set; } = null!;
    [QueryStringArgument]
    public string PackageName { get; set; } = null!;
    [QueryStringArgument]
    public string PackageVersion { get; set; } = null!;
    [QueryStringArgument(IsOptional = true)]
    public string? OriginUrl { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, IPackageMetadata package)
    {
        return HttpArgumentProvider.BuildUrl<PullPackagePage>(
            Arg("FeedId", feedId),
            Arg("PackageName", package.PUrl.Name.Name),
            Arg("PackageGroup", package.PUrl.Name.Group),
            Arg("PackageVersion", package.Version),
            Arg("OriginUrl", package.OriginUrl)
        );
    }

    protected override async Task CreateChildControlsAsync()
    {
        var feedInfo = FeedCache.GetFeed(this.FeedId) ?? throw new HttpArgumentException(nameof(this.FeedId), "Feed not found");
        var feed = Feed.GetFeed(feedInfo) as IPackageFeed ?? throw new HttpArgumentException(nameof(this.FeedId), "Feed is not IStandardCanonicalPackageFeed");
        // Ordering by the boolean puts the connector whose URL equals OriginUrl first, since true
        // sorts after false; if none matches or OriginUrl is absent, the first connector returned
        // is used, and a feed with no connectors fails here.
        var connectorInfo = (DB.Connectors_GetConnectors(this.FeedId)).OrderByDescending(c => c.Connector_Url == OriginUrl).FirstOrDefault() ?? throw new HttpArgumentException(nameof(this.FeedId), "Connector not found");

        List<IPackageMetadata> packages;
        // CRAN packages are fetched as a single source tarball under src/contrib; other feeds may
        // return several files for one version, and all of them are pulled together.
        if (feed is CranFeed cranFeed)
        {
            var package = await cranFeed.GetPackageAsync(this.PackageName, this.PackageVersion, "src/contrib", "tar.gz");
            packages = package == null ? [] : [package];
        }
        else
        {
            packages = await feed.GetPackagesAsync(new(feed.FeedType, this.PackageName, this.PackageGroup), this.PackageVersion, true, this.Context.CancellationToken).ToListAsync(this.Context.CancellationToken);
        }

        if (packages.Count == 0)
            throw new HttpArgumentException(nameof(this.FeedId), "Package not found");

        var infoBox = new InfoBox(InfoBoxType.Warning)
        {
            Visible = false
        };
        var lblgroup = feedInfo.FeedType == FeedType.Terraform ? "Namespace" : "Group";
        var lblname = feedInfo.FeedType == FeedType.Terraform ? "Module/Provider" : "Name";
        // Summing nullable sizes skips unknown ones and NullIf turns a total of 0 into null, so
        // the Size field is hidden when no file reports a size; with two files the text gets " (2
        // files)" appended.
        var size = AH.NullIf(packages.Sum(p => p.Size), 0);
        string? displaySize;
        if (size.HasValue)
        {
            displaySize = WUtil.FormatSize(size.Value);
            if (packages.Count > 1)
                displaySize += $" ({packages.Count} files)";
        }
        else
        {
            displaySize = null;
        }

        this.MainContent.Add(
            infoBox,
            new SlimFormField("Feed:", feedInfo.Feed_Name),
            new SlimFormField("Source:", connectorInfo.Connector_Url),
            new SlimFormField(lblgroup, this.PackageGroup) { Visible = !string.IsNullOrEmpty(this.PackageGroup) },
            new SlimFormField(lblname, this.PackageName),
            new SlimFormField("Version:", this.PackageVersion),
            new SlimFormField("Size:", displaySize) { Visible = displaySize != null }
        );

        this.MainContent.Add(
            new ActionButtonContainer(
                new PostBackButtonLink("Pull " + feed.TypeInfo.PackageTypeName, () =>
                {
                    // The "N" format gives 32 hex digits without hyphens; the value is both the
                    // cache key and the PullId query value.
                    var taskId = Guid.NewGuid().ToString("N");

                    var puller = new PackagePuller(this.FeedId, packages);
                    // Stored before BeginPull so the status page can find the puller as soon as
                    // the redirect arrives.
                    pullers.Add(taskId, puller, DateTime.UtcNow.AddHours(1));
                    puller.BeginPull();

                    this.Context.Response.Redirect(PullPackageStatusPage.BuildUrl(taskId));
                }),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Pulls every file of one version on a background work item and exposes progress through
    /// Message, Complete and Error for polling.
    /// </summary>
    private sealed class PackagePuller(int feedId, IReadOnlyCollection<IPackageMetadata> packages)
    {
        /// <summary>
        /// Volatile because the background task writes these while status page requests read them
        /// on other threads.
        /// </summary>
        private volatile bool complete;
        private volatile string? error;
        private volatile string? message;
        private readonly CancellationTokenSource myToken = new ();

        public void BeginPull()
        {
            AhHostingEnvironment.QueueBackgroundWorkItem(async (shutdownToken) =>
            {
                // Cancelled by either host shutdown or Cancel; it is checked between files.
                using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(shutdownToken, myToken.Token);

                try
                {
                    using var feed = (IPackageFeed)Feed.GetFeed(feedId)!;

                    var downloadIndex = 0;
                    long? size = null;

                    foreach (var package in packages)
                    {
                        downloadIndex++;
                        size += package.Size;
                        var fileSizeMessage = package.Size != null ? $" ({WUtil.FormatSize(package.Size.Value)})" : "";
                        // One file shows "Pulling package (size)..."; with three files the second
                        // shows "[2/3] Pulling file name (size)...", using the file name when
                        // present.
                        this.message = packages.Count == 1
                            ? $"Pulling package{fileSizeMessage}..."
                            : $"[{downloadIndex}/{packages.Count}] Pulling file {package.FileName ?? package.Name}{fileSizeMessage}...";

                        await feed.PullPackageAsync(package, this.myToken.Token);

                        // Cancellation is noticed only after the current file finishes, so
                        // remaining files are skipped while finished ones stay pulled.
                        if (linkedSource.Token.IsCancellationRequested)
                        {
                            this.complete = true;
                            this.message = "Pull cancelled";
                            return;
                        }
                    }

                    // After all gems are pulled, metadata links are stored once, taken from the
                    // "ruby" platform gem when present, otherwise from the first file.
                    if (feed is RubyGemsFeed)
                    {
                        var gems = packages.Cast<IRubyGemPackage>();
                        var gem = gems.Any(p => p.Platform == "ruby") ? gems.First(p => p.Platform == "ruby") : gems.First();
                        await DB.RubyGems_CreateOrUpdatePackageAsync(feedId, gem.PUrl.Name.EnsureDatabaseId().Id, gem.ProjectUrl, gem.HomepageUrl, gem.WikiUrl, gem.DocumentationUrl, gem.MailingListUrl, gem.SourceCodeUrl, gem.BugTrackerUrl);
                    }
                }
                catch (TaskCanceledException)
                {
                    this.complete = true;
                    this.message = "Pull cancelled";
                    return;
                }
                catch (Exception ex)
                {
                    this.error = ex.Message;
                    return;
                }

                // Message is cleared before Complete is set, so a reader that sees Complete never
                // shows stale progress text.
                this.message = null;
                this.complete = true;
            });
        }

        public void Cancel() => this.myToken.Cancel();

        public string? Error => this.error;
        public bool Complete => this.complete;
        public string? Message => this.message;
    }


    [PageTitle("Pulling Package...")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
    [CanonicalUrl("/packages/pull/status")]
    internal sealed class PullPackageStatusPage : ProGetSimplePage
    {
        [QueryStringArgument]
        public string PullId { get; set; } = null!;

        public static string BuildUrl(string taskId)
        {
            return HttpArgumentProvider.BuildUrl<PullPackageStatusPage>(
                Arg("PullId", taskId)
            );
        }

        protected override void CreateChildControls()
        {
            // Null when the entry is missing or expired, or the request reached another server.
            var puller = pullers.Get(this.PullId) as PackagePuller;

            var status = new AjaxContentRenderer(
                new InfoBlock(
                    (puller == null) ? InfoBlockType.Warning : (puller.Error != null ? InfoBlockType.Error : (puller.Complete ? InfoBlockType.Success : InfoBlockType.Progress)),
                    (puller == null) ? "Package pull status was not found. This message may occur on a load-balanced cluster or when an unknown error occurs." : (puller.Error != null) ? ("An unexpected error occurred: " + puller.Error) : (puller.Complete ? "Pull is complete. You may close this window." : puller.Message)
                )
                {
                    Solid = false
                }
            )
            {
                // Refreshing stops (0) only once the puller exists and is complete; otherwise the
                // block reloads every 500.
                RefreshInterval = (puller?.Complete ?? false) ? 0 : 500
            };

            this.MainContent.Add(
                status,
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(new PostBackButtonLink("Cancel Pull", () => { puller?.Cancel(); this.CloseModalWindow(); }) { Color = ButtonColor.Red, Hollow = true }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
