/*
 * Imports packages from a remote ProGet server into a local feed, and validates and describes that
 * connection. ProGetImportService holds the persisted URL and credentials and builds a fresh
 * private Client for each operation. That Client lazily creates one authenticated HttpClient and
 * uses it for every REST call. An import first lists a feed's packages, then streams each
 * package's versions and copies them one by one. Docker feeds follow a separate path through the
 * registry's /v2 endpoints with a bearer token.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Web.Controls.Extensions;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.FeedImporters.ProGet;

/// <summary>
/// Feed import source that reads packages from another ProGet instance; its credential and URL
/// properties feed every Client created below.
/// </summary>
[DisplayName("ProGet")]
[Description("Connect to an instance of ProGet to and import packages using the Packages API.")]
public sealed class ProGetImportService : FeedImportService
{
    public override string FeedTypeName => "feed";

    /// <summary>
    /// Persisted encrypted; when set it takes precedence over user name and password in
    /// GetHttpClient and AuthenticateDockerAsync.
    /// </summary>
    [DisplayName("API Key")]
    [FieldEditMode(FieldEditMode.Password)]
    [Persistent(Encrypted = true)]
    public string? APIKey { get; set; }

    [DisplayName("User name")] 
    [Persistent]
    public string? UserName { get; set; }

    [DisplayName("Password")]
    [FieldEditMode(FieldEditMode.Password)]
    [Persistent(Encrypted = true)]
    public string? Password { get; set; }

    /// <summary>
    /// Overridden only to attach display metadata; storage stays in the base class.
    /// </summary>
    [DisplayName("ProGet server URL")]
    [PlaceholderText("e.g. https://proget.mycorp.local/")]
    public override string? ServiceUrl { get => base.ServiceUrl; set => base.ServiceUrl = value; }

    /// <summary>
    /// A user name of "api" is treated as key-based login, the same rule ExecuteImportAsync uses
    /// for its log line; a user name with no key gives a named description, and neither gives
    /// anonymous.
    /// </summary>
    public override RichDescription GetCredentialDescription()
    {
        if (!string.IsNullOrWhiteSpace(this.APIKey) || this.UserName == "api")
            return new RichDescription("Connect with an API key");
        else if (!string.IsNullOrWhiteSpace(this.UserName))
            return new RichDescription("Connect with " + this.UserName);
        else
            return new RichDescription("Connect anonymously");
    }
    /// <summary>
    /// Falls back to "unknown" when the host name cannot be extracted from ServiceUrl.
    /// </summary>
    public override RichDescription GetServiceDescription()
    {
        if (!this.TryGetServiceUrlHostName(out var hostName))
            hostName = "unknown";

        return new RichDescription("ProGet (", new Hilite(hostName), ")");
    }

    public override RichDescription GetConnectionDetailsMessage()
    {
        return new RichDescription(
            new P("Enter your ProGet Server's host URL and API Key or Username and Password to connect to ProGet's common packages API."),
            new Span("Note: The API Key or User requires permission to view and download packages.")
        );
    }

    /// <summary>
    /// Checks settings first, then the server version, then that the feed list can be read; each
    /// stage returns its own failure message, and exceptions are logged rather than thrown.
    /// </summary>
    public override async ValueTask<ValidationResults> ValidateAsync(CancellationToken cancellationToken = default)
    {
        // The check is against null, not blank, so an empty user name string alongside a key is
        // still rejected.
        if (this.APIKey != null)
        {
            if (this.UserName != null || this.Password != null)
                return new(false, "When API Key is specified, User name and Password must be left blank");
        }

        if (string.IsNullOrWhiteSpace(this.ServiceUrl))
            return new ValidationResults(false, "A Server URL is required.");


        // The URL check must come before this, because the Client's lazy HttpClient throws
        // ArgumentException on a blank ServiceUrl.
        var client = new Client(this);

        try
        {
            // The tuple from GetServerReleaseNumberAsync holds the releaseNumber property first
            // and versionNumber second, and is deconstructed here in that order.
            var (version, buildDescription) = await client.GetServerReleaseNumberAsync(cancellationToken).ConfigureAwait(false);
            // A "DEV BUILD" second element skips the check; otherwise "23.0.5" passes (major 23),
            // while "6.0.10" or an unparseable string fails.
            if (!buildDescription.Equals("DEV BUILD")
                && (!System.Version.TryParse(version, out var ver) || ver.Major < 23)
            )
            {
                return new ValidationResults(false, $"ProGet version {version} is not supported. The common packages API is only supported in ProGet 2023 or later.");
            }
        }
        catch (Exception ex)
        {
            this.LogError(ex);
            return new ValidationResults(false, "Cannot identify the ProGet version. Packages can only be imported from ProGet 2023 and newer.  Please see the error listed in the diagnostics center for more information.");
        }

        // Enumerating the whole list proves both that the management API is reachable and that its
        // JSON parses; the count itself is not used.
        try
        {
            var feeds = 0;
            await foreach (var feed in client.GetFeedsAsync(null, cancellationToken).ConfigureAwait(false))
            {
                feeds++;
            }
            return true;
        }
        catch (Exception ex)
        {
            this.LogError(ex);
            return new ValidationResults(false, "Cannot retrieve list of feeds.  Please see the error listed in the diagnostics center for more information.");
        }
    }

    /// <summary>
    /// Feed names of the given type (all types when null), active feeds only, streamed from the
    /// management API.
    /// </summary>
    public IAsyncEnumerable<string> GetFeedsNamesAsync(FeedType? feedType, CancellationToken cancellationToken = default)
    {
        var client = new Client(this);
        return client.GetFeedsNamesAsync(feedType, cancellationToken);
    }

    /// <summary>
    /// Counts by enumerating the full package listing, so it costs a feed lookup plus the list
    /// request; for Docker feeds this also includes the version and connector check and the catalog
    /// call.
    /// </summary>
    public ValueTask<int> GetPackagesCountAsync(ProGetImportOptions importOptions, CancellationToken cancellationToken)
    {
        var client = new Client(this);
        return client.GetPackagesAsync(importOptions.FeedName, cancellationToken).CountAsync(cancellationToken);
    }

    /// <summary>
    /// Entry point for an import run; the destination feed comes from the context and the source
    /// feed name from the ProGet-specific import options.
    /// </summary>
    public override async Task ExecuteImportAsync(FeedImportExecutionContext context)
    {
        var service = this;
        var importOptions = (ProGetImportOptions)context.ImportOptions;
        var feedName = importOptions.FeedName;

        // Same precedence as GetCredentialDescription: key or "api" user, then named user, then
        // anonymous.
        var credentialDescription = !string.IsNullOrWhiteSpace(service.APIKey) || service.UserName == "api" ? "with an API key" : !string.IsNullOrWhiteSpace(service.UserName) ? $"as {service.UserName}" : "anonymously";
        context.Log.LogInformation($"Importing {context.Feed.FeedType} {context.Feed.TypeInfo.PackageTypeName.ToLower()}s from a ProGet server at {service.ServiceUrl}");
        context.Log.LogInformation("Connecting " + credentialDescription);

        // Docker feeds are not IPackageFeed targets, so they branch off before the type check
        // below.
        if(context.Feed is DockerFeed dockerFeed)
        {
            // Special import for docker
            await this.ImportDockerAsync(context, importOptions, dockerFeed);
            return;
        }

        if(context.Feed is not IPackageFeed destinationPackageFeed)
        {
            context.Log.LogError("Feed Import requires a Standard Package Feed");
            return;
        }

        var importedPackages = 0;
        

        var client = new Client(service);

        // Materialized so the total can be reported before any download starts; an unknown or
        // inactive source feed throws InvalidOperationException here.
        var packageList = await client.GetPackagesAsync(feedName, context.CancellationToken).ToListAsync();
        context.SetTotalPackages(packageList.Count);

        // GetPackagesAsync puts the group (possibly null) in the first element and the name in the
        // second, so package here holds the group and group holds the name.
        foreach (var (package, group) in packageList)
        {
            // With group "acme" and name "lib" the label is "acme/lib"; with no group it is just
            // "lib".
            context.SetDownloadName($"{(string.IsNullOrWhiteSpace(package) ? string.Empty : package + "/")}{group}");
            context.IncrementDownloadIndex();

            // Versions are fetched per package and streamed, so a failing versions request aborts
            // the whole import rather than one package.
            await foreach (var versionTuple in client.GetVersionsAsync(feedName, package, group, context.CancellationToken))
            {
                var pUrl = versionTuple.Item1;
                var publishDate = versionTuple.Item2;
                // Cancellation returns early without the completion log line; it is checked again
                // after the download and after each package.
                if (context.CancellationToken.IsCancellationRequested)
                    return;

                context.SetDownloadName($"{pUrl.GroupAndName} {pUrl.PackageVersion}");

                context.Log.LogInformation($"Importing {pUrl.GroupAndName} {pUrl.PackageVersion}{(string.IsNullOrEmpty(pUrl.Qualifier) ? string.Empty : " " + pUrl.Qualifier)}...");

                // The stream is disposed at the end of each version iteration, after
                // AddPackageAsync has consumed it.
                using var packageData = await client.DownloadPackageAsync(feedName, pUrl, context.CancellationToken);

                // A null stream is logged and skipped, so one missing package does not stop the
                // run.
                if (packageData == null)
                {
                    context.Log.LogWarning("Failed to download package");
                    continue;
                }

                if (context.CancellationToken.IsCancellationRequested)
                    return;



                try
                {
                    // A database id for the version identity is ensured before the package is
                    // added under it.
                    var packageGuid = PackageVersionId.FromPUrl(pUrl);
                    await packageGuid.EnsureDatabaseIdAsync();

                    // The source publish date is kept only when SetPublishedDate is on; otherwise
                    // null is passed and the destination decides.
                    await destinationPackageFeed.AddPackageAsync(packageData, InstallPackageOptions.Default, new() { PUrl =  packageGuid, Published = importOptions.SetPublishedDate ? publishDate : null }, context.CancellationToken);

                    importedPackages++;
                }
                catch (PackageAlreadyExistsException)
                {
                    // Duplicates are warned about and not counted, so re-running an import only
                    // adds versions missing from the destination.
                    context.Log.LogWarning($"Package {pUrl.GroupAndName} {pUrl.PackageVersion}{(string.IsNullOrEmpty(pUrl.Qualifier) ? string.Empty : " " + pUrl.Qualifier)} already exists, skipping import.");
                    continue;
                }
                catch(Exception ex)
                {
                    // Any other failure is logged and the loop moves to the next version; such
                    // packages are not counted either.
                    context.Log.LogError($"Failed to import {pUrl.GroupAndName} {pUrl.PackageVersion}: {ex.Message}");
                }
            }

            if (context.CancellationToken.IsCancellationRequested)
                return;
        }

        // The count covers only versions actually added, not those skipped or failed.
        context.Log.LogInformation($"Import complete.  Imported {importedPackages} packages");
    }

    /// <summary>
    /// Docker path: one HttpClient is pointed at the feed's registry root, authenticated once, and
    /// reused for every manifest pull.
    /// </summary>
    private async Task ImportDockerAsync(FeedImportExecutionContext context, ProGetImportOptions options, DockerFeed feed)
    {
        var service = this;
        var client = new Client(service);
        // For Docker, each tuple is (null, repository path after the feed prefix).
        var packageList = await client.GetPackagesAsync(options.FeedName, context.CancellationToken).ToListAsync();
        context.SetTotalPackages(packageList.Count);

        // A separate HttpClient from the Client's lazy one, so changing its BaseAddress and
        // Authorization does not affect the API calls made by GetVersionsAsync.
        using var httpClient = client.GetHttpClient();
        httpClient.BaseAddress = new Uri(service.ServiceUrl!.TrimEnd('/') + "/v2/" + options.FeedName + "/");
        // The token request runs before this assignment, so it still goes out with the default
        // basic header from GetHttpClient; afterwards the bearer token replaces it, or null leaves
        // anonymous access.
        httpClient.DefaultRequestHeaders.Authorization = await client.AuthenticateDockerAsync(httpClient, context.CancellationToken);

        // Authentication happens once before this loop, so a very long import relies on the single
        // token throughout.
        foreach (var (groupName, packageName) in packageList)
        {
            await foreach (var versionTuple in client.GetVersionsAsync(options.FeedName, groupName, packageName, context.CancellationToken))
            {
                var pUrl = versionTuple.Item1;
                var publishDate = versionTuple.Item2;

                // Rebuilds the repository path, for example group "app" and name "web" giving
                // "app/web", or just the name when there is no group.
                var packageKey = !string.IsNullOrWhiteSpace(pUrl.PackageGroupName) ? pUrl.PackageGroupName + "/" + pUrl.PackageName : pUrl.PackageName;
                context.SetDownloadName(packageKey + ":" + pUrl.PackageVersion);

                context.Log.LogInformation($"Importing {packageKey}:{pUrl.PackageVersion}...");
                // The created date is converted to UTC and passed only when SetPublishedDate is
                // on.
                await PullDockerManifestAsync(httpClient, feed, DockerRepositoryName.Parse(packageKey), pUrl.PackageVersion, options.SetPublishedDate ? publishDate?.ToUniversalTime() : null, context.Log, context.CancellationToken);
            }

            // Here the index advances after a repository's tags are processed, while the standard
            // path advances it before.
            context.IncrementDownloadIndex();
        }
    }

    #region Client

    /// <summary>
    /// Short-lived helper around a single service's settings; it reads them on every call, so
    /// changes to the service after construction take effect.
    /// </summary>
    private sealed class Client
    {
        /// <summary>
        /// Created on first use so that constructing a Client never throws, even when ServiceUrl is
        /// blank.
        /// </summary>
        private readonly Lazy<HttpClient> http;
        private readonly ProGetImportService service;

        public Client(ProGetImportService service)
        {
            this.service = service;
            this.http = new Lazy<HttpClient>(this.GetHttpClient);
        }

        /// <summary>
        /// Reads the health endpoint and requires both version properties to be JSON strings,
        /// throwing InvalidDataException otherwise.
        /// </summary>
        public async Task<(string versionNumber, string releaseNumber)> GetServerReleaseNumberAsync(CancellationToken cancellationToken = default)
        {
            using var response = await this.http.Value.GetAsync("health?format=json", cancellationToken).ConfigureAwait(false);
            using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // A non-success status throws HttpRequestException first; only a successful status
            // with no body reaches the InvalidDataException.
            if (stream is null)
            {
                response.EnsureSuccessStatusCode();
                throw new InvalidDataException("Server did not respond with with a content body for health api.");
            }

            // The body is parsed regardless of status code, so an error response that is not a
            // JSON object surfaces as the object check below.
            using var json = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (json.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("Invalid JSON: expected object.");

            if (!json.RootElement.TryGetProperty("versionNumber", out var versionElement) || versionElement.ValueKind != JsonValueKind.String)
                throw new InvalidDataException("Invalid JSON: expected versionNumber string property.");

            if (!json.RootElement.TryGetProperty("releaseNumber", out var buildDescriptionElement) || buildDescriptionElement.ValueKind != JsonValueKind.String)
                throw new InvalidDataException("Invalid JSON: expected releaseNumber string property.");

            // The first element is the releaseNumber string and the second the versionNumber
            // string; callers deconstruct them in that order.
            return (buildDescriptionElement.GetString()!, versionElement.GetString()!);
        }

        /// <summary>
        /// Produces a list of Feeds from ProGet's Management Api
        /// </summary>
        public async IAsyncEnumerable<ProGetFeedInfo> GetFeedsAsync(FeedType? feedType, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // GetStreamAsync throws on a non-success status, so an unauthorized key fails here
            // before any parsing.
            using var stream = await this.http.Value.GetStreamAsync("api/management/feeds/list", cancellationToken).ConfigureAwait(false);

            using var json = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);

            foreach (var feed in json.RootElement.EnumerateArray())
            {
                // Feeds explicitly marked inactive are skipped; a missing "active" property counts
                // as active.
                if (feed.TryGetProperty(Utf8Strings.Active, out var activeElement) && !activeElement.GetBoolean())
                    continue;

                var name = feed.GetProperty(Utf8Strings.Name).GetString()!;

                // Feed types not present in the FeedType enum are skipped silently, compared
                // case-insensitively.
                if (!Enum.TryParse<FeedType>(feed.GetProperty(Utf8Strings.FeedType).GetString(), ignoreCase: true, out var type))
                    continue;

                if (feedType.HasValue && type != feedType.Value)
                    continue;

                bool canPublish = false;
                // Only a literal JSON true enables publishing; absent, false or non-boolean values
                // leave it false.
                if (feed.TryGetProperty(Utf8Strings.CanPublish, out var canPublishElement) && canPublishElement.ValueKind == JsonValueKind.True)
                    canPublish = true;

                string? endpointUrl = null;
                if (feed.TryGetProperty(Utf8Strings.EndpointUrl, out var endpointUrlElement) && endpointUrlElement.ValueKind == JsonValueKind.String)
                    endpointUrl = endpointUrlElement.GetString();

                if (endpointUrl == null)
                {
                    endpointUrl = new Uri(this.http.Value.BaseAddress!, "endpoints/" + Uri.EscapeDataString(name)).ToString();
                }

                // A missing connectors property gives an empty array, which EnsureDockerImport
                // treats as no connectors.
                var connectors = feed.TryGetProperty(Utf8Strings.Connectors, out var connectorsElement)
                    ? connectorsElement.EnumerateArray().Select(s => s.GetString()!).ToArray()
                    : Array.Empty<string>()
                    ;

                // The browse URL is always derived locally as base address plus "feeds/" and the
                // escaped name.
                yield return new ProGetFeedInfo(type, name, endpointUrl, new Uri(this.http.Value.BaseAddress!, "feeds/" + Uri.EscapeDataString(name)).ToString(), canPublish, connectors);
            }
        }

        /// <summary>
        /// Get a single Feed info from ProGet's Management Api
        /// </summary>
        public async Task<ProGetFeedInfo?> GetFeedAsync(string feedName, CancellationToken cancellationToken = default)
        {
            // Same parsing rules as GetFeedsAsync, applied to one feed object; the name goes into
            // the path unescaped.
            using var stream = await this.http.Value.GetStreamAsync($"api/management/feeds/get/{feedName}", cancellationToken).ConfigureAwait(false);

            using var json = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);

            var feed = json.RootElement;
            // Inactive feeds and unknown types return null, which callers turn into "does not
            // exist or is not accessible".
            if (feed.TryGetProperty(Utf8Strings.Active, out var activeElement) && !activeElement.GetBoolean())
                return null;

            var name = feed.GetProperty(Utf8Strings.Name).GetString()!;
            if (!Enum.TryParse<FeedType>(feed.GetProperty(Utf8Strings.FeedType).GetString(), ignoreCase: true, out var type))
                return null;

            bool canPublish = false;
            if (feed.TryGetProperty(Utf8Strings.CanPublish, out var canPublishElement) && canPublishElement.ValueKind == JsonValueKind.True)
                canPublish = true;

            string? endpointUrl = null;
            if (feed.TryGetProperty(Utf8Strings.EndpointUrl, out var endpointUrlElement) && endpointUrlElement.ValueKind == JsonValueKind.String)
                endpointUrl = endpointUrlElement.GetString();

            if (endpointUrl == null)
            {
                endpointUrl = new Uri(this.http.Value.BaseAddress!, "endpoints/" + Uri.EscapeDataString(name)).ToString();
            }

            var connectors = feed.TryGetProperty(Utf8Strings.Connectors, out var connectorsElement)
                ? connectorsElement.EnumerateArray().Select(s => s.GetString()!).ToArray()
                : Array.Empty<string>()
                ;

            return new ProGetFeedInfo(type, name, endpointUrl, new Uri(this.http.Value.BaseAddress!, "feeds/" + Uri.EscapeDataString(name)).ToString(), canPublish, connectors);
        }

        /// <summary>
        /// Projects GetFeedsAsync to names, keeping its active-only and type filtering.
        /// </summary>
        public async IAsyncEnumerable<string> GetFeedsNamesAsync(FeedType? feedType, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach(var feed in this.GetFeedsAsync(feedType, cancellationToken))
            {
                yield return feed.Name;
            }
        }

        /// <summary>
        /// Produces a list of packages within a feed
        /// </summary>
        public async IAsyncEnumerable<(string package, string group)> GetPackagesAsync(string feed, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Resolves the feed first because the feed type decides which API is used, and to fail
            // early with a clear message.
            var feedInfo = await this.GetFeedAsync(feed, cancellationToken) ?? throw new InvalidOperationException($"The feed '{feed}' does not exist or is not accessible.");

            // For Docker the first tuple element is always null and the second is the repository
            // path; for other types the first is the group and the second the name.
            if(feedInfo.Type == FeedType.Docker)
            {
                // docker has a different interface
                await this.EnsureDockerImport(feedInfo, cancellationToken);

                // The leading slash makes this resolve against the host root of BaseAddress rather
                // than any path in ServiceUrl.
                using var httpRequest = new HttpRequestMessage(HttpMethod.Get, "/v2/_catalog");
                // the base proget API pro/docker api doesn't support authentication in the dynamic api, so we need to authenticate against it.
                if (!string.IsNullOrWhiteSpace(service.UserName) || !string.IsNullOrWhiteSpace(service.APIKey))
                {
                    httpRequest.Headers.Authorization = await this.AuthenticateDockerAsync(this.http.Value, cancellationToken);
                }
                using var httpResponse = await this.http.Value.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
                using var stream = await httpResponse.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                using var json = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
                if (!json.RootElement.TryGetProperty(Utf8Strings.Repositories, out var repositoryElement))
                    yield break;

                // The catalog spans all registries on the server, so entries are filtered to this
                // feed by prefix.
                foreach (var repository in repositoryElement.EnumerateArray())
                {
                    var repositoryName = repository.GetString();
                    // Case-insensitive prefix: with feed "images", "Images/app/web" yields
                    // "app/web" and "other/app" is skipped.
                    if (repositoryName?.StartsWith(feed + "/", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        yield return (null, repositoryName.Substring((feed + "/").Length))!;
                    }
                }
            }
            else
            {
                // Lists each package once via its latest version; a missing or non-string group
                // becomes null.
                using var stream = await this.http.Value.GetStreamAsync($"api/packages/{feed}/latest", cancellationToken).ConfigureAwait(false);
                using var json = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);

                foreach (var package in json.RootElement.EnumerateArray())
                {
                    var name = package.GetProperty(Utf8Strings.Name).GetString();
                    string? group = null;
                    if (package.TryGetProperty(Utf8Strings.Group, out var groupElement) && groupElement.ValueKind == JsonValueKind.String)
                        group = groupElement.GetString();

                    yield return (group!, name!);

                }
            }
        }

        /// <summary>
        /// Produces a list of versions for a package within a feed
        /// </summary>
        public async IAsyncEnumerable<(PUrl package, DateTime? publishDate)> GetVersionsAsync(string feed, string? group, string name, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Looks the feed up again for every package, so each call costs an extra management
            // request.
            var feedInfo = await this.GetFeedAsync(feed, cancellationToken) ?? throw new InvalidOperationException($"The feed '{feed}' does not exist or is not accessible.");

            // docker has a different interface
            if (feedInfo.Type == FeedType.Docker)
            {
                // Docker has no separate group, so a group is joined back into the repository
                // path, as in "app/web".
                var packageName = group != null ? group + "/" + name : name;
                using var httpRequest = new HttpRequestMessage(HttpMethod.Get, $"/v2/{feed}/{packageName}/tags/list");
                // the base proget API pro/docker api doesn't support authentication in the dynamic api, so we need to authenticate against it.
                if (!string.IsNullOrWhiteSpace(service.UserName) || !string.IsNullOrWhiteSpace(service.APIKey))
                {
                    httpRequest.Headers.Authorization = await this.AuthenticateDockerAsync(this.http.Value, cancellationToken);
                }

                // These headers ask for the extended tags format, an object keyed by tag, limited
                // to locally stored images.
                httpRequest.Headers.Add("X-ProGet-ExtendedDockerApi", "true");
                httpRequest.Headers.Add("X-ProGet-DockerLocalOnly", "true");

                using var httpResponse = await this.http.Value.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
                using var stream = await httpResponse.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                using var json = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
                if (!json.RootElement.TryGetProperty(Utf8Strings.Tags, out var tagsElement))
                    yield break;

                // Each property name is a tag; the value object may carry a "created" timestamp,
                // and a missing one gives a null publish date.
                foreach (var tag in tagsElement.EnumerateObject())
                {
                    var tagName = tag.Name;
                    var tagElement = tag.Value;
                    DateTime? created = tagElement.TryGetProperty(Utf8Strings.Created, out var createdElement) ? createdElement.GetDateTime() : null;
                    yield return (new PUrl("docker", packageName, tagName), created);
                }
            }
            else
            {
                // A null group is sent as an empty group parameter.
                using var stream = await this.http.Value.GetStreamAsync($"api/packages/{feed}/versions?group={group ?? string.Empty}&name={name}", cancellationToken).ConfigureAwait(false);

                using var json = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);

                foreach (var package in json.RootElement.EnumerateArray())
                {
                    var purl = package.GetProperty(Utf8Strings.PUrl).GetString();
                    // Unlike the Docker branch, "published" is required here and a missing
                    // property throws.
                    var publishDate = package.GetProperty(Utf8Strings.Published).GetDateTime();

                    yield return (PUrl.Parse(purl!), publishDate);
                }
            }
        }

        /// <summary>
        /// Authenticates against the docker registry and returns the header that can complete the login
        /// </summary>
        public async Task<AuthenticationHeaderValue?> AuthenticateDockerAsync(HttpClient client, CancellationToken cancellationToken)
        {
            // The client has no way to authenticate, so we need to do the authentication here
            if (!string.IsNullOrWhiteSpace(service.UserName) || !string.IsNullOrWhiteSpace(service.APIKey))
            {
                // Requested through the given client, so its base address and default headers
                // apply; without a key, the user's basic header from GetHttpClient is what
                // authenticates this request.
                using var authRequest = new HttpRequestMessage(HttpMethod.Get, "/v2/_auth");

                // With a key, the login is sent as basic credentials with the fixed user name
                // "api", matching the "api" user rule used for descriptions.
                if (!string.IsNullOrWhiteSpace(service.APIKey))
                {
                    var auth = PrivobexLib.UTF8Encoding.GetBytes($"api:{service.APIKey}");
                    authRequest.Headers.Authorization = new("basic", Convert.ToBase64String(auth));
                }

                using var authResponse = await client.SendAsync(authRequest, cancellationToken).ConfigureAwait(false);
                authResponse.EnsureSuccessStatusCode();
                using var stream = authResponse.Content.ReadAsStream(cancellationToken);
                using var json = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
                // A missing or blank token is treated as an authentication failure, never as
                // anonymous access.
                var token = json.RootElement.TryGetProperty("token", out var tokenElement) ? tokenElement.GetString() : null;
                if (string.IsNullOrWhiteSpace(token))
                {
                    throw new UnauthorizedAccessException("Cannot authenticate against the Docker feed.");
                }
                return new("bearer", token);
            }
            return null;
        }

        /// <summary>
        /// Servers older than 25.0.13, or whose version does not parse, may only be imported from
        /// when the registry has no connectors; a "DEV BUILD" second element skips the check.
        /// </summary>
        private async Task EnsureDockerImport(ProGetFeedInfo remoteFeed, CancellationToken cancellationToken = default)
        {
            // If the feed is a docker feed, we need to make sure that we're pulling from the local only registry, which is a new feature just
            // for this purpose added in 25.0.13.
            if (remoteFeed.Type != FeedType.Docker)
                return;

            // Uses the same tuple order as ValidateAsync.
            var (version, buildDescription) = await this.GetServerReleaseNumberAsync(cancellationToken).ConfigureAwait(false);
            if (!buildDescription.Equals("DEV BUILD")
                && (!System.Version.TryParse(version, out var ver) || ver < new System.Version(25, 0, 13))
            )
            {
                // For example "25.0.12" with one connector throws, "25.0.13" passes, and "25.0"
                // (build component undefined, so lower) throws when connectors exist.
                if (remoteFeed.Connectors.Length > 0)
                {
                    throw new InvalidOperationException($"The {remoteFeed.Name} docker registry has connectors configured.  You must remove all connectors from the registry prior to importing Docker images from the source feed.");
                }
            }
        }

        /// <summary>
        /// Gets a stream of the given package
        /// </summary>
        public Task<Stream> DownloadPackageAsync(string sourceFeed, PUrl purl, CancellationToken cancellationToken = default)
        {
            // The package URL string is form-encoded into the query; the server sends the package
            // bytes as a stream that the caller must dispose.
            return this.http.Value.GetStreamAsync($"api/packages/{sourceFeed}/download?purl={System.Web.HttpUtility.UrlEncode(purl.ToString())}", cancellationToken);
        }

        /// <summary>
        /// Builds the client used for all REST calls; ImportDockerAsync also calls it directly to
        /// get its own instance.
        /// </summary>
        public HttpClient GetHttpClient()
        {
            var serviceUrl = service.ServiceUrl;
            if (string.IsNullOrWhiteSpace(serviceUrl))
                throw new ArgumentException("ServiceUrl is required.");

            // The trailing slash is needed so relative paths such as "api/packages/..." are
            // appended to, not replacing, the last path segment.
            if (!serviceUrl.EndsWith('/'))
                serviceUrl += "/";

            var client = SDK.CreateHttpClient();
            client.BaseAddress = new Uri(serviceUrl);

            // An API key goes in the X-ApiKey header; basic auth is used only when both user name
            // and password are present, and a user name alone leaves the client anonymous.
            if (!string.IsNullOrWhiteSpace(service.APIKey))
            {
                client.DefaultRequestHeaders.Add("X-ApiKey", service.APIKey);
            }
            else if (!string.IsNullOrWhiteSpace(service.UserName) && !string.IsNullOrEmpty(service.Password))
            {
                var authHeader = PrivobexLib.UTF8Encoding.GetBytes($"{service.UserName}:{service.Password}");
                client.DefaultRequestHeaders.Authorization = new("basic", Convert.ToBase64String(authHeader));
            }
            return client;
        }

        /// <summary>
        /// Feed description as parsed from the management API; URLs are absolute strings and
        /// Connectors is never null.
        /// </summary>
        public sealed record ProGetFeedInfo(FeedType Type, string Name, string EndpointUrl, string BrowseUrl, bool CanPublish, string[] Connectors);

        /// <summary>
        /// UTF-8 property names passed to JsonElement lookups as byte spans, so the names need no
        /// transcoding on each lookup.
        /// </summary>
        private static class Utf8Strings
        {
            public static ReadOnlySpan<byte> Name => "name"u8;
            public static ReadOnlySpan<byte> Group => "group"u8;
            public static ReadOnlySpan<byte> Active => "active"u8;
            public static ReadOnlySpan<byte> FeedType => "feedType"u8;
            public static ReadOnlySpan<byte> CanPublish => "canPublish"u8;
            public static ReadOnlySpan<byte> EndpointUrl => "endpointUrl"u8;
            public static ReadOnlySpan<byte> Asset => "asset"u8;
            public static ReadOnlySpan<byte> ViewReleaseUrl => "viewReleaseUrl"u8;
            public static ReadOnlySpan<byte> ViewIssuesUrl => "viewIssuesUrl"u8;
            public static ReadOnlySpan<byte> Version => "version"u8;
            public static ReadOnlySpan<byte> Url => "url"u8;
            public static ReadOnlySpan<byte> Connectors => "connectors"u8;

            public static ReadOnlySpan<byte> PUrl => "purl"u8;
            public static ReadOnlySpan<byte> Number => "number"u8;
            public static ReadOnlySpan<byte> Resolved => "resolved"u8;

            public static ReadOnlySpan<byte> Type => "type"u8;

            public static ReadOnlySpan<byte> Repositories => "repositories"u8;
            public static ReadOnlySpan<byte> Tags => "tags"u8;
            public static ReadOnlySpan<byte> Created => "created"u8;
            public static ReadOnlySpan<byte> Published => "published"u8;

            public static ReadOnlySpan<byte> V => "V"u8;
            public static ReadOnlySpan<byte> M => "M"u8;
            public static ReadOnlySpan<byte> O => "O"u8;
            public static ReadOnlySpan<byte> L => "L"u8;
            public static ReadOnlySpan<byte> Vulnerability => "vulnerability"u8;
            public static ReadOnlySpan<byte> CanView => "canView"u8;
        }
    }
    #endregion
}
