/*
 * Shows a modal page with instructions for publishing a Conan package. Nothing is uploaded from
 * the browser: the page only shows a conan upload command and links to the feed's usage
 * instructions. Access needs the add-packages task, and the feed comes from the FeedId query
 * string argument, which is also exposed through IScopedByFeed.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds;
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

namespace Privobex.ProGet.WebApplication.Pages.Conan.Packages;

[PageTitle("Add Conan Package")]
[CanonicalUrl("/conan-packages/add-package")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
[SecuredTaskRequired(ProGetSecuredTask.AddPackages)]
internal sealed class AddConanPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Only the feed id goes into the URL, so the page's state is entirely that one argument.
    /// </summary>
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl(typeof(AddConanPackagePage), Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // The usage link passes null as the second argument, so it points at the feed's general
        // instructions. The command keeps <remote> and <recipe> as literal placeholders for the
        // user to fill in.
        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Information,
                new P(
                    "To publish with conan, use the following command (once you have ",
                    new A("configured conan") { Href = FeedUsageInstructionsPage.BuildUrl(this.FeedId, null) },
                    "):"
                )
            ),
            new ConsoleCode(
                "conan upload -r <remote> <recipe>"
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
