/*
 * Builds a read-only page that checks the installation for four conditions to settle before an
 * upgrade: a PostgreSQL database, NuGet feeds that use legacy versioning, NuGet feeds that carry a
 * legacy API key, and webhooks used under a free key. CreateChildControls scans the NuGet feeds
 * once to fill two lists. It turns each check into an InfoBox whose type marks the check as passed
 * or failed, and it takes each box's body from one of the private Get...Info iterators. The boxes
 * are then sorted so that failed checks are listed first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Data.Domains;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ErrorLogs
{
    /// <summary>
    /// Needs the ViewAllSettings task because the page lists feed names and links to each feed's
    /// management page.
    /// </summary>
    [PageTitle("Deprecated Features")]
    [CanonicalUrl("/administration/legacy-features")]
    [SecuredTaskRequired(ProGetSecuredTask.ViewAllSettings)]
    internal sealed class LegacyFeaturesPage : ProGetSimplePageBase
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<LegacyFeaturesPage>();
        }

        protected override void CreateChildControls()
        {
            // Feeds with legacy versioning turned on. One feed can appear in both this list and
            // the next one.
            var quirksFeeds = new List<Data.Tables.Feeds>();
            var nugetApiFeeds = new List<Data.Tables.Feeds>();

            // Only NuGet-type feeds are checked. Feeds of other types cannot appear in either
            // list.
            foreach (var feed in new DB.Context(false).Feeds_GetFeeds(true).Where(f => FeedTypes.IsNuGetType(f.FeedType_Name)))
            {
                // The feed's NuGet settings are read back from its table row. Both checks below
                // come from this one parsed configuration.
                var cfg = NuGetFeedConfig.FromTable(feed);
                if (cfg.UseLegacyVersioning)
                    quirksFeeds.Add(feed);
                // An empty key counts as unset. SetAPIKeyPage stores a trimmed key, so a blank
                // entry saved there keeps the feed off this list.
                if (!string.IsNullOrEmpty(cfg.LegacyAPIKey))
                    nugetApiFeeds.Add(feed);
            }

            // Each box is Error when its condition still holds and Success when it is settled. For
            // the database box, Success means SQL Server is in use.
            var infoBoxes = new List<InfoBox>
            {
                new InfoBox(
                    SharedConfig.UseSqlServer ? InfoBoxType.Success : InfoBoxType.Error,
                    new H2("PostgreSQL"),
                    this.GetPostgreSqlInfo()
                ),
                new InfoBox(
                    quirksFeeds.Any() ? InfoBoxType.Error : InfoBoxType.Success,
                    new H2("Quirks-mode NuGet Feeds"),
                    this.GetNuGetQuirksModeInfo(quirksFeeds)
                ),
                new InfoBox(
                    nugetApiFeeds.Any() ? InfoBoxType.Error : InfoBoxType.Success,
                    new H2("Legacy NuGet Feed API Keys"),
                    this.GetNuGetLegacyAPIInfo(nugetApiFeeds)
                ),
                new InfoBox(
                    LegacyFeatureChecker.HasFreeWebhooks ? InfoBoxType.Error : InfoBoxType.Success,
                    new H2("Usage of Webhooks with Free Key"),
                    this.GetFreeWebhooksInfo()
                )
            };

            // Sort key for the boxes: Error is 0, Warning is 1, and anything else is 2. None of
            // the boxes built above is a Warning, so the order is in effect failed boxes first.
            int GetPriority(InfoBox box)
            {
                switch (box.BoxType)
                {
                    case InfoBoxType.Error:
                        return 0;
                    case InfoBoxType.Warning:
                        return 1;
                    default:
                        return 2;
                }
            }

            // OrderBy is a stable sort, so boxes with the same priority keep the order they were
            // declared in. For example, on SQL Server with one quirks feed and nothing else, the
            // order is quirks, PostgreSQL, API keys, webhooks.
            this.MainContent.Add(
                new SimpleAdministrationBanner("Deprecated Features"),
                new ContentContainer(
                    new H2("ProGet 5.3 Upgrade Checklist"),
                    new P("ProGet 5.3 has a few breaking changes. Please make sure everything listed here has been addressed before upgrading."),
                    infoBoxes.OrderBy(GetPriority)
                )
            );
        }

        /// <summary>
        /// Returns the body of the webhooks box. The same LegacyFeatureChecker flag chooses both
        /// this text and the box's type, so the two always agree.
        /// </summary>
        private IEnumerable<object> GetFreeWebhooksInfo()
        {
            if (LegacyFeatureChecker.HasFreeWebhooks)
            {
                yield return new P("Webhooks were always intended as a paid feature of ProGet, but a bug allowed them to be created and used in ProGet free edition. It wasn't obvious to many ProGet Free users that feature was intended for paid users, and many started to rely on the feature. As such, we decided to not fix the bug in a maintence release, as that could interrupt workflows. In ProGet 5.3, Webhooks will not work with a standard ProGet Free key. However, if you are currently relying on Webhooks, we will generate a special free key that allows you to use them going forward in ProGet 5.3.");
            }
            else
            {
                yield return new P("No invalid webhooks have been configured.");
            }
        }

        /// <summary>
        /// Returns the body of the database box. When PostgreSQL is in use, it returns the
        /// explanation, the migration steps as an ordered list, and the support paragraph as
        /// separate items, in that order.
        /// </summary>
        private IEnumerable<object> GetPostgreSqlInfo()
        {
            if (SharedConfig.UseSqlServer)
            {
                yield return new P("ProGet is using SQL Server, which will continue to work in ProGet 5.3.");
            }
            else
            {
                yield return new P("As much as we love PostgreSQL, supporting two different database engines for our products is challenging.It's twice as much code, which means twice the cost to introduce a new feature and twice as many bugs.In addition, we have much more in-house SQL Server expertise, and that makes supporting our customers using PostgreSQL less effective.");
                yield return new P("After the release of ", new A("https://docs.microsoft.com/en-us/sql/linux/sql-server-linux-overview", "SQL Server on Linux"), ", it no longer made sense for us to support both database engines. SQL Server has been the default database for ProGet Linux installations since v6.1,but we have supported both for backwards-compatibility purposes.");
                yield return new H3("Migrating to SQL Server");
                yield return new P("We do not support a database-to-database migration, but you can follow these steps to move this installation to SQL Server:");
                yield return new Ol(
                    new Li("Follow the ", new A("https://docs.vendor.example/docs/proget/installation/installation-guide/linux-docker", "Linux installation guide"), " to create a SQL Server-based installation of ProGet"),
                    new Li("Follow the ", new A("https://vendor.example/support/kb/1168/proget-feed-migration", "Feed Migration Guide"), " to migrate your feeds")
                );
                yield return new P("If you have any questions, please ", new A("https://vendor.example/support/ticket", "submit a ticket"), " (for paid users) or ", new A("https://forums.vendor.example/", "post on our forums"), ".");
            }
        }

        /// <summary>
        /// The caller passes in the quirksFeeds list. Entries are sorted by name, and each one
        /// links to ManageFeedPage for its feed id. An empty list produces a single "none"
        /// paragraph.
        /// </summary>
        private IEnumerable<object> GetNuGetQuirksModeInfo(IEnumerable<Data.Tables.Feeds> feeds)
        {
            if (feeds.Any())
            {
                yield return new P("The following feeds must be either migrated or deleted before upgrading to ProGet 5.3:");
                yield return new Ul(
                    from f in feeds.OrderBy(f => f.Feed_Name)
                    select new Li(new A(ManageFeedPage.BuildUrl(f.Feed_Id), f.Feed_Name))
                );
            }
            else
            {
                yield return new P("There are no quirks-mode NuGet feeds.");
            }
        }

        /// <summary>
        /// Works the same way as GetNuGetQuirksModeInfo, but for feeds that have a non-empty legacy
        /// API key.
        /// </summary>
        private IEnumerable<object> GetNuGetLegacyAPIInfo(IEnumerable<Data.Tables.Feeds> feeds)
        {
            if (feeds.Any())
            {
                yield return new P("The following feeds are using legacy NuGet API keys:");
                yield return new Ul(
                    from f in feeds.OrderBy(f => f.Feed_Name)
                    select new Li(new A(ManageFeedPage.BuildUrl(f.Feed_Id), f.Feed_Name))
                );
            }
            else
            {
                yield return new P("There are no feeds with legacy NuGet API keys configured.");
            }
        }
    }
}
