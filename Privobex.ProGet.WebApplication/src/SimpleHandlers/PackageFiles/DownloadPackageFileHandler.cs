/*
 * Serves one file from inside a package, either as an attachment download or as an inline preview.
 * Query arguments are parsed into RequestData and the feed is opened. The user's download
 * permission and the feed's file-access support are checked before the file is looked up and
 * streamed. Previews take a content type from the MIME mapping and known extensions. Files of
 * unknown type are checked for zero bytes and refused as binary if one is found.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using Privobex.ProGet.Extensibility.PackageStores;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.IO;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.PackageFiles
{
    [CanonicalUrl("/package-files/download")]
    internal sealed class DownloadPackageFileHandler : ApiHandlerBase
    {
        /// <summary>
        /// Fallback lists for names whose MIME mapping mentions none of image, text or xml, matched
        /// by case-insensitive suffix.
        /// </summary>
        private static readonly string[] commonTextExtensions = new[] { ".otter", ".ps1", ".json", ".js", ".ts", ".css", ".less", ".cs", ".md", ".aspx", ".master", ".java", ".properties", ".yml", ".gitignore", ".bat", ".sql" };
        private static readonly string[] commonXmlExtensions = new[] { ".nuspec", ".config" };

        /// <summary>
        /// Builds a URL that this handler parses: every value is escaped, a null group becomes an
        /// empty parameter, and download is lowercased to "true" or "false". An empty group
        /// parameter still reads back as a non-null string, so for such URLs Parse skips its slash
        /// split.
        /// </summary>
        public static string BuildUrl(string feed, string group, string name, string version, string path, bool download) => "/package-files/download?feedName=" + Uri.EscapeDataString(feed) + "&group=" + Uri.EscapeDataString(group ?? string.Empty) + "&packageId=" + Uri.EscapeDataString(name) + "&version=" + Uri.EscapeDataString(version) + "&path=" + Uri.EscapeDataString(path) + "&download=" + download.ToString().ToLowerInvariant();

        protected override async Task ProcessRequestInternalAsync(HttpContext context)
        {
            // Parse throws a 400 HttpException for any required argument that is missing or blank.
            var args = RequestData.Parse(context);
            using (var feed = Feed.GetFeed(args.FeedName))
            {
                var downloadTask = new ScopedTask(ProGetSecuredTask.Feed_DownloadPackages, feed.FeedId);
                // Permission is checked before feature support, so an unauthorized caller gets 403
                // even on a feed that would otherwise give 400.
                if (!UserContext.Current.CanPerformTask(ref downloadTask))
                    throw new HttpException(403, "User not authorized to download packages for feed " + args.FeedName + ".");

                if (!feed.SupportsPackageFileAccess)
                    throw new HttpException(400, "API not supported on this feed.");

                PackageFileInfo file;
                if (feed is UniversalFeed universalFeed)
                {
                    file = await universalFeed.GetPackageFileAsync(args.Package.Name, args.Package.Version, args.Package.Group, args.Path, false);
                }
                else
                {
                    file = await feed.GetPackageFileAsync(args.Package.Name, args.Package.Version, args.Package.Group, args.Path);
                }

                // A using block accepts a null reference, so the not-found check can sit inside it
                // and still produce 404.
                using (file)
                {
                    if (file == null)
                        throw new HttpException(404, "File not found.");

                    using (var stream = file.Open())
                    {
                        if (args.Download)
                        {
                            // The stream is wrapped together with file.Length, and the download is
                            // named after the last segment of the file's full path.
                            using (var length = new Privobex.IO.PositionStream(stream, file.Length))
                            {
                                await context.Response.TransmitStreamAsync(length, PathEx.GetFileName(file.FullName));
                            }
                        }
                        else
                        {
                            string mimeType = GetNaivePreviewableContentType(file.FullName);
                            if (mimeType != null)
                            {
                                context.Response.ContentType = mimeType;
                                await stream.CopyToAsync(context.Response.OutputStream);
                            }
                            else
                            {
                                context.Response.ContentType = "text/plain";
                                // A file of unknown type is sniffed: up to 2048 bytes are read and
                                // searched for a zero byte, but only within the bytes actually
                                // read. If there is none, the sniffed bytes are written first and
                                // the rest is copied after them, so no content is lost. A single
                                // zero byte makes the whole file count as binary.
                                byte[] buffer = new byte[2048];
                                int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
                                if (Array.IndexOf(buffer, (byte)0, 0, bytesRead) < 0)
                                {
                                    await context.Response.OutputStream.WriteAsync(buffer, 0, bytesRead);
                                    await stream.CopyToAsync(context.Response.OutputStream);
                                }
                                else
                                {
                                    context.Response.Output.Write("Preview is not supported for binary files.");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a preview content type, or null. The order of checks matters: a mapping
        /// containing "image" is returned unchanged, so image/svg+xml stays an image instead of
        /// becoming text/xml. Any other mapping containing "text", such as text/html, becomes
        /// text/plain, and one containing "xml", such as application/xml, becomes text/xml. Only
        /// after that are the extension lists consulted.
        /// </summary>
        private static string GetNaivePreviewableContentType(string name)
        {
            string mimeType = Privobex.Web.MimeMapping.GetMimeMapping(name);
            if (mimeType.IndexOf("image", StringComparison.OrdinalIgnoreCase) > -1)
            {
                return mimeType;
            }
            if (mimeType.IndexOf("text", StringComparison.OrdinalIgnoreCase) > -1)
            {
                return "text/plain";
            }
            if (mimeType.IndexOf("xml", StringComparison.OrdinalIgnoreCase) > -1)
            {
                return "text/xml";
            }
            if (Array.Exists(commonTextExtensions, x => name.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
            {
                return "text/plain";
            }
            if (Array.Exists(commonXmlExtensions, x => name.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
            {
                return "text/xml";
            }
            return null;
        }

        /// <summary>
        /// Holds the validated query arguments; the private constructor leaves Parse as the only
        /// way to create one.
        /// </summary>
        private sealed class RequestData
        {
            private RequestData()
            {
            }

            public PackageStorePackageId Package { get; private set; }

            public string FeedName { get; private set; }

            public string Path { get; private set; }

            public bool Download { get; private set; }

            public static RequestData Parse(HttpContext context)
            {
                var values = context.Request.QueryString;
                string package = values["group"];
                string name = GetArgument(values, "packageId");
                // Without a group parameter, the last slash in packageId splits the group from the
                // name: "tools/build/pkg" gives group "tools/build" and name "pkg". A name with no
                // slash keeps a null group.
                if (package == null)
                {
                    int num = name.LastIndexOf('/');
                    if (num > -1)
                    {
                        package = name.Substring(0, num);
                        name = name.Substring(num + 1);
                    }
                }
                // download is optional, so a missing value compares as null and gives false, while
                // "TRUE" counts as true.
                return new RequestData
                {
                    Package = new PackageStorePackageId(package, name, GetArgument(values, "version")),
                    FeedName = GetArgument(values, "feedName"),
                    Path = GetArgument(values, "path"),
                    Download = string.Equals(GetArgument(values, "download", false), "true", StringComparison.OrdinalIgnoreCase)
                };
            }

            /// <summary>
            /// Whitespace-only values count as missing: required ones fail with 400, and optional
            /// ones return null.
            /// </summary>
            private static string GetArgument(NameValueCollection args, string name, bool required = true)
            {
                string text = args[name];
                if (string.IsNullOrWhiteSpace(text))
                {
                    if (required)
                    {
                        throw new HttpException(400, name + " argument is required.");
                    }
                    return null;
                }
                return text;
            }
        }
    }
}
