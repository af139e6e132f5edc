/*
 * Shows, for one OSS metadata provider, the most recently searched cached packages, and offers a
 * button that deletes that provider's whole package cache. CreateChildControls looks up the
 * provider by the required Id argument and, if none matches, renders only an error box and stops.
 * Otherwise it groups cached versions by package and builds one table row per package, plus a
 * placeholder row for an empty cache. The clear button calls the static DeleteCachedPackages
 * handler with the provider id and refreshes the page once the dialog closes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.RMetadata
{
    [CanonicalUrl("/administration/ossmetadatacache/list")]
    [PageTitle("Cached OSS Metadata")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageRMetadataCache)]
    internal sealed class ListMetadataPage : ProGetSimplePage
    {
        [QueryStringArgument]
        public int Id { get; set; }

        public static string BuildUrl(int id) => HttpArgumentProvider.BuildUrl<ListMetadataPage>(Arg(nameof(Id), id));

        protected override void CreateChildControls()
        {
            var provider = DB.RMetadata_GetProviders().FirstOrDefault(p => p.RMetadataProvider_Id == this.Id);
            if (provider == null)
            {
                this.MainContent.Add(
                    new SimpleAdministrationBanner(this.Title)
                    {
                        { "OSS Metadata Updating & Caching", OssMetadataCachePage.BuildUrl() }
                    },
                    new ContentContainer(
                        new InfoBox(
                            InfoBoxType.Error,
                            new H3("Cannot find the specified provider."),
                            new P("The specified metadata provider could not be found, please select a provider from the ", new A(OssMetadataCachePage.BuildUrl(), "OSS Metadata Providers"), "list.")
                        )
                    )
                );

                // Returning here skips the table, which needs a non-null provider.
                return;
            }

            // Sorting before grouping matters: Enumerable.GroupBy keeps groups in order of first
            // appearance, so packages come out newest-searched first and each group's First() is
            // its most recent version. Take(100) limits packages, not versions.
            var packages = DB.RMetadata_GetPackageVersions(provider.RMetadataProvider_Id)
                .OrderByDescending(pv => pv.LastSearch_Date)
                .GroupBy(pv => pv.PackageName_Id, pv => pv)
                .Take(100);

            // The placeholder row spans all three header columns and is visible only when no
            // package was found.
            var rows = new List<AhTableRow>
            {
                new AhTableRow(
                    new AhTableCell("No package metadata has been cached")
                    {
                        ColumnSpan = 3
                    }
                )
                {
                    Visible = !packages.Any()
                }
            };
            // Each row shows the name and search date of the group's newest version plus the
            // group's size, so a package with five cached versions reads "5 versions".
            rows.AddRange(
                from pv in packages
                select new AhTableRow(
                    pv.First().ToPackageName().ToReadableName(),
                    WUtil.FormatUtcDateTime(pv.First().LastSearch_Date, DateTimeFormat.Full),
                    $"{pv.Count()} versions"
                )
            );

            this.MainContent.Add(
                new SimpleAdministrationBanner(this.Title)
                {
                    { "OSS Metadata Updating & Caching", OssMetadataCachePage.BuildUrl() }
                },
                new ContentContainer(
                    new InfoBox(
                        InfoBoxType.Info,
                        new H2("For Debugging Purposes Only"),
                        new P("Here are the top 100 most recent package metadata found on ", provider.Url_Text, " used by your projects."),
                        new ActionButtonContainer(
                            new ActionButtonLink(ActionHandlerDirective.CreateAsync<int>(DeleteCachedPackages, provider.RMetadataProvider_Id), "Clear Package Cache")
                            {
                                ConfirmationMessage = "Are you sure you want to delete all cached packages for this provider?",
                                RefreshOnClose = true
                            }
                        )
                    ),
                    new AhTable(
                        new AhTableHeaderRow("Package Name", "Last Updated", "# of Versions"),
                        rows.ToArray()
                    )
                )
            );
        }

        /// <summary>
        /// Deletes every cached package version for the given provider; it carries the same
        /// permission requirement as the page, and its id comes from the action directive built in
        /// CreateChildControls.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(ProGetSecuredTask.ManageRMetadataCache)]
        public static async Task DeleteCachedPackages(int rMetadataProviderId)
        {
            await DB.RMetadata_DeletePackageVersionsAsync(rMetadataProviderId);
        }
    }
}
