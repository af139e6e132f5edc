/*
 * Builds a modal administration page that sets up, or checks, an embedded PostgreSQL database. The
 * supervisor check in CreateChildControlsAsync decides the first split: without a supervisor the
 * page only offers a configuration change or restart instructions, and with one it chooses among
 * an uninitialized database, a missing connection string, and a configured database whose live
 * status picks the remaining controls. The error box and error text area are shared by both
 * postback handlers, which append process output and exception text to them and reveal them on
 * failure. On success a handler redirects to ReturnUrl or closes the modal and refreshes its
 * parent.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data.Embedded;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database;

[ModalPage, PageTitle("Initialize Embedded Database"), CanonicalUrl("/administration/database/initialize-embedded")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSystem)]
internal sealed class InitializeEmbeddedDatabasePage : ProGetSimplePage
{       
    /// <summary>
    /// Optional return target, passed on through BuildUrl so it survives reloads of this page and
    /// is used for the redirect after a successful action.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? ReturnUrl { get; set; }

    /// <summary>
    /// Produces a link back to this page carrying ReturnUrl. The buttons that re-run the page's
    /// checks, such as Update Configuration, Try again and the restart button, use it.
    /// </summary>
    public static string BuildUrl(string? returnUrl = null)
    {
        return HttpArgumentProvider.BuildUrl<InitializeEmbeddedDatabasePage>(
            Arg("ReturnUrl", returnUrl)
        );
    }

    protected override Task CreateChildControlsAsync()
    {
        // The supervisor check comes first, so no embedded-database controls are built unless the
        // supervisor is available.
        if (!RestartMan.IsSupervisorAvailable)
        {
            this.CreateSupervisorUnavailableControls();
            return Task.CompletedTask;
        }

        return this.CreateEmbeddedDatabaseChildControlsAsync();
    }

    private void CreateSupervisorUnavailableControls()
    {
        // There are two supervisor cases: the setting is off in the configuration, so an update is
        // offered, or the setting is on but the supervisor is still unavailable, so restart
        // instructions are shown.
        if (!SharedConfig.SupervisorEnabled)
        {
            this.MainContent.Add(
                InfoBox.Info(
                    new H2("Minor Configuration Change Required"),
                    new P("ProGet 2025 will use a single Windows service to manage the Web Server, background jobs, and Postgres database. This configuration can also be enabled in ProGet 2024, which will allow Postgres database to be used."),
                    new P("Clicking the Update button below will add ", new Element("code", "SupervisorEnabled"), " to the ", PrivobexDocsLink.ConfigurationFile("configuration file"), " which will change the start-up behavior of the INEDOPROGETSVC and INEDOPROGETWEBSVC services. The services will then need to be manually restarted. See ", PrivobexDotComLinks.PostgresPreviewBlog("Postgres Technical Preview Blog Article"), " to learn more.")
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink("Update Configuration »", () => {
                        // After the configuration is written, the redirect reloads this page with
                        // the same ReturnUrl, and the supervisor checks run again from the top.
                        SharedConfig.EnableSupervisor();

                        this.Context.Response.Redirect(BuildUrl(this.ReturnUrl));
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
        else
        {
            // The Initialize button in this branch only reloads the page. The database steps
            // appear once the supervisor reports as available.
            this.MainContent.Add(
                new CuteInfoBox(
                    "Restart Required: ProGet's Windows Services ",
                    new SimplePageControl(
                        new P("The start-up configuration for the INEDOPROGETSVC and INEDOPROGETWEBSVC services has been changed to enable Postgres, but the services have not been restarted. To do this, log-in to the ProGet server and run the following commands:"),
                        new Pre("net stop INEDOPROGETWEBSVC\nnet stop INEDOPROGETSVC\nnet start INEDOPROGETSVC\nnet start INEDOPROGETWEBSVC")
                    ),
                    "stop.svg"
                ) { BoxType = InfoBoxType.Warning },
                new ActionButtonContainer(
                    new ButtonLink(BuildUrl(this.ReturnUrl), "Initialize PostgreSQL Database »"),
                    new CloseModalButtonLink()
                )
            );
        }
    }
    
    /// <summary>
    /// Branches on EmbeddedDatabaseMan.IsConfigured, then on SharedConfig.PostgresConnectionString,
    /// then on the database status. Any status other than Online or Offline adds nothing beyond the
    /// hidden error controls.
    /// </summary>
    private async Task CreateEmbeddedDatabaseChildControlsAsync()
    {
        // These are created hidden and before any branch, so both postback lambdas can capture and
        // reveal them.
        var ctlErrorInfoBox = new InfoBox(InfoBoxType.Error, "An error occurred initializing the database. Please contact Privobex Support with the following data.") { Visible = false };
        var txtErrorData = new AhTextArea { Rows = 5, Visible = false };

        // Appends the exit code and the output lines, joined with newlines. For example, exit code
        // 1 with lines "a" and "b" appends a newline, then "Exit code: 1", a newline, "a", a
        // newline and "b". Output is appended on success too, but it is only seen if a later step
        // fails.
        void LogOutput(ProcessOutput output)
        {
            var exitString = $"Exit code: {output.ExitCode}{Environment.NewLine}";

            txtErrorData.Value += $"{Environment.NewLine}{exitString}" + string.Join(
                Environment.NewLine,
                output.Lines.Select(l => l.Text)
            );
        }

        this.MainContent.Add(
            ctlErrorInfoBox,
            new Div(txtErrorData)
        );

        // No embedded database is configured yet, so a single button runs the full initialize,
        // start, create, save and migrate sequence.
        if (!EmbeddedDatabaseMan.IsConfigured)
        {
            this.MainContent.Add(
                new CuteInfoBox(
                    "Let's Initialize the PostgreSQL Backend",
                    new SimplePageControl("Clicking the Initialize button below will launch the embedded database engine process (PostgreSQL), connect to it, and then create an empty database file. Once complete, you'll be able to migrate data."),
                    "migrate-sql.svg"
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Initialize PostgreSQL »",
                        async () =>
                        {
                            try
                            {
                                var result = await EmbeddedDatabaseMan.InitializeDatabaseAsync();
                                LogOutput(result.ProcessOutput);

                                // The process output is logged before this check, so the error
                                // text shows why initialization failed along with the exception.
                                if (!result.Succeeded)
                                    throw new HttpException(500, "Could not initialize database.");

                                {
                                    // The braces scope this `output` so the change-script step
                                    // below can reuse the name. Starting PostgreSQL must happen
                                    // before the ProGet database can be created on it.
                                    var output = await EmbeddedDatabaseMan.StartDatabaseAsync();
                                    LogOutput(output);
                                    if (output.ExitCode != 0)
                                        throw new HttpException(500, "Could not start PostgreSQL.");
                                }

                                // Creates the database through the connection string from
                                // initialization. The builder below keeps that string's other
                                // settings and only switches Database to "proget" for the ProGet
                                // connection.
                                await EmbeddedDatabaseMan.CreateProGetDatabaseAsync(result.ConnectionString!);
                                string connectionString = new Npgsql.NpgsqlConnectionStringBuilder(result.ConnectionString) { Database = "proget" }.ToString();

                                // The connection string is saved before the change scripts run, so
                                // if the scripts fail the configuration already holds it. On a
                                // later load the page then falls into the configured branch
                                // instead of the initialize branch.
                                SharedConfig.AddPostgreSqlConnection(connectionString);
                                
                                {
                                    // A nonzero exit code of the change scripts reaches the error
                                    // box like an exception, while the output is still appended
                                    // to the error text.
                                    var output = await EmbeddedDatabaseMan.ExecuteChangeScriptsAsync(connectionString);
                                    LogOutput(output);
                                    if (output.ExitCode != 0)
                                        throw new HttpException(500, "Could not execute change scripts.");
                                }

                                // Navigation happens only after every step has succeeded. An empty
                                // or null ReturnUrl closes the modal and refreshes the page that
                                // opened it.
                                if (!string.IsNullOrEmpty(this.ReturnUrl))
                                    this.Context.Response.Redirect(this.ReturnUrl);
                                else
                                    this.CloseModalWindow(refreshParent: true);
                            }
                            catch (Exception ex)
                            {
                                // The exception text follows any process output already logged, so
                                // the box shows what each step printed up to the failure.
                                txtErrorData.Value += $"{Environment.NewLine}{ex}";
                                ctlErrorInfoBox.Visible = true;
                                txtErrorData.Visible = true;
                            }
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
        else if (string.IsNullOrEmpty(SharedConfig.PostgresConnectionString))
        {
            // A database directory exists but no connection string is stored, so no initialize or
            // start action is offered. Try again reloads the page to re-check.
            this.MainContent.Add(
                InfoBox.Error(
                    new H2("Unable to Connect (Missing PostgresConnectionString)"),
                    new P("There appears to be an embedded database already configured in ProGet's data directory:"),
                    new P(new Element("code", EmbeddedDatabaseMan.DataDirectory)),
                    new P("However, the ProGet configuration file is missing the ", new Element("code", "PostgresConnectionString"), " element, which means that ProGet cannot connect to this database. This may have happened during a failed migration or because the configuration was edited manually."),
                    new P("If you know what the password for the database is, you can edit the configuration file. Otherwise, you'll need to log-in to the server, delete the contents of this directory, and restart the INEDOPROGETSVC service.")
                ),
                new ActionButtonContainer(
                    new ButtonLink(BuildUrl(this.ReturnUrl), "Try again »"),
                    new CloseModalButtonLink()
                )
            );
        }
        else
        {
            // Status is only queried when a connection string exists, so the Online and Offline
            // branches can assume the configuration is complete.
            var status = await EmbeddedDatabaseMan.GetDatabaseStatusAsync();
            if (status == EmbeddedDatabaseStatus.Online)
            {
                this.MainContent.Add(
                    InfoBox.Success("Embedded database is online."),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );
            }
            else if (status == EmbeddedDatabaseStatus.Offline)
            {
                this.MainContent.Add(
                    InfoBox.Warning("Embedded database is stopped."),
                    new ActionButtonContainer(
                        new PostBackButtonLink(
                            "Start Database",
                            async () =>
                            {
                                try
                                {
                                    // The database is already initialized, so only a start is
                                    // needed. A nonzero exit code reaches the catch block with the
                                    // output already appended.
                                    var output = await EmbeddedDatabaseMan.StartDatabaseAsync();
                                    LogOutput(output);
                                    if (output.ExitCode != 0)
                                        throw new HttpException(500, "Could not start PostgreSQL.");

                                    if (!string.IsNullOrEmpty(this.ReturnUrl))
                                        this.Context.Response.Redirect(this.ReturnUrl);
                                    else
                                        this.CloseModalWindow(refreshParent: true);
                                }
                                catch (Exception ex)
                                {
                                    // The same reveal as in the initialize handler, writing into
                                    // the shared error controls created at the top of the method.
                                    txtErrorData.Value += $"{Environment.NewLine}{ex}";
                                    ctlErrorInfoBox.Visible = true;
                                    txtErrorData.Visible = true;
                                }
                            }
                        )
                    )
                );
            }
        }
    }
}
