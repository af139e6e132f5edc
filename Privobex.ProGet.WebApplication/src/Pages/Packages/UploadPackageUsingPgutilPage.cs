/*
 * Shows a modal with instructions for uploading a package to one feed with the pgutil command-line
 * tool. The page looks up the feed from the query-string ID and requires it to be a standard
 * canonical package feed. It then builds a sample command from the feed name and the package
 * type's first file extension, and adds documentation links and a close button.
 */
using System;
using System.Linq;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    [PageTitle("Upload a Package Using pgutil")]
    [CanonicalUrl("/packages/upload-pgutil")]
    [ModalPage(Width = 640, Height = 320)]
    [SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
    internal sealed class UploadPackageUsingPgutilPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId { get => this.FeedId; }

        public static string BuildUrl(int feedId) => Web.HttpArgs.HttpArgumentProvider.BuildUrl<UploadPackageUsingPgutilPage>(Arg("FeedId", feedId));

        protected override void CreateChildControls()
        {
            // An unknown feed ID is reported as an argument error, not as a missing page.
            var feed = FeedCache.GetFeed(this.FeedId)
                ?? throw new Web.HttpArgs.HttpArgumentException(nameof(this.FeedId), "Feed not found");

            // The cached feed record is turned into a live feed object, and feed types without
            // canonical package support are rejected here.
            var standardFeed = Feed.GetFeed(feed) as IStandardCanonicalPackageFeed
                ?? throw new Web.HttpArgs.HttpArgumentException(nameof(this.FeedId), "Feed is not IStandardCanonicalPackageFeed");

            // Overrides the fixed PageTitle with the feed's package type name.
            this.Title = $"Upload a {standardFeed.PackageTypeName} Using pgutil";

            // If the feed lists no file extensions, the sample path has no extension; with a first
            // extension of ".nupkg", the path ends in «package-version».nupkg.
            this.MainContent.Add(
                new P($"A {feed.FeedType_Name} {standardFeed.PackageTypeName.ToLower()} can be uploaded to the ", new B(feed.Feed_Name), " feed using the \"", new Element("code", "packages upload"), "\" command in ", PrivobexDocsLink.pgutil("pgutil"), "."),
                new Div(new Pre(new Element("code", $"pgutil packages upload --feed={feed.Feed_Name} --input-file=path/to/«package-name»-«package-version»{standardFeed.PackageFileExtensions?.FirstOrDefault() ?? string.Empty}"))) { Class = "instruction" },
                new P("For more information, see the ", PrivobexDocsLink.pgutilPackageUpload("pgutil Upload Package"), " and the ", ((Feed)standardFeed).DocsUrl(), " documentation."),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }
}
