/*
 * Modal page that shows one Docker image, or a multi-platform manifest list, from a feed. It first
 * looks for a cached image row in the database. When there is none, it asks the feed's connectors
 * in turn for the manifest and records each failed connector with a code that says whether the
 * digest appeared among that connector's tags. With neither an image nor a manifest it answers 404
 * with a table of connector errors. Otherwise it lists either sub-manifests, which link back to
 * this page with the current digest as parent, or layers with sizes taken from the manifest or
 * from stored blobs; CacheImageDetailsAsync backs the Cache image button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.UI;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Images
{
    [CanonicalUrl("/docker-images/details")]
    [ModalPage(MinimumWidth = 800, MinimumHeight = 480)]
    [SecuredTaskRequired(ProGetSecuredTask.View_DockerRepositories)]
    internal sealed class DockerImageDetailsPage : ProGetSimpleAsyncPageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string RepositoryName { get; set; }
        [QueryStringArgument]
        public string ImageDigest { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string ParentImageDigest { get; set; }

        /// <summary>
        /// The explicit implementation gives IScopedByFeed the query-string feed id as a nullable
        /// value.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string repositoryName, string imageDigest, string parentImageDigest = null)
        {
            // ParentImageDigest stays null for top-level images, while sub-manifest links pass the
            // current digest so that the Back button can return to it.
            return HttpArgumentProvider.BuildUrl<DockerImageDetailsPage>(Arg(nameof(FeedId), feedId), Arg(nameof(RepositoryName), repositoryName), Arg(nameof(ImageDigest), imageDigest), Arg(nameof(ParentImageDigest), parentImageDigest));
        }

        protected override async Task CreateChildControlsAsync()
        {
            // Stays null for a cached image until it is built from the stored manifest bytes
            // below.
            DockerManifest manifest = null;

            var imageDetails = new Div();

            Data.Tables.DockerImages image;
            List<(DockerLayer layer, long? size)> layers;

            using (var feed = DockerFeed.GetDockerFeed(this.FeedId))
            using (var db = new DB.Context())
            {
                image = await db.DockerImages_GetImageAsync(this.FeedId, this.RepositoryName, this.ImageDigest);
                // The cached row's repository name is preferred, and the query-string value is
                // used when the image is not cached.
                this.Title = (image?.Repository_Name ?? this.RepositoryName) + ":" + this.ImageDigest + " Image";

                // The code only orders the error table: 0 when the connector lists the digest as a
                // tag, 1 when it does not, and 2 when the tag lookup also failed.
                var connectorErrors = new List<(DockerConnector connector, DockerException exception, int code)>();
                if (image == null)
                {
                    var repoName = DockerRepositoryName.Parse(this.RepositoryName);
                    foreach (var connector in feed.Connectors)
                    {
                        try
                        {
                            manifest = await connector.GetManifestAsync(repoName, this.ImageDigest);
                            // The first connector that returns a manifest wins, and later
                            // connectors are not queried.
                            if (manifest != null)
                                break;
                        }
                        catch (DockerException ex)
                        {
                            try
                            {
                                var tagNames = await connector.GetTagsAsync(repoName);
                                connectorErrors.Add((connector, ex, tagNames.Contains(this.ImageDigest) ? 0 : 1));
                            }
                            catch
                            {
                                connectorErrors.Add((connector, ex, 2));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Non-Docker exceptions are logged but not added to connectorErrors,
                            // so they never appear in the 404 table and the loop moves on to the
                            // next connector.
                            Logger.Log(MessageLevel.Warning, "Exception thrown by Docker connector.", "Web", $"Connector: #{connector.ConnectorId} {connector.ConnectorName} ({connector.ConnectorUrl})\nManifest requested: {this.RepositoryName}:{this.ImageDigest}\nFull exception:\n" + ex.ToString(), ex);
                        }
                    }
                }

                if (image == null && manifest == null)
                {
                    // The 404 status is set while the page still renders the warning, the error
                    // table and the close button.
                    this.Context.Response.StatusCode = 404;

                    this.MainContent.Add(
                        InfoBox.Warning(
                            new P("The image ", new B(this.RepositoryName, ":", this.ImageDigest), " was not found in this feed or any of its connectors.")
                        ),
                        new StyledTable(
                            new StyledTableHeaderRow("Connector", "Error Code", "Message"),
                            from e in connectorErrors.OrderBy(e => e.code)
                            select new StyledTableRow(
                                AH.CoalesceString(e.connector.ConnectorName, e.connector.ConnectorUrl),
                                e.exception.ErrorCode,
                                e.exception.Message
                            )
                        )
                        {
                            // The table is hidden when no connector raised a DockerException, for
                            // example when the feed has no connectors or every failure was another
                            // exception type.
                            Visible = connectorErrors.Any()
                        },
                        new ActionButtonContainer(
                            new CloseModalButtonLink()
                        )
                    );
                    return;
                }

                // When the image is cached the connector loop was skipped, so the manifest is
                // rebuilt from the stored JSON bytes.
                if (image != null)
                    manifest = new DockerManifest(image.ManifestJson_Bytes);

                // A manifest with SubImages lists per-platform manifests, and leaving layers null
                // selects the Manifests rendering below.
                if (manifest.SubImages != null)
                {
                    layers = null;
                }
                else
                {
                    layers = new List<(DockerLayer layer, long? size)>(manifest.Layers.Count);
                    foreach (var l in manifest.Layers)
                    {
                        // The database is read only when the manifest omits a layer's size. A
                        // layer with Size 1024 uses 1024 directly, while a layer without a size
                        // takes the first stored blob's Blob_Size, or null if no blob row exists,
                        // which is later shown as "?".
                        var blobs = l.Size != null ? Enumerable.Empty<Data.Tables.DockerBlobs>() : await db.DockerBlobs_GetBlobsAsync(this.FeedId, l.Digest.ToString());
                        layers.Add((l, l.Size ?? blobs.FirstOrDefault()?.Blob_Size));
                    }
                }

                if (image == null)
                {
                    imageDetails.Controls.Add(InfoBox.Info(
                        new P("Docker image details cannot be retrieved for non-cached remote images."),
                        new ActionButtonContainer(new ActionButtonLink(ActionHandlerDirective.CreateAsync((Func<int, string, string, Task>)CacheImageDetailsAsync, this.FeedId, this.RepositoryName, this.ImageDigest), "Cache image") { RefreshOnClose = true })
                        {
                            // The Cache image button appears only when the feed caches connector
                            // content and the user may manage Docker repositories for this feed;
                            // CacheImageDetailsAsync checks both again.
                            Visible = feed.CacheConnectors && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Manage_DockerRepositories, this.FeedId)
                        }
                    ));
                }
                else
                {
                    try
                    {
                        // Fetching details can throw for a cached image, so an error becomes a
                        // warning inside the details block instead of failing the page.
                        var details = await manifest.GetImageDetailsAsync(feed, DockerRepositoryName.Parse(this.RepositoryName)).ConfigureAwait(false);
                        if (details != null)
                        {
                            imageDetails.Controls.Add(
                                new SlimFormField("Created:", WUtil.FormatUtcDateTime(details.Created.UtcDateTime, DateTimeFormat.Full)),
                                new SlimFormField("Author:", details.Author) { Visible = !string.IsNullOrEmpty(details.Author) },
                                new SlimFormField("Operating system:", details.OS),
                                new SlimFormField("Architecture:", details.Architecture)
                            );
                        }
                    }
                    catch (Exception ex)
                    {
                        imageDetails.Controls.Add(
                            InfoBox.Warning("Details could not be retrieved for this image: ", ex.Message)
                        );
                    }
                }
            }

            // layers is null exactly when the manifest has sub-images, so SubImages is non-null in
            // the first branch.
            var layerOrImages = layers == null
                ? (ISimpleControl)new SlimFormField("Manifests:",
                    new Ul(manifest.SubImages.Select(m => new Li(new A(BuildUrl(this.FeedId, this.RepositoryName, m.Digest.ToString(), this.ImageDigest), m.Digest.ToString()), " - ", m.OperatingSystem, AH.ConcatNE(" (", m.OSVersion, ")"), " / ", m.Architecture, AH.ConcatNE(" (", m.Variant, ")"))))
                )
                : (ISimpleControl)new SlimFormField("Layers:",
                    new Ul(layers.Select(l => new Li(l.layer.Digest, l.layer.Urls.Any() ? " (external)" : "", " - ", l.size == null ? "?" : WUtil.FormatSize(l.size.Value))))
                );

            // The Back button is visible only when there is a parent digest and rebuilds this page
            // for that parent; the "(none)" value only fills the URL in the hidden case.
            this.MainContent.Add(
                new SlimFormField("Digest:", manifest.CalculateSHA256()),
                new SlimFormField("Published:", WUtil.FormatUtcDateTime(image?.Published_Date, DateTimeFormat.Full)),
                imageDetails,
                layerOrImages,
                new ActionButtonContainer(
                    new ButtonLink(BuildUrl(this.FeedId, this.RepositoryName, AH.CoalesceString(this.ParentImageDigest, "(none)")), "Back") { Visible = !string.IsNullOrEmpty(this.ParentImageDigest) },
                    new CloseModalButtonLink()
                )
            );
        }

        [AjaxMethod]
        public static async Task CacheImageDetailsAsync(int feedId, string repositoryName, string imageDigest)
        {
            // Privileges are checked here as well as in the button's Visible condition, because
            // hiding the button does not guard the action itself.
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.Manage_DockerRepositories, feedId);

            using (var feed = DockerFeed.GetDockerFeed(feedId))
            {
                // Comparing with true also covers a null feed, so the method returns silently when
                // the feed is missing or does not cache connectors.
                if (feed?.CacheConnectors != true)
                    return;

                // An image that is already cached needs no work, which also keeps a repeated click
                // from caching it twice.
                if (await new DB.Context(false).DockerImages_GetImageAsync(feedId, repositoryName, imageDigest) != null)
                    return;

                var repo = DockerRepositoryName.Parse(repositoryName);
                DockerManifest manifest = null;
                foreach (var connector in feed.Connectors)
                {
                    try
                    {
                        manifest = await connector.GetManifestAsync(repo, imageDigest);
                    }
                    catch
                    {
                        // Unlike the page, every exception here is swallowed and the next
                        // connector is tried; if no connector returns a manifest, nothing is
                        // cached and no error is reported.
                        continue;
                    }

                    if (manifest != null)
                    {
                        // The first manifest found is cached through the connector that supplied
                        // it, and the method stops there.
                        await feed.CacheManifestAsync(connector, manifest, repositoryName, imageDigest);
                        return;
                    }
                }
            }
        }
    }
}
