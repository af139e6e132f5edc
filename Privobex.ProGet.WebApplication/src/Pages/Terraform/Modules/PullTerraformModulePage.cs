/*
 * Runs a modal page that pulls one Terraform module version from a connector's remote registry
 * into a local feed. BuildUrl packs the feed id, name, group, version and origin URL into the
 * query string. CreateChildControls resolves the feed and the connector whose URL equals
 * OriginUrl, then shows them with the module details. The button loads the package metadata,
 * downloading it if missing, then pulls it; any failure is shown in a hidden error box and keeps
 * the modal open.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Privobex.ProGet.WebApplication.Pages.Terraform.Modules
{
    [CanonicalUrl("/terraform-modules/pull")]
    [PageTitle("Pull Module")]
    [ModalPage(Width = 640, Height = 480)]
    [SecuredTaskRequired(ProGetSecuredTask.FeedPackage_Download)]
    internal sealed class PullTerraformModulePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string PackageGroup { get; set; }
        [QueryStringArgument]
        [NotNull]
        public string PackageName { get; set; }
        [QueryStringArgument]
        [NotNull]
        public string PackageVersion { get; set; }
        [QueryStringArgument]
        [NotNull]
        public string OriginUrl { get; set; }

        /// <summary>
        /// Exposes the required int FeedId as the nullable value the interface expects.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(BrowsablePackageInfo package)
        {
            // Version may be null, in which case a null value is passed for PackageVersion.
            return HttpArgumentProvider.BuildUrl<PullTerraformModulePage>(new KeyValuePair<string, object>[]
            {
                Arg(nameof(FeedId), package.Feed.FeedId),
                Arg(nameof(PackageName), package.Name),
                Arg(nameof(PackageGroup), package.Group),
                Arg(nameof(PackageVersion), package.Version?.OriginalString),
                Arg(nameof(OriginUrl), package.StandardCanonicalPackage.OriginUrl)
            });
        }
        protected override void CreateChildControls()
        {
            // An unknown FeedId is rejected before any connector lookup.
            var feedInfo = FeedCache.GetFeed(this.FeedId) ?? throw new HttpArgumentException(nameof(FeedId), "Feed not found");
            // The connector must match OriginUrl by exact string equality. If none matches, the
            // error is reported against FeedId.
            var registryInfo = DB.Connectors_GetConnectors(this.FeedId).FirstOrDefault(c => c.Connector_Url == this.OriginUrl) ?? throw new HttpArgumentException(nameof(FeedId), "Connector not found");

            var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };

            AhControls.Add(this.MainContent,
                ctlError,
                new SlimFormField("Feed:", feedInfo.Feed_Name),
                new SlimFormField("Remote registry:", registryInfo.Connector_Url),
                new SlimFormField("Namespace:", this.PackageGroup),
                new SlimFormField("Module/Provider:", this.PackageName),
                new SlimFormField("Version:", this.PackageVersion),
                new ActionButtonContainer(
                    new PostBackButtonLink
                    {
                        InnerText = "Pull Chart",
                        ClickAsync = async () =>
                        {
                            try
                            {
                                using var feed = Feed.GetFeed(feedInfo);
                                // A feed that does not implement IStandardCanonicalPackageFeed
                                // throws InvalidCastException here, which the catch below shows to
                                // the user.
                                var packages = (IStandardCanonicalPackageFeed)feed;

                                var package = new PackageVersionId(
                                    new PackageNameId(feed.FeedType, this.PackageName, this.PackageGroup, null),
                                    this.PackageVersion,
                                    default,
                                    null
                                );

                                // downloadIfMissing asks the feed to fetch the package if it is
                                // not stored yet. A null result is turned into an exception so the
                                // catch reports "Package not found".
                                var packageMetadata = await packages.GetPackageAsync(
                                    package,
                                    downloadIfMissing: true,
                                    this.Context.CancellationToken
                                ) ?? throw new InvalidOperationException("Package not found");

                                await packages.PullPackageAsync(packageMetadata, this.Context.CancellationToken);
                            }
                            catch (Exception ex)
                            {
                                ctlError.Controls.Add(new LiteralHtml("There was an error pulling the package: " + ex.Message, true));
                                ctlError.Visible = true;
                                // Returning skips CloseModalWindow, so the modal stays open with
                                // the error visible.
                                return;
                            }

                            // Reached only after PullPackageAsync completes without throwing.
                            this.CloseModalWindow(true);
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
