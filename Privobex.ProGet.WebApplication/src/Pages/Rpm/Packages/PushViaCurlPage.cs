/*
 * Shows the curl command that uploads an RPM package to the feed named in the query string, built
 * from that feed's base URL.
 */
using System;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Rpm;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Rpm.Packages
{
    [ModalPage]
    [CanonicalUrl("/rpm-packages/push-curl")]
    [PageTitle("Push Package Using cURL")]
    [SecuredTaskRequired(ProGetSecuredTask.FeedPackageAdd)]
    internal sealed class PushViaCurlPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => FeedId;

        protected override void CreateChildControls()
        {
            // The feed object is disposed when the method returns, after the command text has been
            // built from it.
            using var feed = RpmFeed.GetRpmFeed(this.FeedId);

            // Trailing slashes are trimmed from the base URL so no slash sits before the options.
            // User, password and file path stay as placeholders for the user to fill in.
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    new P("To push or upload a package with curl, use the following command:")
                ),
                new Element("code")
                {
                    Class = "console",
                    InnerText = "curl " + feed.ProGetBaseUrl.TrimEnd('/') + " --user <user>:<password> --upload-file <file-path>"
                },
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }

        /// <summary>
        /// Unlike the sibling pages, this page's feed id argument is optional and defaults to null.
        /// </summary>
        public static string BuildUrl(int? feedId = null) => HttpArgumentProvider.BuildUrl<PushViaCurlPage>(
            Arg(nameof(FeedId), feedId)
        );
    }
}
