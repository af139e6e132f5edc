/*
 * Lists every version of one package in a single table the user can sort, with an option to hide
 * prerelease versions. AddContentControlsAsync builds a heading and the table; the table's rows
 * come from a GetRowsAsync callback. The callback groups PackageVersions by version, filters out
 * prereleases if asked, sorts by the column key it receives and builds one row per version. The
 * HidePrerelease query argument controls the filter. The heading's toggle link calls BuildUrl with
 * the negated flag, so each click flips the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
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
    [PackagePageUrl("all")]
    [SecuredTaskRequired(ProGetSecuredTask.User)]
    internal class ListPackageAllVersionsPage : ListPackageVersionsPageBase
    {
        protected override string WhiteLabelClasses => "all-versions";

        public static string BuildUrl(FeedId feedId, string? group, string name)
            => BuildPackageVersionsUrl<ListPackageAllVersionsPage>(feedId, group, name);
        /// <summary>
        /// The flag is appended as a query string named after the property; for example, true gives
        /// "?HidePrerelease=True", because bool formats as "True" or "False".
        /// </summary>
        public static string BuildUrl(FeedId feedId, string? group, string name, bool hidePrerelease)
            => BuildPackageVersionsUrl<ListPackageAllVersionsPage>(feedId, group, name) + $"?{nameof(HidePrerelease)}={hidePrerelease}";

        /// <summary>
        /// Optional, so a request without the argument leaves it false and prereleases are listed.
        /// </summary>
        [QueryStringArgument(IsOptional = true)] private bool HidePrerelease { get; set; }

        protected override Task AddContentControlsAsync(ContentContainer content)
        {
            Title = this.PackageName + " Versions";

            var controls = content.Controls;

            // The heading uses LatestPackageDetails with the null-forgiving operator, so the page
            // expects it to be set here. The show/hide toggle is visible only when
            // LatestPreReleasePackageDetails is not null.
            var banner = new TitledContainerHeading($"All {this.PackageFeed.TypeInfo.PackageTypeName}s Named \"{this.LatestPackageDetails!.Name}\"" ,

                new A(BuildUrl(this.PackageFeed.FeedId, this.PackageGroup, this.PackageName, !this.HidePrerelease), (this.HidePrerelease ? "show" : "hide") + " prerelease") { Visible = this.LatestPreReleasePackageDetails != null }
            );

            // Each OrderByKey must equal a case label in the switch below. "Published" matches
            // nameof(IPackageMetadata.Published), and "Connector" matches VersionEntry.Connector.
            // A key with no matching case falls through to ordering by version.
            var table = new AhTable(new AhTableHeaderRow(new AhTableHeaderCell("Version") { OrderByKey = "Version" }, new AhTableHeaderCell("Published") { OrderByKey = "Published" }, new AhTableHeaderCell("Downloads") { OrderByKey = "Downloads" }, new AhTableHeaderCell("Source") { OrderByKey = "Connector" }),
                Array.Empty<AhTableRow>()
            ){
                Classes = { "list-versions" },
                AllowOrdering = true,
                GetRowsAsync = (input, cancellationToken) =>
                {
                    var rows = new List<AhTableRow>();

                    // Entries that share a Version collapse into one VersionEntry built from the
                    // whole group. The query is deferred and runs only when the foreach below
                    // enumerates it.
                    var versions = this.PackageVersions.GroupBy(p => p.Version)
                                                       .Where(v => !this.HidePrerelease || (this.HidePrerelease && !v.Key.IsPrerelease))
                                                       .Select(v => new VersionEntry(v.Key, v));

                    // With no order key, versions are shown newest first, as in the else branch.
                    if (!string.IsNullOrWhiteSpace(input.OrderBy))
                    {
                        switch (input.OrderBy)
                        {
                            case (nameof(VersionEntry.Downloads)):
                                // A missing download count sorts as zero.
                                versions = input.Descending ? versions.OrderByDescending(v => v.Downloads ?? default) : versions.OrderBy(v => v.Downloads ?? default);
                                break;
                            case nameof(VersionEntry.Connector):
                                // Entries without a connector sort by a null name, and the default
                                // string comparer places null before any name in ascending order.
                                versions = input.Descending ? versions.OrderByDescending(v => v.Connector != null ? v.Connector.ConnectorName : null) : versions.OrderBy(v => v.Connector != null ? v.Connector.ConnectorName : null);
                                break;
                            case nameof(IPackageMetadata.Published):
                                // A missing publish date is replaced by the current local time, so
                                // those versions sort as the newest.
                                versions = input.Descending ? versions.OrderByDescending(v => v.Metadata?.Published ?? DateTime.Now) : versions.OrderBy(v => v.Metadata?.Published ?? DateTime.Now);
                                break;
                            case nameof(VersionEntry.Version):
                            // Any unrecognised key lands here together with the explicit Version
                            // key.
                            default:
                                versions = input.Descending ? versions.OrderByDescending(static v => v.Version) : versions.OrderBy(static v => v.Version);
                                break;
                        }
                    }
                    else
                    {
                        versions = versions.OrderByDescending(static v => v.Version);
                    }

                    foreach (var v in versions)
                    {
                        // The version cell stacks a link with icons and a prerelease label, each
                        // shown only when its flag applies (connector present, unlisted,
                        // deprecated, prerelease).
                        rows.Add(new AhTableRow(new AhTableCell(new Img("/Resources/Images/Icons/package-remote.30.png", "Remote Package") {Visible = v.Connector != null, Class = "connector", Title = "Remote Package"},
                                                                new A(PackageOverviewPage.BuildUrl(this.PackageFeed.FeedId, v.PUrl), v.Version.ToString()),
                                                                new Img("/Resources/Images/Icons/package-unlisted.png", "Unlisted") {Visible = !v.Listed, Class = "status", Title = "Unlisted" },
                                                                new Img("/Resources/Images/Icons/package-deprecated.png", "Deprecated") {Visible = v.Deprecated, Class = "status", Title = "Deprecated" },
                                                                new Span("prerelease"){ Title = "This is a prerelease " + this.PackageFeed.TypeInfo.PackageTypeName.ToLower(), Visible = v.Version.IsPrerelease, Class = "prerelease" }), // Version
                                                v.Metadata?.Published != null ? WUtil.FormatUtcDateTime(v.Metadata.Published, DateTimeFormat.Full) : "-"!, // Published
                                                v.Downloads != null ? WUtil.FormatCount(v.Downloads.GetValueOrDefault()) : "-"!, // Downloads 
                                                AH.CoalesceString(v.Connector?.ConnectorName, "local") // Source
                        ));
                    }

                    // All sorting and row building happen synchronously; the finished list is only
                    // wrapped as an async sequence to match the callback's signature.
                    return rows.ToAsyncEnumerable();
                }
            };

            controls.Add(new TitledContainer(banner, table));

            return Task.CompletedTask;
        }

        /// <summary>
        /// Adds the page's own stylesheet alongside the shared resources.
        /// </summary>
        protected override void AddSideBySideResources() => this.IncludeClientResource(new StylesheetResource("/pages/packages/versions/listpackageallversionspage.cs.css"));
    }
}
