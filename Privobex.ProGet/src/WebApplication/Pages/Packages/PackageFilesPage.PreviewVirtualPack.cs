/*
 * Shows a Universal package's manifest as indented JSON in a modal with a close button.
 * CreateChildControlsAsync loads the feed and package named by the query-string arguments and
 * parses the stored manifest bytes as JSON. It writes them back out with indentation and decodes
 * the result as UTF-8 for display. BuildUrl produces the link that opens this page from the files
 * page.
 */
using System.Text;
using System.Text.Json;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    internal sealed partial class PackageFilesPage
    {
        [ModalPage]
        [CanonicalUrl("/packages/files/preview-virtualpack")]
        [SecuredTaskRequired(ProGetSecuredTask.Feeds_DownloadPackage)]
        [PageTitle("Preview Virtual Pack Metadata")]
        internal sealed class PreviewVirtualPackPage : ProGetSimplePage, IScopedByFeed
        {
            [QueryStringArgument]
            public required string PackageName { get; set; }
            [QueryStringArgument(IsOptional = true)]
            public string PackageGroup { get; set; }
            [QueryStringArgument]
            public required string PackageVersion { get; set; }
            [IdQueryStringArgument]
            public FeedId FeedId { get; set; }

            /// <summary>
            /// Exposes the feed id through the IScopedByFeed contract so the page is scoped to the
            /// requested feed.
            /// </summary>
            int? IScopedByFeed.FeedId => this.FeedId;

            protected sealed override async Task CreateChildControlsAsync()
            {
                // The page only handles Universal feeds: an unknown feed or any other feed type
                // yields a 404.
                using var feed = Feed.GetFeed(this.FeedId) as UPackFeed ?? throw new HttpException(404, "Feed not found.");
                // A Universal name id is built from the raw name and optional group, so a missing
                // PackageGroup reaches the lookup as null.
                var id = new PackageVersionId(new PackageNameId(FeedType.Universal, this.PackageName, this.PackageGroup), this.PackageVersion);
                // A missing package version also yields a 404 instead of an empty modal.
                var upack = await feed.GetPackageAsync(id, false, this.Context.CancellationToken) ?? throw new HttpException(404, "Package not found.");

                using var stream = new MemoryStream();
                // Reformatting goes through a JsonDocument, so manifest bytes that are not valid
                // JSON make Parse throw.
                using (var parsedJson = JsonDocument.Parse(upack.LocalPackageInfo.Manifest_Bytes))
                using (var writer = new Utf8JsonWriter(stream, new() { Indented = true, SkipValidation = true }))
                {
                    parsedJson.WriteTo(writer);
                    stream.Position = 0;
                }

                // ToArray copies the whole buffer whatever the stream position, and the text is
                // placed in a Pre element.
                AhControls.Add(this.MainContent, new Pre(PrivobexLib.UTF8Encoding.GetString(stream.ToArray())),
                    new ActionButtonContainer(new CloseModalButtonLink()));
            }

            /// <summary>
            /// Builds this modal's URL from the same four arguments the properties above bind to.
            /// </summary>
            public static string BuildUrl(FeedId feedId, string packageName, string packageGroup, string packageVersion)
            {
                return HttpArgumentProvider.BuildUrl<PreviewVirtualPackPage>(
                    Arg(nameof(FeedId), feedId),
                    Arg(nameof(PackageName), packageName),
                    Arg(nameof(PackageGroup), packageGroup),
                    Arg(nameof(PackageVersion), packageVersion));
            }
        }
    }
}
