/*
 * Asks the user to confirm a switch back to SQL Server. The button's client script marks itself
 * busy and calls the RevertMigration Ajax method. It then hands the server's current startup time
 * to the RestartMan script and reloads the parent window once that promise resolves. On the
 * server, the switch to SQL Server and the process restart wait until the Ajax response has
 * completed.
 */
using Privobex.ProGet.WebApplication.Resources;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database.Migration;

[CanonicalUrl("/administration/database/revert-to-sqlserver")]
[ModalPage]
[PageTitle("Revert Postgres Migration")]
[SecuredTaskRequired(ProGetSecuredTask.ViewAdministration)]
internal sealed class RevertMigrationPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgs.HttpArgumentProvider.BuildUrl<RevertMigrationPage>();
    /// <summary>
    /// RestartMan.js is included because the button's onclick script calls RestartMan.
    /// </summary>
    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();
        base.IncludeClientResource(ClientResources.RestartMan_js);
    }
    protected override void CreateChildControls()
    {
        // The startup time is written into the script when the page renders, so RestartMan
        // receives the value from the process that is running before the restart.
        this.MainContent.Add(
            InfoBox.Error(new H2("Are you sure you want to revert the migration?"),
                new P("ProGet will connect to the old SqlServer database instead of Postgres. You should only do this if there were issues with the migration, such as performance problems, errors, etc."),
                new P("Any metadata written to the Postgres database will be lost, which means you will need to republish packages, assets, images, etc., and reapply any configuration changes you've made after the migration. ")
                ),new ActionButtonContainer(
                new ButtonLinks.ButtonLink
                {
                    Color = ButtonLinks.ButtonColor.Cyan,
                    InnerText = "Switch Back to SQL Server",
                    Attributes = { ["onclick"] = $"this.className += \" show-when-busy show-busy\";\nfetch(\"{Ajax.GetUrl(RevertMigration)}\");\nRestartMan({SimpleHandlers.Api.HealthHandler.StartupTime}).then(function() {{ window.parent.location.reload(); }});" }
                },
                new CloseModalButtonLink()
            )
        );
    }

    [AjaxMethod]
    private static void RevertMigration(AhHttpContext context)
    {
        // OnCompleted defers the work until the response has been sent. Restarting any earlier
        // could cut off the fetch's reply.
        context.Response.NativeResponse.OnCompleted(() =>
        {
            // The configuration is switched before the restart, so the new process starts up
            // against SQL Server.
            SharedConfig.EnableSqlServer();
            RestartMan.RestartProcess();
            return Task.CompletedTask;
        });
    }
}
