/*
 * Builds the overview page for a package's versions. It shows the five highest versions, install
 * instructions for the latest release and prerelease, and the package description. Versions are
 * grouped and filtered by the HidePrerelease query argument in the same way as the all-versions
 * page, but the table has no column sorting. Controls are added in a fixed order: the
 * recent-versions container, then usage instructions, then the description if there is one.
 * AddUsageInstructions calls buildUsageContent, which is declared further down; this is legal
 * because C# local functions can be called before their declaration.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.Security;
using Privobex.UPack.Packaging;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Packages.Versions
{
    [SecuredTaskRequired(ProGetSecuredTask.User)]
    internal class ListPackageVersionsPage : ListPackageVersionsPageBase
    {
        protected override string WhiteLabelClasses => "versions-overview";

        public static string BuildUrl(FeedId feedId, string? group, string name)
            => BuildPackageVersionsUrl<ListPackageVersionsPage>(feedId, group, name);
        /// <summary>
        /// Appends the flag the same way as the all-versions page, for example
        /// "?HidePrerelease=False".
        /// </summary>
        public static string BuildUrl(FeedId feedId, string? group, string name, bool hidePrerelease)
            => BuildPackageVersionsUrl<ListPackageVersionsPage>(feedId, group, name) + $"?{nameof(HidePrerelease)}={hidePrerelease}";

        [QueryStringArgument(IsOptional = true)]
        private bool HidePrerelease { get; set; }

        protected override Task AddContentControlsAsync(ContentContainer content)
        {
            Title = this.PackageName + " Versions";

            // Two fixed columns; ordering is never enabled, so rows are added directly instead of
            // through a callback.
            var table = new AhTable(new AhTableHeaderRow("Version", "Downloads"),
                Array.Empty<AhTableRow>()
            ){ Class = "list-recent-versions" };
            
            // The query is deferred and runs once, inside the foreach that fills the table.
            var versions = this.PackageVersions.GroupBy(p => p.Version)
                                               .Where(v => !this.HidePrerelease || (this.HidePrerelease && !v.Key.IsPrerelease))
                                               .Select(v => new VersionEntry(v.Key, v));

            // The usage container is always added, even when neither a latest release nor a latest
            // prerelease exists; in that case it is left empty.
            void AddUsageInstructions(ContentContainer content)
            {
                var usageBlock = new Div();
                if (this.LatestReleasePackageDetails != null)
                {
                    buildUsageContent(usageBlock, "Latest Version: ", this.LatestReleasePackageDetails);
                }
                if (this.LatestPreReleasePackageDetails != null)
                {
                    buildUsageContent(usageBlock, "Latest PreRelease Version: ", this.LatestPreReleasePackageDetails);
                }
                content.Controls.Add(new TitledContainer("Usage Instructions", usageBlock));
            }

            // The versions are sorted newest first and cut to five. For example, seven versions
            // give the five highest, and a feed with three shows all three.
            foreach (var v in versions.OrderByDescending(static v => v.Version).Take(5)) {
                table.AddRow(new AhTableRow(new AhTableCell(
                    new Img("/Resources/Images/Icons/package-remote.30.png", "Remote Package") {Visible = v.Connector != null, Class = "connector", Title = "Remote Package"},
                    new A(PackageOverviewPage.BuildUrl(this.PackageFeed.FeedId, new PackageVersionId(new PackageNameId(this.PackageFeed.FeedType, this.PackageName, this.PackageGroup), v.Version.OriginalString)), v.Version.ToString()),
                    new Img("/Resources/Images/Icons/package-unlisted.png", "Unlisted") {Visible = !v.Listed, Class = "status", Title = "Unlisted" },
                    new Img("/Resources/Images/Icons/package-deprecated.png", "Deprecated") {Visible = v.Deprecated, Class = "status", Title = "Deprecated" },
                    new Span("prerelease"){ Title = "This is a prerelease " + this.PackageFeed.TypeInfo.PackageTypeName.ToLowerInvariant(), Visible = v.Version.IsPrerelease, Class = "prerelease" }), // Version
                             v.Downloads != null ? WUtil.FormatCount(v.Downloads.GetValueOrDefault()) : "-"! // Downloads 
                ));
            }

            void buildUsageContent(Div ctlUsageContainer, string title, IPackageMetadata package)
            {
                // An instruction is dropped only when the feed's hidden-name list contains its Id;
                // a null list gives a result that is not true, so every instruction is kept. A
                // null result from GetInstallInstructionsForPackage leaves instructions null.
                var instructions = FeedWebAss.GetInstallInstructionsForPackage(this.PackageFeed, package)?.Where(n => this.PackageFeed.FeedConfig.HiddenPackageInstallInstructionNames?.Contains(n.Id) != true).ToList();

                // A null or empty list fails this test, so no heading or tabs are added for that
                // package.
                if (instructions?.Count > 0)
                {
                    ctlUsageContainer.Controls.Add(
                        new H5(title, new A(PackageOverviewPage.BuildUrl(this.PackageFeed.FeedId, package.PUrl), package.Version.ToString())),
                        new TabbedContainer(
                            instructions.Select(ii => new TabbedContent(ii.Name,
                                new Div(new ModalHyperLink(FeedUsageInstructionsPage.BuildUrl(this.PackageFeed.FeedId, null), "configuration help") { Style = "float: right"}),
                                new UsageInstruction(ii.Instruction))
                            )
                        )
                    );
                }
            }

            var banner = new TitledContainer(new TitledContainerHeading("Recent " + this.PackageFeed.TypeInfo.PackageTypeName + "s",

                new A(BuildUrl(this.PackageFeed.FeedId, this.PackageGroup, this.PackageName, !this.HidePrerelease), (this.HidePrerelease ? "show" : "hide") + " prerelease") { Visible = this.LatestPreReleasePackageDetails != null }
            ),
            table);

            content.Controls.Add(banner);

            // Called after the banner is added, so the instructions appear below the version
            // table.
            AddUsageInstructions(content);

            // Skipped when there is no LatestPackageDetails, no Description, or text that is empty
            // or only whitespace.
            if (this.LatestPackageDetails is { Description: not null } package && !string.IsNullOrWhiteSpace(package.Description.Text))
            {
                // Markdown text is rendered through MarkdownTextElement. PreserveLinebreaks adds a
                // pre-line style so the text's newlines appear as line breaks. Html and any other
                // format go into a plain paragraph.
                if (package.Description.Format == TextFormat.Markdown)
                    content.Controls.Add(new TitledContainer("Description", new P(new MarkdownTextElement(package.Description.Text!))));
                else if (package.Description.Format == TextFormat.Html)
                    content.Controls.Add(new TitledContainer("Description", new P(package.Description.Text)));
                else if (package.Description.Format == TextFormat.PreserveLinebreaks)
                    content.Controls.Add(new TitledContainer("Description", new P(package.Description.Text) { Style = "white-space: pre-line" }));
                else
                    content.Controls.Add(new TitledContainer("Description", new P(package.Description.Text)));
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Adds this page's stylesheet alongside the shared resources.
        /// </summary>
        protected override void AddSideBySideResources() => this.IncludeClientResource(new StylesheetResource("/pages/packages/versions/listpackageversionspage.cs.css"));
    }
}
