/*
 * Shows a status page when ProGet runs without a working database and lets an administrator retry
 * the connection or reinitialize. If the database is no longer flagged unavailable, the page
 * redirects to the root page. Otherwise it shows one of two warnings, chosen by whether any
 * connection string is configured, followed by an Ajax-loaded checker that reloads shared
 * configuration and tests the connection under a static lock. A successful check links back here
 * with Reinitialize set, which redirects to the root page and restarts the process. A failed check
 * links back here plainly.
 */
using Privobex.Licensing;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database;

[LicenseNotRequired]
[CanonicalUrl("/administration/database-uninclused")]
[DatabaseNotRequired]
[PageTitle("Database Connection Missing")]
internal sealed class DatabaseUnavailablePage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Static, so every request to this page shares it and configuration reloads and connection
    /// checks run one at a time.
    /// </summary>
    private static readonly object lockObj = new();

    /// <summary>
    /// Set by the success box's link, which builds the URL with BuildUrl(true).
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool Reinitialize { get; set; }

    /// <summary>
    /// Reconnect links call this with no argument, and the success link calls it with true.
    /// </summary>
    public static string BuildUrl(bool? reinitialize = null) => HttpArgumentProvider.BuildUrl<DatabaseUnavailablePage>(
        Arg(nameof(Reinitialize), reinitialize)
    );

    protected override void IncludePageClientResources()
    {
        this.IncludeClientResources(
            Privobex.Web.ClientResources.PrivobexLibCR.AH,
            Privobex.Web.ClientResources.PrivobexLibWebCR.inedojq_actionhyperlink
        );

        base.IncludePageClientResources();
    }

    /// <summary>
    /// Performs no checks, so it adds no privilege requirement of its own.
    /// </summary>
    public void ValidatePrivileges()
    {
    }

    protected override void CreateChildControls()
    {
        // With the database available there is nothing to report, so the visitor is sent to the
        // root page and no controls are built.
        if (!DatabaseMan.DatabaseUnavailable)
        {
            this.Context.Response.Redirect(RootPage.BuildUrl());
            return;
        }

        // The redirect to the root page is issued before the process restart is requested.
        if (this.Reinitialize)
        {
            this.Context.Response.Redirect(RootPage.BuildUrl());
            RestartMan.RestartProcess();
        }

        // True only when both ConnectionString and PostgresConnectionString are blank, so one
        // non-blank value counts as configured; exactly one of the two warning boxes below is
        // visible, chosen by this flag.
        var isConnectionStringMissing = string.IsNullOrWhiteSpace(SharedConfig.ConnectionString) && string.IsNullOrWhiteSpace(SharedConfig.PostgresConnectionString);

        // On Linux the warnings link to the Docker guide instead of the configuration file docs;
        // the checker is rendered through AjaxContentRenderer with the info block as its loading
        // content.
        this.MainContent.Add(
            new Banner(this.Title),
            new ContentContainer(
                new InfoBox(InfoBoxType.Warning, new H2("Connection String is Missing"), "A connection string has not been specified in the ProGet configuration file. ", "Pages/APIs will return a 500 error until the database is connected. ", "See our ", OperatingSystem.IsLinux() ? PrivobexDocsLink.LinuxDocker("Linux installation guide") : PrivobexDocsLink.ConfigurationFile("Installation Configuration documentation"), " for more information.") { Visible = isConnectionStringMissing },
                new InfoBox(InfoBoxType.Warning, new H2("Failed to Connect to the Database"), "There was an error connecting to the database on startup. This often indicates an offline database or an issue with the connection string. ", "Both the UI and APIs will return a 500 error until the database is connected. ", "See our ", OperatingSystem.IsLinux() ? PrivobexDocsLink.LinuxDocker("Linux installation guide") : PrivobexDocsLink.ConfigurationFile("Installation Configuration documentation"), " for more information.") { Visible = !isConnectionStringMissing },
                new AjaxContentRenderer(new DatabaseConnectionChecker())
                {
                    LoadingContent = new InfoBlock(InfoBlockType.Information, "Attempting to connect to the database...") { Solid = false }
                }
            )
        );
    }

    /// <summary>
    /// Its initialization makes the actual connection attempt and adds one of three result boxes.
    /// </summary>
    private sealed class DatabaseConnectionChecker : Div
    {
        protected override Task InitializeAsync()
        {
            lock (lockObj)
            {
                // Reloading configuration first lets a connection string changed since startup be
                // used by CheckConnection; both steps stay inside the lock.
                SharedConfig.Initialize(reload: true);
                DatabaseMan.CheckConnection();
            }

            // A null DatabaseError means success; InsufficientPrivileges is only consulted when an
            // error exists, and any other error shows its message in the heading.
            if (DatabaseMan.DatabaseError == null)
            {
                // The button returns here with Reinitialize set, which triggers the redirect and
                // restart in CreateChildControls.
                this.Controls.Add(
                    InfoBox.Success(
                        new H2("Successfully connected to database."),
                        new P("There may have been a temporary error during start up, click Reconnect to reinitialize ProGet."),
                        new Privobex.Web.Controls.Layout.ActionButtonContainer(
                            new ButtonLink(BuildUrl(true), "Reintialize")
                        )
                    )
                );
            }
            else if (DatabaseMan.InsufficientPrivileges)
            {
                this.Controls.Add(
                    InfoBox.Error(
                        new H2("Insufficient Database Privileges"),
                        new P("The user specified in the connection string does not have sufficient database privileges; db_owner permissions are required as of ProGet 2025."),
                        new P("See ", PrivobexDocsLink.SqlServerRequiredPermissions("Required Database Permissions"), " to learn more."),
                        new Privobex.Web.Controls.Layout.ActionButtonContainer(
                            new ButtonLink(DatabaseUnavailablePage.BuildUrl(), "Reconnect")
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
                        new Privobex.Web.Controls.Layout.ActionButtonContainer(
                            new ButtonLink(DatabaseUnavailablePage.BuildUrl(), "Reconnect")
                        )
                    )
                );
            }

            // All work above is synchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }
    }
}
