/*
 * Renders a modal form that pulls one Helm chart version into a feed, either from a repository URL
 * the user types or by searching the feed's own connectors in turn. Building the form opens the
 * feed only to read its name and connectors. On postback the click handler reopens the feed, asks
 * each connector for charts by name, and installs the first archive whose name and version both
 * match. An exception is shown in a hidden error box and keeps the modal open; otherwise the modal
 * closes. A name or version taken from the query string prefills its input and locks it.
 */
using System.Linq;
using Privobex.ProGet.Feeds.Helm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Helm.Charts
{
    [PageTitle("Pull Chart")]
    [CanonicalUrl("/helm-charts/pull")]
    [ModalPage(Height = 480, Width = 640)]
    [SecuredTaskRequired(ProGetSecuredTask.FeedManage)]
    internal sealed class PullHelmChartPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string PackageName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string PackageVersion { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Name and version default to null, so callers can link to the page with only the feed.
        /// </summary>
        public static string BuildUrl(int feedId, string packageName = null, string packageVersion = null)
            => HttpArgumentProvider.BuildUrl<PullHelmChartPage>(Arg(nameof(FeedId), feedId), Arg(nameof(PackageName), packageName), Arg(nameof(PackageVersion), packageVersion));

        protected override void CreateChildControls()
        {
            string feedName;
            AhTextInput txtRemoteUrl;

            // The feed is disposed once the form has what it needs, which is why the click handler
            // opens it again.
            using (var feed = HelmFeed.GetHelmFeed(this.FeedId))
            {
                feedName = feed.FeedName;
                // With no connectors a URL is mandatory; with connectors an empty URL means
                // searching all of them.
                txtRemoteUrl = new AhTextInput
                {
                    Placeholder = feed.Connectors.Any() ? "search all feed connectors" : "ex: https://kubernetes-charts.storage.googleapis.com/",
                    AutoCompleteValues = from c in feed.Connectors select c.ConnectorUrl,
                    Required = !feed.Connectors.Any()
                };
            }

            // A prefilled name disables the input, so the user can only pull that chart.
            var txtChartName = new AhTextInput
            {
                Value = PackageName,
                Disabled = !string.IsNullOrEmpty(PackageName),
                Required = true
            };

            var txtChartVersion = new AhTextInput
            {
                Value = PackageVersion,
                Disabled = !string.IsNullOrEmpty(PackageVersion),
                Required = true
            };

            // Stays hidden unless the click handler catches an exception.
            var ctlError = new InfoBox(InfoBoxType.Error)
            {
                Visible = false
            };

            AhControls.Add(base.MainContent,
                ctlError,
                new SlimFormField("Feed:", feedName),
                new SlimFormField("Remote repository:", txtRemoteUrl),
                new SlimFormField("Chart name:", txtChartName),
                new SlimFormField("Chart version:", txtChartVersion),
                new ActionButtonContainer(
                    new PostBackButtonLink
                    {
                        InnerText = "Pull Chart",
                        ClickAsync = async () =>
                        {
                            try
                            {
                                var name = txtChartName.Value.Trim();

                                using var feed = HelmFeed.GetHelmFeed(this.FeedId);

                                // A non-blank URL replaces the feed's connectors with a single
                                // connector built from it; whitespace-only input counts as empty.
                                var connectors = !string.IsNullOrWhiteSpace(txtRemoteUrl.Value)
                                    ? new[] { new HelmConnector(txtRemoteUrl.Value.Trim()) }
                                    : feed.Connectors.AsEnumerable();

                                foreach (var connector in connectors)
                                {
                                    var charts = await connector.GetChartsAsync(name);

                                    // The name must equal the trimmed input exactly, and the typed
                                    // version is parsed by the feed before comparison; a version
                                    // that fails to parse throws and ends up in the error box.
                                    var chart = charts.FirstOrDefault(c => c.Name == name && c.Version.Equals(feed.ParseVersion(txtChartVersion.Value)));
                                    if (chart != null)
                                    {
                                        using var stream = await chart.OpenArchiveAsync(feed);
                                        await feed.InstallPackageAsync(stream);
                                        // Stops after the first install, so later connectors are
                                        // not queried.
                                        break;
                                    }
                                }
                            }
                            catch (System.Exception ex)
                            {
                                ctlError.Controls.Add(new LiteralHtml("There was an error pulling the package: " + ex.Message, true));
                                ctlError.Visible = true;
                                // Returning here skips closing the modal, so the error stays
                                // visible.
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
