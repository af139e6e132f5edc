/*
 * Confirmation modal that purges old download records through the CleanupPageBase
 * commit-or-rollback flow.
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
[PageTitle("Purge Download Records")]
[CanonicalUrl("/administration/database/cleanup/downloads")]
[SecuredTaskRequired(ProGetSecuredTask.AdministerSecurity)]
internal sealed class PurgeDownloadRecordsPage : CleanupPageBase
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<PurgeDownloadRecordsPage>();
    protected override string ButtonText => "Purge Download Records";

    /// <summary>
    /// Returns the task without awaiting it. The base page awaits it inside its try, so a failure
    /// still triggers rollback.
    /// </summary>
    protected override Task RunCleanupAsync(DbCleanupMan cleanupMan)
    {
        return cleanupMan.PurgeOldDownloadsAsync();
    }
}
