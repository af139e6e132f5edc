/*
 * Lists and downloads extension packages from one universal package feed, in a fixed package
 * group. GetExtensionsAsync walks every version in that group. It lets
 * PrivobexDenExtension.TryCreate pick which versions count, then returns either all of them or
 * only the newest per name. DownloadFileAsync takes one of those extensions and fetches its exact
 * version. It writes the package as a .upack file and stamps the file with the publish time.
 */
using System.Net.Http;
using Privobex.IO;
using Privobex.UPack;
using Privobex.UPack.Net;


#nullable enable

namespace Privobex.ProGet.Den;

public sealed class PrivobexDenClient
{
    private readonly UniversalFeedClient client;

    public PrivobexDenClient(string feedUrl)
    {
        // Every HTTP request the feed client makes goes through a client from
        // SDK.CreateHttpClient; the factory ignores its argument.
        this.client = new UniversalFeedClient(new UniversalFeedEndpoint(feedUrl), new DefaultApiTransport
        {
            HttpClientFactory = r => SDK.CreateHttpClient()
        });
    }

    public string FeedUrl => this.client.Endpoint.Uri.ToString();

    public async Task<IReadOnlyList<PrivobexDenExtension>> GetExtensionsAsync(bool allProducts = false, bool allVersions = false, CancellationToken cancellationToken = default)
    {
        var extensions = new List<PrivobexDenExtension>();
        // Only used when allVersions is false, keyed by extension name with the dictionary's
        // default case-sensitive comparison.
        var extensionsByName = new Dictionary<string, PrivobexDenExtension>();

        await foreach (var version in this.client.EnumeratePackageVersionsAsync("inedox", cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            // Versions that TryCreate rejects are skipped; allProducts is only passed through, so
            // its effect is decided there.
            if (PrivobexDenExtension.TryCreate(version, out var extension, allProducts))
            {
                if (allVersions)
                {
                    extensions.Add(extension);
                }
                else if (!extensionsByName.TryGetValue(extension.Name, out var existing) || existing.Version < extension.Version)
                {
                    // A stored entry is replaced only by a strictly greater version: 1.1.5 then
                    // 1.2.0 keeps 1.2.0, while two equal versions keep the first one seen.
                    extensionsByName[extension.Name] = extension;
                }
            }
        }

        // With allVersions the list keeps enumeration order and every matching version; otherwise
        // the order of the dictionary's values is not specified.
        return allVersions
            ? extensions
            : extensionsByName.Values.ToList();
    }

    public async Task DownloadFileAsync(PrivobexDenExtension extension, string targetDirectory, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(extension);
        if (string.IsNullOrEmpty(targetDirectory))
            throw new ArgumentNullException(nameof(targetDirectory));
        // Relative paths are rejected, so where the file lands never depends on the process's
        // working directory.
        if (!PathEx.IsPathRooted(targetDirectory))
            throw new ArgumentException("Target directory is not rooted.");

        // The version is rebuilt from its four parts. A missing package becomes
        // InvalidOperationException before the target directory is created.
        using var sourceStream = await this.client.GetPackageStreamAsync(
            new UniversalPackageId("inedox", extension.Name),
            new UniversalPackageVersion(extension.Version.Major, extension.Version.Minor, extension.Version.Patch, extension.Version.Prerelease),
            cancellationToken
        ).ConfigureAwait(false) ?? throw new InvalidOperationException("Package was not found in the remote feed.");
        
        DirectoryEx.Create(targetDirectory);

        // The file name has no version in it, so downloading another version of the same extension
        // into the same directory overwrites the file (FileMode.Create).
        var fileName = PathEx.Combine(targetDirectory, extension.Name + ".upack");

        using (var fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.SequentialScan | FileOptions.Asynchronous))
        {
            await sourceStream.CopyToAsync(fileStream, cancellationToken).ConfigureAwait(false);
        }

        // The timestamp is set after the using block has closed the stream, so the copy's writes
        // cannot change it again.
        FileEx.SetLastWriteTime(fileName, extension.Published.UtcDateTime);
    }
}
