/*
 * Renders the Layers tab for one Docker image tag as a table with one row per manifest layer. Each
 * row shows the one-based position, where the layer comes from, its size and the build commands
 * that produced it. Build commands come from the container config history, held in one queue that
 * all rows share, so each row takes entries in order from where the previous row stopped.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;

[DockerPageUrl("layers")]
[SecuredTaskRequired(ProGetSecuredTask.ViewFeed)]
internal sealed class ListImageLayersPage : DockerTagPageBase
{
    protected override RepositoryHeader.TagTabs TagTab => RepositoryHeader.TagTabs.Layers;
    protected override bool SupportsCachedImages => true;

    public static string BuildUrl(FeedId feedId, string repositoryName,  string tag) => BuildTagUrl<ListImageLayersPage>(feedId, repositoryName, tag);

    protected override async Task AddContentControlsAsync(ContentContainer content)
    {
        this.Title = $"{this.Repository.Repository_Name}:{this.Tag} Layers";
        // With no config digest, or no file returned, cc stays null, the Command column stays
        // empty and the notice at the end of the page is shown.
        ContainerConfigFile? cc = this.Image.ContainerConfigBlobDigest is null ? null : await this.Feed.GetContainerConfigFileAsync(this.Image.ContainerConfigBlobDigest);
        var (baseImages, others) = DB.DockerImages_GetPotentialBaseImages(this.Image.DockerImage_Id);
        var manifest = this.Image.Manifest;

        var table = new StyledTable(
            new StyledTableHeaderRow(
                new StyledTableHeaderCell("#") { Width = 20 },
                new StyledTableHeaderCell("Tag/Digest") { Width = 150 },
                new StyledTableHeaderCell("Size") { Width = 75 },
                new StyledTableHeaderCell("Command")
            )
        );

        // Each layer dequeues history entries up to and including the first one that creates a
        // layer. For history [ENV (empty), RUN, COPY], layer 1 gets ENV and RUN and layer 2 gets
        // COPY.
        var stms = new Queue<ContainerConfigFile.HistoryEntry>(cc?.History ?? []);

        // If the manifest or its layer list is null, the lifted comparison is false and the table
        // has no rows.
        for (int i = 0; i < manifest?.Layers?.Count; i++)
        {
            var layer = manifest.Layers[i];

            // For zero-based index i, this takes the first base image whose matched layer sequence
            // exceeds i. It then picks, among that image's tags, the highest parsed semantic
            // version, with ties broken by name. If no base image covers the layer, tags is null.
            var tags = others.Select(t => new { t, baseImg = baseImages.FirstOrDefault(b => b.Max_LayerMatch_Sequence > i)})
                .Where(a => a.baseImg?.Base_DockerImage_Id == a.t.DockerImage_Id)
                .Select(a => new { a, semVer = SemanticVersion2.TryParse(a.t.Tag_Name)})
                .OrderByDescending(x => x.semVer)
                .ThenBy(x => x.a.t.Tag_Name)
                .Select(x => x.a.t)
                .FirstOrDefault();

            object src;
            if (tags is not null)
                src = new A(BuildUrl((FeedId)tags.Feed_Id, tags.Repository_Name, tags.Tag_Name), $"{tags.Repository_Name}:{tags.Tag_Name}").ToSecuredLink(ProGetSecuredTask.ViewFeed, tags.Feed_Id);
            else if (layer.Digest is not null)
            {
                // Shows a 12-character form of the digest. The blob stream is opened only to test
                // that the blob exists and is disposed right away.
                src = layer.Digest.ToHashString(12);

                var stream = await this.Feed.BlobFileSystem.OpenDockerBlobAsync(layer.Digest);
                try
                {
                    // A missing blob keeps the short digest but shows it as a warning with a
                    // tooltip.
                    if (stream is null)
                    {
                        var block = new InfoBlock(src)
                        {
                            BlockType = InfoBlockType.Warning,
                            Solid = false
                        };
                        block.Attributes.Add("title", "blob does not exist on disk");
                        src = block;
                    }
                }
                finally
                {
                    stream?.Dispose();
                }
            }
            else if (layer.Urls?.Count > 0)
            {
                // A layer with no digest but with external URLs shows a marker whose tooltip lists
                // those URLs, one per line.
                var div = new I("external");
                div.Attributes.Add("title", string.Join(Environment.NewLine, layer.Urls));
                src = div;
            }
            else
                src = new I("unknown");

            // The first command in a cell has no separator, and each later command in the same
            // cell gets a dashed top border.
            string? historyStyle = null;
            var pages = new SimplePageControl();
            while (stms.Count > 0)
            {
                var stm = stms.Dequeue();
                pages.Controls.Add(new Div(stm.Command)
                {
                    Style = $"overflow-wrap: break-word; font-family: monospace;max-width:650px;{historyStyle}"
                });
                if (!stm.EmptyLayer)
                    break;
                historyStyle = "padding-top:2px;margin-top:2px;border-top:1px dashed #ccc";
            }
            table.Rows.Add(new StyledTableRow(
                i + 1,
                src,
                WUtil.FormatSize(layer.Size ?? 0),
                pages
            ));
        }

        // The notice is always added but is visible only when no config file was loaded.
        content.Controls.Add(
            new InfoBox(
                InfoBoxType.Information,
                "A container configuration file for this image could not loaded, which means layer commands will not be available. ",
                "This may be expected, as these files are optional and, depending on how the image was created, may not be present."
            )
            {
                Visible = cc is null
            },
            new TitledContainer("Image Layers", table)
        );
    }
}
