/*
 * Modal chooser that offers three ways to add a package to one npm feed: upload through the
 * browser, publish with the npm command line, or pull from another registry. Each box links to the
 * modal page for that route and carries the same feed id. The page itself needs the add-package
 * permission.
 */
using Privobex.Diagnostics;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Help;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Web.UI;

namespace Privobex.ProGet.WebApplication.Pages.NpmPackages
{
    [ModalPage]
    [PageTitle("Add npm Package")]
    [SecuredTaskRequired(SecuredTask.Feeds_AddPackage)]
    [CanonicalUrl("/packages/add-npm-package")]
    internal sealed class AddNpmPackagePage : ProGetPageBase, IScopedByFeed
    {
        /// <summary>
        /// Required feed id, read from the query string.
        /// </summary>
        [QueryStringArgument]
        public int FeedId { get; set; }

        /// <summary>
        /// Gives the feed scope through IScopedByFeed. It is never null here because FeedId is a
        /// non-nullable int.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId)
        {
            return BuildBaseUrl<AddNpmPackagePage>(Arg(nameof(FeedId), feedId));
        }

        protected override void CreateChildControls()
        {
            // The push link passes the feed id to a page that also accepts none. That link has no
            // subtitle.
            this.MainContent.Add(
                new P("Select how you'd like to add a package to the local repository."),
                new HyperLinkBox
                {
                    Href = UploadNpmPackagePage.BuildUrl(this.FeedId),
                    Title = "Upload npm Package",
                    SubTitle = "Uploads an npm package using your browser."
                },
                new HyperLinkBox
                {
                    Href = PushPackageViaNpmPage.BuildUrl(this.FeedId),
                    Title = "Push via npm (command line)"
                },
                new HyperLinkBox
                {
                    Href = PullNpmPackagePage.BuildUrl(this.FeedId),
                    Title = "Pull from External Registry",
                    SubTitle = "Pulls a package from another npm registry (such as registry.npmjs.org)."
                },
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
