/*
 * Renders a feed's integrity report page from the first health row the database returns for the
 * feed. When health checks are disabled or no valid report XML exists, the page shows only a
 * prompt whose postback turns checks on and reloads the page. Otherwise it shows one summary box,
 * chosen with errors ranked above warnings, followed by one titled list per problem category.
 * Docker feeds get two layer categories and every other feed type gets seven package categories.
 * Each list entry is parsed from a package URL string into a link to that package version's
 * overview page.
 */
using System.Linq;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.ProGet.WebApplication.Pages.Administration.ScheduledJobs;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.WebApplication.PageFree;
using static Privobex.ProGet.WebApplication.Pages.Packages.FeedUrlProvider;

namespace Privobex.ProGet.WebApplication.Pages.Feeds;

/// <summary>
/// Only users granted the ManageFeeds task reach this page, and implementing IScopedByFeed ties the
/// request to the feed named in the query string.
/// </summary>
[PageTitle("Feed Integrity Report")]
[CanonicalUrl("/feed/health-report")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class FeedHealthReportPage : ProGetSimplePage, IScopedByFeed
{
    [IdQueryStringArgument]
    public FeedId FeedId { get; set; }
    /// <summary>
    /// Exposes the typed feed id through the interface's nullable int.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Produces the canonical URL with the feed id as its only query argument.
    /// </summary>
    public static string BuildUrl(FeedId feedId) => HttpArgumentProvider.BuildUrl<FeedHealthReportPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // An unknown feed id yields a 404 instead of a null dereference further down.
        var feed = FeedCache.GetFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");
        this.Title = feed.Feed_Name + " Feed Integrity Report";

        // Only the first row returned is used, and it is null when the feed has no health rows at
        // all.
        var latestReport = DB.Feeds_GetHealth(feed.Feed_Id).FirstOrDefault();

        var container = new ContentContainer();

        // The `?.` makes a missing report compare as null, so a null row, invalid XML or disabled
        // checks all lead to the setup prompt; for example, checks enabled with no row still shows
        // it.
        if (!ProGetConfig.Feeds.RunHealthChecks || latestReport?.Report_Xml.IsValid != true)
        {
            container.Controls.Add(
                new CuteInfoBox(
                    "Feed Integrity Check has Never Run",
                    new SimplePageControl(
                        new P("ProGet can routinely perform an integrity check at the end of the ", new A(ScheduledJobsOverviewPage.BuildUrl(), "FeedCleanup Scheduled Job").ToSecuredLink(ProGetSecuredTask.RunJobs), " to prevent errors or unexpected behaviors when accessing content in the feed."),
                        new ActionButtonContainer(
                            new PostBackButtonLink(
                                "Enable Feed Integrity Checks",
                                () =>
                                {
                                    // The setting is saved before the redirect, so the reloaded
                                    // page reads the new value; if no valid report exists yet, the
                                    // reload still shows this prompt.
                                    ProGetConfig.Feeds.RunHealthChecks = true;
                                    this.Context.Response.Redirect(this.Context.Request.RawUrl);
                                }
                            )
                        )
                    ),
                    "package-approval.svg"
                )
            );
        }
        else
        {
            // Safe to read here because the else branch is reached only when IsValid was true.
            var report = latestReport.Report_Xml.Value;

            // Built once and reused, because exactly one of the three summary boxes below is
            // created per request.
            var tail = new P(
                "Note that ProGet will routinely perform an integrity check at the end of the ",
                new A(ScheduledJobsOverviewPage.BuildUrl(), "FeedCleanup Scheduled Job").ToSecuredLink(ProGetSecuredTask.RunJobs),
                ". "
            );
            // The reindex button is passed only to the error and warning boxes; the success box
            // omits it.
            var actions = new ActionButtonContainer(new OpenModalButtonLink(VerifyFeedPage.BuildUrl(feed.Feed_Id), "Run Feed Reindex"));

            // Errors take precedence, so a report with both errors and warnings shows only the
            // error box.
            if (report.ErrorsDetected)
            {
                container.Controls.Add(
                    new CuteInfoBox(
                        "Feed Integrity Check Reported Errors",
                        new SimplePageControl(
                            new P("There were some errors detected during the last feed integrity check (" + WUtil.FormatUtcDateTime(latestReport.Created_Date, DateTimeFormat.Full) + "), which will cause errors when accessing specific content in the feed. You can fix these by reindexing the feed."),
                            tail,
                            actions
                        ),
                        "package-approval.svg"
                    )
                    {
                        // The box type sets the error styling, while the icon stays the same
                        // across all three outcomes.
                        BoxType = InfoBoxType.Error
                    }
                );
            }
            else if (report.WarningsDetected)
            {
                container.Controls.Add(
                    new CuteInfoBox(
                        "Feed Integrity Check Reported Errors",
                        new SimplePageControl(
                            new P("There were some warnings detected during the last feed integrity check (" + WUtil.FormatUtcDateTime(latestReport.Created_Date, DateTimeFormat.Full) + "), which may cause unexpected behaviors when accessing content in the feed. You can fix these by reindexing the feed."),
                            tail,
                            actions
                        ),
                        "package-approval.svg"
                    )
                    {
                        BoxType = InfoBoxType.Warning
                    }
                );
            }
            else
            {
                container.Controls.Add(
                    new CuteInfoBox(
                        "Good News: Feed Integrity Check was Successful!",
                        new SimplePageControl(
                            new P("No issues were detected during the last feed integrity check (" + WUtil.FormatUtcDateTime(latestReport.Created_Date, DateTimeFormat.Full) + ")."),
                            tail
                        ),
                        "package-approval.svg"
                    )
                    {
                        BoxType = InfoBoxType.Success
                    }
                );
            }

            // Docker reports carry only layer problems, so those feeds skip the package-level
            // categories.
            if (feed.FeedType == FeedType.Docker)
            {
                container.Controls.Add(CreatePackageListContainer("Images with Missing Layers", "These Docker images are missing a layer and will not be usable.", report.ImagesWithMissingLayers));
                container.Controls.Add(CreatePackageListContainer("Images with Incorrect Layers", "These Docker images have a layer whose content does not match its hash.", report.ImagesWithIncorrectLayers));
            }
            else
            {
                // Each category is rendered even when it is empty, so the page always lists every
                // check that applies to the feed type.
                container.Controls.Add(CreatePackageListContainer("Packages with Nonnormalized Versions", "These packages have versions indexed in ProGet's database in an improper form, which could potentially cause issues with replication.", report.NonnormalizedVersions));
                container.Controls.Add(CreatePackageListContainer("Packages with Incorrect Hashes", "These packages have a hash recorded in ProGet's database that does not match its expected value. This may indicate that the package has been modified or tampered with in storage.", report.IncorrectHashes));
                container.Controls.Add(CreatePackageListContainer("Missing Packages", "These packages have a database entry but are missing from storage. This means that any attempt at downloading them will fail, and is usually caused by the package file being deleted from outside of ProGet.", report.MissingFiles));
                container.Controls.Add(CreatePackageListContainer("Packages with Missing Hashes", "These packages are missing some calculated hash values. This will not cause any errors but we recommend running a verification job to generate these to improve data integrity.", report.MissingHashes));
                container.Controls.Add(CreatePackageListContainer("Packages with Noncanonical Names", "These packages are indexed under an improperly-cased package name. This may cause issues with replication.", report.NoncanonicalNames));
                container.Controls.Add(CreatePackageListContainer("Packages with Invalid Names", "These packages are indexed under an invalid name for the package type.", report.IncorrectNames));
                container.Controls.Add(CreatePackageListContainer("Orphaned Package Entries", "These package-level entries were left behind after all versions of a package have been deleted.", report.OrphanedFeedPackages));
            }
        }

        // The banner is added after the content is built and carries a link back to the feed's
        // management page.
        this.MainContent.Add(
            new ProGetBanner(this.FeedId, "Feed Integrity Report")
            {
                { "Manage Feed", ManageFeedPropertiesPage.BuildUrl(this.FeedId) }
            },
            container
        );
    }

    /// <summary>
    /// A null or empty list collapses to a heading prefixed with "No " plus the description; for
    /// example "Missing Packages" becomes "No Missing Packages" with no table.
    /// </summary>
    private TitledContainer CreatePackageListContainer(string title, string description, string[] rows)
    {
        if (rows == null || rows.Length == 0)
            return new TitledContainer("No " + title, new P(description));

        return new TitledContainer(title, new P(description), new AhTable(GetPackageRows(rows)));
    }

    /// <summary>
    /// A lazy iterator: each string is parsed only when the table enumerates the rows.
    /// </summary>
    private IEnumerable<AhTableRow> GetPackageRows(IEnumerable<string> purls)
    {
        foreach (var s in purls)
        {
            // Each entry must be a package URL string, which is turned into a feed-independent
            // package version id.
            var id = PackageVersionId.FromPUrl(PUrl.Parse(s));
            // Links to the package overview in this page's feed, using the group, name and
            // version; the link text is the readable name followed by the version.
            yield return new AhTableRow(new A(PackageOverviewPage.BuildUrl(this.FeedId, id.Name.Group, id.Name.Name, id.Version), id.Name.ToReadableName() + " " + id.Version));
        }
    }
}
