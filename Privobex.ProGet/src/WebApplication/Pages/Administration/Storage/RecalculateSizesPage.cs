/*
 * Shows a modal that warns the recalculation can be slow and, when Recalculate posts back, has the
 * database recompute the stored feed sizes, clears cached configuration and closes the modal. The
 * second button closes it without running anything.
 */
using Privobex.ProGet;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Storage;

[ModalPage(Height = 250)]
[PageTitle("Recalculate Sizes")]
[CanonicalUrl("/administration/storage/recalculate-sizes")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
internal sealed class RecalculateSizesPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<RecalculateSizesPage>();

    protected override void CreateChildControls()
    {
        var content = this.MainContent;

        content.Add(
            InfoBox.Info(new P("This will recalculate all of the storage sizes tracked by ProGet.\nIt may take several minutes to complete if you have a very large number of packages,\nassets, or Docker images.")),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Recalculate",
                    async () =>
                    {
                        // The context is created per click with a Timeout of 1000, because the
                        // recalculation can run for several minutes on large installations.
                        var db = new DB.Context { Timeout = 1000 };
                        try
                        {
                            await db.Feeds_RecalculateSizesAsync();
                            // Runs only after the recalculation succeeds, so later reads through
                            // ProGetConfig do not serve values cached beforehand.
                            ProGetConfig.InvalidateCache();
                            // Reached only on success; if the call throws, the finally block still
                            // disposes the context and the modal stays open.
                            this.CloseModalWindow();
                        }
                        finally
                        {
                            db?.Dispose();
                        }
                    }
                ),
                new CloseModalButtonLink() // allow user to bail out and cancel operation
            )
        );
    }
}
