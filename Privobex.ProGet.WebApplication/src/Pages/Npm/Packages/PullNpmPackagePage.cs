/*
 * A modal page that pulls one exact npm package version into an npm feed from a remote registry.
 * The package name and version can be prefilled from the query string, in which case their inputs
 * are locked. Clicking the button validates the version first, then parses the name and calls the
 * feed's PullPackageAsync with the registry text. Failures are written into an error box that
 * starts hidden, and success closes the modal.
 */
using System.Linq;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Npm.Packages
{
    [ModalPage(Width = 640, Height = 480)]
    [PageTitle("Pull npm Package")]
    [CanonicalUrl("/npm-packages/add-package/pull")]
    [SecuredTaskRequired(ProGetSecuredTask.ConnectorManage)]
    internal sealed class PullNpmPackagePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string PackageName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string PackageVersion { get; set; }

        /// <summary>
        /// Exposes the required, non-nullable FeedId through the interface's nullable property.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string packageName = null, string packageVersion = null)
        {
            return HttpArgumentProvider.BuildUrl<PullNpmPackagePage>(Arg("FeedId", feedId), Arg("PackageName", packageName), Arg("PackageVersion", packageVersion));
        }

        protected override void CreateChildControls()
        {
            var feed = NpmFeed.GetNpmFeed(this.FeedId);
            // When the feed has connectors, the registry box is optional and offers their URLs for
            // autocomplete; with no connectors it becomes required.
            var txtRegistry = new AhTextInput
            {
                Placeholder = feed.Connectors.Any()
                    ? "search all feed connectors"
                    : "ex: http://registry.npmjs.org",
                AutoCompleteValues = feed.Connectors.Select(c => c.ConnectorUrl),
                Required = !feed.Connectors.Any()
            };
            // Values supplied in the query string are shown but disabled so the user cannot change
            // which package is pulled.
            var txtPackageName = new AhTextInput { Value = this.PackageName, Disabled = !string.IsNullOrEmpty(this.PackageName), Required = true };
            var txtPackageVersion = new AhTextInput { Value = this.PackageVersion, Disabled = !string.IsNullOrEmpty(this.PackageVersion), Required = true };

            var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };

            var buttonAdd = new PostBackButtonLink
            {
                InnerText = "Pull Package",
                ClickAsync = async () =>
                {
                    // TryParse returns null for text that is not a valid version, so a bad version
                    // is reported before any remote call is made.
                    var npmVersion = NpmVersion.TryParse(txtPackageVersion.Value);
                    if (npmVersion == null)
                    {
                        ctlError.Controls.Add(new LiteralHtml(txtPackageVersion.Value + " is not a valid semantic version.", true));
                        ctlError.Visible = true;
                        return;
                    }

                    try
                    {
                        // Both a malformed package name (thrown by Parse) and any pull failure are
                        // caught below, and the exception message is shown instead of leaving the
                        // page.
                        var npmPackageId = NpmPackageId.Parse(txtPackageName.Value.Trim());
                        await feed.PullPackageAsync(npmPackageId, npmVersion, txtRegistry.Value.Trim());
                    }
                    catch (System.Exception ex)
                    {
                        ctlError.Controls.Add(new LiteralHtml("There was an error pulling the package: " + ex.Message, true));
                        ctlError.Visible = true;
                        return;
                    }

                    this.CloseModalWindow(true);
                }
            };

            this.MainContent.Add(
                ctlError,
                new SlimFormField("Feed:", feed.FeedName),
                new SlimFormField("Remote registry:", txtRegistry),
                new SlimFormField("Package name:", txtPackageName),
                new SlimFormField("Package version:", txtPackageVersion),
                new ActionButtonContainer(
                    buttonAdd,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
