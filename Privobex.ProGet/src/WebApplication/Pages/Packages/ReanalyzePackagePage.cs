/*
 * Re-runs compliance analysis for one package version in a modal and shows every log message on
 * the page. The page renders an AJAX container whose DetailedPackAnal control does the work when
 * it loads; that control is set as the feed's logger and also receives the analyzer's messages,
 * turning each one into a coloured line.
 */
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Policies;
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

[ModalPage]
[CanonicalUrl("/packages/reanalyze")]
[SecuredTaskRequired(ProGetSecuredTask.AuthorizeOverrides)]
[PageTitle("Reanalyze Package")]
internal sealed class ReanalyzePackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public string PackageName { get; set; } = null!;
    [QueryStringArgument(IsOptional = true)]
    public string? PackageGroup { get; set; }
    [QueryStringArgument]
    public string Version { get; set; } = null!;

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, PackageVersionId purl)
    {
        return HttpArgumentProvider.BuildUrl<ReanalyzePackagePage>(
            Arg("FeedId", feedId),
            Arg("PackageName", purl.Name.Name),
            Arg("PackageGroup", purl.Name.Group),
            Arg("Version", purl.Version)
        );
    }

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            InfoBox.Info("Packages will be routinely analyzed for compliance against policies, but this page will reanalyze a single package while providing detailed logs about which rules are applied."),
            new Div(new AjaxContentRenderer(new DetailedPackAnal(this))
            {
                LoadingContent = new InfoBlock("Analyzing Package...") { BlockType = InfoBlockType.Progress, Solid = false }
            })
            {
                // Monospace, small text so the log reads like console output.
                Style = "font-family: Menlo, Monaco, Consolas, \"Liberation Mono\", \"Courier New\", monospace; font-size:12px;"
            },
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }

    /// <summary>
    /// Adds each log message as a child Div while InitializeAsync runs, so the rendered content is
    /// the whole analysis log.
    /// </summary>
    private sealed class DetailedPackAnal(ReanalyzePackagePage page) : SimplePageControl, ILogSink
    {
        protected override async Task InitializeAsync()
        {
            await Task.Delay(500);

            // Both caches are dropped first so the analysis reads current license and policy data
            // rather than cached entries.
            LicenseMan.InvalidateCache();
            PolicyMan.InvalidateCache();

            using var feed = IPackageFeed.GetFeed(page.FeedId);
            ((IFeed)feed).SetLogger(this);

            // The lookup may yield more than one item for this version; each gets its own analyzer
            // whose messages are logged as well.
            await foreach (var version in feed.GetPackagesAsync(new (feed.FeedType, page.PackageName, page.PackageGroup), page.Version, true, page.Context.CancellationToken))
            {
                var analyzer = new PackageAnalyzer(false);
                analyzer.MessageLogged += (_, message) => this.Log(message);
                // The feed's GetLatestPatchVersion is handed over as a method for the analyzer to
                // call.
                await analyzer.AnalyzeAsync(feed, version, true, feed.GetLatestPatchVersion, this.Page.Context.CancellationToken);
            }
        }

        public void Log(IMessage message)
        {
            // Warnings show orange, errors red, debug grey, and every other level black.
            var color = message.Level switch
            {
                MessageLevel.Warning => Color.LightOrange,
                MessageLevel.Error => Color.LightRed,
                MessageLevel.Debug => Color.LightGrey,
                _ => Color.Black
            };

            this.Controls.Add(new Div(message.Message) { Style = $"color:{color}" });
        }
    }
}
