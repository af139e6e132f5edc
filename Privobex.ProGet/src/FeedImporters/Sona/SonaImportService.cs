/*
 * Imports the contents of a hosted Sonatype Nexus repository into a feed through Nexus's REST API.
 * ValidateAsync and repository selection use GetRepositoriesAsync. ExecuteImportAsync lists every
 * component by following continuation tokens, then either sends them to ImportDockerAsync, which
 * works out the registry base URI and pulls manifests, or downloads each asset and adds it to a
 * package feed, building a package identifier that suits the feed type. Each request creates its
 * own client through CreateClient, which reads the persisted UserName, Password and ServiceUrl
 * every time. The nested classes match the JSON shapes that are deserialized.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.IO;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Web.Controls.Extensions;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.FeedImporters.Sona;

/// <summary>
/// Settings are plain properties, so changing UserName, Password or ServiceUrl affects the next
/// request with no other reset needed.
/// </summary>
[DisplayName("Sonatype Nexus")]
[Description("Import files stored from an Sonatype Nexus hosted repository.")]
public sealed class SonaImportService : FeedImportService
{
    public override string FeedTypeName => "hosted repository";
    [Persistent]
    [DisplayName("User name")]
    public string? UserName { get; set; }

    /// <summary>
    /// Stored encrypted, but sent only when UserName is also non-blank, because CreateClient
    /// requires both before it adds an Authorization header.
    /// </summary>
    [Persistent(Encrypted = true)]
    [DisplayName("Password")]
    [FieldEditMode(FieldEditMode.Password)]
    public string? Password { get; set; }

    /// <summary>
    /// Overridden only to change its display name; the value is still stored by the base class.
    /// CreateClient and ImportDockerAsync dereference it with the null-forgiving operator, so it
    /// must be set before any request.
    /// </summary>
    [DisplayName("Nexus Server URL")]
    public override string? ServiceUrl { get => base.ServiceUrl; set => base.ServiceUrl = value; }

    /// <summary>
    /// Shows "unknown" whenever TryGetServiceUrlHostName fails, for example when ServiceUrl is
    /// empty or cannot be parsed.
    /// </summary>
    public override RichDescription GetServiceDescription()
        => new("Sonatype Nexus (", new Hilite(this.TryGetServiceUrlHostName(out var hostName) ? hostName : "unknown"), ")");
    /// <summary>
    /// Decided by UserName alone, so a user name with a blank password is described as connecting
    /// with that user.
    /// </summary>
    public override RichDescription GetCredentialDescription() => string.IsNullOrWhiteSpace(this.UserName) ? new("Connect anonymously") : new("Connect with " + this.UserName);

    public override RichDescription GetConnectionDetailsMessage() => new(
        new P("Enter your Sonatype Nexus server's host URL and credentials to connect to Nexus's API to retrieve your repositories and packages."),
        new Span("Note: This user requires read to the the Repositories API and the Components API and the ability to download assets.")
    );

    /// <summary>
    /// Succeeds as soon as one hosted repository of any format is streamed, because AnyAsync stops
    /// at the first element. Any exception, including the HttpRequestException from a non-success
    /// status, becomes a failed result carrying its message instead of propagating.
    /// </summary>
    public override async ValueTask<ValidationResults?> ValidateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var repositories = this.GetRepositoriesAsync(null, cancellationToken);
            if (await repositories.AnyAsync())
                return true;
            return new ValidationResults(false, $"No repositories found at {this.ServiceUrl}.");
        }
        catch (Exception ex)
        {
            return new ValidationResults(false, $"Failed to connect to {this.ServiceUrl}: {ex.Message}");
        }
    }

    /// <summary>
    /// Enumerates every page of components just to count them, so each page is a full HTTP round
    /// trip.
    /// </summary>
    public ValueTask<int> GetComponentsCountAsync(SonaImportOptions importOptions, CancellationToken cancellationToken)
        => this.GetComponentsAsync(importOptions.RepositoryName, cancellationToken).CountAsync(cancellationToken);

    /// <summary>
    /// Passing null for feedType returns hosted repositories of every format. Reading only the
    /// headers first and using DeserializeAsyncEnumerable lets the top-level JSON array be parsed
    /// one element at a time as it arrives.
    /// </summary>
    public async IAsyncEnumerable<string> GetRepositoriesAsync(FeedType? feedType, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var client = this.CreateClient();

        using var response = await client.GetAsync("/service/rest/v1/repositories", HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        var repositories = JsonSerializer.DeserializeAsyncEnumerable<NexusRepository>(
            await response.Content.ReadAsStreamAsync(cancellationToken),
            cancellationToken: cancellationToken
        );

        await foreach (var repository in repositories)
        {
            // Example: feedType Maven2 maps to "maven2", which matches a format of "MAVEN2"
            // because the comparison ignores case. The type must equal "hosted" exactly, so proxy
            // and group repositories are dropped. A feed type with no mapping throws during
            // enumeration.
            if ((feedType is null || ConvertFeedTypeToNexusFormat(feedType.Value).Equals(repository!.format, StringComparison.OrdinalIgnoreCase)) && repository!.type == "hosted")
                yield return repository.name!;
        }
    }

    /// <summary>
    /// Yields components lazily, page by page. The local function shares this client and the
    /// cancellation token, so one client serves every page.
    /// </summary>
    private async IAsyncEnumerable<NexusComponent> GetComponentsAsync(string repositoryName, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var client = this.CreateClient();

        async Task<NexusComponentResponse?> GetComponentsAsync(string? continuationToken = null)
        {
            // Both the repository name and the continuation token are put into the query string
            // exactly as given.
            var uri = $"/service/rest/v1/components?repository={repositoryName}";
            if (!string.IsNullOrWhiteSpace(continuationToken))
                uri += $"&continuationToken={continuationToken}";

            using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            return await JsonSerializer.DeserializeAsync<NexusComponentResponse>(
                await response.Content.ReadAsStreamAsync(cancellationToken),
                cancellationToken: cancellationToken
            );
        }

        var response = await GetComponentsAsync();
        // Ends when the body deserializes to JSON null, when cancellation is requested, or when no
        // continuation token remains. Cancellation ends the sequence quietly instead of throwing,
        // so callers may receive a partial list.
        while (response is not null && !cancellationToken.IsCancellationRequested)
        {
            // A page whose items are null yields nothing, but its continuation token is still
            // followed.
            var items = response.items ?? [];
            foreach (var component in items)
                yield return component;

            if (string.IsNullOrWhiteSpace(response.continuationToken))
                break;

            response = await GetComponentsAsync(response.continuationToken);
        }
    }

    /// <summary>
    /// GetStreamAsync throws on a non-success status. The returned stream is read by the caller
    /// after this method's client has been disposed.
    /// </summary>
    private async Task<Stream> DownloadArtifactAsync(string uri, CancellationToken cancellationToken)
    {
        using var client = this.CreateClient();
        return await client.GetStreamAsync(uri, cancellationToken);
    }

    /// <summary>
    /// Reads the apt hosted repository settings; the import uses only the distribution from them.
    /// </summary>
    private async Task<NexusDebianRepository?> GetDebianRepositoryAsync(string repositoryName, CancellationToken cancellationToken)
    {
        var uri = $"/service/rest/v1/repositories/apt/hosted/{repositoryName}";
        using var client = this.CreateClient();
        using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        return await JsonSerializer.DeserializeAsync<NexusDebianRepository>(
            await response.Content.ReadAsStreamAsync(cancellationToken),
            cancellationToken: cancellationToken
        );
    }

    /// <summary>
    /// Reads the docker hosted repository settings that ImportDockerAsync uses to find the registry
    /// endpoint.
    /// </summary>
    private async Task<NexusDockerRepository?> GetDockerRepositoryAsync(string repositoryName, CancellationToken cancellationToken)
    {
        var uri = $"/service/rest/v1/repositories/docker/hosted/{repositoryName}";
        using var client = this.CreateClient();
        using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        return await JsonSerializer.DeserializeAsync<NexusDockerRepository>(
            await response.Content.ReadAsStreamAsync(cancellationToken),
            cancellationToken: cancellationToken
        );
    }

    /// <summary>
    /// Creates a new client for each call. The basic credential is the Base64 of the UTF-8 bytes of
    /// "user:password"; for example, user "a" with password "b" encodes "a:b".
    /// </summary>
    private HttpClient CreateClient()
    {
        var client = SDK.CreateHttpClient();

        if (!string.IsNullOrWhiteSpace(this.UserName) && !string.IsNullOrWhiteSpace(this.Password))
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("basic", Convert.ToBase64String(PrivobexLib.UTF8Encoding.GetBytes(this.UserName + ":" + this.Password)));

        // Nexus service API and repo endpoints are at root
        client.BaseAddress = new Uri(this.ServiceUrl!.TrimEnd('/') + "/");
        // The API paths start with "/", so they resolve against the host root and drop any path in
        // ServiceUrl. Asset download URLs are absolute and ignore the base address.
        return client;
    }

    /// <summary>
    /// Several feed types share one Nexus format: Debian and Debian2 map to apt, Maven and Maven2
    /// map to maven2, and NuGet, Chocolatey and PowerShell map to nuget. Any type not listed throws
    /// InvalidOperationException.
    /// </summary>
    private static string ConvertFeedTypeToNexusFormat(FeedType type)
    {
        return type switch
        {
            FeedType.Debian or FeedType.Debian2 => "apt",
            FeedType.Cargo => "cargo",
            FeedType.Composer => "composer",
            FeedType.Conan => "conan",
            FeedType.Conda => "conda",
            FeedType.Docker => "docker",
            FeedType.Helm => "helm",
            FeedType.Maven or FeedType.Maven2 => "maven2",
            FeedType.Npm => "npm",
            FeedType.NuGet or FeedType.Chocolatey or FeedType.PowerShell => "nuget",
            FeedType.Pypi => "pypi",
            FeedType.Cran => "r",
            FeedType.RubyGems => "rubygems",
            FeedType.Rpm => "yum",
            _ => throw new InvalidOperationException($"Unsupported feed type: {type}.")
        };
    }

    /// <summary>
    /// Assets are processed one at a time. A failure on one asset is logged and skipped, while
    /// cancellation stops the run at the next check.
    /// </summary>
    public override async Task ExecuteImportAsync(FeedImportExecutionContext context)
    {
        var feed = context.Feed;
        var options = (SonaImportOptions)context.ImportOptions;
        var connectionTypeName = !string.IsNullOrWhiteSpace(this.UserName) ? $"as {this.UserName}" : "anonymously";

        context.Log.LogInformation($"Importing {feed.Data.FeedType_Name} {feed.TypeInfo.PackageTypeName.ToLower()}s from a Nexus server at {this.ServiceUrl}");
        context.Log.LogInformation($"Connecting {connectionTypeName}");

        int importedComponentVersions = 0;
        // The whole component list is buffered before any download so SetTotalPackages gets an
        // exact count. If cancellation happens while listing, the list is partial.
        var components = await this.GetComponentsAsync(options.RepositoryName, context.CancellationToken).ToListAsync();

        context.SetTotalPackages(components.Count);

        string? debianDistribution = null;
        // Only Debian2 feeds fetch the distribution. If that response is null, the distribution
        // stays null and the qualifier below is built with an empty distro value.
        if (feed.FeedType == FeedType.Debian2)
        {
            var debianRepository = await this.GetDebianRepositoryAsync(options.RepositoryName, context.CancellationToken);
            debianDistribution = debianRepository?.apt.distribution;
        }

        // Docker feeds are tested first, so they always go through ImportDockerAsync even if they
        // also implement IPackageFeed.
        if (feed is Feeds.Docker.DockerFeed dockerFeed)
        {
            await this.ImportDockerAsync(context, options, dockerFeed, components);
        }
        else if (feed is IPackageFeed packageFeed)
        {
            foreach (var component in components)
            {
                // Cancellation between components breaks out of the loop, while the checks inside
                // the asset loop return from the method at once.
                var cancellationToken = context.CancellationToken;
                if (cancellationToken.IsCancellationRequested)
                    break;

                // Example: group "org.example" and name "lib" give "org.example/lib"; with no
                // group, only the name is used.
                context.SetDownloadName((string.IsNullOrWhiteSpace(component.group) ? string.Empty : component.group + "/") + component.name);
                context.IncrementDownloadIndex();
                context.Log.LogInformation($"Importing {(string.IsNullOrWhiteSpace(component.group) ? string.Empty : component.group + "/")}{component.name} {component.version}...");

                // A component can have several assets, and each one is downloaded and added
                // separately.
                foreach (var asset in component.assets)
                {
                    cancellationToken = context.CancellationToken;
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    // The try block covers a single asset. An OperationCanceledException is caught
                    // by the general handler and logged as an error, and the next cancellation
                    // check then ends the loop.
                    try
                    {
                        // The download stream is disposed at the end of each asset's iteration,
                        // after AddPackageAsync has consumed it.
                        using var artifactStream = await this.DownloadArtifactAsync(asset.downloadUrl, context.CancellationToken);

                        // Checked again after the download so that nothing is added once
                        // cancellation has been requested.
                        cancellationToken = context.CancellationToken;
                        if (cancellationToken.IsCancellationRequested)
                            return;

                        if (feed.FeedType == FeedType.Maven2)
                        {
                            context.Log.LogInformation($"Importing artifact {asset.path}...");

                            var mavenFile = new Feeds.Maven2.ParsedMavenPath(asset.path);
                            // Hash sidecar files and files that Maven2Feed marks as ignorable are
                            // skipped, because the feed produces its own.
                            if (mavenFile.HashExtension is not null || Feeds.Maven2.Maven2Feed.ShouldIgnoreFileForImport(PathEx.GetFileName(asset.path)))
                            {
                                context.Log.LogDebug($"Ignoring {mavenFile.FileName}, hash files are generated by ProGet.");
                                continue;
                            }

                            // The package name and version come from the asset path, not from the
                            // component fields. A path that cannot be parsed is skipped with a
                            // debug message.
                            if (!mavenFile.TryGetPUrl(out var pUrl))
                            {
                                context.Log.LogDebug($"Ignoring {asset.path}, could not parse name and version.");
                                continue;
                            }

                            context.Log.LogInformation($"Importing file {mavenFile.FileName}...");
                            // On every branch that builds an identifier, EnsureDatabaseIdAsync is
                            // awaited before AddPackageAsync.
                            await pUrl!.EnsureDatabaseIdAsync();
                            await packageFeed.AddPackageAsync(
                                    artifactStream,
                                    InstallPackageOptions.Overwrite,
                                    new PackageInstallMetadata()
                                    {
                                        PUrl = pUrl,
                                        FileName = mavenFile.FileName,
                                        Published = options.SetPublishedDate ? asset.lastModified?.ToUniversalTime() : null
                                    },
                                    context.CancellationToken);
                        }
                        else if (feed.FeedType == FeedType.RubyGems || feed.FeedType == FeedType.Pypi)
                        {
                            // No identifier is supplied here, so the feed works out the package
                            // identity from the uploaded file.
                            var fileName = PathEx.GetFileName(asset.path);
                            context.Log.LogInformation($"Importing file {fileName}...");

                            // Example: "pkg-1.0.tar.gz" is accepted only if one of the feed's
                            // PackageFileExtensions is a case-insensitive suffix of it.
                            if (!packageFeed.PackageFileExtensions.Any(e => fileName.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
                            {
                                context.Log.LogInformation($"Cannot import {fileName}, file type not supported...");
                                continue;
                            }

                            await packageFeed.AddPackageAsync(
                                    artifactStream,
                                    InstallPackageOptions.Overwrite,
                                    new PackageInstallMetadata()
                                    {
                                        FileName = fileName,
                                        Published = options.SetPublishedDate ? asset.lastModified?.ToUniversalTime() : null
                                    },
                                    context.CancellationToken);
                        }
                        else if (feed.FeedType == FeedType.Debian2)
                        {
                            context.Log.LogInformation($"Importing file {PathEx.GetFileName(asset.path)}...");
                            // Example: distribution "jammy" and group "amd64" give the qualifier
                            // "distro=jammy&arch=amd64". With a blank group, the arch part is left
                            // out.
                            var pUrl = new PackageVersionId(new PackageNameId(feed.FeedType, component.name), component.version, new PUrlQualifier($"distro={debianDistribution}" + (string.IsNullOrWhiteSpace(component.group) ? string.Empty : $"&arch={component.group}")));
                            await pUrl.EnsureDatabaseIdAsync();
                            await packageFeed.AddPackageAsync(
                                    artifactStream,
                                    InstallPackageOptions.Overwrite,
                                    new PackageInstallMetadata()
                                    {
                                        PUrl = pUrl,
                                        FileName = PathEx.GetFileName(asset.path),
                                        DebianDistribution = debianDistribution,
                                        Published = options.SetPublishedDate ? asset.lastModified?.ToUniversalTime() : null
                                    },
                                    context.CancellationToken);
                        }
                        else if (feed.FeedType == FeedType.Cargo)
                        {
                            // The comparison is case-sensitive, so only an exact "config.json" is
                            // skipped.
                            if (PathEx.GetFileName(asset.path).Equals("config.json"))
                            {
                                context.Log.LogDebug($"ProGet will generate its own config.json, skipping...");
                                continue;
                            }

                            // Assets served as text/plain are treated as index files and skipped.
                            if (asset.contentType?.Equals("text/plain", StringComparison.OrdinalIgnoreCase) == true)
                            {
                                context.Log.LogDebug($"ProGet will generate its own index files, skipping...");
                                continue;
                            }

                            context.Log.LogInformation($"Importing file {asset.path}...");
                            // AH.NullIf turns an empty group into null so that no namespace is
                            // set. A non-empty group is passed through as the namespace.
                            var pUrl = new PackageVersionId(new PackageNameId(feed.FeedType, component.name, AH.NullIf(component.group, string.Empty)), component.version);
                            await pUrl.EnsureDatabaseIdAsync();
                            await packageFeed.AddPackageAsync(
                                    artifactStream,
                                    InstallPackageOptions.Overwrite,
                                    new PackageInstallMetadata()
                                    {
                                        PUrl = pUrl,
                                        FileName = PathEx.GetFileName(asset.path),
                                        Published = options.SetPublishedDate ? asset.lastModified?.ToUniversalTime() : null
                                    },
                                    context.CancellationToken);
                        }
                        else
                        {
                            // All remaining feed types use the component's group, name and version
                            // directly as the identifier.
                            var pUrl = new PackageVersionId(new PackageNameId(feed.FeedType, component.name, AH.NullIf(component.group, string.Empty)), component.version);
                            await pUrl.EnsureDatabaseIdAsync();

                            await packageFeed.AddPackageAsync(
                                    artifactStream,
                                    InstallPackageOptions.Overwrite,
                                    new PackageInstallMetadata()
                                    {
                                        PUrl = pUrl,
                                        FileName = PathEx.GetFileName(asset.path),
                                        Published = options.SetPublishedDate ? asset.lastModified?.ToUniversalTime() : null
                                    },
                                    context.CancellationToken);
                        }

                        // Counts assets that were added, not components. Assets skipped with
                        // continue inside the try block are not counted.
                        importedComponentVersions++;
                    }
                    catch (PackageAlreadyExistsException)
                    {
                        // An existing package is only warned about, and the import goes on with
                        // the next asset.
                        context.Log.LogWarning($"Package {(string.IsNullOrWhiteSpace(component.group) ? string.Empty : component.group + "/")}{component.name} {component.version} already exists, skipping import.");
                        continue;
                    }
                    catch (Exception ex)
                    {
                        context.Log.LogError($"Failed to import {(string.IsNullOrWhiteSpace(component.group) ? string.Empty : component.group + "/")}{component.name} {component.version}: {ex.Message}.  Continuing...");
                        continue;
                    }
                }

                // Written after each component, with the running total so far.
                context.Log.LogInformation($"Import complete.  Imported {importedComponentVersions} component versions and artifacts");
            }
        }
        else
        {
            // Reached after the component list has already been fetched; nothing is imported.
            context.Log.LogError("Feed Import requires a Standard Package Feed");
        }
    }

    /// <summary>
    /// The registry base URI comes either from the override option or from the repository's Nexus
    /// docker settings. A single client with that base address then pulls one manifest per
    /// component.
    /// </summary>
    private async Task ImportDockerAsync(FeedImportExecutionContext context, SonaImportOptions options, Feeds.Docker.DockerFeed feed, List<NexusComponent> components)
    {
        UriBuilder uriBuilder;
        if (!string.IsNullOrWhiteSpace(options.DockerApiOVerrideUrl))
        {
            // The path is given a trailing slash so that relative manifest paths are appended to
            // it; for example, an override ending in "/v2" becomes "/v2/".
            uriBuilder = new UriBuilder(options.DockerApiOVerrideUrl.Trim());
            uriBuilder.Path = uriBuilder.Path.TrimEnd('/') + '/';
        }
        else
        {
            // If the repository settings cannot be read, an error is logged and no images are
            // imported.
            var repository = await this.GetDockerRepositoryAsync(options.RepositoryName, context.CancellationToken);
            if (repository == null)
            {
                context.Log.LogError("Could not retrieve repository settings.");
                return;
            }

            // With no url in the settings, it falls back to ServiceUrl + "/repository/" + the
            // repository name.
            uriBuilder = new UriBuilder(repository.url ?? (this.ServiceUrl!.TrimEnd('/') + "/repository/" + options.RepositoryName));
            if (repository.docker.httpsPort.HasValue && uriBuilder.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase))
                uriBuilder.Scheme = "https";

            if (uriBuilder.Scheme == "https")
                uriBuilder.Port = repository.docker.httpsPort ?? uriBuilder.Port;
            else
                uriBuilder.Port = repository.docker.httpPort ?? uriBuilder.Port;

            // Example: subdomain "docker" on host "nexus" gives host "docker.nexus".
            if (!string.IsNullOrWhiteSpace(repository.docker.subdomain))
                uriBuilder.Host = repository.docker.subdomain + "." + uriBuilder.Host;

            // A null pathEnabled counts as false. The registry path replaces any path from the
            // url, giving "/v2/" or "/v2/{repository}/".
            if (repository.docker.pathEnabled ?? false)
                uriBuilder.Path = "/v2/" + options.RepositoryName + "/";
            else
                uriBuilder.Path = "/v2/";
        }

        // The base address from CreateClient is replaced with the registry URI, while the
        // Authorization header, if any, is kept.
        using var client = this.CreateClient();
        client.BaseAddress = uriBuilder.Uri;
        foreach (var component in components)
        {
            var cancellationToken = context.CancellationToken;
            if (cancellationToken.IsCancellationRequested)
                break;

            // The component name is parsed as the Docker repository name and its version is used
            // as the tag.
            var name = component.name;
            var tag = component.version;
            context.SetDownloadName(name + ":" + tag);
            context.Log.LogInformation($"Importing {name}:{tag}...");

            // The published date comes from the first asset's lastModified only, or is null when
            // the option is off or there are no assets.
            await this.PullDockerManifestAsync(
                client,
                feed,
                Feeds.Docker.DockerRepositoryName.Parse(name),
                tag,
                options.SetPublishedDate ? component.assets.FirstOrDefault()?.lastModified?.ToUniversalTime() : null,
                context.Log,
                context.CancellationToken
            );
        }
    }

    /// <summary>
    /// Property names are lowercase to match the JSON field names. System.Text.Json enforces
    /// required members and throws when one is missing.
    /// </summary>
    private sealed class NexusRepository
    {
        public required string name { get; set; }
        public required string format { get; set; }
        public required string type { get; set; }
    }

    private sealed class NexusDebianRepository
    {
        public required string name { get; set; }
        /// <summary>
        /// Holds the apt-specific settings; only distribution is read.
        /// </summary>
        public required NexusDebianRepositoryAttributes apt { get; set; }
    }

    private sealed class NexusDebianRepositoryAttributes
    {
        public required string distribution { get; set; }
    }

    private sealed class NexusDockerRepository
    {
        public required string name { get; set; }
        public required string url { get; set; }
        /// <summary>
        /// When url is null, ImportDockerAsync builds a fallback address.
        /// </summary>
        public required NexusDockerRepositoryAttributes docker { get; set; }
    }

    private sealed class NexusDockerRepositoryAttributes
    {
        public required bool forceBasicAuth { get; set; }
        /// <summary>
        /// These optional values change the registry URI's scheme, port, host and path as
        /// ImportDockerAsync reads them.
        /// </summary>
        public int? httpPort { get; set; }
        public int? httpsPort { get; set; }
        public string? subdomain { get; set; }
        public bool? pathEnabled { get; set; }
    }

    private sealed class NexusComponentResponse
    {
        /// <summary>
        /// Even though items is required, the paging loop still treats a null value as an empty
        /// page.
        /// </summary>
        public required NexusComponent[] items { get; set; }
        /// <summary>
        /// Null or blank on the last page, which ends the paging loop.
        /// </summary>
        public string? continuationToken { get; set; }
    }

    private sealed class NexusComponent
    {
        public required string id { get; set; }
        public required string repository { get; set; }
        public required string format { get; set; }
        /// <summary>
        /// Optional. It becomes the display prefix, the namespace, or the Debian arch qualifier,
        /// depending on the feed.
        /// </summary>
        public string? group { get; set; }
        public required string name { get; set; }
        public required string version { get; set; }
        /// <summary>
        /// Each asset is downloaded and imported on its own.
        /// </summary>
        public required NexusAsset[] assets { get; set; }
    }

    private sealed class NexusAsset
    {
        /// <summary>
        /// An absolute URL, fetched directly with no base address involved.
        /// </summary>
        public required string downloadUrl { get; set; }
        /// <summary>
        /// Supplies the file name and, for Maven2, the parsed coordinates.
        /// </summary>
        public required string path { get; set; }
        public required string id { get; set; }
        public required string repository { get; set; }
        public required string format { get; set; }
        public string? contentType { get; set; }
        /// <summary>
        /// Used only when SetPublishedDate is on, converted to UTC.
        /// </summary>
        public DateTime? lastModified { get; set; }
    }
}
