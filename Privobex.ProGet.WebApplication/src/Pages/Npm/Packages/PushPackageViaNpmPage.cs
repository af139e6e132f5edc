/*
 * Shows a modal with the npm publish command and a link to the usage-instructions page for this
 * feed. It offers no upload or form of its own.
 */
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Npm.Packages
{
    [CanonicalUrl("/npm-packages/add-package/publish")]
    [ModalPage(Width = 640, Height = 480)]
    [PageTitle("Publish Package using npm")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
    internal sealed class PushPackageViaNpmPage : ProGetSimplePage, IScopedByFeed
    {
        /// <summary>
        /// Being a public int?, this property also implements IScopedByFeed.FeedId implicitly, so
        /// unlike the sibling pages no explicit implementation is needed.
        /// </summary>
        [QueryStringArgument]
        public int? FeedId { get; set; }

        public static string BuildUrl(int feedId)
        {
            return HttpArgumentProvider.BuildUrl<PushPackageViaNpmPage>(
                Arg("FeedId", feedId)
            );
        }

        protected override void CreateChildControls()
        {
            string feedName = null;
            // The feed is looked up only when an id was supplied.
            if (this.FeedId != null)
            {
                feedName = DB.Feeds_GetFeed(this.FeedId, null).Feed_Name;
            }

            AhControls.Add(
                this.MainContent,
                new InfoBox(
                    new P("To publish with npm, use the following command (once you have ",
                        new A("configured npm")
                        {
                            Href = FeedUsageInstructionsPage.BuildUrl(this.FeedId, null)
                        },
                    "):")
                ),
                new ConsoleCode("npm publish <package path>"),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
