/*
 * Lists every version of one package in a sortable table, with an option to hide prerelease
 * versions. The page sets up the heading and table columns right away. Rows are built later in the
 * table's GetRows delegate, which filters PackageVersions, orders them by the chosen column and
 * renders one row per version. The vulnerability column appears only when ShowVulnerabilityStatus
 * is set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Packages.Versions
{
    [PackagePageUrl("all")]
    [SecuredTaskRequired(ProGetSecuredTask.Browse)]
    internal class ListPackageAllVersionsPage : ListPackageVersionsPageBase
    {
        protected override string WhiteLabelClasses => "all-versions";

        public static string BuildUrl(FeedId feedId, string group, string name) => BuildPackageVersionsUrl<ListPackageAllVersionsPage>(feedId, group, name);
        /// <summary>
        /// Appends the flag as "?HidePrerelease=True" or "=False", using bool's ToString.
        /// </summary>
        public static string BuildUrl(FeedId feedId, string group, string name, bool hidePrerelease) => BuildPackageVersionsUrl<ListPackageAllVersionsPage>(feedId, group, name) + $"?{nameof(HidePrerelease)}={hidePrerelease}";

        /// <summary>
        /// Optional and false by default, so the page shows every version unless the link sets it.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        private bool HidePrerelease { get; set; }

        protected override Task AddContentControlsAsync(ContentContainer content)
        {
            this.Title = this.PackageName + " Versions";
            var controls = content.Controls;

            // The link reloads the page with the opposite HidePrerelease value, and it is shown
            // only when a latest prerelease exists.
            var heading = new TitledContainerHeading($"All {this.Feed.PackageTypeName}s Named \"{this.LatestPackageDetails.GroupAndName}\"",
                new A(BuildUrl(this.Feed.FeedId, this.PackageGroup, this.PackageName, !this.HidePrerelease), (this.HidePrerelease ? "show" : "hide") + " prerelease")
                {
                    Visible = this.LatestPreReleasePackageDetails != null,
                }
            );

            // The header OrderByKey values are the column names that the GetRows switch matches
            // on.
            var table = new AhTable(
                new AhTableHeaderRow(
                    new AhTableHeaderCell("Version") { OrderByKey = "Version"},
                    new AhTableHeaderCell("Downloads") { OrderByKey = "Downloads"},
                    new AhTableHeaderCell("Source") { OrderByKey = "Source"},
                    new AhTableHeaderCell("Vulnerabilities") { Class = "vulnerability-status", Visible = this.ShowVulnerabilityStatus.Value}
                )
            );
            table.Classes.Add("list-versions");
            table.AllowOrdering = true;
            table.GetRows = async input =>
            {
                var rows = new List<AhTableRow>();

                // With HidePrerelease false every version passes, and with it true only
                // non-prerelease versions remain.
                var versions = this.PackageVersions.Where(v => !this.HidePrerelease || (this.HidePrerelease && !v.Version.IsPrerelease));

                // With no sort column chosen, the versions fall through to newest first.
                if (!string.IsNullOrWhiteSpace(input.OrderByColumn))
                {
                    // Missing download counts sort as 0, and any unknown column key sorts by
                    // version.
                    versions = input.OrderByColumn switch
                    {
                        "Downloads" => input.IsDescending ? versions.OrderByDescending(v => v.Downloads.GetValueOrDefault()) : versions.OrderBy(v => v.Downloads.GetValueOrDefault()),
                        "Source" => input.IsDescending ? versions.OrderByDescending(v => v.Source) : versions.OrderBy(v => v.Source),
                        _ /* Version */ => input.IsDescending ? versions.OrderByDescending(v => v.Version) : versions.OrderBy(v => v.Version),
                    };
                }
                else
                {
                    versions = versions.OrderByDescending(v => v.Version);
                }


                // Each row awaits its vulnerability lookup before the next row starts, so the
                // lookups run one after another.
                foreach (var version in versions)
                {
                    // The remote icon appears only when Source is set, and a null download count
                    // shows as "-" instead of a number.
                    rows.Add(new AhTableRow(
                        new AhTableCell(
                            new Img("/Resources/Images/Icons/package-remote.30.png", "Remote Package"){ Visible = version.Source != null, Class = "connector", Title = "Remote Package" },
                            new A(PackageOverviewPage.BuildUrl(this.Feed.FeedId, new BrowsablePackageId(this.PackageGroup, this.PackageName, version.Version)), version.Version.ToString()),
                            new Img("/Resources/Images/Icons/package-unlisted.png", "Unlisted"){ Visible = version.Unlisted, Class = "status", Title = "Unlisted" },
                            new Img("/Resources/Images/Icons/package-deprecated.png", "Deprecated"){ Visible = version.Deprecated, Class = "status", Title = "Deprecated" },
                            new Span("prerelease"){ Title = "This is a prerelease " + this.Feed.PackageTypeName.ToLower(), Visible = version.Version.IsPrerelease, Class = "prerelease" }
                        ),
                        version.Downloads != null ? WUtil.FormatCount(version.Downloads.GetValueOrDefault()) : "-",
                        AH.CoalesceString(version.Source, "local"),
                        new AhTableCell(await this.GetVulnerabilityStatusAsync(version)) { Class = "vulnerability-status", Visible = this.ShowVulnerabilityStatus.Value }
                    ));
                }

                return rows.AsEnumerable();
            };

            controls.Add(new TitledContainer(heading, table));

            // All row work is deferred into GetRows, so nothing here needs awaiting.
            return Task.CompletedTask;
        }

        protected override void AddSideBySideResources()
        {
            // Adds the page-specific stylesheet that styles the list-versions table.
            this.IncludeClientResource(new StylesheetResource("/pages/packages/versions/listpackageallversionspage.cs.css"));
        }
    }
}
