/*
 * Confirmation modal for deleting one version of an npm package. The feed id, name and version
 * arrive in the query string, as built by BuildUrl; the version page offers this link only for
 * local packages. The page shows the name and version and asks for confirmation. A postback click
 * then deletes the version from the feed and closes the modal.
 */
using Privobex.ProGet.Npm;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Web.UI;

namespace Privobex.ProGet.WebApplication.Pages.NpmPackages
{
    [CanonicalUrl("/npm-packages/delete-package")]
    [ModalPage(Width = 640, Height = 250)]
    [SecuredTaskRequired(SecuredTask.Feeds_DeletePackage)]
    internal sealed class DeleteNpmPackagePage : ProGetPageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string PackageName { get; set; }
        [QueryStringArgument]
        public string PackageVersion { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string packageName, string packageVersion)
        {
            return BuildBaseUrl<DeleteNpmPackagePage>(Arg(nameof(FeedId), feedId), Arg(nameof(PackageName), packageName), Arg(nameof(PackageVersion), packageVersion));
        }

        protected override void CreateChildControls()
        {
            // The feed is loaded on each request, before the handler is attached, so the click
            // closure uses this instance.
            var feed = NpmFeed.GetFeed(this.FeedId);

            this.Title = "Delete " + this.PackageName + " " + this.PackageVersion;

            var btnDelete = new PostBackButtonLink
            {
                InnerText = "Yes, Delete " + this.PackageName + " " + this.PackageVersion
            };

            // The version string is parsed only when the button is clicked, not when the page
            // renders.
            btnDelete.Click += new EventHandler((s, e) =>
            {
                feed.DeletePackage(this.PackageName, NpmVersion.Parse(this.PackageVersion));
                // Runs only after DeletePackage returns. Nothing here catches its exceptions, so a
                // failure propagates and the modal stays open.
                CloseModalWindow(true);
            });

            // The name and version are placed inside B elements rather than being joined into the
            // sentence.
            this.MainContent.Add(
                new InfoBox(
                    InfoBox.InfoBoxTypes.Note,
                    new P("Are you sure you want to delete version ", new B(this.PackageVersion), " of the ", new B(this.PackageName), " package? This cannot be undone.")
                    {
                        IsIdRequired = false
                    }
                ),
                new ActionButtonContainer(
                    btnDelete,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
