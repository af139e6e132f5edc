/*
 * Lets a user pick one of the feeds they may add packages to, then redirects to the add page for
 * that feed's type. ValidatePrivileges runs the access check: anonymous users without privileges
 * are sent to log in, and anyone who may add to no feed is denied. CreateChildControls builds the
 * feed list and the Continue button, whose postback handler uses GetAddUrl to choose where to go.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data.Domains;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    using Privobex.ProGet.Data;
    using Privobex.ProGet.WebApplication.Security;
    using Privobex.Security;
    using Privobex.Web;
    using Privobex.Web.Controls;
    using Privobex.Web.Controls.ButtonLinks;
    using Privobex.Web.Controls.Layout;
    using Privobex.Web.HttpArgs;
    using Privobex.Web.PageFree;

    [PageTitle("Add Package")]
    [CanonicalUrl("/packages/add")]
    [ModalPage(MinimumWidth = 675, MinimumHeight = 450)]
    internal sealed class AddPackagePage : ProGetSimplePageBase, IPrivilegesValidator
    {
        public void ValidatePrivileges()
        {
            // Both conditions must hold to send the user to the login page; a signed-in user with
            // no privileges falls through to the per-feed check below.
            if (!WebUserContext.HasPrivileges() && WebUserContext.IsAnonymous)
                throw new SecuredTaskValidationException(LogInPage.BuildUrl(true));

            // One feed granting AddPackages is enough to open the page; the dropdown below applies
            // the same per-feed filter.
            if (!DB.Feeds_GetFeeds(false).Any(f=>WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AddPackages, f.Feed_Id)))
                throw new SecuredTaskDeniedException(ProGetSecuredTask.AddPackages, WebUserContext.UserInfo.Name);
        }

        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<AddPackagePage>();
        }

        protected override void CreateChildControls()
        {
            var ddlFeeds = new SelectList(
                DB.Feeds_GetFeeds(false)
                 .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AddPackages, f.Feed_Id))
                 .Select(f => new SelectListItem(f.Feed_Name, f.Feed_Id.ToString())));

            var lnkContinue = new PostBackButtonLink(
                "Continue",
                (s, e) =>
                {
                    // An empty or unparseable selection becomes 0 and is looked up like any other
                    // id; if no feed comes back, the postback stops with an exception instead of
                    // redirecting.
                    int feedId = AH.ParseInt(ddlFeeds.SelectedValue).GetValueOrDefault();
                    var feedToAddTo = DB.Feeds_GetFeed(feedId);
                    if (feedToAddTo == null) throw new InvalidOperationException("Invalid feed id " + feedId);

                    string url = GetAddUrl(feedToAddTo);
                    this.RedirectAndCompleteRequest(url);
                }
            );

            this.MainContent.Add(
                new SlimFormField("Feed:", ddlFeeds),
                new ActionButtonContainer(lnkContinue, new CloseModalButtonLink())
            );
        }

        private static string GetAddUrl(Data.Tables.Feeds feed)
        {
            // Bower, Maven and npm feeds each have their own add page, and the FeedTypes.ProGet
            // type maps to the universal add page; any other feed type falls through to the NuGet
            // add page.
            if (feed.FeedType_Name == FeedTypes.Bower)
                return Pages.Bower.Packages.AddBowerPackagePage.BuildUrl(feed.Feed_Id);
            else if (feed.FeedType_Name == FeedTypes.Maven)
                return Pages.Maven.Artifacts.AddMavenArtifactPage.BuildUrl(feed.Feed_Id);
            else if (feed.FeedType_Name == FeedTypes.Npm)
                return Pages.Npm.Packages.AddNpmPackagePage.BuildUrl(feed.Feed_Id);
            else if (feed.FeedType_Name == FeedTypes.ProGet)
                return Pages.Universal.Packages.AddPackagePage.BuildUrl(feed.Feed_Id);

            return Pages.NuGet.Packages.AddPackagePage.BuildUrl(feed.Feed_Id);
        }
    }
}
