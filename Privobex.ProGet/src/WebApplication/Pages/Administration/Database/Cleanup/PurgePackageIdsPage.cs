/*
 * Confirmation modal that deletes orphaned rows through CleanupPageBase, committing on success and
 * rolling back on any error.
 */
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database.Cleanup;

[ModalPage(Height = 250)]
[PageTitle("Purge Unused IDs")]
[CanonicalUrl("/administration/database/cleanup/package-ids")]
[SecuredTaskRequired(ProGetSecuredTask.AdministerSecurity)]
internal sealed class PurgePackageIdsPage : CleanupPageBase
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<PurgePackageIdsPage>();
    /// <summary>
    /// Differs from the page title, and it is this label that appears, lowercased, in the
    /// confirmation prompt.
    /// </summary>
    protected override string ButtonText => "Purge Unused Identifiers";

    protected override Task RunCleanupAsync(DbCleanupMan cleanupMan)
    {
        return cleanupMan.DeleteOrphanedRowsAsync();
    }
}
