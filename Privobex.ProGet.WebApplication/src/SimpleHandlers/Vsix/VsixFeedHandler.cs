/*
 * Serves a VSIX gallery under /vsix: an Atom index of a feed's popular packages, per-version
 * package downloads, icons and preview images, and package uploads by PUT or POST.
 * ProcessRequestInternalAsync tries three URL patterns in turn and takes the feed name and any
 * package segments from the matched groups. It then loads the feed, checks the caller's rights for
 * reading or developing, and dispatches on the method and the path's kind segment. Images are read
 * from the stored .vsix zip unless their path is empty or an absolute http(s) URL, in which case
 * the client is redirected. WritePackages and WriteExtensionInfo build the Atom document, with a
 * Vsix element inside each entry.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using Privobex.Common.WebApplication.SimpleHandlers.Api;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Native;
using Privobex.ProGet.Feeds.Vsix;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Vsix
{
    [RegexUrl("/vsix", "/.*")]
    internal sealed class VsixFeedHandler : ApiHandlerBase
    {
        private const string AtomNamespace = "http://www.w3.org/2005/Atom";
        private const string XsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";
        /// <summary>
        /// Each Atom entry carries a Vsix child in this namespace, and the xsi namespace is
        /// declared on the root so Rating and RatingCount can be marked nil.
        /// </summary>
        private const string VsxNamespace = "http://schemas.microsoft.com/developer/vsx-syndication-schema/2010";

        /// <summary>
        /// Matches /vsix/{feed}/atom.xml with group 1 as the feed name, and IgnoreCase lets
        /// ATOM.XML match as well.
        /// </summary>
        private static readonly LazyRegex AtomIndexRegex = new LazyRegex(@"^/vsix/(?<1>[^/]+)/atom\.xml$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches /vsix/{feed}/{kind}/{id}/{version}. For example,
        /// /vsix/main/downloads/My.Ext/1.2.0 gives feed main, kind downloads, id My.Ext and version
        /// 1.2.0. No segment may hold a slash, so an encoded slash is still escaped when matched
        /// and is only decoded later.
        /// </summary>
        private static readonly LazyRegex PackageRegex = new LazyRegex(@"^/vsix/(?<1>[^/]+)/(?<2>[^/]+)/(?<3>[^/]+)/(?<4>[^/]+)$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches /vsix/{feed} with an optional trailing slash, which is the upload target.
        /// </summary>
        private static readonly LazyRegex UploadRegex = new LazyRegex(@"^/vsix/(?<1>[^/]+)/?$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        protected override async Task ProcessRequestInternalAsync(HttpContext context)
        {
            // These stay null on the index and upload routes, and a null packageRequest later
            // selects the Atom index branch for GET.
            string packageRequest = null;
            string packageId = null;
            Version packageVersion = null;

            // Patterns are tried in the order index, package, upload, and the first success leaves
            // its match in match for the feed-name step below.
            var match = AtomIndexRegex.Match(context.Request.Url.AbsolutePath);
            if (!match.Success)
            {
                match = PackageRegex.Match(context.Request.Url.AbsolutePath);
                if (!match.Success)
                {
                    match = UploadRegex.Match(context.Request.Url.AbsolutePath);
                    if (!match.Success)
                        throw new HandlerException(404, "Unknown API endpoint.");

                    // Only PUT or POST is accepted here, so a GET to /vsix/{feed} is refused
                    // rather than served as an index.
                    EnsureMethod(context, "PUT", "POST");
                }
                else
                {
                    // Segments are unescaped only after matching, so percent-encoded characters in
                    // the kind, id or version are decoded.
                    packageRequest = Uri.UnescapeDataString(match.Groups[2].Value);
                    packageId = Uri.UnescapeDataString(match.Groups[3].Value);
                    if (!Version.TryParse(Uri.UnescapeDataString(match.Groups[4].Value), out packageVersion))
                        throw new HandlerException(400, "Invalid version number.");

                    EnsureMethod(context, "GET");
                }
            }
            else
            {
                EnsureMethod(context, "GET");
            }

            // Group 1 holds the feed name in all three patterns, so this one line serves every
            // route.
            var feedName = Uri.UnescapeDataString(match.Groups[1].Value);

            // The feed is disposed only at the end of this block, after the response, including
            // any streamed download, has been written.
            using (var feed = VsixFeed.GetVsixFeed(feedName))
            {
                if (feed == null)
                    throw new HandlerException(404, "Unknown feed name.");

                // Only GET counts as read access, and PUT and POST need the development task. The
                // check comes after the feed lookup, so an unknown feed gives 404 even to a caller
                // without rights.
                ValidatePrivilege(context, context.Request.HttpMethod == "GET" ? SecuredTask.FeedConsumer : SecuredTask.FeedDevelopment, feed);

                if (context.Request.HttpMethod == "PUT" || context.Request.HttpMethod == "POST")
                {
                    // The raw request body is passed on as the package, and nothing is written to
                    // the response here.
                    await feed.InstallPackageAsync(context.Request.InputStream, InstallPackageOptions.None);
                }
                else
                {
                    if (packageRequest == null)
                    {
                        // The writer is disposed on leaving the block, after WritePackages has
                        // closed the root element.
                        using (var writer = context.GetXmlWriterWithCompression())
                        {
                            var packages = await feed.GetPopularPackagesAsync();
                            WritePackages(writer, packages, feed);
                        }
                    }
                    else
                    {
                        // The package is looked up before the kind segment is checked, so an
                        // unknown kind on a missing package reports "Package not found" rather
                        // than "Unknown API endpoint".
                        var package = await feed.TryGetPackageVersionAsync(packageId, packageVersion);
                        if (package == null)
                            throw new HandlerException(404, "Package not found.");

                        if (string.Equals(packageRequest, "downloads", StringComparison.OrdinalIgnoreCase))
                        {
                            // Downloads pass OpenPackageOptions.None, while image requests pass
                            // DoNotRecordDownload. The file name becomes id-version.vsix, e.g.
                            // My.Ext-1.2.0.vsix.
                            using (var packageStream = await feed.OpenPackageAsync(package.Id, package.Version, OpenPackageOptions.None))
                                await context.Response.TransmitStreamAsync(packageStream, $"{package.Id}-{package.Version}.vsix", "application/octet-stream");
                        }
                        else if (string.Equals(packageRequest, "icons", StringComparison.OrdinalIgnoreCase))
                        {
                            await ProcessIconRequest(context, feed, package, package.IconPath);
                        }
                        else if (string.Equals(packageRequest, "preview-images", StringComparison.OrdinalIgnoreCase))
                        {
                            // A package with no preview image falls back to its icon path.
                            await ProcessIconRequest(context, feed, package, package.PreviewImagePath ?? package.IconPath);
                        }
                        else
                        {
                            throw new HandlerException(404, "Unknown API endpoint.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Refuses a caller lacking the task on this feed. Anonymous callers get 401 with a Basic
        /// challenge naming the feed, and signed-in callers get 403.
        /// </summary>
        private static void ValidatePrivilege(HttpContext context, SecuredTask task, VsixFeed feed)
        {
            if (!WebUserContext.IsAuthorizedForTask(task, feed.FeedId))
            {
                if (WebUserContext.IsAnonymous)
                    context.Response.AddHeader("WWW-Authenticate", $"Basic realm=\"ProGet Feed {feed.FeedName}\"");

                throw new HandlerException(
                    WebUserContext.IsAnonymous ? HttpStatusCode.Unauthorized : HttpStatusCode.Forbidden,
                    $"The {task} task is required to perform this action."
                );
            }
        }
        /// <summary>
        /// Resolves the image path three ways: an empty path redirects to the built-in vsix icon,
        /// an absolute http or https path redirects there, and anything else is read as an entry
        /// inside the package zip.
        /// </summary>
        private static async Task ProcessIconRequest(HttpContext context, VsixFeed feed, VisualStudioExtensionInfo package, string imagePath)
        {
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                context.Response.Redirect("/resources/images/icons/package-vsix.svg");
                return;
            }
            else if (imagePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || imagePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.Redirect(imagePath);
                return;
            }

            // When EnableCaching returns true, the method returns before opening the package and
            // writes no body; the package's publish time is the value passed.
            if (context.EnableCaching(package.Published.LocalDateTime))
                return;

            using (var packageStream = await feed.OpenPackageAsync(package.Id, package.Version, OpenPackageOptions.DoNotRecordDownload))
            using (var zip = new ZipArchive(packageStream, ZipArchiveMode.Read))
            {
                // The path is used as the entry name exactly as stored, and an entry missing from
                // the archive falls back to the default icon, as an empty path does.
                var entry = zip.GetEntry(imagePath);
                if (entry == null)
                {
                    context.Response.Redirect("/resources/images/icons/package-vsix.svg");
                    return;
                }

                var contentType = Privobex.Web.MimeMapping.GetMimeMapping(entry.Name);
                if (string.IsNullOrEmpty(contentType) || !contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                    contentType = "application/octet-stream";

                context.Response.ContentType = contentType;
                // Package contents come from uploaders, so nosniff and a sandboxing policy keep
                // the browser from treating the bytes as a page or running script from them.
                context.Response.AddHeader("X-Content-Type-Options", "nosniff");
                context.Response.AddHeader("Content-Security-Policy", "default-src 'none'; style-src 'unsafe-inline'; sandbox");
                using (var entryStream = entry.Open())
                    await entryStream.CopyToAsync(context.Response.OutputStream);
            }
        }
        /// <summary>
        /// Writes the Atom root: an empty text title, a fixed id, the current time as updated, then
        /// one entry per package in the order the sequence yields them.
        /// </summary>
        private static void WritePackages(XmlWriter writer, IEnumerable<VisualStudioExtensionInfo> packages, VsixFeed feed)
        {
            writer.WriteStartElement("feed", AtomNamespace);
            // Declares the xsi prefix once on the root so that the nil attributes in every entry
            // reuse it.
            writer.WriteAttributeString("xmlns", "xsi", null, XsiNamespace);

            // <title type="text"/>
            writer.WriteStartElement("title", AtomNamespace);
            writer.WriteAttributeString("type", "text");
            writer.WriteEndElement();

            writer.WriteElementString("id", AtomNamespace, "uuid:bcecded5-97c8-4d24-96f1-7d9e16652433;id=1");
            // The "o" format gives round-trip ISO 8601 text that includes the server's offset.
            writer.WriteElementString("updated", AtomNamespace, DateTimeOffset.Now.ToString("o"));

            foreach (var package in packages)
                WriteExtensionInfo(writer, package, feed);

            writer.WriteEndElement();
        }
        /// <summary>
        /// Writes one Atom entry whose three link URLs come from the feed. The same Id appears both
        /// as the Atom id and inside the Vsix element.
        /// </summary>
        private static void WriteExtensionInfo(XmlWriter writer, VisualStudioExtensionInfo extension, VsixFeed feed)
        {
            writer.WriteStartElement("entry", AtomNamespace);
            writer.WriteElementString("id", AtomNamespace, extension.Id);

            // <title type="text">Some Title</title>
            writer.WriteStartElement("title", AtomNamespace);
            writer.WriteAttributeString("type", "text");
            writer.WriteString(extension.Title);
            writer.WriteEndElement();

            // <summary type="text">Some Title</summary>
            writer.WriteStartElement("summary", AtomNamespace);
            writer.WriteAttributeString("type", "text");
            writer.WriteString(extension.Summary);
            writer.WriteEndElement();

            writer.WriteElementString("published", AtomNamespace, extension.Published.ToString("o"));
            writer.WriteElementString("updated", AtomNamespace, extension.Updated.ToString("o"));

            writer.WriteStartElement("author", AtomNamespace);
            // A null author still produces an empty name element, so the author element is never
            // empty.
            writer.WriteElementString("name", AtomNamespace, extension.Author ?? string.Empty);
            writer.WriteEndElement();

            // <link rel="icon" href="http://gallery.local/package/Icon" />
            writer.WriteStartElement("link", AtomNamespace);
            writer.WriteAttributeString("rel", "icon");
            writer.WriteAttributeString("href", feed.GetPackageIconUrl(extension));
            writer.WriteEndElement();
            // <link rel="previewimage" href="http://gallery.local/package/Icon" />
            writer.WriteStartElement("link", AtomNamespace);
            writer.WriteAttributeString("rel", "previewimage");
            writer.WriteAttributeString("href", feed.GetPackagePreviewImageUrl(extension));
            writer.WriteEndElement();
            // <content type="application/octet-stream" src="http://gallery.local/path to vsix" />
            writer.WriteStartElement("content", AtomNamespace);
            writer.WriteAttributeString("type", "application/octet-stream");
            writer.WriteAttributeString("src", feed.GetPackageDownloadUrl(extension));
            writer.WriteEndElement(); // content

            // <Vsix xmlns="http://schemas.microsoft.com/developer/vsx-syndication-schema/2010">...</Vsix>
            writer.WriteStartElement("Vsix", VsxNamespace);
            writer.WriteElementString("Id", VsxNamespace, extension.Id);
            writer.WriteElementString("Version", VsxNamespace, extension.Version.ToString());

            // <References>
            writer.WriteStartElement("References", VsxNamespace);
            // References is written with no children, so no dependency data is emitted.
            writer.WriteEndElement();

            writer.WriteStartElement("Rating", VsxNamespace);
            // xsi:nil="true" marks the rating as absent rather than zero, and RatingCount below is
            // treated the same way.
            writer.WriteAttributeString("nil", XsiNamespace, "true");
            writer.WriteEndElement();

            writer.WriteStartElement("RatingCount", VsxNamespace);
            writer.WriteAttributeString("nil", XsiNamespace, "true");
            writer.WriteEndElement();

            writer.WriteElementString("DownloadCount", VsxNamespace, extension.DownloadCount.ToString());

            // Closes Vsix, and the following WriteEndElement closes the entry.
            writer.WriteEndElement();

            // </entry>
            writer.WriteEndElement();
        }
    }
}
