/*
 * Serves a Visual Studio extension (VSIX) feed over HTTP by dispatching on the path relative to
 * the feed. "atom.xml" streams an Atom document listing the latest version of each package, and an
 * empty path accepts an uploaded package through PUT or POST. Any other path must have three
 * segments naming a resource kind, an extension and a version, and returns the package file or an
 * image stored inside it. Each branch checks the HTTP method and the caller's privileges for the
 * feed before reading or changing package data.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Vsix;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Vsix;

internal sealed class VsixFeedHandler : FeedHandler<VsixFeed>
{
    /// <summary>
    /// Shared single instance; the class keeps no per-request fields, so every request can go
    /// through this one object.
    /// </summary>
    public static readonly VsixFeedHandler Instance = new();

    private const string AtomNamespace = "http://www.w3.org/2005/Atom";
    private const string XsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";
    private const string VsxNamespace = "http://schemas.microsoft.com/developer/vsx-syndication-schema/2010";

    /// <summary>
    /// Matches exactly three non-empty segments with no slash inside any of them, e.g.
    /// "downloads/MyExt/1.2.3" gives group 1 "downloads", group 2 "MyExt" and group 3 "1.2.3".
    /// </summary>
    private static readonly LazyRegex PackageRegex = new(
        "^(?<1>[^/]+)/(?<2>[^/]+)/(?<3>[^/]+)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled
    );

    public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, VsixFeed feed, string relativeUrl)
    {
        // The path comparison ignores case, so "ATOM.XML" also reaches the listing.
        if (string.Equals(relativeUrl, "atom.xml", StringComparison.OrdinalIgnoreCase))
        {
            context.Request.EnsureMethod("GET");
            apiContext.ValidatePrivileges(ProGetSecuredTask.ContentRead, feed.FeedId);

            // Compression and the caller's credentials both change what is sent back, so shared
            // caches must key on both headers.
            context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

            // The writer is disposed when this block ends, after WritePackages has closed the root
            // element, so buffered XML is flushed to the compressed stream.
            using var xmlWriter = XmlWriter.Create(context.GetOutputStreamWithCompression());

            // The package sequence is enumerated while the XML is written, so entries reach the
            // client as they are read.
            await WritePackages(xmlWriter, feed.GetLatestPackageVersionsAsync(true, context.CancellationToken), feed);
        }
        else if (string.IsNullOrEmpty(relativeUrl))
        {
            context.Request.EnsureMethod("PUT", "POST");

            apiContext.ValidatePrivileges(ProGetSecuredTask.BrowseWrite, feed.FeedId);

            // The whole request body is passed to the feed as the package; on success no response
            // body is written.
            await feed.AddPackageAsync(
                await WUtil.GetUnlimitedInputStreamAsync(context.Request),
                InstallPackageOptions.Default
            );
        }
        else
        {
            string packageRequest;
            string extensionName;
            PackageVersion<VsixVersion> extensionVersion;

            var match = PackageRegex.Match(relativeUrl);
            if(match.Success)
            {
                // Segments are unescaped only after the regex has split the path, so an encoded
                // slash inside a name or version does not create an extra segment.
                packageRequest = Uri.UnescapeDataString(match.Groups[1].Value);
                extensionName = Uri.UnescapeDataString(match.Groups[2].Value);
                var versionString = Uri.UnescapeDataString(match.Groups[3].Value);
                extensionVersion = PackageVersion<VsixVersion>.Parse(versionString, null);

                // The method is checked only after a path matches; a path that does not match
                // returns 404 whatever the method.
                context.Request.EnsureMethod("GET");
            }
            else
            {
                throw new HttpException(404, "Unknown API endpoint.");
            }

            apiContext.ValidatePrivileges(ProGetSecuredTask.ContentRead, feed.FeedId);

            context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

            // The lookup uses the version exactly as the client spelled it; a missing package ends
            // the request with 404.
            var package = await feed.GetPackageAsync(new PackageVersionId(new PackageNameId(FeedType.Vsix, extensionName), extensionVersion.OriginalString), true)
                ?? throw new HttpException(404, "Package not found.");

            if (string.Equals(packageRequest, "downloads", StringComparison.OrdinalIgnoreCase))
            {
                using var packageStream = await feed.DownloadPackageAsync(package, apiContext, OpenPackageOptions.Default, context.CancellationToken);
                await context.Response.TransmitStreamAsync(packageStream, package.FileName, "application/octet-stream");
            }
            else if (string.Equals(packageRequest, "icons", StringComparison.OrdinalIgnoreCase))
            {
                await ProcessIconRequest(context, feed, package, package.IconPath);
            }
            else if (string.Equals(packageRequest, "preview-images", StringComparison.OrdinalIgnoreCase))
            {
                // A package without its own preview image falls back to its icon path, and then to
                // the default icon if that is blank too.
                await ProcessIconRequest(context, feed, package, package.PreviewImagePath ?? package.IconPath);
            }
            else
            {
                throw new HttpException(404, "Unknown API endpoint.");
            }
        }
    }

    /// <summary>
    /// Writes one image file from inside the package archive, or redirects when there is no stored
    /// image or the path is already an absolute web address.
    /// </summary>
    private static async Task ProcessIconRequest(AhHttpContext context, VsixFeed feed, IVsixPackage package, string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            context.Response.Redirect("/resources/images/icons/package-vsix.svg");
            return;
        }

        if (imagePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || imagePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // redirect URL?
            context.Response.Redirect(imagePath);
            return;
        }

        // The publish time, or the current time when there is none, goes to EnableCaching; when
        // that call returns true, no body is written.
        if (context.EnableCaching(package.Published ?? DateTime.Now))
            return;

        using var packageStream = await feed.OpenLocalPackageAsync(package.PUrl, Feeds.OpenPackageOptions.Default);
        // When no local package stream is available, the method returns without writing any body.
        if (packageStream == null)
            return;

        // The package is read as a ZIP archive, and the image path is looked up as an entry name
        // within it.
        using var zip = new System.IO.Compression.ZipArchive(packageStream, System.IO.Compression.ZipArchiveMode.Read);
        var entry = zip.GetNormalizedEntry(imagePath);
        // An image path that names no entry gets the same default icon as a package with no image
        // at all.
        if (entry == null)
        {
            context.Response.Redirect("/resources/images/icons/package-vsix.svg");
            return;
        }

        // The content type comes from the entry's file name, e.g. "icon.png" gives an image type.
        context.Response.ContentType = MimeMapping.GetMimeMapping(entry.Name);

        using var entryStream = entry.Open();
        await entryStream.CopyToAsync(context.Response.OutputStream);
    }

    /// <summary>
    /// Writes the root Atom "feed" element, its header fields, and then one entry per package in
    /// the order the sequence yields them.
    /// </summary>
    private static async Task WritePackages(XmlWriter writer, IAsyncEnumerable<IVsixPackage> packages, VsixFeed feed)
    {
        writer.WriteStartElement("feed", AtomNamespace);
        // Declares the "xsi" prefix once on the root so the nil attributes written in each entry
        // can use it.
        writer.WriteAttributeString("xmlns", "xsi", null, XsiNamespace);

        writer.WriteStartElement("title", AtomNamespace);
        writer.WriteAttributeString("type", "text");
        writer.WriteEndElement();

        writer.WriteElementString("id", AtomNamespace, "uuid:bcecded5-97c8-4d24-96f1-7d9e16652433;id=1");
        writer.WriteElementString("updated", AtomNamespace, DateTimeOffset.Now.ToString("o"));

        await foreach (var package in packages)
            WriteExtensionInfo(writer, package, feed);

        writer.WriteEndElement();
    }

    /// <summary>
    /// Writes one Atom entry: standard Atom fields for display, links to the icon, preview image
    /// and download, and a "Vsix" block in the vsx namespace with id, version and statistics.
    /// </summary>
    private static void WriteExtensionInfo(XmlWriter writer, IVsixPackage extension, VsixFeed feed)
    {
        writer.WriteStartElement("entry", AtomNamespace);

        writer.WriteElementString("id", AtomNamespace, extension.Name);

        writer.WriteStartElement("title", AtomNamespace);
        writer.WriteAttributeString("type", "text");
        writer.WriteString(extension.DisplayName);
        writer.WriteEndElement();

        writer.WriteStartElement("summary", AtomNamespace);
        writer.WriteAttributeString("type", "text");
        writer.WriteString(extension.Summary);
        writer.WriteEndElement();

        // Both published and updated carry the package's publish time in UTC; packages without one
        // omit both elements.
        if (extension.Published != null)
        {
            writer.WriteElementString("published", AtomNamespace, extension.Published?.ToUniversalTime().ToString("o"));
            writer.WriteElementString("updated", AtomNamespace, extension.Published?.ToUniversalTime().ToString("o"));
        }

        writer.WriteStartElement("author", AtomNamespace);
        // A missing publisher becomes an empty name, so every entry still contains an author
        // element.
        writer.WriteElementString("name", AtomNamespace, extension.Manifest.Publisher ?? string.Empty);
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

        writer.WriteStartElement("Vsix", VsxNamespace);

        writer.WriteElementString("Id", VsxNamespace, extension.Name);
        // The extension id repeats the Atom id, so both identify the package by name.
        writer.WriteElementString("Version", VsxNamespace, extension.Version.ToString());

        writer.WriteStartElement("References", VsxNamespace);
        writer.WriteEndElement();

        writer.WriteStartElement("Rating", VsxNamespace);
        // Rating and its count are written with xsi:nil set to true, so the elements exist but
        // carry no value.
        writer.WriteAttributeString("nil", XsiNamespace, "true");
        writer.WriteEndElement();

        writer.WriteStartElement("RatingCount", VsxNamespace);
        writer.WriteAttributeString("nil", XsiNamespace, "true");
        writer.WriteEndElement();

        // The download count is written with the default ToString formatting.
        writer.WriteElementString("DownloadCount", VsxNamespace, extension.Downloads.ToString());

        // The first end closes the "Vsix" element and the second closes the Atom entry; this order
        // keeps the nesting valid.
        writer.WriteEndElement();

        writer.WriteEndElement();
    }
}
