/*
 * Shared confirmation modal for database cleanup actions. Subclasses supply the button label and
 * the cleanup work. When the red button is clicked, the page creates a DbCleanupMan and runs
 * RunCleanupAsync with it. On success it calls CompleteAsync and closes the modal. On any
 * exception it calls RollbackAsync, shows the message and keeps the modal open.
 */
using System;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database.Cleanup;

internal abstract class CleanupPageBase : ProGetSimplePage
{
    protected override async Task CreateChildControlsAsync()
    {
        // Stays hidden until a cleanup throws.
        var errorBox = new InfoBox(InfoBoxType.Error) { Visible = false };

        this.MainContent.Add(
            errorBox,
            InfoBox.Warning(new Privobex.Web.Controls.SimpleHtml.P("Are you sure you want to " + this.ButtonText.ToLowerInvariant() + "?")),

            new ActionButtonContainer(
                new PostBackButtonLink(this.ButtonText, async () =>
                {
                    // The using block disposes the manager on both the success path and the
                    // failure path.
                    using var cleanupMan = DbCleanupMan.Create();

                    try
                    {
                        await this.RunCleanupAsync(cleanupMan);
                    }
                    catch (Exception ex)
                    {
                        // Rolls back before showing the error. The return skips CompleteAsync and
                        // the modal close, so the user can read the message.
                        await cleanupMan.RollbackAsync();
                        errorBox.Visible = true;
                        errorBox.Controls.Add(new Privobex.Web.Controls.SimpleHtml.P(ex.Message));
                        return;
                    }

                    // Runs only after RunCleanupAsync finishes without throwing. The true argument
                    // asks the page that opened the modal to refresh.
                    await cleanupMan.CompleteAsync();
                    this.CloseModalWindow(true);
                })
                {
                    Color = ButtonColor.Red,
                },
                new CloseModalButtonLink()
            )
        );
    }
    /// <summary>
    /// Also used, lowercased, in the prompt: "Purge Audit Events" becomes "Are you sure you want to
    /// purge audit events?"
    /// </summary>
    protected abstract string ButtonText { get; }
    protected abstract Task RunCleanupAsync(DbCleanupMan cleanupMan);
}
