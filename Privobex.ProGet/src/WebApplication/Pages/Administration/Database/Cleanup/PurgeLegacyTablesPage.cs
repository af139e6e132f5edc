/*
 * Confirmation modal that runs StrikeLegacyTablesAsync through CleanupPageBase, which commits on
 * success and rolls back on error.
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
[PageTitle("Purge Legacy Tables")]
[CanonicalUrl("/administration/database/cleanup/legacy-tables")]
[SecuredTaskRequired(ProGetSecuredTask.AdministerSecurity)]
internal sealed class PurgeLegacyTablesPage : CleanupPageBase
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<PurgeLegacyTablesPage>();
    protected override string ButtonText => "Purge Legacy Tables";

    /// <summary>
    /// The base page awaits this task and calls CompleteAsync only if it finishes without an
    /// exception.
    /// </summary>
    protected override Task RunCleanupAsync(DbCleanupMan cleanupMan)
    {
        return cleanupMan.StrikeLegacyTablesAsync();
    }
}
