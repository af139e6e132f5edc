/*
 * Modal form that pulls a package version from a remote npm registry into the chosen feed. The
 * registry field is optional when the feed has connectors; it then suggests their registry URLs,
 * and its hint says all connectors are searched. Otherwise the field is required. A name or
 * version given in the query string fills its box and locks it. On click, the version is
 * validated, PullPackage runs, and any failure is listed in the error box. The modal closes only
 * on success.
 */
using Privobex.Data;
using Privobex.ProGet.Npm;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Linq;

namespace Privobex.ProGet.WebApplication.Pages.NpmPackages
{
    [ModalPage(Width = 640, Height = 480)]
    [PageTitle("Pull npm Package")]
    [SecuredTaskRequired(SecuredTask.Feeds_PullPackage)]
    [CanonicalUrl("/npm-packages/add-package/pull")]
    internal sealed class PullNpmPackagePage : ProGetPageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string PackageName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string PackageVersion { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Name and version are optional. The version page passes both, while the add-package
        /// chooser passes only the feed id.
        /// </summary>
        public static string BuildUrl(int feedId, string packageName = null, string packageVersion = null)
        {
            return BuildBaseUrl<PullNpmPackagePage>(Arg(nameof(FeedId), feedId), Arg(nameof(PackageName), packageName), Arg(nameof(PackageVersion), packageVersion));
        }

        protected override void CreateChildControls()
        {
            var feed = NpmFeed.GetFeed(this.FeedId);

            var txtRegistry = new ValidatingTextBox
            {
                DefaultText = feed.Connectors.Any() ? "search all feed connectors" : "ex: http://registry.npmjs.org",
                AutoCompleteValues = feed.Connectors.Select(c => c.RegistryUrl),
                Required = !feed.Connectors.Any()
            };

            // Enabled only when no value was supplied. Coming from the version page, both boxes
            // are fixed and only the registry can be edited.
            var txtPackageName = new ValidatingTextBox { Text = this.PackageName, Enabled = string.IsNullOrEmpty(this.PackageName), Required = true };
            var txtPackageVersion = new ValidatingTextBox { Text = this.PackageVersion, Enabled = string.IsNullOrEmpty(this.PackageVersion), Required = true };

            var ctlError = new InfoBox(InfoBox.InfoBoxTypes.Error) { Visible = false };

            var btnPull = new PostBackButtonLink { InnerText = "Pull Package" };
            btnPull.Click += new EventHandler((s, e) =>
            {
                // TryParse returns null for text that is not a valid version. The form then shows
                // a message and stops before any pull is attempted.
                var version = NpmVersion.TryParse(txtPackageVersion.Text);
                if (version == null)
                {
                    // Messages are appended to the same box, and HtmlEncodedLiteral encodes the
                    // text the user typed.
                    ctlError.Controls.Add(new HtmlEncodedLiteral(txtPackageVersion.Text + " is not a valid semantic version."));
                    ctlError.Visible = true;
                    return;
                }

                try
                {
                    // The registry text is trimmed. When connectors exist, the box may be left
                    // empty, and the trimmed empty text is passed on.
                    feed.PullPackage(txtPackageName.Text, version, txtRegistry.Text.Trim());
                }
                catch (Exception ex)
                {
                    // Any exception's message is shown to the user, and the modal stays open so
                    // they can retry.
                    ctlError.Controls.Add(new HtmlEncodedLiteral("There was an error pulling the package: " + ex.Message));
                    ctlError.Visible = true;
                    return;
                }

                this.CloseModalWindow();
            });

            this.MainContent.Add(
                ctlError,
                new SlimFormField("Feed:", feed.FeedName),
                new SlimFormField("Remote registry:", txtRegistry),
                new SlimFormField("Package name:", txtPackageName),
                new SlimFormField("Package version:", txtPackageVersion),
                new ActionButtonContainer(
                           btnPull,
                           new CloseModalButtonLink()
                       )
            );
        }
    }
}
