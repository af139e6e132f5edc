/*
 * Renders the versions page for one package: a table of at most five recent versions, an optional
 * vulnerability summary beside it, install instructions, and the latest package's description.
 * AddContentControlsAsync drives the whole page. It builds the vulnerability panel first, because
 * whether that panel ended up with any content decides between a one-column and a two-column
 * layout. The HidePrerelease query flag filters the table, and the heading link flips it by
 * rebuilding this page's URL through BuildUrl. Package data such as PackageVersions, Feed and the
 * Latest*PackageDetails values are inherited members that this class only reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls.Vulnerabilities;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using static Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.WebApplication.Pages.Packages.Versions
{
    [SecuredTaskRequired(ProGetSecuredTask.PackageVersionBrowse)]
    internal class ListPackageVersionsPage : ListPackageVersionsPageBase
    {
        protected override string WhiteLabelClasses => "versions-overview";

        public static string BuildUrl(FeedId feedId, string group, string name) => BuildPackageVersionsUrl<ListPackageVersionsPage>(feedId, group, name);
        /// <summary>
        /// The query key is taken from nameof(HidePrerelease), so it stays matched to the bound
        /// property if that is renamed; a bool formats as "True" or "False", e.g.
        /// "...?HidePrerelease=False".
        /// </summary>
        public static string BuildUrl(FeedId feedId, string group, string name, bool hidePrerelease) => BuildPackageVersionsUrl<ListPackageVersionsPage>(feedId, group, name) + $"?{nameof(HidePrerelease)}={hidePrerelease}";

        /// <summary>
        /// Optional, so a request without the key leaves the property at false and prerelease
        /// versions are listed.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        private bool HidePrerelease { get; set; }

        protected override async Task AddContentControlsAsync(ContentContainer content)
        {
            this.Title = $"{this.PackageName} Versions";

            // Filled before the table is built so the layout check further down can tell whether
            // vulnerability content exists.
            var ctlRightContent = new Div();
            await this.CreateVulnerabilityControlsAsync(ctlRightContent);

            // The header's Vulnerabilities cell uses the same visibility flag as each row's
            // vulnerability cell, keeping the columns aligned.
            var tblRecentVersions = new StyledTable(
                new StyledTableHeaderRow(
                    "Version",
                    "Downloads",
                    new StyledTableHeaderCell("Vulnerabilities") { Class = "vulnerability-status", Visible = this.ShowVulnerabilityStatus.Value }
                )
            )
            {
                Class = "list-recent-versions"
            };

            // With HidePrerelease false every version passes; with it true only non-prerelease
            // versions do. E.g. 1.0, 1.1, 2.0-beta and 2.0 with the flag set give 2.0, 1.1, 1.0,
            // then Take(5) caps the list.
            foreach (var v in this.PackageVersions
                .Where(v => !this.HidePrerelease || (this.HidePrerelease && !v.Version.IsPrerelease))
                .OrderByDescending(v => v.Version)
                .Take(5)
            )
            {
                // Each version cell carries icons that only show for remote sources, unlisted or
                // deprecated versions, plus a prerelease tag; a null download count prints "-".
                tblRecentVersions.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(
                            new Img("/Resources/Images/Icons/package-remote.30.png", "Remote Package") { Visible = v.Source != null, Class = "connector", Title = "Remote Package" },
                            new A(PackageOverviewPage.BuildUrl(this.Feed.FeedId, new BrowsablePackageId(this.PackageGroup, this.PackageName, v.Version)), v.Version.ToString()),
                            new Img("/Resources/Images/Icons/package-unlisted.png", "Unlisted") { Visible = v.Unlisted, Class = "status", Title = "Unlisted" },
                            new Img("/Resources/Images/Icons/package-deprecated.png", "Deprecated") { Visible = v.Deprecated, Class = "status", Title = "Deprecated" },
                            new Span("prerelease") { Title = "This is a prerelease " + this.Feed.PackageTypeName.ToLowerInvariant(), Visible = v.Version.IsPrerelease, Class = "prerelease" }
                        ),
                        v.Downloads.HasValue ? WUtil.FormatCount(v.Downloads.GetValueOrDefault()) : "-",
                        new StyledTableCell(await this.GetVulnerabilityStatusAsync(v)) { Class = "vulnerability-status", Visible = this.ShowVulnerabilityStatus.Value }
                    )
                );
            }

            // The heading link passes the negated flag so clicking toggles it, and it is hidden
            // when there is no latest prerelease, since toggling would then change nothing.
            var ctlLeftContent = new TitledContainer(
                new TitledContainerHeading(
                    "Recent " + this.Feed.PackageTypeName + "s",
                    new A(BuildUrl(this.Feed.FeedId, this.PackageGroup, this.PackageName, !this.HidePrerelease), (this.HidePrerelease ? "show" : "hide") + " prerelease") { Visible = this.LatestPreReleasePackageDetails != null }
                ),
                tblRecentVersions
            );

            // CreateVulnerabilityControlsAsync adds a container whenever vulnerability status is
            // shown, so the two-column layout appears exactly in that case.
            if (ctlRightContent.Controls.Count > 0)
            {
                content.Controls.Add(new TwoColumnContainer(ctlLeftContent, ctlRightContent));
            }
            else
            {
                content.Controls.Add(ctlLeftContent);
            }

            this.AddUsageInstructions(content);

            // The description comes from the latest package's metadata; a null metadata object or
            // a blank description text adds nothing.
            if (this.LatestPackageDetails != null)
            {
                var metadata = await this.LatestPackageDetails.GetMetadataAsync();
                if (metadata?.Description is not null)
                {
                    if (!String.IsNullOrWhiteSpace(metadata?.Description?.Text))
                    {
                        // Markdown is rendered through MarkdownTextElement, whitespace-preserving
                        // plain text gets pre-line styling so its line breaks survive, and Html
                        // and any other format go into a plain paragraph. Each branch adds an
                        // empty "Description" heading followed by the paragraph as a sibling.
                        if (metadata.Description.Format == TextFormat.Markdown)
                        {
                            content.Controls.AddRange(
                                new TitledContainer("Description"),
                                new P(new Controls.MarkdownTextElement(metadata.Description.Text))
                            );
                        }
                        else if (metadata.Description.Format == TextFormat.Html)
                        {
                            content.Controls.AddRange(
                                new TitledContainer("Description"),
                                new P(metadata.Description.Text)
                            );
                        }
                        else if (metadata.Description.Format == TextFormat.PlainTextPreserveWhitespace)
                        {
                            content.Controls.AddRange(
                                new TitledContainer("Description"),
                                new P(metadata.Description.Text) { Style = "white-space: pre-line" }
                            );
                        }
                        else
                        {
                            content.Controls.AddRange(
                                new TitledContainer("Description"),
                                new P(metadata.Description.Text)
                            );
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Adds at most one TitledContainer to the given div, which receives the page's right
        /// column despite the parameter name.
        /// </summary>
        private async Task CreateVulnerabilityControlsAsync(Div licenseInfo)
        {
            // short-circuit to save database calls, vulnerabilities are disabled
            if (!this.ShowVulnerabilityStatus.Value)
                return;

            TitledContainer container = null;

            // load all vulnerabilities for this package, in all versions
            var packageId = await new PackageNameId(this.Feed.FeedType, this.PackageName, this.PackageGroup).EnsureDatabaseIdAsync();
            var allFeedVulnerabilities = (await PgvdVulnerabilities_GetVulnerabilitiesForPackageAsync(packageId.Id))
                .PgvdVulnerabilities_Extended;

            // Unassessed means no assessment row id. Ordering is by the id text as a string, so it
            // is lexical: "9" sorts above "10".
            var unassessedVulnerabilities = allFeedVulnerabilities
                .Where(v => v.PgvdAssessments_Id == null)
                .OrderByDescending(v => v.PgvdId_Text)
                .ToList();

            // When anything is unassessed, up to five such vulnerabilities are listed; otherwise a
            // single summary box is shown.
            if (unassessedVulnerabilities.Count > 0)
            {
                container = new TitledContainer("Recent Unassessed Vulnerabilities");

                container.Controls.Add(
                    new StyledTable(
                        new StyledTableHeaderRow("Title", "Assessment", "Expiration"),
                        unassessedVulnerabilities
                            .Take(5)
                            .Select(
                                v => new StyledTableRow(
                                    new VulnerabilityLink(VulnerabilityDetailsPage.BuildUrl(v.Pgvd_Id, this.Feed.FeedId, this.PackageName, this.PackageGroup), v),
                                    new VulnerabilityAssessmentStatus(v),
                                    v.Expiry_Date?.ToShortDateString() ?? "-"
                                )
                            )
                    )
                );
            }
            else
            {
                container = new TitledContainer("Vulnerabilities");

                // The checks run in priority order: an "E" severity or a blocked-download flag
                // gives an error box, then a missing assessment type gives a warning, then all-"N"
                // severities give an info box, and anything else gives a general warning.
                if (allFeedVulnerabilities.Any(v => (v.Severity_Code == "E") || (v.BlockDownload_Indicator ?? YNIndicator.No) == YNIndicator.Yes))
                {
                    container.Controls.Add(new InfoBox(InfoBoxType.Error, "This " + this.Feed.PackageTypeName.ToLower() + " has versions with severe security vulnerabilities. Click the ", new A(ListPackageAllVersionsPage.BuildUrl(this.Feed.FeedId, this.PackageGroup, this.PackageName), "All Versions"), " tab to identify which versions have vulnerabilities."));
                }
                else if (allFeedVulnerabilities.Any(v => v.AssessmentType_Id == null))
                {
                    container.Controls.Add(new InfoBox(InfoBoxType.Warning, "This " + this.Feed.PackageTypeName.ToLower() + " has unassessed security vulnerabilities."));
                }
                else if (allFeedVulnerabilities.All(v => v.Severity_Code == "N"))
                {
                    container.Controls.Add(new InfoBox(InfoBoxType.Information, "All vulnerabilities for this " + this.Feed.PackageTypeName.ToLower() + " have been assessed."));
                }
                else
                {
                    container.Controls.Add(new InfoBox(InfoBoxType.Warning, "This " + this.Feed.PackageTypeName.ToLower() + " has versions with security vulnerabilities. Click the ", new A(ListPackageAllVersionsPage.BuildUrl(this.Feed.FeedId, this.PackageGroup, this.PackageName), "All Versions"), " tab to identify which versions have vulnerabilities."));
                }
            }

            licenseInfo.Controls.Add(container);
        }
        private void AddUsageInstructions(ContentContainer content)
        {
            // Builds one titled block of tabbed install instructions for a given package version.
            // An instruction is dropped only when the feed's hidden-name list contains its id; a
            // null list makes the expression null, and ?? true then keeps every instruction.
            void buildUsageContent(Div ctlUsageContainer, string title, BrowsablePackageInfo package)
            {
                var feedInstructions = FeedUrlProvider.GetPackageInstallInstructions(package)?.Where(i => !package.Feed.FeedConfig.HiddenPackageInstallInstructionNames?.Contains(i.Id) ?? true).ToList();
                // A null or empty instruction list adds nothing, not even the version heading.
                if (feedInstructions != null && feedInstructions.Count > 0)
                {
                    ctlUsageContainer.Controls.AddRange(
                        new H5(title, new A(PackageOverviewPage.BuildUrl(this.Feed.FeedId, new BrowsablePackageId(this.PackageGroup, this.PackageName, package.Version)), package.Version.ToString())),
                        new TabbedContainer(
                            feedInstructions.Select(
                                ii => new TabbedContent(
                                    ii.Name,
                                    new Div(new ModalHyperLink(FeedUsageInstructionsPage.BuildUrl(this.Feed.FeedId, null), "configuration help")) { Style = "float: right" },
                                    new UsageInstruction(ii.Instruction)
                                )
                            )
                        )
                    );
                }
            }

            // The release and prerelease blocks are independent, so either, both or neither may
            // appear. The "Usage Instructions" container is added even when the div stays empty.
            var ctlUsageContainer = new Div();
            if (this.LatestReleasePackageDetails != null)
                buildUsageContent(ctlUsageContainer, "Latest Version: ", this.LatestReleasePackageDetails);
            if (this.LatestPreReleasePackageDetails != null)
                buildUsageContent(ctlUsageContainer, "Latest PreRelease Version: ", this.LatestPreReleasePackageDetails);

            content.Controls.Add(new TitledContainer("Usage Instructions", ctlUsageContainer));
        }

        /// <summary>
        /// Attaches this page's own stylesheet, which pairs with the "versions-overview" class
        /// returned by WhiteLabelClasses.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(
                new StylesheetResource("/pages/packages/versions/listpackageversionspage.cs.css")
            );
        }
    }
}
