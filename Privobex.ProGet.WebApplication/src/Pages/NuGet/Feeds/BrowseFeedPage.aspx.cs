/*
 * Renders the NuGet-style feed browse page in one of three layouts, chosen from the loaded feed
 * record: a warning for legacy feeds, an inactive notice with a manage button, or the
 * Knockout-driven browser. FeedPageBase decodes the feed name from the URL, screens the request
 * and loads the record on first use, all before CreateChildControls runs. The script entry point
 * receives the feed name, type flags, permission-gated URLs and the description.
 */
using System.Web;
using System.Web.UI;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.ProGet.WebApplication.Pages.NuGet.Packages;
using Privobex.ProGet.WebApplication.Resources.ClientResources;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Feeds
{
    [Privobex.Web.PageFree.PageTitle("Browse Packages")]
    [SecuredTaskRequired(SecuredTask.Feeds_ViewFeed)]
    [Privobex.Web.PageFree.RegexUrl("/feeds", "(?>/(?<FeedName>[^/]+))")]
    internal sealed class BrowseFeedPage : Privobex.ProGet.WebApplication.Pages.NuGet.Feeds.FeedPageBase
    {
        public static string BuildUrl(string feedName)
        {
            // The name goes through the FeedName argument binding, which places it as the first
            // path argument after /feeds.
            return HttpArgumentProvider.BuildUrl<Privobex.ProGet.WebApplication.Pages.NuGet.Feeds.BrowseFeedPage>(
                global::Privobex.Web.PageFree.SimplePageBase.Arg("FeedName", feedName)
            );
        }

        protected override void CreateChildControls()
        {
            this.Title = "Browse Packages in " + this.FeedName + " Feed";

            // The legacy check comes first, so a legacy feed shows only the warning, whatever its
            // active flag says.
            if (this.Feed.Legacy_Indicator.Value)
            {
                this.MainContent.Add(
                    new ContentContainer(
                        new InfoBox(
                            InfoBoxType.Warning,
                            new P("This is a legacy NuGet feed, and is no longer supported as of 4.0."),
                            new P("See ", new A("KB#1092") { Href = "http://vendor.example/support/kb/1092", Target = "_blank" }, " for more information and a migration guide.")
                        )
                    )
                );
            }
            else if (this.Feed.Active_Indicator == false)
            {
                // The Manage Feed button is always built for an inactive feed but is hidden unless
                // the user may manage this feed.
                this.MainContent.Add(
                    new Banner(this.Feed.Feed_Name),
                    new ContentContainer(
                        InfoBox.Info(new P("This feed is inactive.")),
                        new ActionButtonContainer(
                            new ButtonLink(ManageFeedPage.BuildUrl(this.FeedId), "Manage Feed") { Visible = WebUserContext.IsAuthorizedForTask(SecuredTask.Admin_ManageFeed, this.FeedId) }
                        )
                    )
                );
            }
            else
            {
                // Exactly one FeedType flag is true for the four listed types, and any other type
                // sends all four as false. The add-package and manage-feed URLs are null when the
                // user is neither anonymous nor holds the matching task for this feed.
                this.MainContent.Add(
                    new KnockoutContainer(this)
                    {
                        Class = "feed-browser",
                        EntryPoint = "BrowseNuGetFeedPage.Init",
                        InputArguments = new
                        {
                            this.FeedName,
                            FeedType = new
                            {
                                IsNuGet = this.Feed.FeedType_Name == FeedTypes.NuGet,
                                IsChocolatey = this.Feed.FeedType_Name == FeedTypes.Chocolatey,
                                IsDeployment = this.Feed.FeedType_Name == FeedTypes.Deployment,
                                IsPowerShell = this.Feed.FeedType_Name == FeedTypes.PowerShell
                            },
                            AddPackageUrl = WebUserContext.IsAnonymous || WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_AddPackage, this.FeedId)
                                ? AddPackagePage.BuildUrl(this.FeedId)
                                : null,
                            FeedInfoBox = WUtil.GetFeedInfoBoxParams(this.FeedId, this.Feed.FeedType_Name),
                            ManageFeedUrl = WebUserContext.IsAnonymous || WebUserContext.IsAuthorizedForTask(SecuredTask.Admin_ManageFeed, this.FeedId)
                                ? ManageFeedPage.BuildUrl(this.FeedId)
                                : null,
                            Description = this.Feed.Feed_Description
                        },
                        AdditionalDependencies =
                        {
                            new JavascriptResource("/resources/jquery/jquery.cookie.js"),
                            dp_feedinfobox.dp_feedinfobox_js,
                            PrivobexLibWebCR.inedojq_frameddialog
                        }
                    }
                );
            }
        }
    }
}
