/*
 * Shows a modal that lists the ways to add a package to one feed, as a pick list of four links.
 * Each link is built from the same FeedId query-string value. Users without the UploadPackage
 * secured task are turned away by the class attribute before any controls are built.
 */
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Universal;
using Privobex.ProGet.WebApplication.Pages.Universal.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.UI;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Universal.Packages
{
    [CanonicalUrl("/universal-packages/add-package")]
    [Privobex.Security.SecuredTaskRequired(ProGetSecuredTask.UploadPackage)]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [PageTitle("Add Package")]
    internal sealed class AddPackagePage : ProGetSimplePage, IScopedByFeed
    {
        /// <summary>
        /// Bound from the query string. BuildUrl writes the value under this same property name, so
        /// a URL it makes reads back to the same feed.
        /// </summary>
        [QueryStringArgument]
        public int FeedId { get; set; }
        /// <summary>
        /// Exposes the bound id through the nullable interface property, so code that scopes a page
        /// by feed always gets a value here.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddPackagePage>(SimplePageBase.Arg(nameof(FeedId), feedId));

        protected override void CreateChildControls()
        {
            // The close button only dismisses the modal. Picking an item opens the target page for
            // the same feed id.
            AhControls.Add(
                this.MainContent,
                new P("Select how you'd like to add a package to the local repository."),
                new PickList(
                    new PickListItem(UploadPackagePage.BuildUrl(this.FeedId), "Upload Package", "Upload a package file from your computer using your browser."),
                    new PickListItem(CreateUniversalPackagePage.BuildUrl(this.FeedId), "Create a Package", "Create a new universal package using a UI."),
                    new PickListItem(PushViaProGetExePage.BuildUrl(this.FeedId), "Push via upack.exe", "Upload a package file from the upack.exe client executable."),
                    new PickListItem(PushViaCurlPage.BuildUrl(this.FeedId), "Push via cURL", "Upload a package file from the cURL executable.")
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
