/*
 * Serves a VSIX extension feed over HTTP, routing each relative URL to an Atom listing, a package
 * upload, or a single package's download or image. ProcessRequestAsync checks the HTTP method and
 * the caller's feed privilege before touching the feed. It then streams the latest versions
 * through WritePackages and WriteExtensionInfo into one Atom document, passes the request body to
 * the feed, or resolves a kind/name/version path to a stored package. Image requests go through
 * ProcessIconRequest, which redirects when the image is blank or absolute and otherwise copies the
 * entry out of the package's zip archive. Requests share only the static Instance and constants,
 * so no mutable state passes between them.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Vsix;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Vsix;

internal sealed class VsixFeedHandler : FeedHandler<VsixFeed>
{
    private const string AtomNamespace = "http://www.w3.org/2005/Atom";
    private const string XsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";
    private const string VsxNamespace = "http://schemas.microsoft.com/developer/vsx-syndication-schema/2010";

    /// <summary>
    /// Matches exactly three non-empty segments without slashes: request kind, package name and
    /// version. For example, "icons/My.Ext/1.2.0" gives 1="icons", 2="My.Ext", 3="1.2.0". Two or
    /// four segments fail and become a 404.
    /// </summary>
    private static readonly LazyRegex PackageRegex = new(@"^(?<1>[^/]+)/(?<2>[^/]+)/(?<3>[^/]+)$", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static readonly VsixFeedHandler Instance = new();

    public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, VsixFeed feed, string relativeUrl)
    {
        if (string.Equals(relativeUrl, "atom.xml", StringComparison.OrdinalIgnoreCase))
        {
            context.Request.EnsureMethod("GET");
            apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_ViewFeed, feed.FeedId);

            // The body depends on compression negotiation and on the caller's privileges, so
            // caches must not reuse it across different Accept-Encoding or Authorization values.
            context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

            // Disposing the writer at the end of this scope flushes the buffered XML into the
            // compressed output stream.
            using var writer = XmlWriter.Create(context.GetOutputStreamWithCompression());
            await WritePackages(writer, feed.GetLatestPackageVersionsAsync(true, context.CancellationToken), feed);
        }
        else if (string.IsNullOrEmpty(relativeUrl))
        {
            // An empty relative URL is the upload endpoint: it accepts PUT or POST and needs the
            // add-packages privilege rather than view.
            context.Request.EnsureMethod("PUT", "POST");
            apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_AddPackages, feed.FeedId);

            await feed.AddPackageAsync(await context.Request.GetUnlimitedInputStreamAsync());
        }
        else
        {
            string packageRequest;
            string package;
            PackageVersion<VsixVersion> version;
            var match = PackageRegex.Match(relativeUrl);
            if (match.Success)
            {
                // Segments are unescaped only after matching, so an escaped slash such as %2F
                // passes the regex and becomes a slash only in the decoded value.
                packageRequest = Uri.UnescapeDataString(match.Groups[1].Value);
                package = Uri.UnescapeDataString(match.Groups[2].Value);
                string packageVersion = Uri.UnescapeDataString(match.Groups[3].Value);
                version = PackageVersion<VsixVersion>.Parse(packageVersion, null);

                // The method is checked only for matching paths, so an unknown path yields 404
                // rather than a method error.
                context.Request.EnsureMethod("GET");
            }
            else
            {
                throw new HttpException(404, "Unknown API endpoint.");
            }

            apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_ViewFeed, feed.FeedId);

            context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

            // The lookup uses the version's original text, so the stored package is found by the
            // version string the client sent after unescaping. A missing package is a 404.
            var pkg = await feed.GetPackageAsync(new PackageVersionId(new PackageNameId(FeedType.Vsix, package), version.OriginalString), true) ?? throw new HttpException(404, "Package not found.");
            if (string.Equals(packageRequest, "downloads", StringComparison.OrdinalIgnoreCase))
            {
                using var packageStream = await feed.DownloadPackageAsync(pkg, apiContext, cancellationToken: context.CancellationToken);
                await context.Response.TransmitStreamAsync(packageStream, pkg.FileName, "application/octet-stream");
            }
            else if (string.Equals(packageRequest, "icons", StringComparison.OrdinalIgnoreCase))
            {
                await ProcessIconRequest(context, feed, pkg, pkg.IconPath);
            }
            else if (string.Equals(packageRequest, "preview-images", StringComparison.OrdinalIgnoreCase))
            {
                // Preview images fall back to the icon when the package has no preview path.
                await ProcessIconRequest(context, feed, pkg, pkg.PreviewImagePath ?? pkg.IconPath);
            }
            else
            {
                throw new HttpException(404, "Unknown API endpoint.");
            }
        }
    }

    private static async Task ProcessIconRequest(AhHttpContext context, VsixFeed feed, IVsixPackage package, string imagePath)
    {
        // A blank image path redirects to the built-in VSIX icon.
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            context.Response.Redirect("/resources/images/icons/package-vsix.svg");
            return;
        }

        // Absolute http or https image paths are redirected to directly, without opening the
        // package.
        if (imagePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || imagePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.Redirect(imagePath);
            return;
        }

        // The caching check receives the publish time, or the current time for an unpublished
        // package. When it returns true, the method stops without writing a body.
        if (context.EnableCaching(package.Published ?? DateTime.Now))
        {
            return;
        }

        using var packageStream = await feed.OpenLocalPackageAsync(package);
        // A package with no local file ends the request here with no body.
        if (packageStream == null)
        {
            return;
        }

        using var zip = new ZipArchive(packageStream, ZipArchiveMode.Read);
        // An image path that names no entry in the archive falls back to the built-in icon, the
        // same as a blank path.
        var entry = zip.GetNormalizedEntry(imagePath);
        if (entry == null)
        {
            context.Response.Redirect("/resources/images/icons/package-vsix.svg");
            return;
        }

        // The content type is derived from the entry's file name extension.
        context.Response.ContentType = MimeMapping.GetMimeMapping(entry.Name);
        using var entryStream = entry.Open();
        await entryStream.CopyToAsync(context.Response.OutputStream);
    }

    private static async Task WritePackages(XmlWriter writer, IAsyncEnumerable<IVsixPackage> packages, VsixFeed feed)
    {
        writer.WriteStartElement("feed", AtomNamespace);
        // The xsi prefix is declared once on the root so every nil attribute in the entries reuses
        // it.
        writer.WriteAttributeString("xmlns", "xsi", null, XsiNamespace);

        writer.WriteStartElement("title", AtomNamespace);
        writer.WriteAttributeString("type", "text");
        writer.WriteEndElement();

        // The feed id is a fixed string and is the same in every response.
        writer.WriteElementString("id", AtomNamespace, "uuid:bcecded5-97c8-4d24-96f1-7d9e16652433;id=1");
        // The feed's updated time is the generation time in round-trip format, with its local
        // offset.
        writer.WriteElementString("updated", AtomNamespace, DateTimeOffset.Now.ToString("o"));

        await foreach (var extension in packages)
        {
            WriteExtensionInfo(writer, extension, feed);
        }

        writer.WriteEndElement();
    }

    private static void WriteExtensionInfo(XmlWriter writer, IVsixPackage extension, VsixFeed feed)
    {
        writer.WriteStartElement("entry", AtomNamespace);

        writer.WriteElementString("id", AtomNamespace, extension.Name);

        writer.WriteStartElement("title", AtomNamespace);
        writer.WriteAttributeString("type", "text");
        writer.WriteString(extension.Title);
        writer.WriteEndElement();

        writer.WriteStartElement("summary", AtomNamespace);
        writer.WriteAttributeString("type", "text");
        writer.WriteString(extension.Summary);
        writer.WriteEndElement();

        // Published and updated are written only when a date exists, both converted to UTC.
        if (extension.Published.HasValue)
        {
            writer.WriteElementString("published", AtomNamespace, extension.Published?.ToUniversalTime().ToString("o"));
            writer.WriteElementString("updated", AtomNamespace, extension.Published?.ToUniversalTime().ToString("o"));
        }

        writer.WriteStartElement("author", AtomNamespace);
        // A null publisher becomes an empty name, so the author element is always complete.
        writer.WriteElementString("name", AtomNamespace, extension.PublishedBy ?? string.Empty);
        writer.WriteEndElement();

        writer.WriteStartElement("link", AtomNamespace);
        writer.WriteAttributeString("rel", "icon");
        writer.WriteAttributeString("href", feed.GetPackageIconUrl(extension));
        writer.WriteEndElement();

        writer.WriteStartElement("link", AtomNamespace);
        writer.WriteAttributeString("rel", "previewimage");
        writer.WriteAttributeString("href", feed.GetPackagePreviewImageUrl(extension));
        writer.WriteEndElement();

        writer.WriteStartElement("content", AtomNamespace);
        writer.WriteAttributeString("type", "application/octet-stream");
        writer.WriteAttributeString("src", feed.GetPackageDownloadUrl(extension));
        writer.WriteEndElement();

        // The Vsix block repeats the name as Id and adds the version and download count. It writes
        // an empty References element and marks Rating and RatingCount with xsi:nil.
        writer.WriteStartElement("Vsix", VsxNamespace);

        writer.WriteElementString("Id", VsxNamespace, extension.Name);
        writer.WriteElementString("Version", VsxNamespace, extension.Version.ToString());
        writer.WriteStartElement("References", VsxNamespace);
        writer.WriteEndElement();
        writer.WriteStartElement("Rating", VsxNamespace);
        writer.WriteAttributeString("nil", XsiNamespace, "true");
        writer.WriteEndElement();
        writer.WriteStartElement("RatingCount", VsxNamespace);
        writer.WriteAttributeString("nil", XsiNamespace, "true");
        writer.WriteEndElement();
        writer.WriteElementString("DownloadCount", VsxNamespace, extension.Downloads.ToString());

        // The first call closes Vsix and the second closes entry.
        writer.WriteEndElement();
        writer.WriteEndElement();
    }
}
