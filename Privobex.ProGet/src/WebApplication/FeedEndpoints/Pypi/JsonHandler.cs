/*
 * Serves the PyPI-style JSON project API for URLs like "pypi/<name>/json" or
 * "pypi/<name>/<release>/json", optionally prefixed with "simple/". A matching request needs
 * feed-view rights; the handler then loads the feed's packages for that name and streams a
 * WarehouseProjectResponse as JSON through a compressed output stream. With a release, both info
 * and urls describe that release's files. Without one, info and urls come from the list narrowed
 * by MaxByGroup on version, and releases maps every version string to its files. Non-matching URLs
 * return false so the dispatcher can try the next handler.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pypi;
internal sealed partial class JsonHandler : EndpointSubhandler<PypiFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, PypiFeed feed, string relativeUrl)
    {
        // Group 1 is the package and optional group 2 the release, so "simple/pypi/foo/1.0/json"
        // yields "foo" and "1.0".
        var match = JsonApiRegex().Match(relativeUrl);
        if (!match.Success)
            return false;

        ValidatePrivileges(apiContext, feed, ProGetSecuredTask.FeedView);

        context.Response.ContentType = "application/json";
        string package = Uri.UnescapeDataString(match.Groups[1].Value);
        // When the release segment is absent the group value is empty, and the NullIf call in the
        // next statement passes that to the feed as null, which is the all-versions query.
        string release = Uri.UnescapeDataString(match.Groups[2].Value ?? string.Empty);

        var allPackages = await feed.GetPackagesAsync(new PackageNameId("pypi", package), release.NullIf(string.Empty), true, context.CancellationToken).ToListAsync();

        // The unfiltered list is kept in allPackages because the releases map in the no-release
        // branch must cover every version, not just the narrowed set.
        var packages = allPackages;
        if (packages.Count == 0)
            throw new HttpException(404, "Package not found.");

        WarehouseProjectResponse response;

        if (!string.IsNullOrEmpty(release))
        {
            response = new()
            {
                Info = GetProjectInfo(packages),
                Urls = packages.Select(p => GetFileInfo(feed, p)).ToArray()
            };
        }
        else
        {
            packages = packages.MaxByGroup(p => p.Version).ToList();
            response = new()
            {
                Info = GetProjectInfo(packages),
                Urls = packages.Select(p => GetFileInfo(feed, p)).ToArray(),
                Releases = allPackages
                    .GroupBy(p => p.Version)
                    .ToDictionary(
                        g => g.Key.OriginalString,
                        g => g.Select(p => GetFileInfo(feed, p)).ToArray()
                    )
            };

        }

        // The compressed stream is disposed when the method returns, after serialization has
        // finished.
        using var compressStream = context.GetOutputStreamWithCompression();
        await JsonSerializer.SerializeAsync(compressStream, response, WarehouseJsonContext.Default.WarehouseProjectResponse, context.CancellationToken);

        return true;
    }

    /// <summary>
    /// Reads only the first package, which is safe because the caller has already thrown 404 on an
    /// empty list. Yanked is true for any yanked text other than null, empty or "false" in any
    /// letter case.
    /// </summary>
    private static WarehouseProjectInfo GetProjectInfo(List<IPypiPackage> packages)
    {
        return new WarehouseProjectInfo
        {
            Name = packages[0].Name,
            Version = packages[0].Version.OriginalString,
            Description = packages[0].Description?.Text,
            RequiresPython = packages[0].RequiresPython,
            Yanked = !string.IsNullOrEmpty(packages[0].Yanked?.ToLower().NullIf("false")),
        };
    }

    /// <summary>
    /// The download URL is the feed's base URL with the package's relative DownloadUrl appended.
    /// YankedReason is the lower-cased yanked text, or null when that text is null or "false".
    /// </summary>
    private static WarehouseFileInfo GetFileInfo(PypiFeed feed, IPypiPackage package)
    {
        return new WarehouseFileInfo
        {
            Filename = package.FileName,
            Url = feed.ProGetBaseUrl + package.DownloadUrl,
            Size = package.Size,
            RequiresPython = package.RequiresPython,
            Yanked = !string.IsNullOrEmpty(package.Yanked?.ToLower().NullIf("false")),
            YankedReason = package.Yanked?.ToLower().NullIf("false"),
            UploadTime = package.Published,
            Hashes = package.Hashes,
        };
    }

    [GeneratedRegex("^(simple/)?pypi/(?<1>[^/]+)(/(?<2>[^/]+))?/json$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant)]
    private static partial Regex JsonApiRegex();
}
