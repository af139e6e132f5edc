/*
 * Shows a feed's symbol-server settings page. Feeds that are not NuGet get only an error box. For
 * NuGet feeds, two info boxes are always built, and the SymbolServerEnabled flag switches their
 * Visible settings so that only one of them renders. Both boxes link to the same configuration
 * page, which opens in a modal. A stylesheet specific to this page is added through the
 * side-by-side resource hook.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NuGetProperties;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.LoadingContent;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.PageFree.Actions;
using Privobex.Web.PageFree.Actions.Users;
using Privobex.Web.PageFree.Actions.Views;
using Privobex.Web.Requests;

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage;

[CanonicalUrl("/feed/manage/symbol-server")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
internal class ManageFeedSymbolServerPage : ManageFeedPageBase
{
    /// <summary>
    /// Puts the feed ID in the FeedId query argument, so callers can link here without writing the
    /// route themselves.
    /// </summary>
    public static string BuildUrl(FeedId feedId) => HttpArgumentProvider.BuildUrl<ManageFeedSymbolServerPage>(Arg("FeedId", feedId));

    protected override Task AddContentControlsAsync(ContentContainer content)
    {
        // The title is set before the type check, so the error view also shows the feed name.
        this.Title = "Symbol Server for " + this.Feed.FeedName;

        // The feed type is written into the message, so a Maven feed shows "Maven feeds do not
        // support symbol servers." Nothing else is added in that case.
        if (this.Feed.FeedType != FeedType.NuGet)
        {
            content.Controls.Add(
                InfoBox.Error($"{this.Feed.FeedType} feeds do not support symbol servers.")
            );

            return Task.CompletedTask;
        }

        // This line runs only when FeedType is NuGet, so the code below reads SymbolServerEnabled
        // through this cast.
        var nuget = this.Feed as NuGetFeed;

        content.Controls.Add(
            new InfoBox(InfoBoxType.Informational,
                new H2("NuGet Symbol Server is disabled"),
                new P(
                    "A NuGet feed in ProGet may be configured as a Symbol/Source server compatible with debuggers such as Visual Studio and WinDbg. " +
                    "See the ", PrivobexDocsLink.SymbolServer("Symbol and Source Server"),
                        " documentation for configuration instructions and restrictions."
                ),
                new ActionButtonContainer(
                    new ButtonLink(ConfigureSymbolServerPage.BuildUrl(this.FeedId.Id), "Configure Symbol Server").ToModalLink(content)
                )
            )
            {
                // This box uses the negated flag and the next box uses the flag itself, so exactly
                // one of the two is visible.
                Visible = !nuget.SymbolServerEnabled
            },
            new InfoBox(InfoBoxType.Success,
                new H2("NuGet Symbol Symbol Server is enabled"),
                new P("To configure Visual Studio to download symbols from this feed, navigate to Debug > Options... > Debugging > Symbols and add the following URL:"),
                new P(
                    new Element(
                        "code",
                        this.Context.Request.Url.GetLeftPart(UriPartial.Authority) +
                        "/symbols/" + Uri.EscapeDataString(this.Feed.FeedName)
                    )
                ),
                new P("See our ", PrivobexDocsLink.SymbolServer("Symbol and Source Server"), " documentation to learn more and for troubleshooting steps."),
                new ActionButtonContainer(
                    new ButtonLink(ConfigureSymbolServerPage.BuildUrl(this.FeedId.Id), "Configure Symbol Server").ToModalLink(content)
                )
            )
            {
                Visible = nuget.SymbolServerEnabled
            }
        );

        return Task.CompletedTask;
    }


    protected override void AddSideBySideResources()
    {
        // Loads this page's own stylesheet alongside the standard page resources.
        this.IncludeClientResource(
            new StylesheetResource("/pages/feeds/manage/managefeedsymbolserverpage.cs.css")
        );
    }
}
