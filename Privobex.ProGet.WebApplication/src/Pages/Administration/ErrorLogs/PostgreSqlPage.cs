/*
 * Builds an administration page that shows a database deprecation notice and a setting for whether
 * the home page shows a warning. The setting is stored as text in the diagnostics configuration.
 * The current product version text means hide, and an empty string means show. When the page is
 * built, the drop-down is preselected by comparing the stored text with the running version.
 * Saving writes the choice back and then redirects to the root page.
 */
using Privobex.ProGet.WebApplication.Controls;
using Privobex.SDK;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ErrorLogs
{
    /// <summary>
    /// Sets the page title, its canonical address and the secured task a user must have to reach
    /// the page.
    /// </summary>
    [PageTitle("PostgreSQL Deprecation Notice")]
    [CanonicalUrl("/administration/pgsql-warn")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageServerConfig)]
    internal sealed class PostgreSqlPage : ProGetSimplePageBase
    {
        /// <summary>
        /// Builds the link to this page from its type, with no extra arguments.
        /// </summary>
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<PostgreSqlPage>();

        protected override void CreateChildControls()
        {
            // Hide is preselected only when the stored text exactly equals the running version's
            // text. For example, a value saved under one version no longer matches once
            // ProductVersion changes, so the list shows "show" again after an upgrade.
            var ddlShowWarning = new SelectList(
                new SelectListItem("Show warning on ProGet home page", "show"),
                new SelectListItem("Hide warning until next upgrade", "hide")
            )
            {
                SelectedValue = (ProGetConfig.Diagnostics.HidePgSqlWarningForVersion == ProductVersion.ToString()) ? "hide" : "show"
            };

            // Adds the banner, notice text, migration steps, setting field and save button in the
            // order they appear on the page.
            this.MainContent.Add(
                new SimpleAdministrationBanner("PostgreSQL Deprecation Notice"),
                new ContentContainer(
                    new H2("ProGet 5.3 will no longer support PostgreSQL"),
                    new P("As much as we love PostgreSQL, supporting two different database engines for our products is challenging." +
                        "It's twice as much code, which means twice the cost to introduce a new feature and twice as many bugs." +
                        "In addition, we have much more in-house SQL Server expertise, and that makes supporting our customers using PostgreSQL less effective."
                    ),
                    new P("After the release of ", new A("https://docs.microsoft.com/en-us/sql/linux/sql-server-linux-overview", "SQL Server on Linux"),
                        ", it no longer made sense for us to support both database engines." + " " +
                        "SQL Server has been the default database for ProGet Linux installations since v6.1," +
                        "but we have supported both for backwards-compatibility purposes."
                    ),
                    new H3("Migrating to SQL Server"),
                    new P("We do not support a database-to-database migration, but you can follow these steps to move this installation to SQL Server:"),
                    new Ol(
                        new Li("Follow the ", new A("https://docs.vendor.example/docs/proget/installation/installation-guide/linux-docker", "Linux installation guide"), " to create a SQL Server-based installation of ProGet"),
                        new Li("Follow the ", new A("https://vendor.example/support/kb/1168/proget-feed-migration", "Feed Migration Guide"), " to migrate your feeds")
                    ),
                    new P("If you have any questions, please ", new A("https://vendor.example/support/ticket", "submit a ticket"), " (for paid users) or ", new A("https://forums.vendor.example/", "post on our forums"), "."),
                    new SlimFormField("Show warning:", ddlShowWarning),
                    new ActionButtonContainer(
                        new PostBackButtonLink(
                            "Save Setting",
                            () =>
                            {
                                // Hide records the current version and show records an empty
                                // string, so a hide choice stops taking effect once the version
                                // text changes.
                                ProGetConfig.Diagnostics.HidePgSqlWarningForVersion = ddlShowWarning.SelectedValue == "hide" ? ProductVersion.ToString() : string.Empty;
                                // After saving, sends the user to the root page, where the
                                // warning's visibility depends on the new value.
                                this.RedirectAndCompleteRequest(RootPage.BuildUrl());
                            }
                        )
                    )
                )
            );
        }
    }
}
