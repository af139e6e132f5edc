/*
 * Builds a modal form that pulls a Conda package from a remote index into one feed. The feed is
 * opened once while the controls are built, to read its name and connector URLs, and opened again
 * inside the click handler. On postback, a typed URL becomes a single ad hoc connector; if none is
 * typed, each of the feed's connectors is searched instead. Every package a connector returns for
 * the name and version is downloaded and added to the feed. An exception shows its message in the
 * hidden error box and leaves the modal open, while success closes it.
 */
using System;
using System.Linq;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Conda;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Conda.Packages
{
    [CanonicalUrl("/conda-packages/pull")]
    [SecuredTaskRequired(ProGetSecuredTask.FeedReadWrite)]
    [ModalPage(Width = 640, Height = 480)]
    [PageTitle("Pull Package")]
    internal sealed class PullCondaPackagePage : ProGetSimplePage, IScopedByFeed
    {
        /// <summary>
        /// Required feed id. It is also exposed through IScopedByFeed below, so the page is scoped
        /// to this feed.
        /// </summary>
        [QueryStringArgument]
        public int FeedId { get; set; }

        /// <summary>
        /// When supplied, the package name input is prefilled and disabled so the user cannot
        /// change it.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string PackageName { get; set; }

        /// <summary>
        /// Same rule as PackageName: a supplied version is prefilled and locked.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string PackageVersion { get; set; }

        /// <summary>
        /// The explicit interface member hands the required id to feed-scoped code as a nullable
        /// value.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Callers pass a name and version to prefill and lock those fields, or omit them to leave
        /// the fields editable.
        /// </summary>
        public static string BuildUrl(int feedId, string packageName = null, string packageVersion = null)
        {
            return HttpArgumentProvider.BuildUrl<PullCondaPackagePage>(
                Arg("FeedId", feedId),
                Arg("PackageName", packageName),
                Arg("PackageVersion", packageVersion)
            );
        }

        protected override void CreateChildControls()
        {
            // These are declared outside the using block so they stay usable after the feed is
            // disposed.
            string feedName;
            AhTextInput txtRemoteUrl;

            using (var feed = CondaFeed.GetCondaFeed(this.FeedId))
            {
                feedName = feed.FeedName;
                // If the feed has no connectors, there is nothing else to search, so a URL must be
                // typed. Otherwise a blank URL means searching all connectors.
                txtRemoteUrl = new AhTextInput
                {
                    AutoCompleteValues = feed.Connectors.Select(c => c.ConnectorUrl),
                    Placeholder = feed.Connectors.Any() ? "search all feed connectors" : "ex: https://repo.anaconda.com/pkgs/main/",
                    Required = !feed.Connectors.Any()
                };
            }

            var txtPackageName = new AhTextInput
            {
                Value = PackageName,
                Disabled = !string.IsNullOrEmpty(PackageName),
                Required = true
            };

            var txtPackageVersion = new AhTextInput
            {
                Value = PackageVersion,
                Disabled = !string.IsNullOrEmpty(PackageVersion),
                Required = true
            };
            // The error box stays hidden until the click handler catches an exception.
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
                                using (var feed = CondaFeed.GetCondaFeed(this.FeedId))
                                {
                                    // A non-blank URL, after trimming, replaces the feed's
                                    // connectors for this pull. For example, if the URL is blank
                                    // on a feed with two connectors, both are queried in turn.
                                    var connectors = !string.IsNullOrWhiteSpace(txtRemoteUrl.Value) ? 
                                        new[] { new CondaConnector(txtRemoteUrl.Value.Trim()) } :
                                        feed.Connectors.AsEnumerable();

                                    foreach (var connector in connectors)
                                    {
                                        // A connector can return several matches, and each of them
                                        // is added.
                                        var packages = await connector.GetPackageAsync(txtPackageName.Value.Trim(), txtPackageVersion.Value.Trim());
                                        foreach (var package in packages)
                                        {
                                            // Each download stream is disposed as soon as its
                                            // package has been added.
                                            using (var stream = await connector.DownloadPackageAsync(package))
                                            {
                                                await feed.AddPackageAsync(stream, InstallPackageOptions.None).ConfigureAwait(false);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                ctlError.Controls.Add(new LiteralHtml("There was an error pulling the package: " + ex.Message, true));
                                ctlError.Visible = true;
                                // Returning here skips the close, so the user can correct the
                                // input and retry.
                                return;
                            }

                            // This is reached only after every connector and every package
                            // completed without an exception.
                            CloseModalWindow(true);
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
