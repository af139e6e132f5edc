/*
 * Imports packages from an external repository server into a feed, and builds the forms used to
 * configure that import. Concrete import services derive from the abstract base. A static lookup
 * decides which of them are offered for each feed type. The shared Docker code fetches a manifest,
 * uploads each blob the feed lacks, recurses into child images and stores the manifest last. The
 * nested ServiceEditor, OptionsEditor and OptionsSummary pick a private overload from the runtime
 * types of their arguments. Their writer and creator delegates read the form controls when
 * invoked, not when they are built.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Http.Headers;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ExecutionEngine.Executer;
using Privobex.IO;
using Privobex.ProGet.Executions;
using Privobex.ProGet.FeedImporters.Artifactory;
using Privobex.ProGet.FeedImporters.Azure;
using Privobex.ProGet.FeedImporters.ProGet;
using Privobex.ProGet.FeedImporters.Sona;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.FeedImporters;

/// <summary>
/// Abstract base for one kind of import source; the nested editors below each have an overload for
/// the four concrete subclasses shown, so a new subclass needs an overload in each of them.
/// </summary>
public abstract class FeedImportService : ServiceCredentials
{
    public abstract string FeedTypeName { get; }

    /// <summary>
    /// Returns the import service types that can be offered for a feed of the given type.
    /// ProGetImportService heads every list, and any feed type without its own arm falls back to a
    /// list holding only it. For example, Composer yields ProGet and Artifactory, while Docker
    /// yields ProGet, Artifactory and Sona. Each call builds a new array, so a caller may change
    /// the result without affecting later calls.
    /// </summary>
    public static Type[] GetSupportedServiceCredentials(FeedType feedType)
    {
        return feedType switch
        {
            FeedType.Apk => [
                typeof(ProGetImportService),
                typeof(ArtifactoryImportService)
            ],
            FeedType.NuGet or FeedType.Chocolatey or FeedType.PowerShell => [ 
                typeof(ProGetImportService),
                typeof(AzureImportService),
                typeof(ArtifactoryImportService),
                typeof(SonaImportService)
            ],
            FeedType.Npm => [
                typeof(ProGetImportService),
                typeof(AzureImportService),
                typeof(ArtifactoryImportService),
                typeof(SonaImportService)
            ],
            FeedType.Maven2 => [
                typeof(ProGetImportService),
                typeof(AzureImportService),
                typeof(ArtifactoryImportService),
                typeof(SonaImportService)
            ],
            FeedType.Pypi => [
                typeof(ProGetImportService),
                typeof(AzureImportService),
                typeof(ArtifactoryImportService),
                typeof(SonaImportService)
            ],
            FeedType.Cargo => [
                typeof(ProGetImportService),
                typeof(AzureImportService),
                typeof(ArtifactoryImportService),
                typeof(SonaImportService)
            ],
            FeedType.Composer => [
                typeof(ProGetImportService),
                typeof(ArtifactoryImportService)
            ],
            FeedType.Debian2 => [
                typeof(ProGetImportService),
                typeof(ArtifactoryImportService),
                typeof(SonaImportService)
            ],
            FeedType.RubyGems => [
                typeof(ProGetImportService),
                typeof(ArtifactoryImportService),
                typeof(SonaImportService)
            ],
            FeedType.Helm => [
                typeof(ProGetImportService),
                typeof(ArtifactoryImportService),
                typeof(SonaImportService)
            ],
            FeedType.Pub => [
                typeof(ProGetImportService),
                typeof(ArtifactoryImportService)
            ],
            FeedType.Rpm => [
                typeof(ProGetImportService),
                typeof(ArtifactoryImportService),
                typeof(SonaImportService)
            ],
            FeedType.Conda => [
                typeof(ProGetImportService),
                typeof(ArtifactoryImportService)
            ],
            FeedType.Cran => [
                typeof(ProGetImportService),
                typeof(ArtifactoryImportService),
                typeof(SonaImportService)
            ],
            FeedType.Docker => [
                typeof(ProGetImportService),
                typeof(ArtifactoryImportService),
                typeof(SonaImportService)
            ],
            _ => [
                typeof(ProGetImportService)
            ]
        };
    }
    /// <summary>
    /// Each subclass performs its whole import here, using the execution context it is given.
    /// </summary>
    public abstract Task ExecuteImportAsync(FeedImportExecutionContext context);
    public abstract RichDescription GetConnectionDetailsMessage();
    /// <summary>
    /// Copies one image, named by tag or by digest, from the remote registry into the feed. The
    /// config blob is uploaded first, then every layer that has a digest, then each child image by
    /// recursion. The manifest itself is created last, so every blob and child it refers to is
    /// already stored by then. The same publishDate is passed down to the children.
    /// </summary>
    protected async Task PullDockerManifestAsync(HttpClient client, DockerFeed feed, DockerRepositoryName repositoryName, string tag, DateTime? publishDate, ManualExecutionLogScope log, CancellationToken cancellationToken)
    {
        var manifest = await this.GetDockerManifestAsync(client, repositoryName, tag, cancellationToken);

        // GetDockerManifestAsync turns every failure into null, so an unreachable, unauthorized or
        // missing image only logs a warning here and the import goes on.
        if (manifest == null)
        {
            log.LogWarning($"Docker image \"{repositoryName.ToString()}:{tag}\" not found.");
            return;
        }

        long size = 0;

        // Some manifests carry no config entry; the config blob is uploaded only when the entry is
        // present.
        if (manifest.Config != null)
        {
            size += manifest.Config.Size ?? 0;
            await this.PullDockerBlobAsync(client, feed, repositoryName, manifest.Config.Digest, log, cancellationToken);
        }

        if (manifest.Layers != null)
        {
            foreach (var layer in manifest.Layers)
            {
                if (layer.Digest != null)
                    size += layer.Size ?? 0;
            }

            // Layers with a null digest are skipped because there is nothing to request for them.
            foreach (var layer in manifest.Layers)
            {
                if (layer.Digest != null)
                {
                    await this.PullDockerBlobAsync(client, feed, repositoryName, layer.Digest, log, cancellationToken);
                }
            }
        }

        // For a manifest list or index, each listed child is pulled by its digest string before
        // this manifest is stored. The children are stored under that digest rather than under the
        // parent's tag.
        if (manifest.SubImages != null)
        {
            foreach (var subImage in manifest.SubImages)
            {
                await this.PullDockerManifestAsync(client, feed, repositoryName, subImage.Digest.ToString(), publishDate, log, cancellationToken);
            }
        }

        // The manifest goes in under the repository name and tag it was requested with; for a
        // child this tag is its digest.
        await feed.CreateManifestAsync(
            manifest,
            repositoryName.ToString(),
            tag,
            true,
            null,
            publishDate
            );
    }
    /// <summary>
    /// Uploads one blob unless the feed already has it. That check comes first, so layers shared
    /// between images or repositories are downloaded only once per feed.
    /// </summary>
    private async Task PullDockerBlobAsync(HttpClient client, DockerFeed feed, DockerRepositoryName repositoryName, DockerDigest digest, ManualExecutionLogScope log, CancellationToken cancellationToken)
    {
        var blobExists = await feed.HasBlobAsync(digest);
        if (blobExists)
        {
            log.LogInformation("Layer " + digest.ToHashString(12) + " already exists.");
            return;
        }

        // Cancellation is checked just before a new download starts, so a cancelled import stops
        // short of the next network request.
        cancellationToken.ThrowIfCancellationRequested();

        log.LogInformation("Pulling layer " + digest.ToHashString(12) + "...");
        // A null result means the registry answered 404; the blob is logged and skipped. Any other
        // HTTP error is thrown by the helper and ends this pull.
        var result = await this.GetDockerBlobAndMediaTypeAsync(client, repositoryName, digest, cancellationToken);
        if (result == null)
        {
            log.LogInformation("Blob " + digest.ToHashString(12) + " not found.");
            return;
        }

        // The stream holds the open HTTP response, so it is disposed in the finally block whether
        // the upload succeeds or throws.
        var (stream, contentType) = result.Value;

        try
        {
            log.LogDebug($"Size: {stream.Length} bytes");

            // The upload is created from the stream. It is then verified and installed against the
            // digest named in the manifest, with the media type the registry reported, which may
            // be null.
            var uploadId = await feed.CreateUploadAsync(stream, _ => { });
            await feed.VerifyAndInstallBlobUpload(uploadId, digest, contentType);

            log.LogInformation("Layer " + digest.ToHashString(12) + " complete.");
        }
        finally
        {
            stream.Dispose();
        }
    }
    /// <summary>
    /// Fetches and parses a manifest, or returns null on any exception from the request, the status
    /// check or parsing. A digest such as "sha256:…" is sent as is, while a tag is escaped with
    /// Uri.EscapeDataString.
    /// </summary>
    private async Task<DockerManifest?> GetDockerManifestAsync(HttpClient client, DockerRepositoryName repositoryName, string tagOrDigest, CancellationToken cancellationToken)
    {
        try
        {
            // The path has no leading slash, so it is resolved against the client's BaseAddress.
            // With a base ending in "/v2/", repository "library/app" and tag "1.0", the request
            // goes to base + "library/app/manifests/1.0". Without the trailing slash on the base,
            // its last segment would be replaced.
            var path = $"{repositoryName}/manifests/{(tagOrDigest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) ? tagOrDigest : Uri.EscapeDataString(tagOrDigest))}";
            using var request = CreateDockerHttpRequest(HttpMethod.Get, path);
            // Only headers are buffered before returning; the body is read through the stream
            // below while the response is still alive.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            response.EnsureSuccessStatusCode();

            // The manifest is fully loaded inside the using scope, so the reader and response can
            // be disposed once Load returns.
            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken));
            return DockerManifest.Load(reader);
        }
        catch
        {
            return null;
        }
    }
    /// <summary>
    /// Opens a blob download and returns its stream with the Content-Type media type. Unlike the
    /// manifest fetch, only a 404 yields null; every other failure propagates to the caller.
    /// </summary>
    private async Task<(Stream,string)?> GetDockerBlobAndMediaTypeAsync(HttpClient client, DockerRepositoryName repositoryName, DockerDigest digest, CancellationToken cancellationToken)
    {
        try
        {
            // The whole digest is escaped here, so "sha256:abc" becomes "sha256%3Aabc" in the
            // path. The manifest path keeps the colon as is.
            var path = $"{repositoryName}/blobs/{Uri.EscapeDataString(digest.ToString())}";
            using var request = CreateDockerHttpRequest(HttpMethod.Get, path);
            // The response is deliberately not in a using block: it must stay open while the
            // caller reads the body, and it is handed to the returned stream.
            var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            
            response.EnsureSuccessStatusCode();

            // A length is passed to PositionStream only when the server sent Content-Length;
            // otherwise the one-argument constructor is used.
            var stream = response.Content.Headers?.ContentLength != null
                ? new PositionStream(await response.Content.ReadAsStreamAsync(cancellationToken), response.Content.Headers.ContentLength.Value)
                : new PositionStream(await response.Content.ReadAsStreamAsync(cancellationToken));

            return (new DisposingStream(stream, response), response.Content.Headers?.ContentType?.MediaType);
        }
        catch (HttpException ex) when (ex.HttpCode == 404)
        {
            // A 404 can surface as either exception type, depending on where it is raised; both
            // map to the same null "not found" result.
            return null;
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a GET for a path relative to the client's base address. Its Accept header lists
    /// Docker v2 manifests and manifest lists, v1 signed manifests, plain JSON, and OCI manifests
    /// and indexes. The registry may therefore answer with any of these forms, including
    /// multi-image lists. The blob requests use the same builder.
    /// </summary>
    private static HttpRequestMessage CreateDockerHttpRequest(HttpMethod method, string url)
    {
        var request = new HttpRequestMessage(method, url);

        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.docker.distribution.manifest.v2+json"));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.docker.distribution.manifest.list.v2+json"));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.docker.distribution.manifest.v1+prettyjws"));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.oci.image.manifest.v1+json"));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.oci.image.index.v1+json"));

        return request;
    }

    /// <summary>
    /// Pairs a credentials form with a delegate that copies the edited values back onto a service
    /// instance.
    /// </summary>
    public sealed class ServiceEditor
    {
        /// <summary>
        /// Nullable; WriteToInstance does nothing when it is null. Every Create overload shown
        /// supplies one.
        /// </summary>
        private readonly Action<FeedImportService>? writer;

        public SimplePageControl EditorControl { get; }

        public void WriteToInstance(FeedImportService instance) => this.writer?.Invoke(instance);

        private ServiceEditor(SimplePageControl editor, Action<FeedImportService>? writer)
        {
            this.EditorControl = editor;
            this.writer = writer;
        }

        /// <summary>
        /// The cast to dynamic makes overload resolution happen at run time on the instance's
        /// concrete type. A subclass with no matching CreateInternal overload fails here with a
        /// runtime binder exception.
        /// </summary>
        public static ServiceEditor Create(FeedImportService instance, Feed feed)
        {
            return CreateInternal((dynamic)instance, feed);
        }
        /// <summary>
        /// Credentials form for the Artifactory source: a URL, an auth-type choice, and fields for
        /// an API key or for a user name and password, each group shown only under its choice.
        /// </summary>
        private static ServiceEditor CreateInternal(ArtifactoryImportService instance, Feed _)
        {
            var ddlAuthenticationType = new Select(
                new Option("Identity Token/API Key", "api"),
                new Option("User name & Password", "username"),
                new Option("None (anonymous)", "anon")
            );

            // The initial choice comes from what is already stored: a non-blank API key wins, then
            // a non-blank user name, else anonymous. For example, an instance holding both a key
            // and a user name opens on "api".
            if (!string.IsNullOrWhiteSpace(instance.APIKey))
                ddlAuthenticationType.SelectedValue = "api";
            else if (!string.IsNullOrWhiteSpace(instance.UserName))
                ddlAuthenticationType.SelectedValue = "username";
            else
                ddlAuthenticationType.SelectedValue = "anon";

            // The validator reads the dropdown's current value when it runs. A blank key is
            // rejected only while "api" is selected, so fields in a hidden section never block
            // saving.
            var txtApiKey = new AhPasswordInput
            {
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val => ddlAuthenticationType.SelectedValue == "api" && string.IsNullOrWhiteSpace(val) ? new ValidationResults(false, "Required") : true,
                PasswordValue = instance.APIKey
            };

            var txtUsername = new AhTextInput
            {
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val => ddlAuthenticationType.SelectedValue == "username" && string.IsNullOrWhiteSpace(val) ? new ValidationResults(false, "Required") : true,
                Value = instance.UserName
            };

            var txtPassword = new AhPasswordInput
            {
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val => ddlAuthenticationType.SelectedValue == "username" && string.IsNullOrWhiteSpace(val) ? new ValidationResults(false, "Required") : true,
                PasswordValue = instance.Password
            };

            var txtServerUrl = new AhTextInput
            {
                Required = true,
                Placeholder = "e.g. https://mycorp.jfrog.io/",
                Value = instance.ServiceUrl
            };

            var chkUseLegacyApiKey = new AhCheckboxInput("Use Legacy API Header"){
                Checked = instance.UseLegacyApiHeader
            };

            // Each Hideable is tied to one dropdown value through ShowIf, so only the section for
            // the selected auth type is displayed.
            var editor = new SimplePageControl(
                new SlimFormField("JFrog URL:", txtServerUrl){
                    Category = "General" 
                },
                new SlimFormField("Authentication type:", ddlAuthenticationType){
                    Category = "General" 
                },
                new Hideable(
                    new Div(
                        new SlimFormField("Identity Token/API Key:", txtApiKey){ Category = "General" },
                        new SlimFormField("Legacy API Key:", chkUseLegacyApiKey){
                            Category = "General",
                            HelpText = "Beginning in JFrog Artifactory 7.107.1 the old API Key and header is deprecated.  Enabling this option will use the \"X-JFrog-Art-Api\" header key to pass the API Key."
                        }
                    )
                ).Add(Hideable.ShowIf(ddlAuthenticationType, "api")),
                new Hideable(
                    new Div(
                        new SlimFormField("User name:", txtUsername){ Category = "General" },
                        new SlimFormField("Password:", txtPassword){ Category = "General" }
                    )
                ).Add(Hideable.ShowIf(ddlAuthenticationType, "username"))
            );


            // The writer does not consult the dropdown; every field is copied from its input
            // whichever section is visible. The legacy-header flag is copied as the checkbox
            // stands.
            Action<ArtifactoryImportService> writer = artifactory =>
            {
                artifactory.APIKey = AH.NullIf(txtApiKey.PasswordValue, string.Empty);
                artifactory.UserName = AH.NullIf(txtUsername.Value, string.Empty);
                artifactory.Password = AH.NullIf(txtPassword.PasswordValue, string.Empty);
                artifactory.ServiceUrl = AH.NullIf(txtServerUrl.Value, string.Empty);
                artifactory.UseLegacyApiHeader = chkUseLegacyApiKey.Checked;
            };
            // The typed writer is wrapped so it can be stored as an Action over the base type.
            return new ServiceEditor(editor, cast(writer));
        }
        /// <summary>
        /// Azure form: the organization and a personal access token, with no auth-type choice, so
        /// the token is always required. The placeholder reads "unchanged" only when a token is
        /// already stored.
        /// </summary>
        private static ServiceEditor CreateInternal(AzureImportService instance, Feed _)
        {            
            var txtApiKey = new AhPasswordInput
            {
                Placeholder = string.IsNullOrWhiteSpace(instance.APIKey) ? null : "unchanged",
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val => string.IsNullOrWhiteSpace(val) ? new ValidationResults(false, "Required") : true,
                PasswordValue = instance.APIKey
            };

            var txtServerUrl = new AhTextInput
            {
                Required = true,
                Value = instance.ServiceUrl
            };

            var editor = new SimplePageControl(
                new SlimFormField("Organization:", txtServerUrl){ 
                    Category = "General" 
                },
                new SlimFormField("Personal Access Token:", txtApiKey){ 
                    Category = "General" 
                }
            );
            

            // Unlike the other writers, these values are assigned exactly as entered, with no
            // conversion.
            Action<AzureImportService> writer = azure =>
            {
                azure.APIKey = txtApiKey.PasswordValue;
                azure.ServiceUrl = txtServerUrl.Value;
            };
            return new ServiceEditor(editor, cast(writer));
        }
        /// <summary>
        /// ProGet form: the same pattern as Artifactory, with an API key or a user name and
        /// password chosen by the dropdown, but no legacy-header option.
        /// </summary>
        private static ServiceEditor CreateInternal(ProGetImportService instance, Feed _)
        {
            var ddlAuthenticationType = new Select(
                new Option("API Key", "api"),
                new Option("User name & Password", "username"),
                new Option("None (anonymous)", "anon")
            );

            if (!string.IsNullOrWhiteSpace(instance.APIKey))
                ddlAuthenticationType.SelectedValue = "api";
            else if (!string.IsNullOrWhiteSpace(instance.UserName))
                ddlAuthenticationType.SelectedValue = "username";
            else
                ddlAuthenticationType.SelectedValue = "anon";

            var txtApiKey = new AhPasswordInput
            {
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val => ddlAuthenticationType.SelectedValue == "api" && string.IsNullOrWhiteSpace(val) ? new ValidationResults(false, "Required") : true,
                PasswordValue = instance.APIKey
            };

            var txtUsername = new AhTextInput
            {
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val => ddlAuthenticationType.SelectedValue == "username" && string.IsNullOrWhiteSpace(val) ? new ValidationResults(false, "Required") : true,
                Value = instance.UserName
            };

            var txtPassword = new AhPasswordInput
            {
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val => ddlAuthenticationType.SelectedValue == "username" && string.IsNullOrWhiteSpace(val) ? new ValidationResults(false, "Required") : true,
                PasswordValue = instance.Password
            };

            var txtServerUrl = new AhTextInput
            {
                Required = true,
                Placeholder = "e.g. https://proget.mycorp.local/",
                Value = instance.ServiceUrl
            };

            var editor = new SimplePageControl(
                new SlimFormField("ProGet Server URL:", txtServerUrl){
                    Category = "General" 
                },
                new SlimFormField("Authentication type:", ddlAuthenticationType){
                    Category = "General" 
                },
                new Hideable(
                    new SlimFormField("API key:", txtApiKey){
                        Category = "General" 
                    }
                ).Add(Hideable.ShowIf(ddlAuthenticationType, "api")),
                new Hideable(
                    new Div(
                        new SlimFormField("User name:", txtUsername){
                            Category = "General" 
                        },
                        new SlimFormField("Password:", txtPassword){
                            Category = "General" 
                        }
                    )
                ).Add(Hideable.ShowIf(ddlAuthenticationType, "username"))
            );

            Action<ProGetImportService> writer = proget =>
            {
                proget.APIKey = AH.NullIf(txtApiKey.PasswordValue, string.Empty);
                proget.UserName = AH.NullIf(txtUsername.Value, string.Empty);
                proget.Password = AH.NullIf(txtPassword.PasswordValue, string.Empty);
                proget.ServiceUrl = AH.NullIf(txtServerUrl.Value, string.Empty);
            };
            return new ServiceEditor(editor, cast(writer));
        }
        /// <summary>
        /// Nexus form: the auth choice is only a user name and password, or anonymous, so no API
        /// key field exists and the writer leaves any key untouched.
        /// </summary>
        private static ServiceEditor CreateInternal(SonaImportService instance, Feed _)
        {
            var ddlAuthenticationType = new Select(
                new Option("User name & Password", "username"),
                new Option("None (anonymous)", "anon")
            );

            if (!string.IsNullOrWhiteSpace(instance.UserName))
                ddlAuthenticationType.SelectedValue = "username";
            else
                ddlAuthenticationType.SelectedValue = "anon";

            var txtUsername = new AhTextInput
            {
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val => ddlAuthenticationType.SelectedValue == "username" && string.IsNullOrWhiteSpace(val) ? new ValidationResults(false, "Required") : true,
                Value = instance.UserName
            };

            var txtPassword = new AhPasswordInput
            {
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val => ddlAuthenticationType.SelectedValue == "username" && string.IsNullOrWhiteSpace(val) ? new ValidationResults(false, "Required") : true,
                PasswordValue = instance.Password
            };

            var txtServerUrl = new AhTextInput
            {
                Required = true,
                Placeholder = "e.g. https://mycorp.nexus.local/",
                Value = instance.ServiceUrl
            };

            var editor = new SimplePageControl(
                new SlimFormField("Nexus URL:", txtServerUrl){
                    Category = "General" 
                },
                new SlimFormField("Authentication type:", ddlAuthenticationType){
                    Category = "General" 
                },
                new Hideable(
                    new Div(
                        new SlimFormField("User name:", txtUsername){
                            Category = "General"
                        },
                        new SlimFormField("Password:", txtPassword){
                            Category = "General"
                        }
                    )
                ).Add(Hideable.ShowIf(ddlAuthenticationType, "username"))
            );

            Action<SonaImportService> writer = sona =>
            {
                sona.UserName = AH.NullIf(txtUsername.Value, string.Empty);
                sona.Password = AH.NullIf(txtPassword.PasswordValue, string.Empty);
                sona.ServiceUrl = AH.NullIf(txtServerUrl.Value, string.Empty);
            };
            return new ServiceEditor(editor, cast(writer));
        }
        /// <summary>
        /// Adapts a writer typed for one subclass to the base type by downcasting. Passing an
        /// instance of a different subclass to WriteToInstance throws InvalidCastException.
        /// </summary>
        private static Action<FeedImportService> cast<TEventListener>(Action<TEventListener> del)
            where TEventListener : FeedImportService
        {
            return el => del((TEventListener)el);
        }
    }

    /// <summary>
    /// Pairs an import-options form with a factory. Each CreateInstance call builds a new options
    /// object from the controls' current values.
    /// </summary>
    public sealed class OptionsEditor
    {
        private readonly Func<object> creator;
        public SimplePageControl EditorControl { get; }
        public object CreateInstance() => this.creator();

        private OptionsEditor(SimplePageControl editor, Func<object> creator)
        {
            this.EditorControl = editor;
            this.creator = creator;
        }

        /// <summary>
        /// Dispatches on the runtime types of both the service and the options object, so the pair
        /// must match one of the overloads below.
        /// </summary>
        public static Task<OptionsEditor> CreateAsync(FeedImportService service, object importOptions, Feed feed, CancellationToken cancellationToken)
        {
            return CreateInternalAsync((dynamic)service, (dynamic)importOptions, feed, cancellationToken);
        }

        /// <summary>
        /// The repository list is fetched once, for the feed's type, when the form is built. Later
        /// typing in the dropdown filters that cached list without further remote calls.
        /// </summary>
        private static async Task<OptionsEditor> CreateInternalAsync(ArtifactoryImportService service, ArtifactoryImportOptions importOptions, Feed feed, CancellationToken cancellationToken)
        {
            var feedList = await service.GetRepositoriesAsync(feed.FeedType, cancellationToken).ToListAsync();            

            // An empty filter returns every repository; otherwise the match is a case-insensitive
            // substring, so "npm" matches "npm-local". The option value is the repository name
            // itself.
            var ddlFeed = new Select2
            {
                Required = true,
                AllowOptionCreation = false,
                PlaceHolder = "select a local repository...",
                GetOptionsAsync = (filter, context) => feedList
                    .Where(f => string.IsNullOrEmpty(filter) || f.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    .Select(f => new SimpleHtml.Option(f))
                    .ToAsyncEnumerable(),
                SelectedValue = importOptions?.FeedName
            };

            var chkSetPublishedDate = new AhCheckboxInput("Set package published date when available.")
            {
                Checked = importOptions?.SetPublishedDate ?? false
            };

            // The label reads "API key" when a key is stored or the user name is literally "api".
            // Otherwise it shows the user name, or "Anonymous" when that is blank. For example,
            // user name "api" with no key reads "API key".
            var authenticationType = !string.IsNullOrWhiteSpace(service.APIKey) || service.UserName == "api"
                ? "API key"
                : !string.IsNullOrWhiteSpace(service.UserName)
                    ? service.UserName
                    : "Anonymous";

            var editor = new SimplePageControl(
                new SlimFormField("JFrog URL:", service.ServiceUrl){
                    Category = "General"
                },
                new SlimFormField("Authentication:", authenticationType){
                    Category = "General"                     
                },
                new SlimFormField("Repository:", ddlFeed){
                    Category = "General" 
                },
                new SlimFormField("Published Date:", chkSetPublishedDate){
                    Category = "General" 
                }
            );

            // The feed type is taken from the target feed, not from the form.
            Func<ArtifactoryImportOptions> writer = () => new ArtifactoryImportOptions
            {
                FeedName = ddlFeed.SelectedValue,
                FeedType = feed.FeedType,
                SetPublishedDate = chkSetPublishedDate.Checked
            };

            return new OptionsEditor(editor, cast(writer));
        }
        /// <summary>
        /// Azure feeds are listed once; each option shows the feed name, plus " (project)" when the
        /// feed belongs to a project, and uses the feed id as its value. The filter matches the
        /// feed name or project name.
        /// </summary>
        private static async Task<OptionsEditor> CreateInternalAsync(AzureImportService service, AzureImportOptions importOptions, Feed feed, CancellationToken cancellationToken)
        {
            var feedList = await service.GetFeedsAsync(cancellationToken).ToListAsync();

            var ddlFeed = new Select2
            {
                Required = true,
                AllowOptionCreation = false,
                PlaceHolder = "select a feed...",
                GetOptionsAsync = (filter, context) => feedList
                    .Where(f => string.IsNullOrEmpty(filter) || f.AzureFeedName.Contains(filter, StringComparison.OrdinalIgnoreCase) || (f.AzureProjectName?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false))
                    .Select(f => new SimpleHtml.Option(f.AzureProjectName == null ? f.AzureFeedName : f.AzureFeedName + " (" + f.AzureProjectName + ")", f.AzureFeedId))
                    .ToAsyncEnumerable(),
                SelectedValue = importOptions?.FeedName
            };

            var chkSetPublishedDate = new AhCheckboxInput("Set package published date when available.")
            {
                Checked = importOptions?.SetPublishedDate ?? false
            };

            var editor = new SimplePageControl(
                new SlimFormField("Organization:", service.ServiceUrl){ Category = "General" },
                new SlimFormField("Authentication:", "Personal Access Token"){ Category = "General" },
                new SlimFormField("Feed:", ddlFeed){ Category = "General" },
                new SlimFormField("Published Date:", chkSetPublishedDate){ Category = "General" }
            );
            

            Func<AzureImportOptions> writer = () => 
            { 
                // Single maps the chosen id back to its listed feed. It throws when no cached
                // feed, or more than one, has that id, as with an empty selection.
                var selected = feedList.Single(f => f.AzureFeedId == ddlFeed.SelectedValue);

                return new AzureImportOptions
                {
                    FeedName = selected.AzureFeedName, 
                    Project = selected.AzureProjectName,
                    ProjectId = selected.AzureProjectId,
                    FeedId = ddlFeed.SelectedValue,
                    SetPublishedDate = chkSetPublishedDate.Checked
                };
            };

            return new OptionsEditor(editor, cast(writer));
        }
        /// <summary>
        /// Not async: feed names are requested from the ProGet server each time the dropdown asks
        /// for options, using that request's cancellation token. A whitespace-only filter counts as
        /// empty here, so it shows every feed.
        /// </summary>
        private static Task<OptionsEditor> CreateInternalAsync(ProGetImportService service, ProGetImportOptions importOptions, Feed feed, CancellationToken cancellationToken)
        {
            var ddlFeed = new Select2
            {
                Required = true,
                AllowOptionCreation = false,
                PlaceHolder = "select a feed...",
                GetOptionsAsync = (filter, context) => service.GetFeedsNamesAsync(feed.FeedType, context.CancellationToken)
                    .Where(f => string.IsNullOrWhiteSpace(filter) || f.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    .Select(f => new SimpleHtml.Option(f)),
                SelectedValue = importOptions?.FeedName
            };

            var chkSetPublishedDate = new AhCheckboxInput("Set package published date when available.")
            {
                Checked = importOptions?.SetPublishedDate ?? false
            };

            var authenticationType = !string.IsNullOrWhiteSpace(service.APIKey) || service.UserName == "api"
                ? "API key"
                : !string.IsNullOrWhiteSpace(service.UserName)
                    ? service.UserName
                    : "Anonymous";

            var editor = new SimplePageControl(
                new SlimFormField("ProGet Server URL:", service.ServiceUrl){Category = "General"},
                new SlimFormField("Authentication:", authenticationType){Category = "General" },
                new SlimFormField("Feed:", ddlFeed){Category = "General" },
                new SlimFormField("Published Date:", chkSetPublishedDate){Category = "General" }
            );


            Func<ProGetImportOptions> writer = () => new ProGetImportOptions
            {
                FeedName = ddlFeed.SelectedValue,
                SetPublishedDate = chkSetPublishedDate.Checked
            };

            // No await was needed, so the finished editor is wrapped in a completed task.
            return Task.FromResult(new OptionsEditor(editor, cast(writer)));
        }        
        /// <summary>
        /// Lists the Nexus repositories for the feed's type once. It also offers a Docker API
        /// override URL whose example placeholder is derived from the server URL.
        /// </summary>
        private static async Task<OptionsEditor> CreateInternalAsync(SonaImportService service, SonaImportOptions importOptions, Feed feed, CancellationToken cancellationToken)
        {
            var feedList = await service.GetRepositoriesAsync(feed.FeedType, cancellationToken).ToListAsync(cancellationToken);
            
            var ddlFeed = new Select2
            {
                Required = true,
                AllowOptionCreation = false,
                PlaceHolder = "select a hosted repository...",
                GetOptionsAsync = (filter, context) => feedList
                    .Where(f => string.IsNullOrEmpty(filter) || f.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    .Select(f => new SimpleHtml.Option(f))
                    .ToAsyncEnumerable(),
                SelectedValue = importOptions?.RepositoryName
            };

            var chkSetPublishedDate = new AhCheckboxInput("Set package published date when available.")
            {
                Checked = importOptions?.SetPublishedDate ?? false
            };

            // The example keeps the server URL's scheme, host and port and replaces its path. If
            // the first listed repository is "docker-hosted", the placeholder path is
            // "/v2/docker-hosted/"; with an empty list a marker text stands in. UriBuilder throws
            // if ServiceUrl is null or not a valid URI.
            var nexusBaseUrl = new UriBuilder(service.ServiceUrl);
            nexusBaseUrl.Path = $"/v2/{feedList.FirstOrDefault() ?? "«REGISTRY_NAME»"}/";

            var txtDockerAPIOverrideUrl = new AhTextInput
            {
                Value = importOptions?.DockerApiOVerrideUrl,
                Placeholder = "ex: " + nexusBaseUrl.Uri.ToString()
            };

            var authenticationType = !string.IsNullOrWhiteSpace(service.UserName)
                ? service.UserName
                : "Anonymous";

            var editor = new SimplePageControl(
                new SlimFormField("Nexus Server URL:", service.ServiceUrl){
                    Category = "General"
                },
                new SlimFormField("User:", authenticationType){
                    Category = "General"
                },
                new SlimFormField("Hosted Repository:", ddlFeed){
                    Category = "General"
                },
                new SlimFormField("Published Date:", chkSetPublishedDate){
                    Category = "General"
                },
                new SlimFormField("Docker API Override URL:", txtDockerAPIOverrideUrl){
                    Category = "Advanced",
                    Visible = feed.FeedType == FeedType.Docker,
                    HelpText = "By default, ProGet will build the Docker API Url based on the configuration settings in the Sonatype Nexus registry.  Setting this value will override the API URL.  This should be used when your Nexus server has a reverse proxy configured in front of it."
                }
            );


            // The override field is shown only for Docker feeds, but its value is written into the
            // options for every feed type.
            Func<SonaImportOptions> writer = () => new SonaImportOptions
            {
                RepositoryName = ddlFeed.SelectedValue,
                SetPublishedDate = chkSetPublishedDate.Checked,
                DockerApiOVerrideUrl = txtDockerAPIOverrideUrl.Value
            };

            return new OptionsEditor(editor, cast(writer));
        }
        /// <summary>
        /// Boxes the typed factory's result so every editor can expose one untyped creator.
        /// </summary>
        private static Func<object> cast<T>(Func<T> del) => () => (object)del.Invoke();
    }

    /// <summary>
    /// Read-only summary of a configured import: the source, the authentication, the target, the
    /// publish-date choice and an item count.
    /// </summary>
    public sealed class OptionsSummary : SimplePageControl
    {
        private OptionsSummary(params object[] content)
            : base(content)
        {
        }

        /// <summary>
        /// Like OptionsEditor, it dispatches on the runtime types of service and options together.
        /// </summary>
        public static Task<OptionsSummary> CreateAsync(FeedImportService service, object importOptions, FeedType feedType, CancellationToken cancellationToken)
        {
            return CreateInternalAsync((dynamic)service, (dynamic)importOptions, feedType, cancellationToken);
        }

        /// <summary>
        /// Awaits a live file count from Artifactory, so the summary is not returned until that
        /// remote call completes.
        /// </summary>
        private static async Task<OptionsSummary> CreateInternalAsync(ArtifactoryImportService service, ArtifactoryImportOptions importOptions, FeedType feedType, CancellationToken cancellationToken)
        {
            var authenticationType = !string.IsNullOrWhiteSpace(service.APIKey) || service.UserName == "api"
                ? "API key"
                : !string.IsNullOrWhiteSpace(service.UserName)
                    ? service.UserName
                    : "Anonymous";

            return new OptionsSummary(
                new SlimFormField("JFrog URL:", service.ServiceUrl){ Category = "General" },
                new SlimFormField("Authentication:", authenticationType){ Category = "General"},
                new SlimFormField("Repository:", importOptions.FeedName),
                new SlimFormField("Publish Date:", importOptions.SetPublishedDate ? "Use source published date if provided" : "Use current date"),
                new SlimFormField("Package Count:", await service.GetFilesCountAsync(importOptions, cancellationToken))
            );
        }
        private static async Task<OptionsSummary> CreateInternalAsync(AzureImportService service, AzureImportOptions importOptions, FeedType feedType, CancellationToken cancellationToken)
        {
            // The project is optional; when it is null, an italic "none" is shown instead. The
            // cast to object lets ?? mix a string with a markup element.
            return new OptionsSummary(
                new SlimFormField("Organization:", service.ServiceUrl){ Category = "General" },
                new SlimFormField("Authentication:", "Personal Access Token"){ Category = "General" },
                new SlimFormField("Feed:", importOptions.FeedName),
                new SlimFormField("Project:", (object?)importOptions.Project ?? new SimpleHtml.I("none")),
                new SlimFormField("Publish Date:", importOptions.SetPublishedDate ? "Use source published date if provided" : "Use current date"),
                new SlimFormField("Package Count:", await service.GetPackagesCountAsync(importOptions, feedType, cancellationToken))
            );
        }
        /// <summary>
        /// The count comes from the source ProGet feed named in the options, fetched when the
        /// summary is built.
        /// </summary>
        private static async Task<OptionsSummary> CreateInternalAsync(ProGetImportService service, ProGetImportOptions importOptions, FeedType feedType, CancellationToken cancellationToken = default)
        {
            var authenticationType = !string.IsNullOrWhiteSpace(service.APIKey) || service.UserName == "api"
                ? "API key"
                : !string.IsNullOrWhiteSpace(service.UserName)
                    ? service.UserName
                    : "Anonymous";

            return new OptionsSummary(
                new SlimFormField("ProGet Server URL:", service.ServiceUrl){Category = "General"},
                new SlimFormField("Authentication:", authenticationType){Category = "General"},
                new SlimFormField("Feed:", importOptions.FeedName),
                new SlimFormField("Publish Date:", importOptions.SetPublishedDate ? "Use source published date if provided" : "Use current date"),
                new SlimFormField("Package Count:", await service.GetPackagesCountAsync(importOptions, cancellationToken))
            );
        }
        /// <summary>
        /// Nexus summaries show the user name instead of an auth type and label the count
        /// "Component Count", as reported for the chosen hosted repository.
        /// </summary>
        private static async Task<OptionsSummary> CreateInternalAsync(SonaImportService service, SonaImportOptions importOptions, FeedType feedType, CancellationToken cancellationToken = default)
        {
            var authenticationType = !string.IsNullOrWhiteSpace(service.UserName)
                ? service.UserName
                : "Anonymous";

            return new OptionsSummary(
                new SlimFormField("Nexus Server URL:", service.ServiceUrl){Category = "General"},
                new SlimFormField("User:", authenticationType){Category = "General"},
                new SlimFormField("Hosted Repository:", importOptions.RepositoryName),
                new SlimFormField("Publish Date:", importOptions.SetPublishedDate ? "Use source published date if provided" : "Use current date"),
                new SlimFormField("Component Count:", await service.GetComponentsCountAsync(importOptions, cancellationToken))
            );
        }
    }
}
