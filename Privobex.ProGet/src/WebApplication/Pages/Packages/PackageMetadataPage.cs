/*
 * Builds the metadata view for one package version. It fills a two-column table with status
 * badges, licenses, downloads, publish date, size, hashes, origin and per-file display properties,
 * then adds display blocks, virtual package contents and edge-node download counts below it. When
 * a version has several package files, a "purl" query-string value narrows most sections to the
 * matching file; with no match, values are aggregated across all files. The local functions in
 * AddContentControlsAsync share tblMetadata and filteredPackages, so table rows appear in the
 * order AddMetadataRow is called. AddSideBySideResources supplies the page stylesheets separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.Feeds.Universal.JsonModels;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages;
using Privobex.ProGet.WebApplication.Pages.Connectors;
using Privobex.ProGet.WebApplication.Pages.Licenses;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    [PackagePageUrl("metadata")]
    [SecuredTaskRequired(ProGetSecuredTask.PackageOverview)]
    internal class PackageMetadataPage : PackagePageBase
    {
        protected override string? WhiteLabelClasses => "package-metadata";

        /// <summary>
        /// Delegates to the base generic URL helper, passing this page type.
        /// </summary>
        public static string BuildUrl(FeedId feedId, PackageVersionId package) => BuildPackageUrl<PackageMetadataPage>(feedId, package);

        protected override async Task AddContentControlsAsync(ContentContainer content)
        {
            this.Title = $"{this.Package.DisplayName} {this.Package.Version} Metadata";

            // A single file is always selected, whatever the query string says. With several
            // files, the query "purl" must equal a file's PUrl string exactly. A missing or
            // unmatched value leaves this null.
            var selectedPackage = this.Packages.Count == 1
                ? this.Packages[0]
                : this.Packages.FirstOrDefault(p => p.PUrl.ToString() == this.Context.Request.QueryString["purl"]);

            // Holds either a one-element collection or every package file, and later code reads
            // filteredPackages[0] in both cases.
            var filteredPackages = selectedPackage != null ? [selectedPackage] : this.Packages;

            var tblMetadata = new StyledTable();

            // Badges
            if (this.Package.Deprecated || !this.Package.Listed || this.Package.AllowOverride.HasValue)
            {
                // Badges are gathered into one control, so they occupy a single "Status" row that
                // is added only when at least one condition below holds.
                var status = new SimplePageControl();

                // The deprecation reason is taken from the first filtered file only, even when
                // several files are shown.
                if (this.Package.Deprecated)
                    status.Controls.Add(new Div(new InfoBlock(InfoBlockType.Error, $"Deprecated ({AH.CoalesceString(filteredPackages[0].DeprecationReason, "No reason specified")})") { Solid = false }));

                if (!this.Package.Listed)
                    status.Controls.Add(new Div(new InfoBlock(InfoBlockType.Error, "Unlisted") { Solid = false }));

                // AllowOverride is nullable. True and false each produce their own badge, and null
                // produces none, which the outer HasValue check already accounts for.
                if (this.Package.AllowOverride == true)
                    status.Controls.Add(new Div(new InfoBlock(InfoBlockType.Success, "Download Always Allowed") { Solid = false }));

                if (this.Package.AllowOverride == false)
                    status.Controls.Add(new Div(new InfoBlock(InfoBlockType.Success, "Download Always Blocked") { Solid = false }));

                AddMetadataRow("Status", status);
            }

            // Licenses
            var declaredLicenses = await GetLicensesAsync();
            // GetLicensesAsync scans every filtered file before this row is added, so the License
            // row always follows Status.
            AddMetadataRow("License", declaredLicenses);

            // Downloads
            AddMetadataRow("Downloads", new A(PackageUsagePage.BuildUrl(this.PackageFeed.FeedId, this.Package.PUrl), WUtil.FormatCount(filteredPackages.Sum(p => p.Downloads ?? 0))));

            // Published
            AddMetadataRow("Published", new A(PackageHistoryPage.BuildUrl(this.PackageFeed.FeedId, this.Package.PUrl), WUtil.FormatUtcDateTime(filteredPackages.OrderBy(p => p.Published).Select(p => p.Published).First(), DateTimeFormat.Full)));

            // Size
            if (selectedPackage?.Size != null)
                AddMetadataRow("Size", WUtil.FormatSize(selectedPackage.Size!.Value));
            else
                AddMetadataRow("Size", new SimplePageControl([WUtil.FormatSize(this.Packages.Sum(p => p.Size ?? 0)), $" (Over {this.Packages.Count} Packages)"]));

            // File Hashes (only show if only 1 package definition or filtered down to 1 package definition)
            if (selectedPackage?.LocalPackageInfo is not null)
                AddMetadataRow("File Hashes", new AhTable([
                    new("MD5", CreateHashCell(selectedPackage.LocalPackageInfo.Hash_MD5_Bytes)),
                    new("SHA1", CreateHashCell(selectedPackage.LocalPackageInfo.Hash_SHA1_Bytes)),
                    new("SHA256", CreateHashCell(selectedPackage.LocalPackageInfo.Hash_SHA256_Bytes)),
                    new("SHA512", CreateHashCell(selectedPackage.LocalPackageInfo.Hash_SHA512_Bytes)),
                ]));

            // Convert.ToHexString produces uppercase hex with no separators. For example, bytes
            // 0x0A, 0xFF render as "0AFF". A null hash shows "unknown".
            static AhTableCell CreateHashCell(byte[]? b) => new(b == null ? "unknown" : Convert.ToHexString(b)) { Style = "max-width:600px; word-break:break-all; font-size:11px;" };

            // Origin
            if (!string.IsNullOrEmpty(filteredPackages[0]?.OriginUrl))
                AddMetadataRow("Origin", GetOriginControl(filteredPackages[0].OriginUrl));

            // Metadata
            var attributeCache = new HashSet<int>();
            // Display properties from every filtered file are merged into the one table.
            foreach (var package in filteredPackages)
            {
                if (package.DisplayProperties is not null)
                {
                    foreach (var property in package.DisplayProperties)
                    {
                        // The set tracks a combined hash of title and text. When several files
                        // carry the same property, only the first occurrence adds a row, in file
                        // order.
                        if (attributeCache.Add(HashCode.Combine(property.Title, property.Item.Text)))
                            AddMetadataRow(property.Title, GetFormattedTextControl(property.Item));
                    }
                }
            }

            // Package Table
            var packageSelector = new Select([new Option("All Package Files", ""), this.Packages.Select(p => new Option(p.FileName, p.PUrl.ToString()))]) { Style = "margin-top:-20px;font-size:12px;", Visible = this.Packages.Count > 1 };
            // Choosing "All Package Files" navigates to "?purl=" with an empty value. That matches
            // no PUrl, so selectedPackage stays null and all files are shown again.
            packageSelector.Attributes.Add("onchange", "window.location.href='?purl=' + encodeURIComponent(this.value)");
            // Pre-selects the option whose value equals the current query, keeping the dropdown
            // consistent with the filtering above.
            packageSelector.SelectedValue = this.Context.Request.QueryString["purl"];
            // The table is added only here, after every AddMetadataRow call, so it appears above
            // the sections added below.
            content.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading("Metadata", packageSelector),
                    tblMetadata
                )
            );

            // Display Blocks
            if (filteredPackages[0].DisplayBlocks is not null)
                foreach (var displayBlock in filteredPackages[0].DisplayBlocks!)
                    content.Controls.Add(new TitledContainer(displayBlock.Title, GetFormattedTextControl(displayBlock.Item)));

            // Virtual contents are listed only for universal feeds, virtual package state, and
            // metadata that is a UPackManifest, which the pattern binds to vpack.
            if (this.PackageFeed is UPackFeed && this.Package.PackageState == FeedPackageState.Virtual && this.Package is IUniversalPackage { UPackMetadata: UPackManifest vpack })
            {
                // A null Contents list or an empty result adds no section, because the pattern
                // requires a count above zero.
                if (vpack.Contents?.Select(CreateVirtualPathRow).ToList() is {Count:>0} contents)
                    content.Controls.Add(new TitledContainer("Contents", new StyledTable(new StyledTableHeaderRow("Type", "Virtual Path", "Source", ""), contents)));

                if (vpack.MetaContents?.Select(CreateVirtualPathRow).ToList() is {Count:>0} metaContents)
                    content.Controls.Add(new TitledContainer("Meta Contents", new StyledTable(new StyledTableHeaderRow("Type", "Virtual Path", "Source", ""), metaContents)));
            }

            // The cast lets the null check guard the FeedType access in the lookup below.
            var packageFeed = (IPackageFeed?)this.PackageFeed;
            if (packageFeed is not null)
            {
                // Edge-node data is looked up by feed, PUrl package type, group, name and the
                // normalized version string.
                var replClientDownloads = await DB.ReplicationClients_GetEdgeNodePackageDataAsync(this.PackageFeed?.FeedId, FeedTypes.ToPUrlPackageType(packageFeed.FeedType), this.Package.PUrl.Name.Group, this.Package.PUrl.Name.Name, this.Package.Version.ToNormalizedUniqueString());

                // Each row shows the client name, or the IP text when the name is empty, followed
                // by its download count.
                if (replClientDownloads.Count > 0)
                    content.Controls.Add(new TitledContainer("Edge Node Downloads", new StyledTable(replClientDownloads.Select(d => new StyledTableRow(AH.CoalesceString(d.Client_Name, d.IPAddress_Text), d.Download_Count)))));
            }

            // Appends a title cell and a data cell to the shared metadata table.
            void AddMetadataRow(string title, object data) => tblMetadata.Rows.Add(new StyledTableRow(title, new StyledTableCell(data)));

            // Groups licenses by declaration. Files that share an equal declaration merge their
            // detected definitions into one set, and the HashSet drops repeated definitions.
            async Task<SimplePageControl> GetLicensesAsync()
            {
                var licenseDeclarations = new Dictionary<PackageLicenseDeclaration, HashSet<LicenseMan.LicenseDefinition>>();

                foreach (var package in filteredPackages)
                {
                    if (!licenseDeclarations.TryGetValue(package.LicenseDeclaration, out var knownLicenses))
                    {
                        knownLicenses = [];
                        licenseDeclarations.Add(package.LicenseDeclaration, knownLicenses);
                    }

                    // Streams detected licenses for each file. It passes the feed's in-package
                    // file reader and the request's cancellation token, and await using disposes
                    // the enumerator even if enumeration throws.
                    await using (var licenseEnumerator = LicenseMan.FindLicensesAsync(package, this.PackageFeed.GetFileWithinPackageAsync, this.Context.CancellationToken).GetAsyncEnumerator())
                        while (await licenseEnumerator.MoveNextAsync())
                            knownLicenses.Add(licenseEnumerator.Current.Definition);
                }

                var panel = new SimplePageControl();

                foreach (var (license, foundLicenses) in licenseDeclarations)
                {
                    var licenseDiv = new Div(new LiteralHtml(license.GetDescription().ToHtml()), " ");
                    panel.Controls.Add(licenseDiv);
                    // A declaration with no detected definition gets an "Unknown" badge next to
                    // its description.
                    if (foundLicenses.Count == 0)
                    {
                        licenseDiv.Controls.Add(new InfoBlock(InfoBlockType.Error, "Unknown") { Solid = false });
                    }
                    else
                    {
                        foreach (var possibleMatch in foundLicenses)
                        {
                            object code = possibleMatch.Code;
                            // When a definition has file hashes, its code links to the license
                            // file page keyed by the first hash. Otherwise it is plain text.
                            if (possibleMatch.FileHashes.Length > 0)
                                code = new PopupHyperlink(ViewLicenseFilePage.BuildUrl(possibleMatch.FileHashes[0].ToString()), code);

                            licenseDiv.Controls.Add(new InfoBlock(InfoBlockType.Success, new object[] { "Known (", code, ")" }) { Solid = false });
                        }
                    }
                }

                return panel;
            }

            object GetOriginControl(string url)
            {
                // Connector URLs are compared case-insensitively. The first match becomes a link
                // to that connector; otherwise the raw URL string is returned as text.
                foreach (var connector in this.PackageFeed.Connectors)
                {
                    if (string.Equals(connector.ConnectorUrl, url, StringComparison.OrdinalIgnoreCase))
                        return new A(ViewConnectorPage.BuildUrl(connector.ConnectorId, this.PackageFeed.FeedId), connector.ConnectorName);
                }

                return url;
            }

            StyledTableRow CreateVirtualPathRow(VPackContentData content)
            {
                var pkg = content.Source as VPackContentPackageSourceData;
                var file = content.Source as VPackContentFileSourceData;

                // A file source fills one cell spanning the last two columns. For example, a
                // VirtualPath of "docs/a.txt" or "/docs/a.txt" both render as "/docs/a.txt", and
                // null renders as "/".
                if (file is not null)
                    return new StyledTableRow("File", "/" + content.VirtualPath?.TrimStart('/'), new StyledTableCell(new A(@href: file.Url) { InnerText = $"URL: {file.Url}" }) { ColumnSpan = 2 });
                else
                    return new StyledTableRow(
                        rowDataStrings: [
                            file is not null ? "File" : "Package",
                            "/" + content.VirtualPath?.TrimStart('/'),
                            new StyledTableCell(
                                new A(@href: file?.Url ?? PackageOverviewPage.BuildUrl(this.PackageFeed.FeedId, pkg?.Group, pkg?.Name, pkg?.Version)) { InnerText = 
                                    file?.Url ?? (string.Concat(pkg?.Group, "/", pkg?.Name)?.TrimStart('/') + " " + pkg?.Version)
                                }
                            ),
                            new StyledTableCell([
                                new Div(
                                    new B("Package Path:"),
                                    pkg?.PackagePath
                                ) { Visible = !string.IsNullOrEmpty(pkg?.PackagePath) },
                                new Div(
                                    new B("Hash:"),
                                    new Element("code", content.Source.Hash ?? string.Empty)
                                ) { Visible = !string.IsNullOrEmpty(content.Source.Hash) }
                            ])
                        ]
                    );
            }

            // Markdown, HTML and line-preserving text each get their own control. Any other format
            // falls to LiteralHtml with true as the second argument, unlike the Html case.
            static object GetFormattedTextControl(FormattedText text)
            {
                return text.Format switch
                {
                    TextFormat.Markdown => new MarkdownTextElement(text.Text),
                    TextFormat.Html => new LiteralHtml(text.Text, false),
                    TextFormat.PreserveLinebreaks => new Span(text.Text) { Style = "white-space: pre-line" },
                    _ => new LiteralHtml(text.Text, true)
                };
            }
        }

        protected override void AddSideBySideResources()
        {
            // The page stylesheet is always included. The dark-mode stylesheet is added after it
            // only when dark mode is enabled.
            this.IncludeClientResource(new StylesheetResource("/pages/packages/packagemetadatapage.cs.css"));
            if (this.IsDarkModeEnabled)
                this.IncludeClientResource(new StylesheetResource("/pages/packages/packagemetadatapage.cs.darkmode.css"));
        }
    }
}
