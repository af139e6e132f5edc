/*
 * Answers PyPI JSON API requests for a project, or for one version of it, from the packages stored
 * in a feed. The path is matched first, then view permission is checked, then the feed is queried.
 * The matching packages are turned into a warehouse-style JSON response and serialized to the
 * response stream.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Text.Json;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using System.Linq;
using System.Collections.Generic;
using Privobex.Security;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pypi;

internal sealed partial class JsonHandler : EndpointSubhandler<PypiFeed>
{
    /// <summary>
    /// Group 1 is the project name and the optional group 2 the version, matching "pypi/name/json"
    /// and "pypi/name/version/json".
    /// </summary>
    [GeneratedRegex(@"^pypi/(?<1>[^/]+)(/(?<2>[^/]+))?/json$", RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex JsonApiRegex();

    /// <summary>
    /// Returns true once it has written a response, so that the request is not passed to another
    /// subhandler.
    /// </summary>
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, PypiFeed feed, string relativeUrl)
    {
        var match = JsonApiRegex().Match(relativeUrl);
        // Returning false lets another subhandler try the URL. Permission is only checked once the
        // path matches.
        if (!match.Success)
            return false;


        ValidatePrivileges(apiContext, feed, ProGetSecuredTask.Feed_View);

        context.Response.ContentType = "application/json";

        // Segments are percent-decoded only after the regex has matched, so an encoded "%2F" stays
        // within one segment during matching.
        var packageName = Uri.UnescapeDataString(match.Groups[1].Value);
        // When the URL has no version segment, group 2 does not match, and its Value is an empty
        // string.
        var version = Uri.UnescapeDataString(match.Groups[2].Value ?? string.Empty);

        // An empty version string becomes null, which requests every version of the project.
        var packages = await feed.GetPackagesAsync(new PackageNameId("pypi", packageName), version.NullIf(string.Empty), true, context.CancellationToken).ToListAsync();
        // An unknown project and a known project with an unknown version both end here as a 404.
        if (packages.Count == 0)
            throw new HttpException(404, "Package not found.");

        WarehouseProjectResponse response;
        // For "pypi/name/1.0/json", Info and Urls describe only version 1.0, and Releases is left
        // unset.
        if (!string.IsNullOrEmpty(version))
        {
            response = new WarehouseProjectResponse
            {
                Info = GetProjectInfo(packages),
                Urls = [.. packages.Select(p => GetFileInfo(feed, p))]
            };
        }
        else
        {
            // take latest version when no version is specified
            var latestPackages = packages.MaxByGroup(p => p.Version).ToList();

            // If the packages are 1.0 with two files and 2.0 with one file, Releases holds "1.0"
            // with two file entries and "2.0" with one. Info and Urls come from the newest group
            // only.
            response = new WarehouseProjectResponse
            {
                Info = GetProjectInfo(latestPackages),
                Urls = [.. latestPackages.Select(p => GetFileInfo(feed, p))],
                Releases = packages.GroupBy(p => p.Version)
                    .ToDictionary(g => g.Key.OriginalString, g => g.Select(p => GetFileInfo(feed, p)).ToArray())
            };
        }

        // The using disposes the stream when the method returns, after serialization has finished.
        using var output = context.GetOutputStreamWithCompression();
        await JsonSerializer.SerializeAsync<WarehouseProjectResponse>(output, response, WarehouseJsonContext.Default.WarehouseProjectResponse, context.CancellationToken);

        return true;
    }

    /// <summary>
    /// Reads only the first package, so the list must not be empty. The caller turns an empty
    /// result into a 404 before this.
    /// </summary>
    private static WarehouseProjectInfo GetProjectInfo(List<IPypiPackage> packages)
    {
        return new WarehouseProjectInfo
        {
            Name = packages[0].Name,
            Version = packages[0].Version.OriginalString,
            Description = packages[0].Description?.Text,
            RequiresPython = packages[0].RequiresPython,
            Yanked = !string.IsNullOrEmpty(packages[0].Yanked) && !string.Equals(packages[0].Yanked, "false", StringComparison.OrdinalIgnoreCase),
        };
    }
    /// <summary>
    /// Builds one file entry in the response from a single stored package.
    /// </summary>
    private static WarehouseFileInfo GetFileInfo(PypiFeed feed, IPypiPackage package)
    {
        // Yanked is treated as free text. The values "false", in any case, and an empty string
        // mean the file is not yanked. Any other text, such as "bad build", marks the file as
        // yanked and is also sent as its reason.
        return new WarehouseFileInfo()
        {
            Filename = package.FileName,
            Url = feed.ProGetBaseUrl + package.DownloadUrl,
            Size = package.Size,
            RequiresPython = package.RequiresPython,
            Yanked = !string.IsNullOrEmpty(package.Yanked) && !string.Equals(package.Yanked, "false", StringComparison.OrdinalIgnoreCase),
            YankedReason = !string.Equals(package.Yanked, "false", StringComparison.OrdinalIgnoreCase) ? package.Yanked : null,
            UploadTime = package.Published,
            Hashes = package.Hashes,
        };
    }
}
