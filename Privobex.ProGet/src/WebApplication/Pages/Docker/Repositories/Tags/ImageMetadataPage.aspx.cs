/*
 * Renders the metadata tab for one Docker image tag. It shows an image data table, a summary of
 * the container configuration, and tabs with the raw JSON of the manifest, the config blob and any
 * in-toto attestation layers. AddContentControlsAsync picks the image to show and loads its config
 * file. It then builds the two side-by-side panels and appends one tab per attestation layer
 * through RenderAttestationLayerAsync. Feed, Image, Repository and Tag are read from state exposed
 * by the base page.
 */
using System.Text;
using System.Text.Json;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Web;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;

[DockerPageUrl("metadata")]
[SecuredTaskRequired(ProGetSecuredTask.Feeds_ViewFeed)]
internal sealed class ImageMetadataPage : DockerTagPageBase
{
    protected override RepositoryHeader.TagTabs TagTab => RepositoryHeader.TagTabs.Metadata;
    /// <summary>
    /// Remote images are accepted here, so the rendering below must cope with a config that cannot
    /// be loaded for them.
    /// </summary>
    protected override bool SupportsRemoteImages => true;

    /// <summary>
    /// Delegates to the base tag URL builder, keyed on this page type.
    /// </summary>
    public static string BuildUrl(FeedId feedId, string repositoryName, string tag)
    {
        return BuildTagUrl<ImageMetadataPage>(feedId, repositoryName, tag);
    }
    protected override async Task AddContentControlsAsync(ContentContainer content)
    {
        // When SingleSubImage is set, its manifest, config and counters are shown in place of the
        // outer image.
        var image = this.SingleSubImage ?? this.Image;
        var manifest = image.Manifest;

        // With no config blob digest the feed is not asked at all, and config stays null.
        var config = image.ContainerConfigBlobDigest is not null
            ? await this.Feed.GetContainerConfigFileAsync(image.ContainerConfigBlobDigest)
            : null;

        var (prereleaseBaseImages, releaseBaseImages) = DB.DockerImages_GetPotentialBaseImages(image.DockerImage_Id);

        this.Title = this.SingleSubImage is null
            ? $"{this.Repository.Repository_Name}:{this.Tag} Metadata"
            : $"{this.Repository.Repository_Name}:{this.Tag} Metadata";

        object content2 = null;
        object content3 = null;

        // A missing config picks the message by image kind: remote or cached images get an
        // informational note, and local images get a warning.
        if (config is null)
        {
            if (image.IsRemote || image.Cached_Indicator)
                content2 = new InfoBox(InfoBoxType.Information, "Container configuration is not available for remote/cached images.");
            else
                content2 = new InfoBox(InfoBoxType.Warning, "A container configuration file for this image could not loaded, which means configuration metadata is not be available. ",
                    "This may be expected, as these files are optional and, depending on how the image was created, may not be present.");

            // The raw configuration tab still exists in this case, but only shows italic
            // "unavailable".
            content3 = new SimpleHtml.I("unavailable");
        }
        else
        {
            const string italicNone = "none";

            // The seven slots are filled in a fixed order, 0 through 6, so adding a row means
            // resizing this array.
            var rows = new AhTableRow[7];
            // Each text field falls back to "-" when the config leaves it unset; the digest is
            // shortened to a 12-character hash.
            rows[0] = new("Config digest", config.Image?.ToHashString(12).CoalesceString("-"));
            rows[1] = new("Docker version", config.DockerVersion.CoalesceString("-"));
            rows[2] = new("Operating system", config.OS.CoalesceString("-"));
            rows[3] = new("Architecture", config.Architecture.CoalesceString("-"));

            // The null-conditional Count gives null for a missing collection, and null > 0 is
            // false, so both null and empty show italic "none".
            object exposedPorts = config.ExposedPorts?.Count > 0 ? string.Join(", ", config.ExposedPorts) : new SimpleHtml.I(italicNone);
            rows[4] = new("Exposed ports", exposedPorts);
            // Each environment entry becomes its own div reading KEY=VALUE, all stacked in a
            // single table cell.
            object envVars = config.Environment?.Count > 0 ? new AhTableCell(config.Environment.Select(kvp => new SimpleHtml.Div($"{kvp.Key}={kvp.Value}"))) : new SimpleHtml.I(italicNone);
            rows[5] = new("Env vars", envVars);
            object labels = config.Labels?.Count > 0 ? new AhTableCell(config.Labels.Select(kvp => new SimpleHtml.Div($"{kvp.Key}={kvp.Value}"))) : new SimpleHtml.I(italicNone);
            rows[6] = new("Labels", labels);

            content2 = new AhTable(rows);

            // The config blob is opened again as raw text, so the JSON tab shows the stored bytes
            // rather than the parsed object.
            var configBlobDigest = DockerDigest.Parse(image.ContainerConfigBlob_Digest);
            using var stream = await this.Feed.OpenBlobAsync(configBlobDigest).ConfigureAwait(false);
            using var reader = new StreamReader(stream, PrivobexLib.UTF8Encoding);
            content3 = new SimpleCodeEditor
            {
                ReadOnly = true,
                DarkMode = this.IsDarkModeEnabled,
                ShowLineNumbers = false,
                HighlightActiveLine = true,
                Mode = "json",
                Text = await reader.ReadToEndAsync(),
                Height = 170U,
                WrapLines = true
            };
        }

        // Five fixed rows; a Distro row may be appended to the table after it is built.
        var layers = new AhTableRow[5];
        
        // The cell shows the 12-character hash, while the tooltip carries the full digest string.
        layers[0] = new("Image digest", new AhToolTip(DockerDigest.Parse(image.Image_Digest).ToHashString(12), image.Image_Digest));
        layers[1] = new("Schema version", manifest.SchemaVersion);
        layers[2] = new("Cached", image.Cached_Indicator ? "Yes" : "No");
        layers[3] = new("Download count", WUtil.FormatCount(image.Download_Count));
        layers[4] = new("Published date", WUtil.FormatUtcDateTime(image.Published_Date, DateTimeFormat.Full));

        var imgDataTable = new AhTable(layers);
        // The distro row appears only when the persisted XML deserializes and yields a non-blank
        // name. PrettyName wins over Name only when it is not null, so an empty PrettyName gives
        // no row rather than falling back to Name.
        if (!string.IsNullOrWhiteSpace(image.BlobInfo_Configuration))
        {
            var blobInfo = Serialization.Persistence.DeserializeFromPersistedObjectXml<DockerBlobInfo>(image.BlobInfo_Configuration, true);
            if (blobInfo is not null)
            {
                var distroName = blobInfo.PrettyName ?? blobInfo.Name;
                if (!string.IsNullOrWhiteSpace(distroName))
                    imgDataTable.Controls.Add(new StyledTableRow("Distro", distroName));
            }
        }
        

        var attestationTabs = new List<TabbedContent>();
        // Each layer with the in-toto JSON media type becomes one tab. The tabs are loaded one
        // after another in manifest order.
        foreach (var layer in image.Manifest.Layers
            .Where(l => l.MediaType.Equals("application/vnd.in-toto+json")))
        {
            attestationTabs.Add(await this.RenderAttestationLayerAsync(layer));
        }

        // The manifest and configuration tabs always come first, and the attestation tabs are
        // spread in after them.
        AhControls.Add(content.Controls,
            new TwoColumnContainer(
                new TitledContainer("Image Data", imgDataTable),
                new TitledContainer("Container Configuration", content2)
            ),
            new TabbedContainer(
            [
                new TabbedContent(
                    "Raw Manifest Json",
                    new SimpleHtml.Div(new SimpleCodeEditor()
                    {
                        ReadOnly = true,
                        DarkMode = this.IsDarkModeEnabled,
                        ShowLineNumbers = false,
                        HighlightActiveLine = true,
                        Mode = "json",
                        Text = PrivobexLib.UTF8Encoding.GetString(image.Manifest.GetRawBytes()),
                        Height = 170U,
                        WrapLines = true
                    }) { Class = "border-box" }
                ),
                new TabbedContent(
                    "Raw Configuration Json",
                    new SimpleHtml.Div(content3) { Class = "border-box" }
                ),
                .. attestationTabs
            ])
        );
    }

    /// <summary>
    /// Parses the layer blob as JSON and writes it back out indented for display. A blob that is
    /// not valid JSON makes JsonDocument.Parse throw, which ends the page rendering.
    /// </summary>
    private async Task<TabbedContent> RenderAttestationLayerAsync(DockerLayer layer)
    {
        using var stream = await this.Feed.OpenBlobAsync(layer.Digest).ConfigureAwait(false);
        using var jsonDoc = JsonDocument.Parse(stream);

        var jsonContent = JsonSerializer.Serialize(
            jsonDoc.RootElement,
            new JsonSerializerOptions { WriteIndented = true });

        var jsonEditor = new SimpleCodeEditor
        {
            ReadOnly = true,
            DarkMode = this.IsDarkModeEnabled,
            ShowLineNumbers = false,
            HighlightActiveLine = true,
            Mode = "json",
            Text = jsonContent,
            Height = 170U,
            WrapLines = true
        };

        // The tab title ends with the layer's 12-character hash, so several attestation tabs stay
        // distinguishable.
        return new TabbedContent(
            "Attestation JSON - " + layer.Digest.ToHashString(12),
            new SimpleHtml.Div(jsonEditor) { Class = "border-box" }
        );
    }
}
