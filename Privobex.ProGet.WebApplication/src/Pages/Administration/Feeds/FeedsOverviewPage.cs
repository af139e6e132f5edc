/*
 * Lists the feeds the current user may administer and hands them to a Knockout client script as
 * manage links, glyph names, public URLs and active flags. ValidatePrivileges lets the page open
 * for users with global feed-management rights, or with rights on at least one feed, and throws a
 * SecurityException otherwise. CreateChildControls filters the same feed list per feed with the
 * same task, so users who only have per-feed rights see just those feeds. GetFeedUrl builds each
 * feed's endpoint from the request's scheme and authority.
 */
using System;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds
{
    [PageTitle("Feeds")]
    [CanonicalUrl("/administration/feeds")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageFeeds)]
    internal sealed class FeedsOverviewPage : ProGetPageBase
    {
        public static string BuildUrl() => BuildBaseUrl<FeedsOverviewPage>();

        protected override void CreateChildControls()
        {
            // Each feed is checked for Admin_ManageFeeds on its own id, then sorted by
            // Active_Indicator descending and by name.
            var feeds = StoredProcs.Feeds_GetFeeds(YN.Yes)
                .Enumerate()
                .Where(f => WebUserContext.IsAuthorizedForTask(SecuredTask.Admin_ManageFeeds, f.Feed_Id))
                .OrderByDescending(f => f.Active_Indicator)
                .ThenBy(f => f.Feed_Name);

            this.MainContent.Add(
                new Breadcrumb(
                    Tuple.Create("Administration", AdministrationOverviewPage.BuildUrl()),
                    Tuple.Create("Feeds", string.Empty)
                ),
                new PageHeading
                {
                    Title = this.Title,
                    Description = "Every ProGet feed is an isolated package repository; click on a feed to perform administrative actions on it."
                },
                new KnockoutContainer<FeedsOverviewPage>()
                {
                    EntryPoint = "FeedsOverviewPage.Init",
                    AdditionalDependencies =
                    {
                        Web.ClientResources.PrivobexLibCR.inedojq.inedojq_frameddialog
                    },
                    InputArguments = new { feeds = from f in feeds select new { ManageUrl = ManageFeedPage.BuildUrl(f.Feed_Id), Glyph = PrivobexLib.Util.Switch<string, string>(f.FeedType_Code).Case(Data.Domains.FeedTypes.NuGet, "nuget").Case(Data.Domains.FeedTypes.Chocolatey, "chocolatey").Case(Data.Domains.FeedTypes.Npm, "npm").Case(Data.Domains.FeedTypes.Bower, "bower").Case(Data.Domains.FeedTypes.Maven, "maven").Default("nuget").End(), Name = f.Feed_Name, Url = GetFeedUrl(f), Active_Indicator = (bool)(YNIndicator)f.Active_Indicator }, createFeedUrl = SelectFeedTypePage.BuildUrl() }
                }
            );
        }

        protected override void ValidatePrivileges()
        {
            // Passing null checks rights that are not tied to a feed; only when those are missing
            // does the loop over individual feeds run.
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Admin_ManageFeeds, null))
            {
                if (!StoredProcs.Feeds_GetFeeds(YN.Yes).Execute().Any(f => WebUserContext.IsAuthorizedForTask(SecuredTask.Admin_ManageFeeds, f.Feed_Id)))
                {
                    throw new System.Security.SecurityException("You are not authorized to perform the Admin_ManageFeeds task on any feed.");
                }
            }
        }

        private string GetFeedUrl(Feeds feed)
        {
            string rootUrl = this.Context.Request.Url.GetLeftPart(UriPartial.Authority);
            return PrivobexLib.Util.Switch<string, string>(feed.FeedType_Code, StringComparer.OrdinalIgnoreCase)
                .Case(FeedTypes.Npm, rootUrl + "/npm/")
                .Case(FeedTypes.Bower, rootUrl + "/bower/")
                .Case(FeedTypes.Maven, rootUrl + "/maven2/")
                .Default(() => string.IsNullOrEmpty(ProGetConfig.ODataBaseUrl) ? rootUrl + "/nuget/" : ProGetConfig.ODataBaseUrl)
                .End()
                + Uri.EscapeUriString(feed.Feed_Name);
        }
    }
}
