/*
 * Serves the page shown while the database cannot be used; it needs no license or database, and
 * ValidatePrivileges does nothing. CreateChildControls first redirects to the root page whenever
 * DatabaseMan reports the database available. On a Reinitialize request it also restarts the
 * process. Otherwise it shows one of two error boxes, picked by whether a connection string is
 * set, plus an Ajax-loaded DatabaseConnectionChecker. The checker reinitializes shared
 * configuration and retries the connection under a static lock, then offers a Reinitialize link on
 * success or a Reconnect link on failure.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Help;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database
{
    [Privobex.Licensing.LicenseNotRequired]
    [CanonicalUrl("/administration/database-uninclused")]
    [DatabaseNotRequired]
    [PageTitle("Database Connection Missing")]
    internal sealed class DatabaseUnavailablePage : ProGetSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Optional, so it stays false unless the URL carries it; the checker's success box links
        /// here with it set to true.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool Reinitialize { get; set; }

        /// <summary>
        /// The Reconnect link calls this with no argument, and the success link calls it with true,
        /// which leads CreateChildControls into the restart path.
        /// </summary>
        public static string BuildUrl(bool? reinitialize = null) => HttpArgumentProvider.BuildUrl<DatabaseUnavailablePage>(Arg("Reinitialize", reinitialize));

        /// <summary>
        /// Adds two client libraries ahead of the base page's resources.
        /// </summary>
        protected override void IncludePageClientResources()
        {
            this.IncludeClientResources(PrivobexLibCR.AH);
            this.IncludeClientResources(PrivobexLibWebCR.inedojq_actionhyperlink);
            base.IncludePageClientResources();
        }
        public void ValidatePrivileges()
        {
            // this page intentionally not secured
        }
        protected override void CreateChildControls()
        {
            // Once the database is reachable this page has nothing to show, so any visit is sent
            // to the root page and rendering stops.
            if (!DatabaseMan.DatabaseUnavailable)
            {
                this.Context.Response.Redirect(RootPage.BuildUrl());
                return;
            }

            // The redirect is set before RestartMan.RestartProcess is called, sending the browser
            // to the root page.
            if (this.Reinitialize)
            {
                this.Context.Response.Redirect(RootPage.BuildUrl());
                RestartMan.RestartProcess();
            }

            // The two error boxes have complementary Visible tests on the same connection string,
            // so exactly one renders. The checker's result arrives later through Ajax, with
            // LoadingContent shown until then.
            this.MainContent.Add(
                new Banner(this.Title),
                new ContentContainer
                (
                    new InfoBox(
                        InfoBoxType.Error,
                        new H2("Connection String is Missing"),
                        "A connection string has not been specified in the ProGet configuration file. ",
                        "Pages/APIs will return a 500 error until the database is connected. ",
                        "See our ",
                        System.OperatingSystem.IsLinux() ? PrivobexDocsLink.LinuxDocker("Linux installation guide") : PrivobexDocsLink.ConfigurationFile("Installation Configuration documentation"),
                        " for more information."
                    ) { Visible = string.IsNullOrWhiteSpace(SharedConfig.ConnectionString) },
                    new InfoBox(
                        InfoBoxType.Error,
                        new H2("Failed to Connect to the Database"),
                        "There was an error connecting to the database on startup. This often indicates an offline database or an issue with the connection string. ",
                        "Both the UI and APIs will return a 500 error until the database is connected. ",
                        "See our ",
                        System.OperatingSystem.IsLinux() ? PrivobexDocsLink.LinuxDocker("Linux installation guide") : PrivobexDocsLink.ConfigurationFile("Installation Configuration documentation"),
                        " for more information."
                    ) { Visible = !string.IsNullOrWhiteSpace(SharedConfig.ConnectionString) },
                    new AjaxContentRenderer(new DatabaseConnectionChecker())
                    {
                        LoadingContent = new InfoBlock(InfoBlockType.Plain, "Attempting to connect to the database...") { Solid = false }
                    }
                )
            );
        }

        /// <summary>
        /// Static, so it is shared by every request; concurrent checks cannot interleave Initialize
        /// and CheckConnection.
        /// </summary>
        private static readonly object lockObj = new();
        private sealed class DatabaseConnectionChecker : Div
        {
            /// <summary>
            /// The work is synchronous and returns a completed task. Initialize(true) runs before
            /// CheckConnection, so the retry uses freshly initialized shared configuration.
            /// </summary>
            protected override Task InitializeAsync()
            {
                lock (lockObj)
                {
                    SharedConfig.Initialize(true);
                    DatabaseMan.CheckConnection();
                }
                
                // A null DatabaseError after the check means the connection succeeded. The success
                // box links back with reinitialize set, which restarts the process; the error box
                // shows the exception message and links to a plain reload of this page.
                if (DatabaseMan.DatabaseError == null)
                {
                    this.Controls.Add(
                        InfoBox.Success(
                            new H2("Successfully connected to database."),
                            new P("There may have been a temporary error during start up, click Reconnect to reinitialize ProGet."),
                            new ActionButtonContainer(
                                new ButtonLink(BuildUrl(reinitialize: true), "Reintialize")
                            )
                        )
                    );
                }
                else
                {
                    this.Controls.Add(
                        InfoBox.Error(
                            new H2("Error Connecting: ", DatabaseMan.DatabaseError.Message),
                            new P("Please resolve the issue and attempt to reconnect to your database by clicking the Reconnect button."),
                            new ActionButtonContainer(
                                new ButtonLink(BuildUrl(), "Reconnect")
                            )
                        )
                    );
                }

                return Task.CompletedTask;
            }
        }
    }
}
