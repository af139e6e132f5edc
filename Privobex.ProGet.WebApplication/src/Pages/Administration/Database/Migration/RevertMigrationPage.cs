/*
 * Asks for confirmation before pointing ProGet back at SQL Server. The button's inline script
 * marks itself busy and calls the RevertMigration Ajax method. It then calls the RestartMan client
 * script with the startup time captured at render, and reloads the parent window when that promise
 * resolves. The server side only registers work to run after the response completes: switching the
 * configuration to SQL Server and restarting the process.
 */
using Privobex.ProGet.WebApplication.SimpleHandlers.Api;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database.Migration;

[SecuredTaskRequired(ProGetSecuredTask.ManageSystem)]
[CanonicalUrl("/administration/database/revert-to-sqlserver"), ModalPage, PageTitle("Revert Postgres Migration")]
internal sealed class RevertMigrationPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<RevertMigrationPage>();

    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();
        // Required by the onclick handler below, which calls RestartMan.
        this.IncludeClientResource(Resources.ClientResources.RestartMan_js);
    }

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            InfoBox.Error(
                new H2("Are you sure you want to revert the migration?"),
                new P("ProGet will connect to the old SqlServer database instead of Postgres. You should only do this if there were issues with the migration, such as performance problems, errors, etc."),
                new P("Any metadata written to the Postgres database will be lost, which means you will need to republish packages, assets, images, etc., and reapply any configuration changes you've made after the migration. ")
            ),
            new ActionButtonContainer(
                new ButtonLink
                {
                    Color = ButtonColor.Yellow,
                    InnerText = "Switch Back to SQL Server",
                    Attributes =
                    {
                        ["onclick"] = $"this.className += \" show-when-busy show-busy\";\nfetch(\"{Ajax.GetUrl(RevertMigration)}\");\nRestartMan({HealthHandler.StartupTime}).then(function() {{ window.parent.location.reload(); }});"
                    }
                },
                new CloseModalButtonLink()
            )
        );
    }

    [AjaxMethod]
    private static void RevertMigration(AhHttpContext context)
    {
        // Deferring to OnCompleted lets the fetch response finish before the process restarts, so
        // the request is not cut off mid-response.
        context.Response.NativeResponse.OnCompleted(
            () =>
            {
                // Switched before the restart so the restarted process reads the SQL Server
                // setting.
                SharedConfig.EnableSqlServer();
                RestartMan.RestartProcess();

                return Task.CompletedTask;
            }
        );
    }
}
