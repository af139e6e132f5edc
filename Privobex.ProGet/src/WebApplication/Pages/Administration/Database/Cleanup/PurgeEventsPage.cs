/*
 * Confirmation modal that purges old audit events, using the CleanupPageBase confirm, run and
 * commit-or-rollback sequence.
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
[PageTitle("Purge Audit Events")]
[CanonicalUrl("/administration/database/cleanup/events")]
[SecuredTaskRequired(ProGetSecuredTask.AdministerSecurity)]
internal sealed class PurgeEventsPage : CleanupPageBase
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<PurgeEventsPage>();
    protected override string ButtonText => "Purge Audit Events";

    /// <summary>
    /// The call runs inside the base page's try block, so any exception from the purge rolls the
    /// work back.
    /// </summary>
    protected override Task RunCleanupAsync(DbCleanupMan cleanupMan)
    {
        return cleanupMan.PurgeOldEventsAsync();
    }
}
