/*
 * Lists the cached package metadata for one OSS metadata provider, chosen by the required Id query
 * argument, and offers a button that clears that cache. If no provider has that id, the page shows
 * a warning linking back to the provider list and builds nothing else. Otherwise the provider's
 * package versions are sorted newest search first, grouped by package name id and limited to 100
 * packages. Each row shows the name and date from the group's first entry and its version count.
 * The clear button calls DeleteCachedPackages over AJAX with the provider id.
 */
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

namespace Privobex.ProGet.WebApplication.Pages.Administration.RMetadata;

[CanonicalUrl("/administration/ossmetadatacache/list")]
[SecuredTaskRequired(ProGetSecuredTask.UpdateOssMetadataCache)]
[PageTitle("Cached OSS Metadata")]
internal sealed class ListMetadataPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int Id { get; set; }

    public static string BuildUrl(int id) => BuildUrl<ListMetadataPage>(Arg(nameof(Id), id));

    protected override void CreateChildControls()
    {
        var provider = DB.RMetadata_GetProviders().FirstOrDefault(p => p.RMetadataProvider_Id == this.Id);
        if (provider == null)
        {
            var missingBanner = new SimpleAdministrationBanner(this.Title);
            missingBanner.Add("OSS Metadata Updating & Caching", OssMetadataCachePage.BuildUrl());

            this.MainContent.Add(
                missingBanner,
                new ContentContainer(new InfoBox(InfoBoxType.Warning, new H3("Cannot find the specified provider."), new P("The specified metadata provider could not be found, please select a provider from the ", new A(OssMetadataCachePage.BuildUrl(), "OSS Metadata Providers"), " list.")))
            );

            // Returning here keeps the code below from dereferencing a null provider.
            return;
        }

        // Sorting before grouping puts groups in order of their latest search, and because LINQ's
        // GroupBy keeps source order, First() in each group is that latest version. Take limits
        // the number of packages, not versions.
        var recentMetadata = DB.RMetadata_GetPackageVersions(provider.RMetadataProvider_Id)
            .OrderByDescending(pv => pv.LastSearch_Date)
            .GroupBy(pv => pv.PackageName_Id, pv => pv)
            .Take(100);

        var banner = new SimpleAdministrationBanner(this.Title);
        banner.Add("OSS Metadata Updating & Caching", OssMetadataCachePage.BuildUrl());

        // The placeholder row is always built, spans all three columns and is visible only when
        // there are no groups. The clear button asks for confirmation and refreshes the page when
        // it closes.
        this.MainContent.Add(
            banner,
            new ContentContainer(
                new InfoBox(
                    InfoBoxType.Information,
                    new H2("For Debugging Purposes Only"),
                    new P("Here are the top 100 most recent package metadata found on ", provider.Url_Text, " used by your projects."),
                    new ActionButtonContainer(
                        new ActionButtonLink(ActionHandlerDirective.CreateAsync(DeleteCachedPackages, provider.RMetadataProvider_Id), "Clear Package Cache")
                        {
                            ConfirmationMessage = "Are you sure you want to delete all cached packages for this provider?",
                            RefreshOnClose = true
                        }
                    )
                ),
                new Div(
                    new AhTable(
                        new AhTableHeaderRow("Package Name", "Last Updated", "# of Versions"),
                        new[] { new AhTableRow(new AhTableCell("No package metadata has been cached") { ColumnSpan = 3 }) { Visible = !recentMetadata.Any() } }
                            .Concat(recentMetadata
                                .Select(pv => new AhTableRow(
                                    pv.First().ToPackageName().ToReadableName(),
                                    WUtil.FormatUtcDateTime(pv.First().LastSearch_Date, DateTimeFormat.Full),
                                    $"{pv.Count()} versions"
                                ))
                            )
                            .ToArray()
                    )
                )
                { Class = "border-box" }
            )
        );
    }

    /// <summary>
    /// Carries the same secured-task attribute as the page because the action directive invokes it
    /// on its own, outside page rendering.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.UpdateOssMetadataCache)]
    public static async Task DeleteCachedPackages(int rMetadataProviderId)
    {
        // Deletes every cached version stored for the given provider id.
        await DB.RMetadata_DeletePackageVersionsAsync(rMetadataProviderId);
    }
}
