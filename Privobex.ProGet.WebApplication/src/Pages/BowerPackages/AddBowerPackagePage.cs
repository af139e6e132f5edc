/*
 * A modal page that offers three ways to add a Bower package to the feed given by the FeedId query
 * argument: create it in a form, register it from the command line, or pull it from another
 * registry. Each choice is a link to another page, built with the same FeedId.
 */
using Privobex.ProGet.Bower;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.BowerPackages
{
    [CanonicalUrl("/packages/add-bower-package")]
    [SecuredTaskRequired(SecuredTask.Feeds_AddPackage)]
    [ModalPage]
    [PageTitle("Add Bower Package")]
    internal sealed class AddBowerPackagePage : ProGetPageBase, IScopedByFeed
    {
        /// <summary>
        /// Read from the query string. It is also exposed as a nullable value through
        /// IScopedByFeed, so feed-scoped code can identify the feed.
        /// </summary>
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => FeedId;

        public static string BuildUrl(int feedId)
        {
            // Puts FeedId into the query string that the QueryStringArgument property reads back.
            return ProGetPageBase.BuildBaseUrl<AddBowerPackagePage>(PageBase.Arg("FeedId", feedId));
        }

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new P("Select how you'd like to add a package to the local repository."),
                new HyperLinkBox
                {
                    Href = CreateOrEditBowerPackagePage.BuildUrl(this.FeedId),
                    Title = "Create Package",
                    SubTitle = "Specify a package name and repository URL directory in your browser."
                },
                new HyperLinkBox 
                {
                    Href = RegisterPackageViaBowerPage.BuildUrl(this.FeedId),
                    Title = "Register via Bower (command line)"
                },
                new HyperLinkBox
                {
                    Href = PullBowerPackagePage.BuildUrl(this.FeedId),
                    Title = "Pull from External Registry",
                    SubTitle = "Pulls a package from another Bower registry (such as bower.io)."
                },
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
