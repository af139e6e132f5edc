/*
 * Renders the usage page of a feed's management area: a table of the usage scanner sources
 * configured for the feed and, when at least one exists, a table of recent usage records.
 * AddContentControlsAsync drives everything. It sets the title, stops early with an error for
 * feeds that cannot report usage, and opens one database context. It then loads the scanner
 * definitions, whose rows are formatted by GetName and GetStatus. Finally it passes that same open
 * context to either GetDockerUsage or GetPackageUsage. Each usage table shows at most ten records,
 * and CreateStatusBlock formats the status cell of the package table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility.PackageContainerScanners;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.HttpArgs;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage
{
    [CanonicalUrl("/feed/manage/usage")]
    [SecuredTaskRequired(ProGetSecuredTask.Feeds_ManageFeed)]
    internal class ManageFeedUsagePage : ManageFeedPageBase
    {
        /// <summary>
        /// Produces this page's URL with the feed id as its only argument.
        /// </summary>
        public static string BuildUrl(FeedId feedId)
        {
            return HttpArgumentProvider.BuildUrl<ManageFeedUsagePage>(Arg("FeedId", feedId));
        }
        public ManageFeedUsagePage()
        {
        }
        /// <summary>
        /// Only the Installed status gives a success block dated by Installed_Date; every other
        /// status code is labelled "Removed" and dated by Removed_Date.
        /// </summary>
        internal static InfoBlock CreateStatusBlock(PackageUsage u)
        {
            if (u.PackageStatus_Code == Privobex.ProGet.Data.Domains.PackageStatus.Installed)
                return InfoBlock.Success("Installed " + WUtil.FormatUtcDateTime(u.Installed_Date, DateTimeFormat.Relative));
            return InfoBlock.Info("Removed " + WUtil.FormatUtcDateTime(u.Removed_Date, DateTimeFormat.Relative));
        }
        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();
            // The side-by-side stylesheet is added after the base class resources, so both sets
            // are included.
            this.IncludeClientResource(this.GetSideBySideStyleSheetResource());
        }
        protected override async Task AddContentControlsAsync(ContentContainer content)
        {
            // For Docker feeds this label is "Container", otherwise it is the feed's package type
            // name; it is reused in the title, the notices and the headings, lowercased inside
            // sentences.
            string text1 = (this.Feed.FeedType == ProGetFeedType.Docker) ? "Container" : this.Feed.PackageTypeName;
            this.Title = text1 + " Usage for " + this.Feed.FeedName;
            // Unsupported feeds get only the error box and return before any database context is
            // opened.
            if (!this.Feed.SupportsUsage)
            {
                content.Controls.Add(InfoBox.Error(new object[] {
                    string.Format("{0} feeds do not support {1} usage.", this.Feed.FeedType, text1.ToLower())
                }));
                return;
            }
            // This single context serves both the scanner query and the later usage query; it is
            // disposed only after the awaited usage method finishes.
            using (var context = new Context())
            {
                var scannerDefinitions = await context.PackageContainerScanners_GetScannersAsync(Feed.FeedId);

                // At most one of the two boxes is visible. With zero scanners only the explanatory
                // info box shows; with, say, two scanners on a Free or invalid licence only the
                // notice shows; with two scanners on a paid licence neither shows.
                AhControls.Add(
                    content.Controls,
                    new InfoBox(InfoBoxType.Notice, new P(new object[] {
                        PrivobexDocsLink.PackageContainerScanning(text1 + " usage", null),
                        " is not available in ProGet Free. You can still configure scanning sources, but they will be ignored. "
                    })) { Visible = scannerDefinitions.Count > 0 && LicensingInformation.IsFreeEditionOrInvalid },
                    new InfoBox(InfoBoxType.Info, new object[] {
                        "ProGet can connect to an external resource such as Otter or Kubernetes to collect and display how "
                            + (this.Feed.FeedType == ProGetFeedType.Docker ? "Docker container image" : this.Feed.PackageTypeName.ToLower())
                            + "s are used across your infrastructure. See ",
                        PrivobexDocsLink.PackageContainerScanning("Container Usage Scanning", null),
                        " documentation for more information."
                    }) { Visible = scannerDefinitions.Count <= 0 }
                );

                // The "add" link opens a modal and names the content container as the control to
                // update when the modal closes.
                var heading = new TitledContainerHeading("Feed " + text1 + " Usage Scanner Sources", new object[] {
                    new A(Administration.PackageContainerScanners.PackageContainerScannersOverviewPage.BuildUrl(), "manage sources"),
                    " | ",
                    new ModalHyperLink(AddFeedPackageContainerScannerPage.BuildUrl(this.Feed.FeedId), "add") { UpdateOnClose = content }
                });

                // The placeholder row spanning all three columns is visible only when no scanners
                // exist; otherwise there is one row per scanner with its name, last-scan status
                // and a 25-wide delete cell that refreshes the page when its dialog closes.
                content.Controls.Add(new TitledContainer(heading, new StyledTable(new object[] {
                    new StyledTableHeaderRow(new object[] {
                        "Name",
                        "Last Scan",
                        string.Empty
                    }),
                    new StyledTableRow(new StyledTableCell("no " + text1.ToLower() + " usage scanners configured") { ColumnSpan = 3 }) { Visible = scannerDefinitions.Count <= 0 },
                    scannerDefinitions.Select(s => new StyledTableRow(new object[] {
                        GetName(s),
                        GetStatus(s),
                        new StyledTableCell(new SmallDeleteButton(DeleteFeedPackageContainerScannerPage.BuildUrl(this.Feed.FeedId, s.PackageContainerScanner_Id)) { RefreshOnClose = true })
                        {
                            Width = 25
                        }
                    }))
                })));
                // Without scanners there is no usage to show, so no usage table is rendered.
                if (scannerDefinitions.Count <= 0)
                    return;
                // Docker feeds read container usage, and every other feed reads package usage;
                // each branch is awaited so the shared context stays open until it finishes.
                if (this.Feed.FeedType == ProGetFeedType.Docker)
                {
                    await this.GetDockerUsage(content, context);
                    return;
                }
                await this.GetPackageUsage(content, context);
            }
        }
        private async Task GetPackageUsage(ContentContainer content, Context db)
        {
            // All usage rows for the feed are fetched, but only the first ten, in the order
            // returned, are rendered.
            IList<PackageUsage> results = await db.PackageUsage_GetUsageByFeedAsync(Feed.FeedId);
            StyledTable usageTable = new StyledTable(new StyledTableHeaderRow(this.Feed.PackageTypeName, "Version", "Host", "Status", "Collected"));
            foreach (PackageUsage packageUsage in results.Take(10))
                usageTable.Rows.Add(new StyledTableRow(new object[] {
                    new A(PackageOverviewPage.BuildUrl(this.Feed, packageUsage.Package_Group_Id, packageUsage.Package_Name, packageUsage.Package_Version), packageUsage.Package_Name),
                    packageUsage.Package_Version,
                    packageUsage.Server_Name,
                    ManageFeedUsagePage.CreateStatusBlock(packageUsage),
                    WUtil.FormatUtcDateTime(packageUsage.Updated_Date, DateTimeFormat.Relative)
                }));
            // The empty-state cell spans the five header columns (type, Version, Host, Status,
            // Collected).
            if (results.Count == 0)
            {
                IList<Tr> rows = usageTable.Rows;
                StyledTableCell styledTableCell = new StyledTableCell("There is no usage information for this package.");
                styledTableCell.ColumnSpan = 5;
                rows.Add(new StyledTableRow(styledTableCell));
            }
            content.Controls.Add(new TitledContainer("Recent Feed " + this.Feed.PackageTypeName + " Usage", usageTable));
        }
        private async Task GetDockerUsage(ContentContainer content, Context db)
        {
            // The feed id is passed as a nullable int, which is the type this usage query takes.
            IList<ContainerUsage> results = await db.ContainerUsage_GetUsageByFeedAsync((int?)this.FeedId);
            StyledTable usageTable = new StyledTable(new StyledTableHeaderRow("Repository", "Host", "Created", "Status"));
            foreach (ContainerUsage containerUsage in results.Take(10))
            {
                // The parse result is declared here because the object initializer below needs the
                // out variable.
                ContainerState result;
                // The status text always shows the raw code. The colour comes from a
                // case-insensitive parse into ContainerState: for example, "up" parses to Up and
                // gives Success. A code that does not parse becomes null and, like Exited, falls
                // through to Notice.
                usageTable.Rows.Add(new StyledTableRow(new object[] {
                    new A(RepositoryOverviewPage.BuildUrl(this.FeedId, containerUsage.Container_Name), containerUsage.Container_Name),
                    containerUsage.Server_Name,
                    WUtil.FormatUtcDateTime(containerUsage.Created_Date, DateTimeFormat.Relative),
                    new InfoBlock(containerUsage.ContainerStatus_Code + " as of " + WUtil.FormatUtcDateTime(containerUsage.Updated_Date, DateTimeFormat.Relative))
                    {
                        BlockType = (Enum.TryParse<ContainerState>(containerUsage.ContainerStatus_Code, true, out result) ? result : (ContainerState?)null) switch
                        {
                            ContainerState.Up => InfoBlockType.Success,
                            ContainerState.Restarting => InfoBlockType.Warn,
                            ContainerState.Paused => InfoBlockType.Pending,
                            ContainerState.Dead => InfoBlockType.Error,
                            ContainerState.Exited => InfoBlockType.Notice,
                            ContainerState.Created => InfoBlockType.Info,
                            _ => InfoBlockType.Notice,
                        }
                    }
                }));
            }
            // The empty-state cell spans the four Docker columns (Repository, Host, Created,
            // Status).
            if (results.Count == 0)
            {
                IList<Tr> rows = usageTable.Rows;
                StyledTableCell styledTableCell = new StyledTableCell("There is no usage information for this feed.");
                styledTableCell.ColumnSpan = 4;
                rows.Add(new StyledTableRow(styledTableCell));
            }
            content.Controls.Add(new TitledContainer("Recent Image Usage", usageTable));
        }
        /// <summary>
        /// The name is the description of the scanner built from its persisted configuration XML.
        /// </summary>
        private static string GetName(PackageContainerScanners s)
        {
            try
            {
                // Both a failed deserialization and a failed cast to PackageContainerScanner end
                // in the catch, so one broken configuration cannot stop the page from rendering.
                var scanner = (PackageContainerScanner)Persistence.DeserializeFromPersistedObjectXml(s.Configuration_Xml);
                return scanner.GetDescription().ToString();
            }
            catch
            {
                // Falls back to the scanner id, for example "(scanner #7)".
                return string.Format("(scanner #{0})", s.PackageContainerScanner_Id);
            }
        }
        /// <summary>
        /// Returns either italic text or a coloured block, which is why the return type is object.
        /// </summary>
        private static object GetStatus(PackageContainerScanners s)
        {
            // A scanner with no LastScan_Date has never run, so no status colour applies.
            if (!s.LastScan_Date.HasValue)
                return new I("not yet run");
            string text = WUtil.FormatUtcDateTime(s.LastScan_Date, DateTimeFormat.Relative);
            // Error text is appended only when it is not blank; the colour is decided separately
            // by LastScan_Status.
            if (!string.IsNullOrWhiteSpace(s.LastScan_Error_Text))
                text = text + " " + s.LastScan_Error_Text;
            // Only ExecutionStatus.Normal is green. A Normal scan that also has error text still
            // shows as a success block with that text appended.
            return new InfoBlock(text)
            {
                BlockType = (s.LastScan_Status == ExecutionStatus.Normal ? InfoBlockType.Success : InfoBlockType.Error)
            };
        }
    }
}
