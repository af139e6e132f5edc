/*
 * Imports packages from the local repositories of an Artifactory server into a feed, using only
 * its REST endpoints over HttpClient. ExecuteImportAsync reads the saved import options and lists
 * every file in the chosen repository with one deep storage listing. It then routes each file by
 * feed kind: Debian files get their distribution, name and version from an AQL property query,
 * Maven and Composer files get their identity parsed from the path, and other feeds take the file
 * as it is. Docker feeds skip the file listing and go through a catalog-and-tag walk instead. Each
 * request uses a fresh client from CreateClient, which chooses the credential from the persisted
 * fields. Per-file failures are logged and skipped, while cancellation ends the run at the next
 * check without the closing summary.
 */
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Composer;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.IO;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.Web.Controls.Extensions;

namespace Privobex.ProGet.FeedImporters.Artifactory;

[DisplayName("JFrog Artifactory")]
[Description("Import files stored from an Artifactory repository.")]
public sealed partial class ArtifactoryImportService : FeedImportService
{
    /// <summary>
    /// Kind of source item this importer reads from; GetRepositoriesAsync likewise asks the server
    /// only for type=local repositories.
    /// </summary>
    public override string FeedTypeName => "local repository";

    /// <summary>
    /// Marked for encrypted persistence. When non-blank it takes precedence over UserName and
    /// Password in CreateClient, and ExecuteImportAsync reports the connection as using an API key.
    /// </summary>
    [DisplayName("Access Token")]
    [FieldEditMode(FieldEditMode.Password)]
    [Persistent(Encrypted = true)]
    public string? APIKey { get; set; }

    /// <summary>
    /// Used with Password for Basic authentication only when APIKey is blank; the literal value
    /// "api" is still logged as an API-key connection.
    /// </summary>
    [DisplayName("User name")]
    [Persistent]
    public string? UserName { get; set; }

    [DisplayName("Password")]
    [FieldEditMode(FieldEditMode.Password)]
    [Persistent(Encrypted = true)]
    public string? Password { get; set; }

    /// <summary>
    /// Only consulted when APIKey is set: true sends the key in the X-JFrog-Art-Api header, false
    /// sends it as a Bearer token.
    /// </summary>
    [DisplayName("Use Legacy API Header")]
    [Description("Beginning in JFrog Artifactory 7.107.1 the old API Key and header is deprecated.  Enabling this option will use the \"X-JFrog-Art-Api\" header key to pass the API Key.")]
    [Persistent]
    public bool UseLegacyApiHeader { get; set; }

    /// <summary>
    /// Overridden only to relabel the setting; every endpoint URL below is built from this value
    /// with trailing slashes trimmed, so a value ending in a slash does not produce a double slash
    /// before /artifactory.
    /// </summary>
    [DisplayName("JFrog URL")]
    public override string ServiceUrl { get => base.ServiceUrl; set => base.ServiceUrl = value; }

    public override RichDescription GetServiceDescription()
        => new RichDescription("JFrog Artifactory (", new Hilite(this.ServiceUrl), ")");

    public override RichDescription GetCredentialDescription()
        => new("Connect with an Access Token");

    public override RichDescription GetConnectionDetailsMessage()
    {
        return new RichDescription(
            new P("Enter your JFrog Artifactory server's host URL and Access Token or Username and Password to connect to Artifactory's API."),
            new Span("Note: The Access Token or Username and Password requires read permissions to the Repositories API, File List API, AQL Queries, and Download Files API.")
        );
    }

    /// <summary>
    /// Treats the connection as valid when the unfiltered repository listing yields at least one
    /// entry; AnyAsync stops after the first element, so the rest of the listing is not read.
    /// </summary>
    public override async ValueTask<ValidationResults> ValidateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await GetRepositoriesAsync(null, cancellationToken).AnyAsync(cancellationToken);

            // The bool true converts to a passing result; a server with no local repositories
            // fails with a message.
            return result ? true : new ValidationResults(false, "Failed to find any registries.");
        }
        catch (Exception ex)
        {
            // Any failure, including a non-success HTTP status raised by EnsureSuccessStatusCode,
            // becomes a failed validation carrying the exception message instead of propagating.
            return new ValidationResults(false, ex.Message);
        }
    }

    /// <summary>
    /// Gives the progress total for an import: for the Docker feed type it counts image names from
    /// the registry catalog, otherwise entries from the deep storage listing, matching the totals
    /// ImportDockerAsync and ExecuteImportAsync later set.
    /// </summary>
    public ValueTask<int> GetFilesCountAsync(ArtifactoryImportOptions importOptions, CancellationToken cancellationToken)
    {
        return importOptions.FeedType == FeedType.Docker
            ? GetDockerRepositoriesAsync(importOptions.FeedName, cancellationToken).CountAsync(cancellationToken)
            : GetFilesAsync(importOptions.FeedName, cancellationToken).CountAsync(cancellationToken);
    }

    /// <summary>
    /// Streams the keys of local repositories, optionally filtered by package type; a null feedType
    /// asks for all of them, which is how ValidateAsync calls it.
    /// </summary>
    public async IAsyncEnumerable<string> GetRepositoriesAsync(FeedType? feedType, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        string? url = this.ServiceUrl.TrimEnd('/') + "/artifactory/api/repositories?type=local";

        // The enum value from ConvertFromFeedType is interpolated by name, e.g.
        // FeedType.Chocolatey becomes packageType=nuget; feed types with no mapping throw
        // NotImplementedException here, before any request is sent.
        if (feedType != null)
            url += $"&packageType={ConvertFromFeedType(feedType)}";

        using var httpClient = CreateClient();

        // ResponseHeadersRead returns once headers arrive, so the body can be deserialized as it
        // streams rather than being buffered first.
        using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);

        // The body is read as a top-level JSON array; DeserializeAsyncEnumerable yields each
        // element as it is parsed, and null elements are skipped below.
        await foreach(var repository in JsonSerializer.DeserializeAsyncEnumerable<ArtifactoryApiRepository>(responseStream, cancellationToken: cancellationToken))
        {
            if (repository == null)
                continue;

            yield return repository.key;
        }
    }

    /// <summary>
    /// Reads the Docker registry v2 catalog exposed for one repository and yields each image name;
    /// a body without a repositories property yields nothing rather than failing.
    /// </summary>
    private async IAsyncEnumerable<string> GetDockerRepositoriesAsync(string repositoryName, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        string? url = this.ServiceUrl.TrimEnd('/') + $"/artifactory/api/docker/{repositoryName}/v2/_catalog";

        using var httpClient = CreateClient();

        using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // Unlike GetRepositoriesAsync, the whole body is parsed into a JsonDocument, which stays
        // alive until enumeration finishes because the using scopes span the yields.
        using var jsonDocument = await JsonDocument.ParseAsync(responseStream, cancellationToken: cancellationToken).ConfigureAwait(false);

        // Utf8Strings supplies the property name as UTF-8 bytes, so the lookup compares against
        // the raw JSON without building a string.
        if (!jsonDocument.RootElement.TryGetProperty(Utf8Strings.Repositories, out var repositories))
            yield break;

        foreach (var imageStr in repositories.EnumerateArray())
            yield return imageStr.GetString()!;
    }

    /// <summary>
    /// Same pattern as GetDockerRepositoriesAsync, for the tag list of one image; imageName is
    /// placed into the path as given, so a name like team/app produces .../v2/team/app/tags/list.
    /// </summary>
    private async IAsyncEnumerable<string> GetDockerRepositoryTagsAsync(string repositoryName, string imageName, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        string url = $"{this.ServiceUrl.TrimEnd('/')}/artifactory/api/docker/{repositoryName}/v2/{imageName}/tags/list";

        using var httpClient = CreateClient();

        using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var jsonDocument = await JsonDocument.ParseAsync(responseStream, cancellationToken: cancellationToken).ConfigureAwait(false);

        if (!jsonDocument.RootElement.TryGetProperty(Utf8Strings.Tags, out var tags))
            yield break;

        foreach (var imageStr in tags.EnumerateArray())
            yield return imageStr.GetString()!;
    }

    /// <summary>
    /// Fetches the storage API's recursive listing (list with deep=1) of one repository in a single
    /// response and yields its files array; a null body yields nothing. Each uri is later used both
    /// as the download path suffix and as input to path parsing.
    /// </summary>
    private async IAsyncEnumerable<ArtifactoryApiFile> GetFilesAsync(string repositoryName, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        string url = $"{this.ServiceUrl.TrimEnd('/')}/artifactory/api/storage/{repositoryName}?list&deep=1";

        using var httpClient = this.CreateClient();
        using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);

        // Deserialized in one piece, not streamed, because the array sits inside an object; JSON
        // names must match the lowercase members exactly, since no naming policy or
        // case-insensitive option is set.
        var listResults = await JsonSerializer.DeserializeAsync<ArtifactoryApiListFilesResults>(responseStream, cancellationToken: cancellationToken);

        foreach (var file in listResults?.files ?? Array.Empty<ArtifactoryApiFile>())
        {
            yield return file;
        }
    }

    /// <summary>
    /// Looks up one Debian file's stored properties with an AQL items.find query matched on repo,
    /// name and path, and returns the first hit or null; ExecuteImportAsync reads the deb.*
    /// properties of that item for the package identity.
    /// </summary>
    private async Task<ArtifactoryAqlItem?> GetDebianFileDetailsAsync(string repositoryName, string file, CancellationToken cancellationToken)
    {
        string url = this.ServiceUrl.TrimEnd('/') + "/artifactory/api/search/aql";

        using var httpClient = this.CreateClient();

        // The query is built as text, so each value goes through EscapeAqlString first. When the
        // directory part trims to empty, NullIf turns it into null and "." is sent as the path
        // instead.
        using var queryContent = new StringContent($"items.find({{\"repo\": \"{EscapeAqlString(repositoryName)}\", \"name\": \"{EscapeAqlString(Privobex.IO.PathEx.GetFileName(file))}\", \"path\": \"{EscapeAqlString(AH.NullIf(Privobex.IO.PathEx.GetDirectoryName(file)?.Trim('/'), string.Empty) ?? ".")}\"}}).include(\"name\", \"repo\", \"path\", \"property.*\")");

        // add aql
        using var response = await httpClient.PostAsync(url, queryContent, cancellationToken);
        response.EnsureSuccessStatusCode();

        using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);

        var results = await JsonSerializer.DeserializeAsync<ArtifactoryAqlItemResponse>(responseStream, cancellationToken: cancellationToken);

        // Only the first result is used; a missing body or an empty results array yields null,
        // which the caller logs and skips.
        return results?.results.FirstOrDefault();
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped; in the other order the backslash inserted
    /// before a quote would itself be doubled. Example: a"b becomes a\"b, a\b becomes a\\b, and
    /// null becomes an empty string.
    /// </summary>
    private static string EscapeAqlString(string? value) => value?.Replace("\\", "\\\\").Replace("\"", "\\\"") ?? string.Empty;

    /// <summary>
    /// Builds the direct file URL as repository name followed by the listing uri; the caller owns
    /// and disposes the returned stream.
    /// </summary>
    private async Task<Stream> DownloadFileAsync(string repositoryName, string fileUri, CancellationToken cancellationToken)
    {
        var downloadUrl = $"{this.ServiceUrl.TrimEnd('/')}/artifactory/{repositoryName}/{fileUri}?skipUpdateStats=true";

        using var httpClient = CreateClient();

        return await httpClient.GetStreamAsync(downloadUrl, cancellationToken);
    }

    /// <summary>
    /// Creates a new client per call, with credentials in its default headers. A non-blank APIKey
    /// wins; otherwise a Basic header is built from "UserName:Password" in UTF-8 and Base64. A null
    /// field concatenates as empty, so with neither field set the header encodes just ":".
    /// </summary>
    private HttpClient CreateClient()
    {
        var httpClient = SDK.CreateHttpClient();

        if (!string.IsNullOrWhiteSpace(this.APIKey))
        {
            if (UseLegacyApiHeader)
                httpClient.DefaultRequestHeaders.Add("X-JFrog-Art-Api", this.APIKey);
            else
                httpClient.DefaultRequestHeaders.Authorization = new("Bearer", this.APIKey);
        }
        else
        {
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("basic", Convert.ToBase64String(PrivobexLib.UTF8Encoding.GetBytes(this.UserName + ":" + this.Password)));
        }

        return httpClient;
    }

    /// <summary>
    /// The u8 suffix makes each property return a span over constant UTF-8 data, so no allocation
    /// happens per call.
    /// </summary>
    private static class Utf8Strings
    {
        public static ReadOnlySpan<byte> Repositories => "repositories"u8;

        public static ReadOnlySpan<byte> Tags => "tags"u8;
    }

    /// <summary>
    /// Entry point of a run: logs the connection mode and hands Docker feeds to ImportDockerAsync.
    /// For other package feeds it lists all files once, sets the progress total, and imports file
    /// by file in the branch for the feed's kind. Each branch counts only successful adds toward
    /// the final summary.
    /// </summary>
    public override async Task ExecuteImportAsync(FeedImportExecutionContext context)
    {
        var cancellationToken = context.CancellationToken;

        string authMethod;
        // A non-blank key or the user name "api" counts as API-key access; only the log text
        // depends on this choice, while CreateClient decides the actual header on its own.
        if (!string.IsNullOrWhiteSpace(this.APIKey) || this.UserName is "api")
            authMethod = "with an API key";
        else if (!string.IsNullOrWhiteSpace(this.UserName))
            authMethod = "as " + this.UserName;
        else
            authMethod = "anonymously";

        // Cast without a type check: options of any other type throw InvalidCastException here.
        var importOptions = (ArtifactoryImportOptions)context.ImportOptions!;

        // Pluralizes by lowercasing the package type name and appending "s".
        context.Log.LogInformation($"Importing {context.Feed.FeedType} {context.Feed.TypeInfo.PackageTypeName.ToLower() + "s"} from an Artifactory server at {this.ServiceUrl}");
        context.Log.LogInformation($"Connecting {authMethod}");

        // Docker feeds are checked first, since their import walks images and tags rather than the
        // file listing.
        if (context.Feed is DockerFeed dockerFeed)
        {
            await this.ImportDockerAsync(context, importOptions, dockerFeed);
            return;
        }

        // A feed that is neither Docker nor a package feed is rejected with an error log before
        // any request is made.
        var feed = context.Feed as IPackageFeed;
        if (feed is null)
        {
            context.Log.LogError("Feed Import requires a Standard Package Feed");
            return;
        }

        var totalImports = 0;

        // The whole listing is materialized so its count can become the progress total before any
        // download starts.
        var files = await this.GetFilesAsync(importOptions.FeedName, context.CancellationToken).ToListAsync(cancellationToken);
        if (cancellationToken.IsCancellationRequested)
            return;

        context.SetTotalPackages(files.Count);

        // Debian package identity comes from server-side properties rather than the file name, so
        // each supported file costs one AQL query plus one download.
        if (feed is Debian2Feed debian2Feed)
        {
            foreach (var file in files)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;

                context.SetDownloadName(new FileInfo(file.uri).Name);
                context.IncrementDownloadIndex();

                // The extension check is case-insensitive; unsupported files are logged and
                // skipped but have already advanced the progress index above.
                if (!debian2Feed.PackageFileExtensions.Any(e => file.uri.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
                {
                    context.Log.LogInformation("Cannot import " + file.uri + ", file type not supported...");
                    continue;
                }

                context.Log.LogInformation("Importing " + file.uri + "...");

                try
                {
                    var details = await this.GetDebianFileDetailsAsync(importOptions.FeedName, file.uri, context.CancellationToken);
                    if (details == null)
                    {
                        context.Log.LogInformation("Could not retrieve Debian package details using Artifactory AQL...");
                        continue;
                    }

                    // ToDictionary throws on a repeated key, which the general catch below logs as
                    // a failed import for this file.
                    var props = details.properties.ToDictionary(d => d.key, d => d.value);

                    // deb.distribution, deb.name and deb.version are all required; architecture
                    // and component are optional.
                    if (!props.ContainsKey("deb.distribution"))
                    {
                        context.Log.LogInformation("Could not retrieve Debian package distribution using Artifactory AQL...");
                        continue;
                    }
                    if (!props.ContainsKey("deb.name"))
                    {
                        context.Log.LogInformation("Could not retrieve Debian package name using Artifactory AQL...");
                        continue;
                    }
                    if (!props.ContainsKey("deb.version"))
                    {
                        context.Log.LogInformation("Could not retrieve Debian package version using Artifactory AQL...");
                        continue;
                    }

                    // The download happens only after the property checks, so files without usable
                    // metadata are never fetched.
                    using var debianStream = await this.DownloadFileAsync(importOptions.FeedName, file.uri, context.CancellationToken);

                    // A cancellation during the download returns before the package is added,
                    // skipping the summary log; the stream is still disposed by its using.
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    var distribution = props["deb.distribution"];
                    var architecture = props.TryGetValue("deb.architecture", out var a) ? a : null;
                    var component = props.TryGetValue("deb.component", out var c) ? c : null;
                    var packageName = props["deb.name"];
                    var packageVersion = props["deb.version"];

                    // The qualifier string always starts with distro and appends arch and
                    // component only when they are non-blank. Example: distribution stable,
                    // architecture amd64 and a blank component give distro=stable&arch=amd64.
                    var packageId = new PackageVersionId(
                        new PackageNameId(debian2Feed.FeedType, packageName),
                        packageVersion,
                        $"distro={distribution}" +
                        (string.IsNullOrWhiteSpace(architecture) ? string.Empty : $"&arch={architecture}") +
                        (string.IsNullOrWhiteSpace(component) ? string.Empty : $"&component={component}")
                    );

                    // Called on the identifier before it goes into the metadata; the Maven branch
                    // does the same, while the Composer and generic branches do not.
                    await packageId.EnsureDatabaseIdAsync();

                    // Published is set only when SetPublishedDate is on, and then from the
                    // listing's lastModified converted to UTC; a missing lastModified stays null
                    // either way.
                    await debian2Feed.AddPackageAsync(
                        debianStream,
                        InstallPackageOptions.Default,
                        new PackageInstallMetadata
                        {
                            PUrl = packageId,
                            FileName = PathEx.GetFileName(file.uri),
                            Published = importOptions.SetPublishedDate ? file.lastModified?.ToUniversalTime() : null,
                            DebianDistribution = distribution
                        },
                        cancellationToken
                    ).ConfigureAwait(false);

                    totalImports++;
                }
                catch (PackageAlreadyExistsException)
                {
                    // An existing package is a warning, not an error, and the loop moves on to the
                    // next file.
                    context.Log.LogWarning($"Package {file.uri} already exists, skipping import.");
                }
                catch (Exception ex)
                {
                    // Any other failure, including HTTP errors from the AQL query or the download
                    // and an OperationCanceledException, is logged with the file; the loop then
                    // continues, and the next iteration's cancellation check ends it.
                    context.Log.LogError($"Failed to import {file.uri}: {ex.Message}");
                }
            }
        }
        else if (feed is Maven2Feed)
        {
            // Maven identity is parsed from the repository path by ParsedMavenPath, so no metadata
            // query is needed.
            foreach (var file in files)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;

                context.SetDownloadName(Privobex.IO.PathEx.GetFileName(file.uri));
                context.IncrementDownloadIndex();

                try
                {
                    var parsed = new ParsedMavenPath(file.uri);
                    // Checksum files (any path with a hash extension) and paths excluded by the
                    // feed's own rule are skipped at debug level without a download.
                    if (parsed.HashExtension is not null || Maven2Feed.ShouldIgnoreFileForImport(file.uri))
                    {
                        context.Log.LogDebug($"Ignoring {file.uri}, hash files are generated by ProGet.");
                        continue;
                    }

                    // Paths that do not yield a name and version produce no package identifier and
                    // are skipped without a download.
                    if (!parsed.TryGetPUrl(out var packageId))
                    {
                        context.Log.LogDebug($"Ignoring {file.uri}, could not parse name and version.");
                        continue;
                    }

                    context.Log.LogInformation("Importing " + file.uri + "...");

                    using var mavenStream = await this.DownloadFileAsync(importOptions.FeedName, file.uri, context.CancellationToken);

                    if (cancellationToken.IsCancellationRequested)
                        return;

                    await packageId.EnsureDatabaseIdAsync();

                    // The file name comes from the parsed path rather than from the raw uri.
                    await feed.AddPackageAsync(
                        mavenStream,
                        InstallPackageOptions.Default,
                        new PackageInstallMetadata
                        {
                            PUrl = packageId,
                            FileName = parsed.FileName,
                            Published = importOptions.SetPublishedDate ? file.lastModified?.ToUniversalTime() : null
                        },
                        cancellationToken
                    );

                    totalImports++;
                }
                catch (PackageAlreadyExistsException)
                {
                    context.Log.LogWarning($"Package {file.uri} already exists, skipping import.");
                }
                catch (Exception ex)
                {
                    context.Log.LogError($"Failed to import {file.uri}: {ex.Message}");
                }
            }
        }
        else if (feed is ComposerFeed)
        {
            // Composer files carry group, name and version only in their path, which FileNameRegex
            // matches.
            foreach (var file in files)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;

                context.SetDownloadName(Privobex.IO.PathEx.GetFileName(file.uri));
                context.IncrementDownloadIndex();

                try
                {
                    // Leading backslashes and then leading slashes are stripped so group 1 starts
                    // at the first path segment. Example: /acme/widget-tools-1.2.3-beta.zip; the
                    // greedy first group backs off to the last hyphen followed by three
                    // dot-separated numbers, giving acme/widget-tools and version 1.2.3-beta.
                    Match fileNameMatch = FileNameRegex().Match(file.uri.TrimStart('\\').TrimStart('/'));
                    if (fileNameMatch.Success)
                    {
                        // Splitting into at most two parts keeps any deeper path in the second
                        // part: acme/widget-tools gives [acme, widget-tools], a/b/c gives [a,
                        // b/c], and a name with no slash gives one part and is skipped.
                        var packageInfo = fileNameMatch.Groups[1].Value.Split('/', 2, StringSplitOptions.None);

                        if (packageInfo.Length != 2)
                        {
                            context.Log.LogDebug($"Ignoring {file.uri}, could not extract name and version from file name.  Ensure files are named \"<GROUP>/<NAME>-<VERSION>.zip\".");
                            continue;
                        }


                        var version = fileNameMatch.Groups[2].Value;
                        context.Log.LogInformation("Importing " + file.uri + "...");

                        using var composerStream = await this.DownloadFileAsync(importOptions.FeedName, file.uri, context.CancellationToken);
                        if (cancellationToken.IsCancellationRequested)
                            return;

                        // The part after the first slash is passed to PackageNameId first, and the
                        // part before it second.
                        await feed.AddPackageAsync(
                            composerStream,
                            InstallPackageOptions.Default,
                            new PackageInstallMetadata
                            {
                                FileName = Privobex.IO.PathEx.GetFileName(file.uri),
                                PUrl = new PackageVersionId(new PackageNameId(FeedType.Composer, packageInfo[1], packageInfo[0]), version),
                                Published = importOptions.SetPublishedDate ? file.lastModified?.ToUniversalTime() : null
                            },
                            cancellationToken
                        );

                        totalImports++;
                    }
                    else
                    {
                        // No regex match, for instance a path lacking a hyphen followed by a
                        // numeric x.y.z version and .zip, is skipped at debug level.
                        context.Log.LogDebug($"Ignoring {file.uri}, could not extract name and version from file name.  Ensure files are named \"<GROUP>/<NAME>-<VERSION>.zip\".");
                    }
                }
                catch (PackageAlreadyExistsException)
                {
                    context.Log.LogWarning($"Package {file.uri} already exists, skipping import.");
                }
                catch (Exception ex)
                {
                    context.Log.LogError($"Failed to import {file.uri}: {ex.Message}");
                }
            }
        }
        else
        {
            // Projects each file to its uri and lastModified only, giving one sequence type
            // whether or not the NuGet ordering is applied.
            var pulpList = files.Select(f => new { uri = f.uri, lastModified = f.lastModified });
            // OrderByDescending on a bool puts true first, so .nupkg files are imported before all
            // other files; the sort is stable, so each group keeps its listing order.
            if (feed is NuGetFeed)
                pulpList = pulpList.OrderByDescending(f => f.uri.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase));

            foreach (var file in pulpList)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;

                context.SetDownloadName(new FileInfo(file.uri).Name);
                context.IncrementDownloadIndex();

                // Files whose extension is not in the feed's own list are reported and skipped
                // before any download.
                if (!feed.PackageFileExtensions.Any(e => file.uri.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
                {
                    context.Log.LogInformation("Cannot import " + file.uri + ", file type not supported...");
                    continue;
                }

                context.Log.LogInformation("Importing " + file.uri + "...");

                try
                {
                    using var genericStream = await this.DownloadFileAsync(importOptions.FeedName, file.uri, context.CancellationToken);
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    // No package identifier is supplied here, only the file name and the optional
                    // published date.
                    await feed.AddPackageAsync(
                        genericStream,
                        InstallPackageOptions.Default,
                        new PackageInstallMetadata
                        {
                            FileName = Privobex.IO.PathEx.GetFileName(file.uri),
                            Published = importOptions.SetPublishedDate ? file.lastModified?.ToUniversalTime() : null
                        },
                        cancellationToken
                    );

                    totalImports++;
                }
                catch (PackageAlreadyExistsException)
                {
                    context.Log.LogWarning($"Package {file.uri} already exists, skipping import.");
                }
                catch (Exception ex)
                {
                    context.Log.LogError($"Failed to import {file.uri}: {ex.Message}");
                }
            }
        }

        // Reached only when no cancellation ended a loop early; the count excludes skipped,
        // existing and failed files.
        context.Log.LogInformation($"Import complete.  Imported {totalImports} package versions and files");
    }

    /// <summary>
    /// Imports every tag of every image in the repository. The progress total and index count
    /// images, not tags, so the index advances once after all of an image's tags are pulled.
    /// </summary>
    private async Task ImportDockerAsync(FeedImportExecutionContext context, ArtifactoryImportOptions options, DockerFeed feed)
    {
        var repoList = await GetDockerRepositoriesAsync(options.FeedName, context.CancellationToken).ToListAsync();
        context.SetTotalPackages(repoList.Count);

        using var client = CreateClient();
        // The trailing slash matters: relative URIs resolved against a base without it would
        // replace the last segment instead of appending to it.
        client.BaseAddress = new Uri(this.ServiceUrl.TrimEnd('/') + $"/artifactory/api/docker/{options.FeedName}/v2/");

        foreach (var repo in repoList)
        {
            await foreach (var tag in GetDockerRepositoryTagsAsync(options.FeedName, repo, context.CancellationToken))
            {
                context.SetDownloadName(repo + ":" + tag);
                context.Log.LogInformation($"Importing {repo}:{tag}...");
                // Each tag is pulled in turn through the shared client; an exception here is not
                // caught in this method, so it ends the Docker import.
                await PullDockerManifestAsync(client, feed, DockerRepositoryName.Parse(repo), tag, null, context.Log, context.CancellationToken);
            }

            context.IncrementDownloadIndex();
        }
    }
    /// <summary>
    /// Maps a feed type to the layout name sent as packageType. Several feed types share a layout
    /// (NuGet, Chocolatey and PowerShell use nuget; Maven and Maven2 use maven; Debian and Debian2
    /// use debian), while VSIX, Universal, Asset, null and unlisted types throw
    /// NotImplementedException.
    /// </summary>
    private static ArtifactoryRepositoryLayout ConvertFromFeedType(FeedType? feedType)
    {
        return feedType switch
        {
            FeedType.NuGet => ArtifactoryRepositoryLayout.nuget,
            FeedType.Chocolatey => ArtifactoryRepositoryLayout.nuget,
            FeedType.Npm => ArtifactoryRepositoryLayout.npm,
            FeedType.Bower => ArtifactoryRepositoryLayout.bower,
            FeedType.Maven => ArtifactoryRepositoryLayout.maven,
            FeedType.Maven2 => ArtifactoryRepositoryLayout.maven,
            FeedType.PowerShell => ArtifactoryRepositoryLayout.nuget,
            FeedType.Docker => ArtifactoryRepositoryLayout.docker,
            FeedType.RubyGems => ArtifactoryRepositoryLayout.gems,
            FeedType.Vsix => throw new NotImplementedException("VSIX not supported"),
            FeedType.Universal => throw new NotImplementedException("UPack not supported"),
            FeedType.Asset => throw new NotImplementedException("Asset Directories not supported"),
            FeedType.Debian => ArtifactoryRepositoryLayout.debian,
            FeedType.Pypi => ArtifactoryRepositoryLayout.pypi,
            FeedType.Helm => ArtifactoryRepositoryLayout.helm,
            FeedType.Rpm => ArtifactoryRepositoryLayout.rpm,
            FeedType.Cran => ArtifactoryRepositoryLayout.cran,
            FeedType.Conda => ArtifactoryRepositoryLayout.conda,
            FeedType.Composer => ArtifactoryRepositoryLayout.composer,
            FeedType.Cargo => ArtifactoryRepositoryLayout.cargo,
            FeedType.Conan => ArtifactoryRepositoryLayout.conan,
            FeedType.Debian2 => ArtifactoryRepositoryLayout.debian,
            FeedType.Terraform => ArtifactoryRepositoryLayout.terraform,
            FeedType.Pub => ArtifactoryRepositoryLayout.pub,
            FeedType.Apk => ArtifactoryRepositoryLayout.alpine,
            _ => throw new NotImplementedException("Unknown feed type"),
        };
    }

    /// <summary>
    /// Shape of one element in the repositories listing; member names are lowercase to match the
    /// JSON fields exactly, and System.Text.Json fails deserialization when a required member is
    /// absent.
    /// </summary>
    private sealed class ArtifactoryApiRepository
    {
        public required string key { get; set; }
        public required string type { get; set; }
        public string? description { get; set; }
        public required string url { get; set; }
        public required string packageType { get; set; }
    }

    private sealed class ArtifactoryApiListFilesResults
    {
        public required string uri { get; set; }
        public required string created { get; set; }
        public required ArtifactoryApiFile[] files { get; set; }
    }

    /// <summary>
    /// One listing entry; uri is appended after the repository name for downloads, and lastModified
    /// may be absent.
    /// </summary>
    private sealed class ArtifactoryApiFile
    {
        public required string uri { get; set; }
        public DateTime? lastModified { get; set; }
        public bool folder { get; set; }
    }

    /// <summary>
    /// Member names are the exact lowercase packageType values, since the enum name is written into
    /// the query string unchanged; renaming a member changes the request.
    /// </summary>
    private enum ArtifactoryRepositoryLayout
    {
        alpine,
        bower,
        cargo,
        chef,
        cocoapods,
        composer,
        conan,
        cran,
        debian,
        docker,
        gems,
        gitlfs,
        go,
        gradle,
        helm,
        helmoci,
        ivy,
        maven,
        nuget,
        opkg,
        p2,
        pub,
        puppet,
        pypi,
        rpm,
        sbt,
        swift,
        terraform,
        vagrant,
        yum,
        generic,
        npm,
        conda
    }

    /// <summary>
    /// GetDebianFileDetailsAsync reads only results from this response.
    /// </summary>
    private sealed class ArtifactoryAqlItemResponse
    {
        public required ArtifactoryAqlItem[] results { get; set; }
        public required ArtifactoryAqlRange range { get; set; }
    }

    private sealed class ArtifactoryAqlItem
    {
        public required string repo { get; set; }
        public required string path { get; set; }
        public required string name { get; set; }
        public required ArtifactoryAqlProperty[] properties { get; set; }
    }

    /// <summary>
    /// value is nullable, so a property present without a value still lands in the dictionary and
    /// passes the ContainsKey checks with a null value.
    /// </summary>
    private sealed class ArtifactoryAqlProperty
    {
        public required string key { get; set; }
        public string? value { get; set; }
    }

    private sealed class ArtifactoryAqlRange
    {
        public int start_pos { get; set; }
        public int end_pos { get; set; }
        public int total { get; set; }
        public int limit { get; set; }
    }

    /// <summary>
    /// ExplicitCapture leaves only the named groups 1 and 2 capturing; group 1 is greedy, and group
    /// 2 must begin with three dot-separated digit runs and be followed by .zip.
    /// </summary>
    [GeneratedRegex(@"(?<1>.+)-(?<2>[0-9]+\.[0-9]+\.[0-9]+.*)\.zip", RegexOptions.ExplicitCapture)]
    private static partial Regex FileNameRegex();
}
