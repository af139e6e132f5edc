/*
 * Imports packages from an Azure Artifacts feed into a local feed over the Azure DevOps REST API,
 * sending the personal access token as basic auth on every request. ExecuteImportAsync drives the
 * run. GetPackagesAsync fetches the package list for the feed's protocol. Each version is then
 * either downloaded whole by DownloadPackageAsync or, for PyPI and Maven2, split into files
 * through GetPackageVersionDetailsAsync and downloaded one file at a time. Each HTTP helper builds
 * its own client and builds its URL from the organization in ServiceUrl plus an optional project
 * segment, and the nested private classes mirror the JSON the API returns.
 */
using System.ComponentModel;
using System.Data.SqlTypes;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ExecutionEngine.Executer;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.Web.Controls.Extensions;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.ProGet.FeedImporters.Azure;

using Web = Privobex.Web;

/// <summary>
/// Connection settings come from the persisted APIKey and ServiceUrl properties. The per-run
/// choices (feed id, project, published-date flag) arrive through the execution context as
/// AzureImportOptions.
/// </summary>
[DisplayName("Azure Artifacts")]
[Description("Import packages stored from an Azure Artifacts feed.")]
public sealed class AzureImportService : FeedImportService
{
    /// <summary>
    /// Sent as the api-version query value on every REST call except the Cargo download, whose URL
    /// has no query string.
    /// </summary>
    private const string apiVersion = "6.0-preview.1";

    /// <summary>
    /// Stored encrypted and sent as the basic-auth password. The user name is empty, except for
    /// Cargo downloads, which use the user name PAT.
    /// </summary>
    [DisplayName("Personal Access Token")]
    [FieldEditMode(FieldEditMode.Password)]
    [Persistent(Encrypted = true)]
    public string? APIKey { get; set; }

    /// <summary>
    /// Only the label changes. The value still lives in the base property but holds just the
    /// organization name, e.g. "myorg", which BaseUrl and PackagesBaseUrl append to their
    /// configured hosts.
    /// </summary>
    [DisplayName("Organization")]
    public override string? ServiceUrl
    {
        get => base.ServiceUrl;
        set => base.ServiceUrl = value;
    }

    public override string FeedTypeName => "feed";

    /// <summary>
    /// ServiceUrl holds only the organization name, which is added after the host (the
    /// ServiceUrls settings, Azure DevOps's hosts by default).
    /// </summary>
    private string BaseUrl => ProGetConfig.ServiceUrls.AzureDevOpsFeeds + this.ServiceUrl;
    /// <summary>
    /// Host used only by DownloadPackageAsync for content; listing and metadata calls go through
    /// BaseUrl.
    /// </summary>
    private string PackagesBaseUrl => ProGetConfig.ServiceUrls.AzureDevOpsPackages + this.ServiceUrl;

    public override RichDescription GetServiceDescription() =>
        new RichDescription("Azure Artifacts (", new Hilite(this.ServiceUrl), ")");

    public override RichDescription GetCredentialDescription() =>
        new RichDescription("Connect with a Personal Access Token");

    public override RichDescription GetConnectionDetailsMessage() =>
        new RichDescription(
            new Web.Controls.SimpleHtml.P("Enter your Azure DevOps Organization and Personal Access Token to connect to Azure DevOps' API."),
            new Web.Controls.SimpleHtml.Span("Note: Your Personal Access Token requires read privileges on the Packaging scope and Project and Team scope.")
        );

    /// <summary>
    /// Lists the organization's feeds purely to test the organization and token. The bool success
    /// status converts to the returned ValidationResults, so any non-2xx reply, such as a 401 for a
    /// bad token, fails validation, while network errors surface as exceptions.
    /// </summary>
    public override async ValueTask<ValidationResults> ValidateAsync(CancellationToken cancellationToken = default)
    {
        var uri = BaseUrl + $"/_apis/packaging/feeds?api-version={apiVersion}";
        using var client = SDK.CreateHttpClient();
        // Basic auth with an empty user name: the header value is the Base64 of ":" plus the
        // token, e.g. token "abc" gives "OmFiYw==".
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(":" + this.APIKey)));
        var response = await client.GetAsync(uri);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Fetches the whole package list again and counts it. The result is the number of packages
    /// that pass GetPackagesAsync's filter, not the number of versions.
    /// </summary>
    public ValueTask<int> GetPackagesCountAsync(AzureImportOptions importOptions, FeedType feedType, CancellationToken cancellationToken) =>
        this.GetPackagesAsync(importOptions.FeedId, importOptions.Project, feedType, cancellationToken).CountAsync(cancellationToken);

    /// <summary>
    /// Makes one request and yields one AzureArtifactFeed per feed in the reply. The project name
    /// and id stay null for feeds that carry no project.
    /// </summary>
    public async IAsyncEnumerable<AzureArtifactFeed> GetFeedsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var uri = $"{this.BaseUrl}/_apis/packaging/feeds?api-version={apiVersion}";
        using var client = SDK.CreateHttpClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(":" + this.APIKey)));
        // ResponseHeadersRead lets the deserializer read the body as a stream instead of buffering
        // it first. EnsureSuccessStatusCode turns any error status into an HttpRequestException
        // before parsing.
        using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var feeds = await JsonSerializer.DeserializeAsync<AzureArtifactsApiResponse>(await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken: cancellationToken);

        // A body of JSON null yields no feeds rather than throwing.
        var value = feeds?.value ?? [];
        foreach (var f in value)
        {
            yield return new AzureArtifactFeed(f.name, f.id, f.project?.name, f.project?.id);
        }
    }

    /// <summary>
    /// Lists one feed's packages for the protocol matching feedType, asking for all versions but
    /// not deleted ones. The project segment is added only when project has text: project "web"
    /// gives {BaseUrl}/web/_apis/..., while null or blank gives {BaseUrl}/_apis/....
    /// </summary>
    private async IAsyncEnumerable<AzureArtifactApiPackageDetail> GetPackagesAsync(string feedId, string? project, FeedType feedType, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var uri = $"{this.BaseUrl}/{(string.IsNullOrWhiteSpace(project) ? string.Empty : project + "/")}_apis/packaging/feeds/{feedId}/packages/?api-version={apiVersion}&protocolType={GetProtocolType(feedType)}&includeAllVersions=true&includeDeleted=false&includeDescription=false&includeUrls=false";
        using var client = SDK.CreateHttpClient();

        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(":" + this.APIKey)));

        using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var packages = await JsonSerializer.DeserializeAsync<AzureArtifactApiPackageDetailResponse>(await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken: cancellationToken);

        var value = packages?.value ?? [];
        // Keeps a package only when at least one of its versions has no directUpstreamSourceId.
        // The yielded package still carries its full versions array, so a package with one such
        // version and one upstream-sourced version comes through with both.
        foreach (var p in value.Where(v => v.versions.Any(v => v.directUpstreamSourceId == null)))
        {
            yield return p;
        }
    }

    /// <summary>
    /// Fetches one version's record. The import reads only its files array, to download PyPI and
    /// Maven2 content file by file.
    /// </summary>
    private async Task<AzureArtifactApiPackageVersion?> GetPackageVersionDetailsAsync(string feedId, string? project, FeedType feedType, string packageId, string packageVersionId, CancellationToken cancellationToken = default)
    {
        var uri = $"{this.BaseUrl}/{(string.IsNullOrWhiteSpace(project) ? string.Empty : project + "/")}_apis/packaging/feeds/{feedId}/packages/{packageId}/versions/{packageVersionId}?api-version={apiVersion}&includeUrls=false";
        using var client = SDK.CreateHttpClient();

        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(":" + this.APIKey)));

        using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var package = await JsonSerializer.DeserializeAsync<AzureArtifactApiPackageVersion>(await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken: cancellationToken);
        return package;
    }

    /// <summary>
    /// Picks the download route by feed type on the packages host. filename goes into the PyPI and
    /// Maven URLs only. name must already be in the form each route expects, such as group/artifact
    /// for Maven. Unsupported types throw before any request is made.
    /// </summary>
    private async Task<Stream> DownloadPackageAsync(string feedId, string? project, FeedType feedType, string name, string version, string? filename, CancellationToken cancellationToken = default)
    {
        var uri = feedType switch
        {
            FeedType.NuGet => $"{this.PackagesBaseUrl}/{(string.IsNullOrWhiteSpace(project) ? string.Empty : project + "/")}_apis/packaging/feeds/{feedId}/nuget/packages/{name}/versions/{version}/content?api-version={apiVersion}",
            FeedType.Pypi => $"{this.PackagesBaseUrl}/{(string.IsNullOrWhiteSpace(project) ? string.Empty : project + "/")}_apis/packaging/feeds/{feedId}/pypi/packages/{name}/versions/{version}/{filename}/content?api-version={apiVersion}",
            FeedType.Npm => $"{this.PackagesBaseUrl}/{(string.IsNullOrWhiteSpace(project) ? string.Empty : project + "/")}_apis/packaging/feeds/{feedId}/npm/packages/{name}/versions/{version}/content?api-version={apiVersion}",
            FeedType.Maven or FeedType.Maven2 => $"{this.PackagesBaseUrl}/{(string.IsNullOrWhiteSpace(project) ? string.Empty : project + "/")}_apis/packaging/feeds/{feedId}/maven/{name}/{version}/{filename}/content?api-version={apiVersion}",
            FeedType.Cargo => $"{this.PackagesBaseUrl}/{(string.IsNullOrWhiteSpace(project) ? string.Empty : project + "/")}_packaging/{feedId}/cargo/api/v1/crates/{name}/{version}/download",
            _ => throw new InvalidOperationException("Feed type not supported")
        };

        using var client = SDK.CreateHttpClient();
        // The Cargo route takes the token with the user name PAT, giving the Base64 of "PAT:" plus
        // the token. The other routes send an empty user name, as the API calls do.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("basic", Convert.ToBase64String(Encoding.UTF8.GetBytes((feedType == FeedType.Cargo ? "PAT" : string.Empty) + ":" + this.APIKey)));

        // GetStreamAsync throws on a non-success status. The caller owns the returned stream and
        // disposes it.
        return await client.GetStreamAsync(uri, cancellationToken);
    }

    /// <summary>
    /// Maps feed types to the protocolType query value. Maven and Maven2 share "maven", and any
    /// other type throws InvalidOperationException.
    /// </summary>
    private static string GetProtocolType(FeedType feedType) => feedType switch
    {
        FeedType.Npm => "npm",
        FeedType.Maven or FeedType.Maven2 => "maven",
        FeedType.NuGet => "nuget",
        FeedType.Pypi => "pypi",
        FeedType.Cargo => "cargo",
        _ => throw new InvalidOperationException("Azure DevOps does not support this feed type.")
    };

    /// <summary>
    /// Runs one import: lists packages, reports progress per package and version, and adds each
    /// version or file to the local feed, logging a failed item and carrying on. Cancellation is
    /// checked before each package, before each version and after each download; it ends the run
    /// without the completion message.
    /// </summary>
    public override async Task ExecuteImportAsync(FeedImportExecutionContext context)
    {
        var feed = context.Feed;
        // The cast needs the run to be configured with AzureImportOptions; any other options type
        // throws InvalidCastException here.
        var options = (AzureImportOptions)context.ImportOptions;

        context.Log.LogInformation($"Importing {feed.Data.FeedType_Name} {feed.TypeInfo.PackageTypeName.ToLower() + "s"} from the Azure DevOps {this.ServiceUrl} organization.");
        context.Log.LogInformation($"Connecting using a Personal Access Token");

        var count = 0;

        // The whole list is read into memory so its size can be reported before any download.
        var packages = await this.GetPackagesAsync(options.FeedId, options.Project, feed.FeedType, context.CancellationToken).ToListAsync();

        // The progress total is the package count, and the index below advances once per package,
        // not per version.
        context.SetTotalPackages(packages.Count);

        // Only feeds implementing IPackageFeed can receive packages; otherwise the run logs an
        // error and stops before any download.
        if (feed is not IPackageFeed standardFeed)
        {
            context.Log.LogError("Feed Import requires a Standard Package Feed");
            return;
        }

        foreach (var package in packages)
        {
            if (context.CancellationToken.IsCancellationRequested)
                return;

            context.SetDownloadName(package.name);
            context.IncrementDownloadIndex();
            foreach (var version in package.versions)
            {
                if (context.CancellationToken.IsCancellationRequested)
                    return;
                // The progress name now includes the version, e.g. "mylib 1.3.0".
                context.SetDownloadName(package.name + " " + version.version);

                context.Log.LogInformation($"Importing {package.name} {version.version}...");
                // The try covers one version. PackageAlreadyExistsException from the
                // single-download path, and any other exception from either path, is logged, and
                // the loop moves to the next version.
                try
                {
                    // PyPI and Maven2 versions can hold several files, so they are imported file
                    // by file from the version details. Every other type, plain Maven included,
                    // takes the single download below.
                    if (feed.FeedType is FeedType.Pypi or FeedType.Maven2)
                    {
                        // A null details reply yields no files, so nothing is imported for this
                        // version.
                        var detailed = await this.GetPackageVersionDetailsAsync(options.FeedId, options.Project, feed.FeedType, package.id, version.id, context.CancellationToken);

                        // Maven names arrive as group:artifact but the download route wants
                        // group/artifact, e.g. com.example:lib becomes com.example/lib.
                        var packageName = feed.FeedType switch
                        {
                            FeedType.Maven or FeedType.Maven2 => package.name.Replace(':', '/'),
                            _ => package.name
                        };

                        foreach (var file in detailed?.files ?? [])
                        {
                            PackageVersionId purl;
                            if (feed.FeedType == FeedType.Maven2)
                            {
                                // Builds a repository path such as com.example/lib/1.0/lib-1.0.jar
                                // so the file's coordinates and any hash extension can be read
                                // from it.
                                var parsedPath = new ParsedMavenPath($"{packageName}/{version.version}/{file.name}");
                                // Hash files, and any other files the Maven2 feed excludes from
                                // import, are skipped before download.
                                if (parsedPath.HashExtension != null || Maven2Feed.ShouldIgnoreFileForImport(file.name))
                                {
                                    context.Log.LogDebug("Ignoring " + file.name + ", hash files are generated by ProGet.");
                                    continue;
                                }

                                // A path that does not parse into a package URL is logged at debug
                                // level and skipped.
                                if (!parsedPath.TryGetPUrl(out purl))
                                {
                                    context.Log.LogDebug("Ignoring " + file.name + ", could not parse name and version.");
                                    continue;
                                }
                            }
                            else
                            {
                                // The files of one PyPI version share its name and version, so the
                                // file name is kept as a qualifier to tell them apart, e.g.
                                // file=mylib-1.0.tar.gz.
                                purl = new PackageVersionId(new PackageNameId(feed.FeedType, packageName), version.version, new PUrlQualifier($"file={file.name}"));
                            }

                            context.Log.LogInformation("Importing file " + file.name + "...");
                            // Disposed at the end of each file iteration. A failed download throws
                            // out to the per-version catch, which abandons that version's
                            // remaining files.
                            using var packageStream = await this.DownloadPackageAsync(options.FeedId, options.Project, feed.FeedType, packageName, version.version, file.name, context.CancellationToken);
                            if (context.CancellationToken.IsCancellationRequested)
                                return;

                            await purl.EnsureDatabaseIdAsync();
                            // Set only when the options ask for it and publishDate parses, and
                            // converted to UTC. A disabled option or a missing or unreadable date
                            // leaves Published null.
                            var pubDate = options.SetPublishedDate && DateTime.TryParse(version.publishDate, out var publishDate) ? publishDate.ToUniversalTime() as DateTime? : null;
                            try
                            {
                                // An existing file raises PackageAlreadyExistsException, which is
                                // caught here so that only this file is skipped and the rest of
                                // the version still imports.
                                await standardFeed.AddPackageAsync(packageStream, InstallPackageOptions.CreateOnly, new PackageInstallMetadata
                                {
                                    PUrl = purl,
                                    FileName = file.name,
                                    Published = pubDate
                                }, context.CancellationToken);
                            }
                            catch (PackageAlreadyExistsException)
                            {
                                context.Log.LogWarning($"File {file.name} of {package.name} {version.version} already exists, skipping import.");
                                continue;
                            }
                            // Counts files, so one PyPI version holding a wheel and a source
                            // archive adds two.
                            count++;
                        }

                        // This version is finished; skip the single-download path below.
                        continue;
                    }

                    // The NuGet, npm and Cargo routes need no file name.
                    using var downloadStream = await this.DownloadPackageAsync(options.FeedId, options.Project, feed.FeedType, package.name, version.version, null, context.CancellationToken);
                    if (context.CancellationToken.IsCancellationRequested)
                        return;

                    // Scoped npm names carry a namespace before the slash; every other type keeps
                    // the whole name.
                    string? @namespace = null; string name;
                    if (feed.FeedType == FeedType.Npm)
                    {
                        if (package.name.Contains('/'))
                        {
                            // The limit of 2 splits only at the first slash, e.g. @scope/pkg gives
                            // namespace @scope and name pkg.
                            var split = package.name.Split('/', 2);
                            @namespace = split[0];
                            name = split[1];
                        }
                        else
                        {
                            name = package.name;
                        }
                    }
                    else
                    {
                        name = package.name;
                    }

                    // No file qualifier here, since one download is the whole version.
                    var pUrl = new PackageVersionId(new PackageNameId(feed.FeedType, name, @namespace), version.version);

                    await pUrl.EnsureDatabaseIdAsync();
                    var published = options.SetPublishedDate && DateTime.TryParse(version.publishDate, out var published2) ? published2.ToUniversalTime() as DateTime? : null;
                    await standardFeed.AddPackageAsync(downloadStream, InstallPackageOptions.CreateOnly, new PackageInstallMetadata
                    {
                        PUrl = pUrl,
                        Published = published
                    }, context.CancellationToken);
                    count++;
                }
                catch (PackageAlreadyExistsException)
                {
                    // Logged as a warning, so rerunning an import over a feed that already holds
                    // some versions skips them without errors.
                    context.Log.LogWarning($"Package {package.name} {version.version} already exists, skipping import.");
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and the next version is tried. That includes
                    // download, parse and cancellation exceptions thrown by awaited calls, and the
                    // cancellation check at the top of the loop then ends the run.
                    context.Log.LogError($"Failed to import {package.name} {version.version}: {ex.Message}");
                }
            }
        }

        // The total mixes whole versions with individual PyPI or Maven2 files.
        context.Log.LogInformation($"Import complete.  Imported {count} package versions and files");
    }

    /// <summary>
    /// Public summary of one remote feed. The project fields are null when the reply has no project
    /// for that feed.
    /// </summary>
    public sealed record AzureArtifactFeed(string AzureFeedName, string AzureFeedId, string? AzureProjectName, string? AzureProjectId);

    //Az Arifacts API models
    //sample request: https://learn.microsoft.com/en-us/rest/api/azure/devops/artifacts/feeds/get-feeds?view=azure-devops-rest-7.1
    private sealed class AzureArtifactsApiResponse
    {
        /// <summary>
        /// Property names are lowercase to match the API's camelCase JSON, since the default
        /// serializer options compare names case-sensitively. Required members make deserialization
        /// throw JsonException when the reply omits them.
        /// </summary>
        public int count { get; set; }
        public required AzureArtifactsApiFeed[] value { get; set; }
    }
    private sealed class AzureArtifactsApiFeed
    {
        public string? deletedDate { get; set; }
        public string? description { get; set; }
        public string? fullyQualifiedId { get; set; }
        public string? fullyQualifiedName { get; set; }
        public required string id { get; set; }
        public bool isReadOnly { get; set; }
        public bool hideDeletedPackageVersions { get; set; }
        public required string name { get; set; }
        public AzureArtifactsApiUpstreamSource[]? upstreamSources { get; set; }
        public string? url { get; set; }
        public AzureArtifactsApiProject? project { get; set; }
    }

    private sealed class AzureArtifactsApiProject
    {
        public required string id { get; set; }
        public required string name { get; set; }
        public string? visibility { get; set; }
    }

    private sealed class AzureArtifactsApiUpstreamSource
    {
        public string? deletedDate { get; set; }
        public string? displayLocation { get; set; }
        public required string id { get; set; }
        public string? internalUpstreamCollectionId { get; set; }
        public string? internalUpstreamFeedId { get; set; }
        public string? internalUpstreamProjectId { get; set; }
        public string? internalUpstreamViewId { get; set; }
        public string? location { get; set; }
        public required string name { get; set; }
        public string? protocol { get; set; }
        public string? status { get; set; }
        public string? upstreamSourceType { get; set; }
    }

    //sample Package Request from https://learn.microsoft.com/en-us/rest/api/azure/devops/artifacts/package-versions/list?view=azure-devops-rest-7.1
    //updated per https://learn.microsoft.com/en-us/rest/api/azure/devops/artifacts/packages/list?view=azure-devops-rest-6.1&tabs=HTTP
    private sealed class AzureArtifactApiPackageDetailResponse         
    {
        public int count { get; set; }
        public required AzureArtifactApiPackageDetail[] value { get; set; }
    }
    private sealed class AzureArtifactApiPackageDetail
    {
        public required string id { get; set; }
        public required string name { get; set; }
        public string normalizedName { get; set; }
        public string protocolType { get; set; }
        /// <summary>
        /// Read by GetPackagesAsync's upstream filter and iterated by the import. Because it is
        /// required, a package without a versions array fails the whole listing.
        /// </summary>
        public required AzureArtifactApiMinimalPackageVersion[] versions { get; set; }
    }
    private sealed class AzureArtifactApiMinimalPackageVersion
    {
        /// <summary>
        /// A null here is what lets GetPackagesAsync keep the package.
        /// </summary>
        public string? directUpstreamSourceId { get; set; }
        public required string id { get; set; }
        public string normalizedVersion { get; set; }
        public string packageDescription { get; set; }
        /// <summary>
        /// Kept as a string and parsed with DateTime.TryParse at import time, so an unreadable
        /// value leaves the published date unset instead of failing deserialization.
        /// </summary>
        public string publishDate { get; set; }
        public string storageId { get; set; }
        public required string version { get; set; }

        public bool isDeleted { get; set; }
        public bool isLatest { get; set; }

        public bool isListed { get; set; }
    }


    //sample Package Version Request from https://learn.microsoft.com/en-us/rest/api/azure/devops/artifacts/package-versions/get?view=azure-devops-rest-7.1
    //updated per https://learn.microsoft.com/en-us/rest/api/azure/devops/artifacts/packages/get-by-id?view=azure-devops-rest-6.1
    private sealed class AzureArtifactApiPackageVersion
    {
        public string? directUpstreamSourceId { get; set; }
        public required string id { get; set; }
        public string normalizedVersion { get; set; }
        public string packageDescription { get; set; }
        public string publishDate { get; set; }
        public string storageId { get; set; }
        public required string version { get; set; }

        public bool isDeleted { get; set; }
        public bool isLatest { get; set; }

        public bool isListed { get; set; }
        /// <summary>
        /// The only part of the details reply the import reads. Each name is passed to the download
        /// route and, for PyPI, also goes into the file qualifier.
        /// </summary>
        public AzureArtifactApiPackageFile[] files { get; set; }
        public AzureArtifactApiMinimalPackageVersion[] otherVersions { get; set; }
        public string[] tags { get; set; }
    }

    private sealed class AzureArtifactApiPackageFile
    {
        public required string name { get; set; }
        public AzureArtifactApiPackageFile[]? children { get; set; }
    }
}
