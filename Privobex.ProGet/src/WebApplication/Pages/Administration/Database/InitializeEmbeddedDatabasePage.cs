/*
 * Builds an administration modal that brings the embedded PostgreSQL backend into use, choosing
 * its content from server state when the controls are created. Without a supervisor it shows
 * manual service-restart steps. Otherwise it offers an initialize button, an error about the
 * missing connection string, or the database's status. The initialize and start handlers share one
 * hidden error box and text area, append each process's output there, and reveal both when a step
 * throws. On success they redirect to the optional return URL or close the modal.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Embedded;
using Privobex.ProGet.Web;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.UPack.Net;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Npgsql;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database
{
    [ModalPage]
    [PageTitle("Initialize Embedded Database")]
    [CanonicalUrl("/administration/database/initialize-embedded")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.ManageServerConfiguration)]
    internal sealed class InitializeEmbeddedDatabasePage : ProGetSimplePage
    {
        /// <summary>
        /// Optional query string value. After a successful initialize or start, the browser is
        /// redirected here when it is non-empty; otherwise the modal is closed.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string? ReturnUrl { get; set; }

        /// <summary>
        /// Carries the return URL as an argument, so the "initialize" and "try again" links reload
        /// this same page with the same destination.
        /// </summary>
        public static string BuildUrl(string? returnUrl = null) => HttpArgumentProvider.BuildUrl<InitializeEmbeddedDatabasePage>(Arg(nameof(ReturnUrl), returnUrl));

        protected override System.Threading.Tasks.Task CreateChildControlsAsync()
        {
            // The supervisor check comes first. When it fails, none of the embedded database steps
            // are offered, only restart instructions.
            if (!RestartMan.IsSupervisorAvailable)
            {
                CreateSupervisorUnavailableControls();
                return System.Threading.Tasks.Task.CompletedTask;
            }
            else
            {
                return CreateEmbeddedDatabaseChildControlsAsync();
            }
        }

        private void CreateSupervisorUnavailableControls()
        {
            // The initialize link reloads this page, which reruns the supervisor check. The page
            // only moves past these instructions once the check passes.
            this.MainContent.Add(
                new CuteInfoBox("Restart Required: ProGet's Windows Services ",
                    new SimplePageControl(
                        new P("The start-up configuration for the INEDOPROGETSVC and INEDOPROGETWEBSVC services has been changed to enable Postgres, but the services have not been restarted. To do this, log-in to the ProGet server and run the following commands:"),
                        new Pre("net stop INEDOPROGETWEBSVC\nnet stop INEDOPROGETSVC\nnet start INEDOPROGETSVC\nnet start INEDOPROGETWEBSVC")),
                    "stop.svg")
                {
                    BoxType = InfoBoxType.Warning,
                },
                new ActionButtonContainer(
                    new ButtonLink(BuildUrl(this.ReturnUrl), "Initialize PostgreSQL Database »"),
                    new CloseModalButtonLink()
                )
            );
        }

        private async System.Threading.Tasks.Task CreateEmbeddedDatabaseChildControlsAsync()
        {
            // These are added hidden before any other content, so when a handler reveals them they
            // appear above it. Both post-back handlers below write to this same pair.
            var ctlErrorInfoBox = new InfoBox(InfoBoxType.Error, "An error occurred initializing the database. Please contact Privobex Support with the following data.") { Visible = false };
            var txtErrorData = new AhTextArea { Rows = 5, Visible = false };
            this.MainContent.Add(ctlErrorInfoBox, new Div(txtErrorData));

            // Appends one process result to the error text. For example, exit code 1 with lines a
            // and b adds a new line, then "Exit code: 1", then a and b each on its own line.
            // Output is gathered even when a step succeeds, but it is shown only if a later step
            // throws.
            void RecordOutput(ProcessOutput output)
            {
                var headerText = $"Exit code: {output.ExitCode}{Environment.NewLine}";
                txtErrorData.Value += Environment.NewLine + headerText + string.Join(Environment.NewLine, output.Lines.Select(l => l.Text));
            }

            if (!EmbeddedDatabaseMan.IsConfigured)
            {
                this.MainContent.Add(
                    new CuteInfoBox("Let's Initialize the PostgreSQL Backend", new SimplePageControl("Clicking the Initialize button below will launch the embedded database engine process (PostgreSQL), connect to it, and then create an empty database file. Once complete, you'll be able to migrate data."), "migrate-sql.svg"),
                    new ActionButtonContainer(
                        new PostBackButtonLink("Initialize PostgreSQL »", async () =>
                        {
                            // Each HttpException thrown in this block is caught by the catch
                            // below. A failing step therefore stops the sequence and shows the
                            // gathered output and exception text on the page instead of an error
                            // response.
                            try
                            {
                                var result = await EmbeddedDatabaseMan.InitializeDatabaseAsync();
                                RecordOutput(result.ProcessOutput);
                                if (!result.Succeeded)
                                {
                                    throw new HttpException(500, "Could not initialize database.");
                                }

                                // The engine is started only after initialization reports success.
                                // A non-zero exit code stops the sequence before any database is
                                // created.
                                var runResults = await EmbeddedDatabaseMan.StartDatabaseAsync();
                                RecordOutput(runResults);
                                if (runResults.ExitCode != 0)
                                {
                                    throw new HttpException(500, "Could not start PostgreSQL.");
                                }

                                // Runs against the connection string returned by initialization,
                                // not the proget one built below.
                                await EmbeddedDatabaseMan.CreateProGetDatabaseAsync(result.ConnectionString);

                                // Copies the initialization connection string and changes only its
                                // Database key to proget, keeping the other settings. Every later
                                // step uses this string.
                                var builder = new NpgsqlConnectionStringBuilder(result.ConnectionString)
                                {
                                    Database = "proget"
                                };

                                var proGetConnString = builder.ToString();
                                // The proget connection is added to the shared configuration with
                                // persist set to false before the change scripts run against it.
                                SharedConfig.AddPostgreSqlConnection(proGetConnString, persist: false);
                                // Its output is recorded before the exit code is checked, so a
                                // failed upgrade still leaves its process lines in the error text.
                                var upgradeOutput = await EmbeddedDatabaseMan.ExecuteChangeScriptsAsync(proGetConnString);
                                RecordOutput(upgradeOutput);
                                if (upgradeOutput.ExitCode != 0)
                                {
                                    throw new HttpException(500, "Could not execute change scripts.");
                                }

                                // Reaching this point means initialize, start, database creation
                                // and change scripts all succeeded.
                                if (!string.IsNullOrEmpty(ReturnUrl))
                                {
                                    this.Context.Response.Redirect(ReturnUrl);
                                }
                                else
                                {
                                    this.CloseModalWindow(true);
                                }
                            }
                            catch (Exception ex)
                            {
                                txtErrorData.Value += $"{Environment.NewLine}{ex}";
                                ctlErrorInfoBox.Visible = true;
                                txtErrorData.Visible = true;
                            }
                        }),
                        new CloseModalButtonLink()
                    )
                );
            }
            else if (string.IsNullOrEmpty(SharedConfig.PostgresConnectionString))
            {
                // Reached when an embedded database is configured but no Postgres connection
                // string is set. The retry link reloads this page, so both checks run again.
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
                // Only Online and Stopped add content. Any other status leaves just the hidden
                // error controls on the page.
                var dbStatus = await EmbeddedDatabaseMan.GetDatabaseStatusAsync();
                switch (dbStatus)
                {
                    case EmbeddedDatabaseStatus.Online:
                        this.MainContent.Add(
                            InfoBox.Success("Embedded database is online."),
                            new ActionButtonContainer(new CloseModalButtonLink()));
                        break;
                    case EmbeddedDatabaseStatus.Stopped:
                        this.MainContent.Add(
                            InfoBox.Warning("Embedded database is stopped."),
                            new ActionButtonContainer(new PostBackButtonLink("Start Database", async () =>
                            {
                                try
                                {
                                    // Starts the existing database without initializing it. On a
                                    // zero exit code it redirects or closes like the initialize
                                    // handler; otherwise the catch reveals the recorded output.
                                    var results = await EmbeddedDatabaseMan.StartDatabaseAsync();
                                    RecordOutput(results);
                                    if (results.ExitCode != 0)
                                    {
                                        throw new HttpException(500, "Could not start PostgreSQL.");
                                    }
                                    else
                                    {
                                        if (!string.IsNullOrEmpty(ReturnUrl))
                                        {
                                            this.Context.Response.Redirect(ReturnUrl);
                                        }
                                        else
                                        {
                                            this.CloseModalWindow(true);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    txtErrorData.Value += $"{Environment.NewLine}{ex}";
                                    ctlErrorInfoBox.Visible = true;
                                    txtErrorData.Visible = true;
                                }
                            }))
                        );
                        break;
                }
            }
        }
    }
}
