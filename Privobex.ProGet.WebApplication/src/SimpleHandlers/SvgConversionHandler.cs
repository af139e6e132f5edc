/*
 * Serves PNG renderings of the site's SVG files to Internet Explorer versions below Trident 5 that
 * request an .svg without accepting image/svg+xml. The PNGs are cached under the temp directory in
 * ProGetImageCache/svg and named after each SVG's path relative to the site root. When the
 * requested PNG is missing or its timestamp differs from its source, every SVG under the site root
 * is reconverted in one batch. All of this runs under one static lock, so only one request
 * converts or serves at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Privobex.Svg;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    internal sealed class SvgConversionHandler : SimpleHandler
    {
        private static readonly LazyRegex IEVersionRegex = new LazyRegex(@"Trident/(?<1>\d+(\.\d+)?)", RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        private static readonly object Lock = new object();

        public static bool CanGetHandler(GetHandlerParams args)
        {
            if (!args.Url.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                return false;

            var acceptType = args.Context.Request.Headers["Accept"];
            if (!string.IsNullOrWhiteSpace(acceptType) 
                && acceptType.IndexOf("image/svg+xml", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return false;
            }

            // Trident/4.0 gives major 4 and qualifies; Trident/5.0, or a user agent with no
            // Trident token, does not.
            var ieMatch = IEVersionRegex.Match(args.Context.Request.UserAgent);
            Version ieVersion;
            return ieMatch.Success
                && Version.TryParse(ieMatch.Groups[1].Value, out ieVersion)
                && ieVersion.Major < 5;
        }

        protected override void ProcessRequest(HttpContext context)
        {
            lock(Lock)
            {
                var sourceFileName = context.Server.MapPath(context.Request.Url.AbsolutePath);
                if (!File.Exists(sourceFileName))
                {
                    context.Response.StatusCode = 404;
                    return;
                }

                context.Response.ContentType = "image/png";

                string serverPath = context.Server.MapPath("/");
                string fileName = GetTargetFileName(serverPath, sourceFileName);

                string pngRootPath = Path.Combine(Path.GetTempPath(), "ProGetImageCache", "svg");
                string targetFileName = Path.Combine(pngRootPath, fileName);

                var sourceLastModified = File.GetLastWriteTimeUtc(sourceFileName);
                // Each target's write time is set to its source's time below, so equal times mean
                // the PNG is current, and any mismatch triggers a full rebuild.
                if (!File.Exists(targetFileName) || File.GetLastWriteTimeUtc(targetFileName) != sourceLastModified)
                {
                    Directory.CreateDirectory(pngRootPath);

                    // The extra EndsWith filter is needed because on Windows a three-letter
                    // extension pattern such as *.svg also matches longer extensions like .svgz.
                    var files = Directory.EnumerateFiles(serverPath, "*.svg", SearchOption.AllDirectories)
                        .Where(f => f.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                        .Select(f => new FilePair(f, Path.Combine(pngRootPath, GetTargetFileName(serverPath, f))))
                        .ToList();

                    try
                    {
                        BatchSvgConverter.Convert(files);
                    }
                    catch
                    {
                    }

                    // ensure target file exists
                    foreach (var entry in files)
                    {
                        try
                        {
                            // A source the batch did not convert still gets an empty file stamped
                            // with the source's time, so it is not retried until the SVG changes,
                            // and the response sends an empty body; errors are caught per file so
                            // the remaining files are still stamped.
                            if (!File.Exists(entry.TargetFileName))
                                File.WriteAllBytes(entry.TargetFileName, new byte[0]);
                            File.SetLastWriteTimeUtc(entry.TargetFileName, File.GetLastWriteTimeUtc(entry.SourceFileName));
                        }
                        catch
                        {
                        }
                    }
                }

                context.Response.TransmitFile(targetFileName);
            }
        }

        private static string GetTargetFileName(string sourcePath, string sourceFileName)
        {
            // Drops the site-root prefix and the four-character .svg extension, then flattens
            // separators: with root C:\site\, C:\site\img\logo.svg becomes img_logo.png.
            return sourceFileName.Substring(sourcePath.Length, sourceFileName.Length - sourcePath.Length - 4)
                .TrimStart('\\')
                .Replace('/', '_').Replace('\\', '_')
                + ".png";
        }
    }
}
