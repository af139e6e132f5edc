/*
 * Renders the symbol server management page for a feed. A feed that is not NuGet gets only an
 * error message. A NuGet feed gets one of two boxes, a warning when the symbol server is off and
 * setup details when it is on, and each box has a button that opens the configuration page as a
 * modal. The page also registers its own stylesheet ahead of the base class resources.
 */
using Privobex.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NuGetProperties;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage;

[Privobex.Web.PageFree.CanonicalUrlAttribute("/feed/manage/symbol-server")]
[SecuredTaskRequired(ProGetSecuredTask.Feeds_ManageProperties)]
internal class ManageFeedSymbolServerPage : ManageFeedPageBase
{
    /// <summary>
    /// Produces this page's URL with the feed id passed as the "FeedId" argument.
    /// </summary>
    public static string BuildUrl(FeedId feedId)
    {
        return HttpArgumentProvider.BuildUrl<ManageFeedSymbolServerPage>(SimplePageBase.Arg("FeedId", feedId));
    }

    protected override Task AddContentControlsAsync(ContentContainer content)
    {
        // The title is set before the type check, so a page for a feed that is not NuGet still
        // names the feed.
        this.Title = "Symbol Server for " + this.Feed.FeedName;

        // Only NuGet feeds can act as symbol servers. Any other type gets the error box, and the
        // method returns without adding anything else.
        if (this.Feed.FeedType != FeedType.NuGet)
        {
            content.Controls.Add(InfoBox.Error($"{this.Feed.FeedType} feeds do not support symbol servers."));
            return Task.CompletedTask;
        }

        var nugetFeed = this.Feed as NuGetFeed;

        var table = new StyledTable
        {
            Class = "properties",
            Rows =
            {
                new StyledTableRow("Strip symbol files", nugetFeed.StripSymbolFiles ? "Enabled" : "Disabled"),
                new StyledTableRow("Strip source code", nugetFeed.StripSourceCode ? "Enabled" : "Disabled"),
                new StyledTableRow("Remove signature file", nugetFeed.StripSignature ? "Enabled" : "Disabled")
            },
        };

        // Both info boxes are always added. Their Visible flags come from the same
        // SymbolServerEnabled value with opposite senses, so exactly one of them is shown.
        content.Controls.Add
        (
            new InfoBox
            (
                InfoBoxType.Warning,
                new H2("NuGet Symbol Server is disabled"),
                new P
                (
                    "A NuGet feed in ProGet may be configured as a Symbol/Source server compatible with debuggers such as Visual Studio and WinDbg. See the ",
                    PrivobexDocsLink.SymbolServer("Symbol and Source Server", null),
                    " documentation for configuration instructions and restrictions."
                ),
                new ActionButtonContainer(new ButtonLink(ConfigureSymbolServerPage.BuildUrl(this.FeedId.Id), "Configure Symbol Server").ToModalLink(content))
            )
            {
                Visible = !nugetFeed.SymbolServerEnabled
            },
            new InfoBox
            (
                InfoBoxType.Information,
                new H2("NuGet Symbol Symbol Server is enabled"),
                new P("To configure Visual Studio to download symbols from this feed, navigate to Debug > Options... > Debugging > Symbols and add the following URL:"),
                new P(new Element("code", Context.Request.Url.GetLeftPart(UriPartial.Authority) + "/symbols/" + Uri.EscapeDataString(this.Feed.FeedName))),
                new P
                (
                    "See our ",
                    PrivobexDocsLink.SymbolServer("Symbol and Source Server", null),
                    " documentation to learn more and for troubleshooting steps."
                ),
                new ActionButtonContainer(new ButtonLink(ConfigureSymbolServerPage.BuildUrl(this.FeedId.Id), "Configure Symbol Server").ToModalLink(content))
            )
            {
                // The URL shown in this box is the request's scheme, host and any non-default
                // port, followed by "/symbols/" and the escaped feed name. For example, a feed
                // named "My Feed" ends in /symbols/My%20Feed.
                Visible = nugetFeed.SymbolServerEnabled
            }
        );

        return Task.CompletedTask;
    }

    protected override void AddSideBySideResources()
    {
        // The page-specific stylesheet is included before the base class adds its own resources.
        this.IncludeClientResource(new StylesheetResource("/pages/feeds/manage/managefeedsymbolserverpage.cs.css"));
        base.AddSideBySideResources();
    }
}
