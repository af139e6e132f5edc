/*
 * Builds a package's metadata page: a table of license status, downloads, publish date, size,
 * origin and extra properties, then optional text blocks, universal package contents, tags and
 * edge node download counts. The license row compares the package's declared licenses with the
 * licenses actually found. Each match is removed from a set of declared codes, and whatever is
 * left decides which error or warning is shown next to the found-license badges. Most sections
 * appear only when their data is present.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.Feeds.Universal.JsonModels;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Licenses.LicenseMan;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Extensions;
using Privobex.ProGet.WebApplication.Pages.Connectors;
using Privobex.ProGet.WebApplication.Pages.Licenses;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[PackagePageUrl("metadata")]
[SecuredTaskRequired(ProGetSecuredTask.Package_DetailsMetadata_View)]
internal class PackageMetadataPage : PackagePageBase
{
    protected override string? WhiteLabelClasses => "package-metadata";

    /// <summary>
    /// Delegates to the base class's generic URL builder, using this page type.
    /// </summary>
    public static string BuildUrl(FeedId feedId, BrowsablePackageId package) => PackagePageBase.BuildPackageUrl<PackageMetadataPage>(feedId, package);

    protected override async Task AddContentControlsAsync(ContentContainer content)
    {
        this.Title = this.Package.Title + " Metadata";

        var metadata = await this.Package.GetMetadataAsync();

        var tblMetadata = new StyledTable();
        // Appends a two-cell row (title, value). The value can be a control, a string or null, and
        // is wrapped in a cell as given.
        void add(string title, object? data) => tblMetadata.Rows.Add(new StyledTableRow(title, new StyledTableCell(data)));

        var declaration = this.Package.GetLicenseDeclaration();
        var declarationNotFound = declaration is PackageLicenseDeclaration.Spdx _spdx
            ? new HashSet<string>(_spdx.SpdxCodes)
            : new HashSet<string>([declaration.DetectionTypeCode]);

        var licCtl = new SimplePageControl(new LiteralHtml(declaration.GetDescription().ToHtml()));
        await foreach (var found in this.Package.GetFoundLicensesAsync(this.Context.CancellationToken))
        {
            if (found.DetectionTypeCode == "S")
                declarationNotFound.Remove(found.DetectedSpdxCode!);
            else
                declarationNotFound.Remove(found.DetectionTypeCode);

            if (found != null)
            {
                // Each found license adds a badge with its definition code, and a tooltip naming
                // the detection method.
                licCtl.Controls.Add(
                    " ",
                    new InfoBlock(InfoBlockType.Ok, $"Known type ({found.Definition.Code})") { Solid = false, Title = "Found using " + LicenseDetectionTypes.GetName(found.DetectionTypeCode) }
                );
                // File-based detections ("F") also get a popup link to the detected license file,
                // keyed by its hash.
                if (found.DetectionTypeCode == "F")
                {
                    licCtl.Controls.Add(
                        " ",
                        new PopupHyperlink(ViewLicenseFilePage.BuildUrl(found.DetectedHash), "[details]")
                    );
                }
            }
        }
        // Warnings are shown only when at least one declared item was never matched by a found
        // license.
        if (declarationNotFound.Count > 0)
        {
            switch (declaration)
            {
                // For a file declaration, the outcome depends on the first standard package. With
                // none there is an error; if it is not stored locally, a download warning is
                // shown; otherwise a link is offered to classify the file.
                case PackageLicenseDeclaration.File file:
                    var upack = this.Package.StandardPackages.FirstOrDefault();
                    if (upack == null)
                    {
                        licCtl.Controls.Add(
                            " ",
                            new InfoBlock(InfoBlockType.Error, "Unknown package/file") { Solid = false }
                        );
                    }
                    else if (!upack.LocallyStored)
                    {
                        licCtl.Controls.Add(
                            " ",
                            new InfoBlock(InfoBlockType.Warning, "Download/Caching Required") { Solid = false, Title = "The package file must be downloaded/cached or pulled to ProGet to detect the license." }
                        );
                    }
                    else
                    {
                        // The details link opens as a modal, and is a secured link for the task
                        // that adds license file declarations.
                        licCtl.Controls.Add(
                            " ",
                            new InfoBlock(InfoBlockType.Warning, "Unknown type") { Solid = false },
                            new A(AddLicenseFilePage.BuildUrl(this.Feed, upack.PUrl, file.FileName), "[details]").ToModalLink().ToSecuredLink(ProGetSecuredTask.LicenseFileDeclarations_AddMarkFalsePositive)
                        );
                    }
                    break;

                case not PackageLicenseDeclaration.None: // "None" is when there is no information, so no action is needed
                    licCtl.Controls.Add(
                        " ",
                        new InfoBlock(InfoBlockType.Warning, "Unknown type") { Solid = false }
                    );
                    break;
            }
        }
        add("License", licCtl);

        // The formatted download count links to the package usage page.
        add("Downloads", new A(PackageUsagePage.BuildUrl(this.Feed.FeedId, this.Package.Id), WUtil.FormatCount(metadata.Downloads)));

        // A missing publish date is passed to the formatter as null rather than skipped.
        add("Published", new A(PackageHistoryPage.BuildUrl(this.Feed.FeedId, this.Package.Id), WUtil.FormatUtcDateTime(metadata.Published?.UtcDateTime, DateTimeFormat.Full)));
        if (metadata.Size != null)
            add("Size", WUtil.FormatSize(metadata.Size.Value));
        if (!string.IsNullOrEmpty(metadata.OriginUrl))
        {
            // The origin becomes a connector link when it matches a feed connector's URL, and
            // stays plain text otherwise.
            add("Origin", this.FormatUrlIfConnectorUrl(metadata.OriginUrl));
        }
        if (metadata.AdditionalProperties != null)
        {
            // Each extra property becomes a row, rendered according to its text format by
            // CreateTextElement.
            foreach (var property in metadata.AdditionalProperties)
            {
                add(property.Title, PackageMetadataPage.CreateTextElement(property.Item));
            }
        }

        content.Controls.Add(
            new TitledContainer(
                "Metadata",
                tblMetadata
            )
        );

        // Additional blocks follow the metadata table, each in its own titled container.
        if (metadata.AdditionalBlocks != null)
        {
            foreach (var block in metadata.AdditionalBlocks)
            {
                content.Controls.Add(
                    new TitledContainer(
                        block.Title,
                        PackageMetadataPage.CreateTextElement(block.Item)
                    )
                );
            }
        }

        // Contents are listed only for virtual packages in universal feeds whose canonical package
        // metadata is a manifest.
        if (this.Feed is UPackFeed && this.Package.IsVirtual && ((this.Package.StandardCanonicalPackage as Feeds.Universal.IUniversalPackage).UPackMetadata is UPackManifest m))
        {
            // Both tables are built with CreateContentRow, and each is omitted when it has no
            // rows.
            var tblContents = m.Contents.Select(CreateContentRow).ToList();
            if (tblContents.Count > 0)
            {
                content.Controls.Add(
                    new TitledContainer(
                        "Contents",
                        new StyledTable(
                            new StyledTableHeaderRow("Type", "Virtual Path", "Source", ""),
                            tblContents
                        )
                    )
                );
            }

            var tblMeta = m.MetaContents.Select(CreateContentRow).ToList();
            if (tblMeta.Count > 0)
            {
                content.Controls.Add(
                    new TitledContainer(
                        "Meta Contents",
                        new StyledTable(
                            new StyledTableHeaderRow("Type", "Virtual Path", "Source", ""),
                            tblMeta
                        )
                    )
                );
            }
        }

        // A null or empty tag list adds nothing. Each tag is rendered as a span inside a paragraph
        // with the "tags" class.
        var tags = await this.Package.GetTagsAsync();
        if (tags is { Count: > 0 })
        {
            content.Controls.Add(
                new TitledContainer(
                    "Tags",
                    new P(
                        from t in tags
                        select new Span(t)
                    ) { Class = "tags" }
                )
            );
        }

        if (this.Feed is IStandardPackageFeed standardFeed)
        {
            // Looks up edge node data by feed, package URL type, group, name and normalized
            // version. Each returned row becomes a table row with a client label and a download
            // count.
            var nodeData = await DB.ReplicationClients_GetEdgeNodePackageDataAsync(this.Feed.FeedId, standardFeed.PUrlPackageType, this.Package.Group, this.Package.Name, this.Package.Version.ToNormalizedUniqueString());
            if(nodeData.Count > 0)
            {
                content.Controls.Add(
                    new TitledContainer(
                        "Edge Node Downloads",
                        new StyledTable(
                            from d in nodeData
                            select new StyledTableRow(AH.CoalesceString(d.Client_Name, d.IPAddress_Text), d.Download_Count)
                        )
                    )
                );
            }
        }


        // Renders one content entry. A file source gives a "File" row with its URL spanning the
        // last two columns. Any other source gives a "Package" row linking to the package
        // overview, with path and hash lines shown only when they are non-empty.
        StyledTableRow CreateContentRow(VPackContentData content)
        {
            var packageInfo = content.Source as VPackContentPackageSourceData;
            var fileInfo = content.Source as VPackContentFileSourceData;

            if (fileInfo != null)
            {
                // The virtual path is forced to a single leading slash: "bin/app" and "/bin/app"
                // both show as "/bin/app", and a null path shows as "/".
                return new StyledTableRow(
                    "File",
                    $"/{content.VirtualPath?.TrimStart('/')}",
                    new StyledTableCell(new A(fileInfo.Url, "URL: " + fileInfo.Url)) { ColumnSpan = 2 }
                );
            }
            else
            {
                // The package label trims a leading slash, so an empty group with name "lib" and
                // version 1.0 reads "lib 1.0".
                return new StyledTableRow(
                    fileInfo != null ? "File" : "Package",
                    $"/{content.VirtualPath?.TrimStart('/')}",
                    new StyledTableCell(
                        new A(fileInfo?.Url ?? PackageOverviewPage.BuildUrl(this.Feed, packageInfo?.Group, packageInfo?.Name, packageInfo?.Version), fileInfo?.Url ?? $"{packageInfo?.Group}/{packageInfo?.Name}".TrimStart('/') + " " + packageInfo?.Version)
                    ),
                    new StyledTableCell(
                        new Div(new B("Package Path:"), packageInfo?.PackagePath) { Visible = !string.IsNullOrEmpty(packageInfo?.PackagePath) },
                        new Div(new B("Hash:"), new Element("code", content.Source.Hash ?? string.Empty)) { Visible = !string.IsNullOrEmpty(content.Source.Hash) }
                    )
                );
            }
        }
    }
    /// <summary>
    /// Always adds the page stylesheet, and adds the dark mode stylesheet on top when dark mode is
    /// enabled.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/packages/packagemetadatapage.cs.css"));
        if (this.IsDarkModeEnabled)
            this.IncludeClientResource(new StylesheetResource("/pages/packages/packagemetadatapage.cs.darkmode.css"));
    }

    /// <summary>
    /// Maps a text format to a control. Markdown is rendered as markdown, HTML is emitted as given,
    /// and plain text keeps its line breaks via pre-line. Any other format uses LiteralHtml with
    /// its second argument set to true.
    /// </summary>
    internal static object? CreateTextElement(FormattedText text)
    {
        return text.Format switch
        {
            TextFormat.Markdown => new MarkdownTextElement(text.Text),
            TextFormat.Html => new LiteralHtml(text.Text),
            TextFormat.PlainText => new Span(text.Text) { Style = "white-space: pre-line" },
            _ => new LiteralHtml(text.Text, true)
        };
    }

    /// <summary>
    /// Returns a link to the first connector whose URL equals the given one, ignoring case. If no
    /// connector matches, it returns the URL string itself.
    /// </summary>
    private object FormatUrlIfConnectorUrl(string url)
    {
        foreach (var connector in this.Feed.Connectors)
        {
            if (string.Equals(connector.ConnectorUrl, url, StringComparison.OrdinalIgnoreCase))
            {
                return new A(ViewConnectorPage.BuildUrl(connector.ConnectorId, this.Feed.FeedId), connector.ConnectorName);
            }
        }

        return url;
    }
}
