/*
 * Renders a modal telling the user to publish Conan packages with the conan command line, since it
 * offers no browser upload. It links to the feed's usage instructions for configuring conan first.
 * The page requires AddPackage, scoped to the query-string FeedId through IScopedByFeed.
 */
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Conan.Packages
{
    [PageTitle("Add Conan Package")]
    [CanonicalUrl("/conan-packages/add-package")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.AddPackage)]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
    internal sealed class AddConanPackagePage : ProGetSimplePage, Security.IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? Security.IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddConanPackagePage>(Arg(nameof(FeedId), feedId));

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new InfoBox(
                    new P("To publish with conan, use the following command (once you have ", new A("configured conan") { Href = FeedUsageInstructionsPage.BuildUrl(this.FeedId) }, "):")
                ),
                new ConsoleCode("conan upload -r <remote> <recipe>"),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
