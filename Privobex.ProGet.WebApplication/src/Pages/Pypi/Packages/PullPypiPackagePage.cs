/*
 * Shows a modal form that pulls one PyPI package version into a feed, either from a remote package
 * index or from the feed's connectors. The feed is opened once while the form is built, to read
 * its name and connector URLs, and opened again in the click handler to do the pull. Name and
 * version are locked when the query string supplies them. An error from parsing or pulling is
 * shown in a hidden error box that becomes visible, and the modal stays open; only a successful
 * pull closes it with true.
 */
using System;
using System.Linq;
using Privobex.Documentation;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Pypi.Packages
{
    [CanonicalUrl("/pypi-packages/pull")]
    [ModalPage(Height = 480, Width = 640)]
    [PageTitle("Pull Package")]
    [SecuredTaskRequired(ProGetSecuredTask.FeedFeedPull)]
    internal sealed class PullPypiPackagePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        int? IScopedByFeed.FeedId => this.FeedId;
        [QueryStringArgument(IsOptional = true)]
        public string PackageName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string PackageVersion { get; set; }

        /// <summary>
        /// Name and version default to null, so a caller can open the form empty or pre-filled.
        /// </summary>
        public static string BuildUrl(int feedId, string packageName = null, string packageVersion = null) => HttpArgumentProvider.BuildUrl<PullPypiPackagePage>(
            SimplePageBase.Arg(nameof(FeedId), feedId),
            SimplePageBase.Arg(nameof(PackageName), packageName),
            SimplePageBase.Arg(nameof(PackageVersion), packageVersion)
        );

        protected override void CreateChildControls()
        {
            AhTextInput txtRemoteUrl;
            string feedName;

            using (var feed = PypiFeed.GetPypiFeed(this.FeedId))
            {
                feedName = feed.FeedName;
                // With no connectors, the remote URL field is required and shows an example index.
                // With connectors, it may be left empty, the placeholder says all connectors are
                // searched, and their URLs are offered as autocomplete values.
                txtRemoteUrl = new AhTextInput
                {
                    Placeholder = feed.Connectors.Any() ? "search all feed connectors" : "ex: https://pypi.org",
                    AutoCompleteValues = feed.Connectors.Select(c => c.ConnectorUrl),
                    Required = !feed.Connectors.Any()
                };
            }

            // A query-string value pre-fills the field and disables it. For example, a link that
            // passes "requests" fixes the name and leaves only the version and index editable. An
            // empty or missing value leaves the field editable.
            var txtPackageName = new AhTextInput { Value = this.PackageName, Disabled = !string.IsNullOrEmpty(this.PackageName), Required = true };
            var txtPackageVersion = new AhTextInput { Value = this.PackageVersion, Disabled = !string.IsNullOrEmpty(this.PackageVersion), Required = true };
            var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };

            this.MainContent.Add(
                ctlError,
                new SlimFormField("Feed:", feedName),
                new SlimFormField("Remote package index:", txtRemoteUrl),
                new SlimFormField("Package name:", txtPackageName),
                new SlimFormField("Package version:", txtPackageVersion),
                new ActionButtonContainer(
                    new PostBackButtonLink
                    {
                        InnerText = "Pull Package",
                        ClickAsync = async () =>
                        {
                            try
                            {
                                using var feed = PypiFeed.GetPypiFeed(this.FeedId);
                                // Each input is trimmed first. PypiVersion.Parse runs inside the
                                // try, so a version that cannot be parsed reaches the user through
                                // the same error box as a failed pull.
                                await feed.PullPackageAsync(txtPackageName.Value.Trim(), PypiVersion.Parse(txtPackageVersion.Value.Trim()), false, AH.NullIf(txtRemoteUrl.Value.Trim(), string.Empty));
                            }
                            catch (Exception ex)
                            {
                                ctlError.Controls.Add(new LiteralHtml("There was an error pulling the package: " + ex.Message, true));
                                ctlError.Visible = true;
                                // Returning here skips CloseModalWindow, so the user can correct
                                // the inputs and try again.
                                return;
                            }

                            this.CloseModalWindow(true);
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
