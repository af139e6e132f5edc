/*
 * Renders the Metadata tab for one Docker tag, including images held in remote feeds. It loads the
 * image's container configuration file, when a digest exists, and fills a configuration table from
 * it. When no file is loaded it shows an alert or error box instead. An image-data table is laid
 * out beside the configuration. Below them, tabs hold the raw manifest JSON and the raw
 * configuration JSON as read-only text areas.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;

[DockerPageUrl("metadata")]
[SecuredTaskRequired(ProGetSecuredTask.View_Packages)]
internal sealed class ImageMetadataPage : DockerTagPageBase
{
    protected override RepositoryHeader.TagTabs TagTab => RepositoryHeader.TagTabs.Metadata;
    protected override bool SupportsRemoteImages => true;

    public static string BuildUrl(FeedId feedId, string repositoryName, string tag)
    {
        return BuildTagUrl<ImageMetadataPage>(feedId, repositoryName, tag);
    }

    protected override async Task AddContentControlsAsync(ContentContainer content)
    {
        // The feed is asked for the configuration only when the image has a config digest;
        // otherwise configFile stays null.
        var configFile = this.Image.ContainerConfigBlobDigest == null ? null : await this.Feed!.GetContainerConfigFileAsync(this.Image.ContainerConfigBlobDigest);
        var (potentialBaseImages, potentialDerivedTags) = DB.DockerImages_GetPotentialBaseImages(this.Image.DockerImage_Id);
        var manifest = this.Image.Manifest!;

        // The page title takes the form "repository:tag Metadata".
        this.Title = $"{this.Repository.Repository_Name}:{this.Tag} Metadata";

        ISimpleControl configContent;
        object rawConfig;
        if (configFile == null)
        {
            // Remote or cached images get a milder Alert box. Local images that lack the file get
            // an Error box explaining that the file is optional.
            if (this.Image.IsRemote || this.Image.Cached_Indicator)
                configContent = new InfoBox(InfoBoxType.Alert, "Container configuration is not available for remote/cached images.");
            else
                configContent = new InfoBox(InfoBoxType.Error, "A container configuration file for this image could not loaded, which means configuration metadata is not be available. ", "This may be expected, as these files are optional and, depending on how the image was created, may not be present.");
            // The raw-configuration tab always has content; without a file it shows an italic
            // "unavailable".
            rawConfig = new I("unavailable");
        }
        else
        {
            // An empty or null collection shows an italic "none" rather than a blank cell. Ports
            // are joined with ", ", and env vars and labels render as one "key=value" Div per
            // entry.
            object exposedPorts = configFile.ExposedPorts?.Count > 0 ? string.Join(", ", configFile.ExposedPorts) : new I("none");
            object environment = configFile.Environment?.Count > 0 ? new StyledTableCell(configFile.Environment.Select(kvp => new Div(kvp.Key + "=" + kvp.Value))) : new I("none");
            object labels = configFile.Labels?.Count > 0 ? new StyledTableCell(configFile.Labels.Select(kvp => new Div(kvp.Key + "=" + kvp.Value))) : new I("none");

            // Any missing scalar value renders as "-". The config digest is shortened by
            // ToHashString(12).
            configContent = new StyledTable(
                new StyledTableRow("Config digest", AH.CoalesceString(configFile.Image?.ToHashString(12), "-")),
                new StyledTableRow("Docker version", AH.CoalesceString(configFile.DockerVersion, "-")),
                new StyledTableRow("Operating system", AH.CoalesceString(configFile.OS, "-")),
                new StyledTableRow("Architecture", AH.CoalesceString(configFile.Architecture, "-")),
                new StyledTableRow("Exposed ports", exposedPorts),
                new StyledTableRow("Env vars", environment),
                new StyledTableRow("Labels", labels)
            );

            // The raw JSON is read straight from the stored blob, not re-serialized from
            // configFile, so it shows the exact bytes that were stored.
            var configurationDigest = DockerDigest.Parse(this.Image.ContainerConfigBlob_Digest);
            using var stream = await this.Feed!.OpenBlobAsync(configurationDigest).ConfigureAwait(false);
            // The blob is decoded as UTF-8 and placed in a read-only text area ten rows high.
            using var reader = new System.IO.StreamReader(stream, PrivobexLib.UTF8Encoding);
            rawConfig = new Element("textarea", await reader.ReadToEndAsync()) { Style = "width: 100%;", Attributes = 
            {
                {"rows", "10"},
                {"readonly", "readonly"}
            }};
        }

        var table = new StyledTable(
            new StyledTableRow("Image digest", DockerDigest.Parse(this.Image.Image_Digest).ToHashString(12)),
            new StyledTableRow("Schema version", manifest.SchemaVersion),
            new StyledTableRow("Cached", this.Image.Cached_Indicator ? "Yes" : "No"),
            new StyledTableRow("Download count", WUtil.FormatCount(this.Image.Download_Count)),
            new StyledTableRow("Published date", WUtil.FormatUtcDateTime(this.Image.Published_Date, DateTimeFormat.Full))
        );

        // BlobInfo_Configuration holds persisted XML. A Distro row is added only when it
        // deserializes and yields a non-blank name.
        if (!string.IsNullOrWhiteSpace(this.Image.BlobInfo_Configuration))
        {
            var blobInfo = Persistence.DeserializeFromPersistedObjectXml<DockerBlobInfo>(this.Image.BlobInfo_Configuration, true);
            // PrettyName is preferred, and Name is the fallback when PrettyName is null.
            var distro = blobInfo?.PrettyName ?? blobInfo?.Name;
            if (!string.IsNullOrWhiteSpace(distro))
                table.Controls.Add(new StyledTableRow("Distro", distro));
        }

        // Layout: the image data and configuration sit side by side, and the two raw JSON tabs
        // follow beneath. The manifest text is decoded from its raw bytes as UTF-8.
        AhControls.Add(content.Controls,
            new TwoColumnContainer(
                new TitledContainer("Image Data", table),
                new TitledContainer("Container Configuration", configContent)
            ),
            new TabbedContainer(
                new TabbedContent("Raw Manifest Json", new Element("textarea", PrivobexLib.UTF8Encoding.GetString(manifest.GetRawBytes())) { Style = "width: 100%;", Attributes = 
                {
                    {"rows", "10"},
                    {"readonly", "readonly"}
                }}),
                new TabbedContent("Raw Configuration Json", rawConfig)
            ));
    }
}
