/*
 * Pulls a single CRAN package from a feed's upstream into the feed, from a modal. Name and version
 * may arrive prefilled in the query string, and a prefilled input is locked; otherwise the user
 * types the value. The Pull handler reopens the feed and asks it for the package as a source
 * tar.gz under src/contrib. It then either shows an error box or pulls the package and closes the
 * modal.
 */
using System;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Cran;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Cran.Packages
{
    [ModalPage(Width = 640, Height = 480)]
    [PageTitle("Pull CRAN Package")]
    [CanonicalUrl("/cran-packages/add-package/pull")]
    [SecuredTaskRequired(ProGetSecuredTask.AddPackageToFeed)]
    internal sealed class PullCranPackagePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string? PackageName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string? PackageVersion { get; set; }
        int? IScopedByFeed.FeedId => FeedId;

        public static string BuildUrl(int feedId, string? packageName = null, string? packageVersion = null)
        {
            return HttpArgumentProvider.BuildUrl<PullCranPackagePage>(
                Arg(nameof(FeedId), feedId),
                Arg(nameof(PackageName), packageName),
                Arg(nameof(PackageVersion), packageVersion)
            );
        }

        protected override void CreateChildControls()
        {
            // A missing feed ends the request with 404 before any control is built; the using
            // disposes this instance when the method returns.
            using var feed = CranFeed.GetCranFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

            var txtPackageName = new AhTextInput
            {
                Value = this.PackageName,
                Disabled = !string.IsNullOrEmpty(this.PackageName),
                Required = true
            };

            var txtPackageVersion = new AhTextInput
            {
                Value = this.PackageVersion,
                Disabled = !string.IsNullOrEmpty(this.PackageVersion),
                Required = true
            };

            // The box is built hidden and is filled only when a lookup fails.
            var ctlInfo = new InfoBox(InfoBoxType.Error) { Visible = false };

            AhControls.Add(
                this.MainContent,
                ctlInfo,
                new SlimFormField("Feed:", feed.FeedName),
                new SlimFormField("Package name:", txtPackageName),
                new SlimFormField("Package version:", txtPackageVersion),
                new ActionButtonContainer(
                    new PostBackButtonLink
                    {
                        InnerText = "Pull Package",
                        ClickAsync = async () =>
                        {
                            // The feed from CreateChildControls is disposed when that method
                            // returns, so the click opens its own; if the feed no longer exists
                            // the click does nothing and the modal stays open.
                            using var feed = CranFeed.GetCranFeed(this.FeedId);
                            if (feed is null)
                            {
                                return;
                            }

                            // "src/contrib" and "tar.gz" select the source-package area and
                            // archive type of a CRAN repository.
                            var pkg = await feed.GetPackageAsync(txtPackageName.Value, txtPackageVersion.Value, "src/contrib", "tar.gz");
                            // An unknown name or version gives a null package. Nothing is pulled,
                            // and the modal stays open with an error message.
                            if (pkg is null)
                            {
                                // Clearing first stops repeated failures from stacking several
                                // copies of the message.
                                ctlInfo.Controls.Clear();
                                ctlInfo.Controls.Add(new P("The package name or version was not found in the feed's upstream."));
                                ctlInfo.Visible = true;
                                return;
                            }

                            // The request's cancellation token lets an aborted request stop the
                            // pull.
                            await feed.PullPackageAsync(pkg, this.Context.CancellationToken);

                            this.CloseModalWindow(updateParent: true);
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
