/*
 * Renders the administration page for user directories and login options, and handles the actions
 * taken from it. AddMainContent loads every stored directory except the built-in one and gives
 * each a row with a status badge, a description and delete, enable/disable and edit links, then
 * wraps that table with security warnings, a licence notice, a built-in sign-on panel and a login
 * options table. The row links call the Ajax methods SetUserDirectoryEnabled and DeleteDirectory.
 * Each runs inside a database transaction, leaves the data unchanged when the change would leave
 * no other enabled directory, and clears the WebSecurity cache after committing.
 * WriteCurrentDomainName fills in the current-domain description in a later request, and
 * EnableBuiltInUserSignOn is the postback handler that turns built-in sign-on back on.
 */
using System.DirectoryServices.ActiveDirectory;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.UserDirectories;
using Privobex.Licensing;
using Privobex.AlreFen.Data.DB;
using Privobex.AlreFen.Data.Tables;
using Privobex.AlreFen.ExecutionEngine;
using Privobex.AlreFen.Extensions.UserDirectories;
using Privobex.AlreFen.Licensing;
using Privobex.AlreFen.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.AlreFen.WebApplication.Pages.Administration.Security.UserDirectories
{
    /// <summary>
    /// Only users who can perform the Administer task can reach this page.
    /// </summary>
    [PageTitle(PageTitle)]
    [CanonicalUrl("/administration/security/manage-directories")]
    [SecuredTaskRequired(AlreFenSecuredTask.Administer)]
    internal sealed class ManageUserDirectoriesPage : SecurityPageBase
    {
        public const string PageTitle = "Domains / User Directories";

        /// <summary>
        /// Also used by EnableBuiltInUserSignOn to redirect back here after the postback.
        /// </summary>
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ManageUserDirectoriesPage>();

        /// <summary>
        /// Builds the directories table first, because the built-in panel's disable button and the
        /// add-directory link refer to it.
        /// </summary>
        protected override void AddMainContent(IList<ISimpleControl> mainContent)
        {
            var directoriesTable = new AhTable { ID = "tblUserDirectories" };

            // The built-in directory is left out of the table; the "Built-in User Sign-on" panel
            // below covers it instead.
            var directories = DB.UserDirectories_GetDirectories().Where(d => d.UserDirectory_Id != WebSecurity.BuiltInDirectoryId).ToList();
            foreach (var directoryData in directories)
            {
                // The description may end up as a string, a deferred renderer, raw HTML or an
                // error block; table rows accept any of these as cell content.
                UserDirectory? directory;
                object description;
                // Any exception while creating or describing one directory becomes an error block
                // in that row, so one bad directory does not stop the page from rendering.
                try
                {
                    directory = Factory.CreateUserDirectory(directoryData);
                    // The type is matched by its full name and read through reflection, so this
                    // page needs no compile-time reference to it; if a property is missing, the
                    // null-forgiving GetValue call throws and the catch below handles it.
                    if (directory.GetType().FullName == "Privobex.Extensions.UserDirectories.ADUserDirectory")
                    {
                        var searchMode = directory.GetType().GetProperty("SearchMode")!.GetValue(directory)?.ToString();
                        if (AH.NullIf(searchMode, "CurrentDomain") == null)
                        {
                            // Looking up the machine's domain is deferred to
                            // WriteCurrentDomainName in a separate request, and the loading text
                            // is shown until it answers.
                            description = new AjaxDelegateRenderer(WriteCurrentDomainName)
                            {
                                ElementName = "span",
                                LoadingContent = new LiteralHtml("Search this machine's current domain (loading...)", isEncoded: false)
                            };
                        }
                        else if (searchMode == "SpecificDomains")
                        {
                            // The property must hold a string array, or the cast throws and is
                            // caught below; for example, { "alpha", "beta" } gives "Search
                            // domains: alpha, beta".
                            var actualDomainsToSearch = (string[])directory.GetType().GetProperty("DomainsToSearch")!.GetValue(directory)!;
                            description = "Search domains: " + string.Join(", ", actualDomainsToSearch);
                        }
                        else
                        {
                            // Any search mode value other than the two handled above falls through
                            // to this description.
                            description = "All trusted domains";
                        }
                    }
                    else
                    {
                        // Other directory types describe themselves, and their HTML is written
                        // without re-encoding.
                        description = new LiteralHtml(directory.GetDescription().ToHtml(), isEncoded: false);
                    }
                }
                catch (Exception ex)
                {
                    directory = null;
                    description = InfoBlock.Error("Error loading directory: ", ex.Message);
                }

                // The three cells are: the name badge, coloured and titled by the enabled flag;
                // the description; and the action links.
                directoriesTable.AddRow(
                    new AhTableRow(
                        new InfoBlock(directoryData.UserDirectory_Name)
                        {
                            BlockType = directoryData.Enabled_Indicator ? InfoBlockType.Success : InfoBlockType.Error,
                            Solid = false,
                            Title = directoryData.Enabled_Indicator ? "Enabled" : "Disabled, and will not be used to login",
                            Style = directoryData.Enabled_Indicator ? "" : "font-style:italic"
                        },
                        description,
                        new AhTableCell(
                            new SimplePageControl([
                                new ActionHyperLink(ActionHandlerDirective.Create<int>(DeleteDirectory, directoryData.UserDirectory_Id), "delete")
                                {
                                    // Asks for confirmation in the browser before DeleteDirectory
                                    // is called with this directory's id.
                                    ConfirmationMessage = "Are you sure you want to delete this directory? It cannot be undone.",
                                    RefreshOnClose = true
                                },
                                " | "
                            ])
                            {
                                // The delete link appears only for disabled directories, so an
                                // enabled directory has to be disabled before it can be deleted
                                // from here.
                                Visible = !(bool)directoryData.Enabled_Indicator
                            },
                            new ActionHyperLink(ActionHandlerDirective.Create<int, bool>(SetUserDirectoryEnabled, directoryData.UserDirectory_Id, !(bool)directoryData.Enabled_Indicator), directoryData.Enabled_Indicator ? "disable" : "enable")
                            {
                                // The link passes the inverse of the current flag, so an enabled
                                // directory shows "disable" and sends false; the refresh redraws
                                // the row after the change.
                                RefreshOnClose = true
                            },
                            " | ",
                            new A(CreateOrEditUserDirectoryPage.BuildUrl(directoryData.UserDirectory_Id), "edit").ToModalLink(refreshOnClose: true)
                        )
                    )
                );
            }

            // Null when no licence key is present; the free-edition notice below then stays
            // hidden, because null never equals Free.
            var ldType = LicensingInformation.Current.LicenseKey?.LicenseType;

            bool showDefaultAdminWarning = WebSecurity.DefaultAdminCredentialsEnabled && WebSecurity.BuiltInActive;
            // Checks whether the anonymous user can perform Administer, which means anyone could
            // administer the instance.
            bool showEveryoneAdminWarning = new TaskChecker().CanPerformTask(UserDirectory.AnonymousUser, AlreFenSecuredTask.Administer);
            mainContent.Add(
                new ContentContainer(
                    new InfoBox(InfoBoxType.Warning,
                        new H2("This AlreFen instance is not secure."),
                        new Ul([
                            new Li(new B("The default, built-in administration account (Admin/Admin) still exists. "), "You can change this on the ", new A(BuiltInUsersAndGroupsPage.BuildUrl(), "built-in users & groups"), " page.") { Visible = showDefaultAdminWarning },
                            new Li(new B("The Anonymous user has been granted Administer access. "), "You can change this on the ", new A(TasksPage.BuildUrl(), "tasks/permissions"), " page.") { Visible = showEveryoneAdminWarning }
                        ])
                    )
                    {
                        // The warning box is shown only when at least one of its two list items is
                        // visible.
                        Visible = showDefaultAdminWarning || showEveryoneAdminWarning
                    },
                    new InfoBox(InfoBoxType.Information,
                        new H2("Only the Built-in user directory will be used."),
                        new P("Only the Built-in user directory and the username/password login option are supported in the free edition of AlreFen. ",
                            "You can configure other user directories and login options, but they won't actually be used to authenticate users and log-in. "))
                    {
                        Visible = ldType == AlreFenLicenseType.Free && WebSecurity.UserDirectories.Value.Any(d => d.Item1.Enabled_Indicator && d.Item2 is not BuiltInUserDirectory)
                    },
                    new TwoColumnContainer(
                        new TitledContainer("Built-in User Sign-on",
                            InfoBox.Info(
                                new P(
                                    new B("Built-in User Sign-on is " + (WebSecurity.BuiltInActive ? "Enabled" : "Disabled")),
                                    ", which means users " + (WebSecurity.BuiltInActive ? "can" : "cannot") + " log-in with the username/passwords defined on the ",
                                    new A(BuiltInUsersAndGroupsPage.BuildUrl(), "built-in users & groups"),
                                    " page."
                                ),
                                new ActionButtonContainer(
                                    new ButtonLink(DisableBuiltInUsersPage.BuildUrl(), "Disable Built-in User Sign-on") { Visible = WebSecurity.BuiltInActive }.ToModalLink(directoriesTable),
                                    new PostBackButtonLink("Enable Built-in User Sign-on", EnableBuiltInUserSignOn) { Visible = !WebSecurity.BuiltInActive }
                                )
                                {
                                    // Both sign-on buttons are hidden whenever
                                    // IsFreeEditionEdgeNodeOrInvalid is true; when they are shown,
                                    // exactly one is visible, depending on BuiltInActive.
                                    Visible = !LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
                                }
                            )
                        ),
                        new TitledContainer("Login Options",
                            new AhTable(
                                new AhTableRow([
                                    "Username/Password",
                                    new AhTableCell(
                                        AlreFenConfig.Web.UsernamePasswordAuthenticationEnabled
                                            ? new InfoBlock("Enabled") { Solid = false, BlockType = InfoBlockType.Success }
                                            : new InfoBlock("Disabled") { Solid = false, BlockType = InfoBlockType.Error }
                                    ),
                                    new A(ToggleUserNamePasswordAuthenticationPage.BuildUrl(), "change").ToModalLink(refreshOnClose: true)
                                ]),
                                new AhTableRow([
                                    "Windows Integrated Authentication",
                                    new AhTableCell(
                                        AlreFenConfig.Web.IntegratedAuthenticationEnabled
                                            ? new InfoBlock("Enabled") { Solid = false, BlockType = InfoBlockType.Success }
                                            : new InfoBlock("Disabled") { Solid = false, BlockType = InfoBlockType.Error }
                                    ),
                                    new A(ToggleIntegratedAuthenticationPage.BuildUrl(), "change").ToModalLink(refreshOnClose: true)
                                ]),
                                new AhTableRow([
                                    "SAML",
                                    new AhTableCell(
                                        AlreFenConfig.Web.SAMLAuthenticationEnabled
                                            ? new InfoBlock("Enabled") { Solid = false, BlockType = InfoBlockType.Success }
                                            : new InfoBlock("Disabled") { Solid = false, BlockType = InfoBlockType.Error }
                                    ),
                                    new AhTableCell(
                                        new A(External.SelectSamlProviderPage.BuildUrl(), "change") { Visible = !AlreFenConfig.Web.SAMLAuthenticationEnabled }.ToModalLink(refreshOnClose: true),
                                        new A(External.ConfigureSamlAuthenticationPage.BuildUrl(false), "change") { Visible = AlreFenConfig.Web.SAMLAuthenticationEnabled }.ToModalLink(refreshOnClose: true)
                                    )
                                ])
                            )
                            {
                                // The login options table is given a fixed element ID, alongside
                                // tblUserDirectories above.
                                ID = "tblSso"
                            }
                        )
                    ),
                    new TitledContainer(new TitledContainerHeading("User Directories / Domains", new A(SelectNewUserDirectoryTypePage.BuildUrl(), "add new directory / domain").ToModalLink(directoriesTable)),
                        directoriesTable)
                )
            );
        }

        /// <summary>
        /// Adds links in the top-right corner to a modal directory test and to the domain
        /// credentials page.
        /// </summary>
        protected override MultiButtonLink? GetTopRightMultiButtonLink() => new(
            new A(TestUserDirectoriesPage.BuildUrl(), "Test User Directories").ToModalLink(),
            new A(Credentials.CredentialsOverviewPage.BuildUrl(), "Domain Credentials")
        );

        /// <summary>
        /// The Ajax callback for the deferred description; it writes either plain text or InfoBlock
        /// markup straight to the response.
        /// </summary>
        [AjaxMethod]
        private static void WriteCurrentDomainName(AhHttpContext c)
        {
            // The System.DirectoryServices.ActiveDirectory domain lookup is supported only on
            // Windows, so other platforms get a fixed warning instead.
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    // GetCurrentDomain throws when the machine's domain cannot be found; the catch
                    // shows "unknown" and puts the error message in the tooltip.
                    var myDomainName = Domain.GetCurrentDomain().Name;
                    c.Response.Write("Search this machine's current domain (" + myDomainName + ")");
                }
                catch (Exception ex)
                {
                    c.Response.Write(
                        new InfoBlock("Search this machine's current domain (unknown)")
                        {
                            Title = "Error finding domain name: " + ex.Message,
                            Solid = false,
                            BlockType = InfoBlockType.Warning
                        }.ToString()
                    );
                }
            }
            else
            {
                c.Response.Write(
                    new InfoBlock("Search this machine's current domain (unknown)")
                    {
                        Title = "Error finding domain name: Determining machine's domain only supported on Windows",
                        Solid = false,
                        BlockType = InfoBlockType.Warning
                    }.ToString()
                );
            }
        }

        /// <summary>
        /// Enabling always takes effect, but disabling takes effect only when at least one other
        /// directory is still enabled.
        /// </summary>
        [AjaxMethod]
        private static void SetUserDirectoryEnabled(int userDirectoryId, bool enable)
        {
            using (var db = new DB.Context())
            {
                // The check and the update share one transaction, so they are committed together.
                db.BeginTransaction();
                // can't disable the last active directory
                var directories = db.UserDirectories_GetDirectories()
                    .Where(dir => dir.UserDirectory_Id != userDirectoryId)
                    .Where(dir => (bool)dir.Enabled_Indicator)
                    .ToArray();

                // For example, with directories 1 and 2 both enabled, disabling 1 leaves [2], so
                // it proceeds; disabling 2 after that leaves an empty list, so nothing changes and
                // no error is returned.
                if (enable || directories.Any())
                {
                    db.UserDirectories_SetEnabled(
                        userDirectoryId,
                        enable
                    );
                }
                // The commit runs even when no update was made, ending the transaction either way.
                db.CommitTransaction();
                // Clearing the cache after the commit means the next security lookups, such as
                // WebSecurity.UserDirectories used by the page, are built from the new data.
                WebSecurity.ClearCache();
            }
        }

        /// <summary>
        /// Deletes a directory only while another enabled directory still exists; the target's own
        /// enabled state is not checked here.
        /// </summary>
        [AjaxMethod]
        private static void DeleteDirectory(int id)
        {
            // This server-side guard holds even though the page never lists the built-in
            // directory.
            if (id == WebSecurity.BuiltInDirectoryId)
                return; // Built-in directory cannot be deleted.

            using (var db = new DB.Context())
            {
                db.BeginTransaction();
                var directories = db.UserDirectories_GetDirectories()
                    .Where(dir => dir.UserDirectory_Id != id)
                    .Where(dir => (bool)dir.Enabled_Indicator)
                    .ToArray();

                // When no other directory is enabled, the delete is skipped without any message,
                // and the refreshed page shows the directory still in place.
                if (directories.Any())
                {
                    db.UserDirectories_DeleteDirectory(id);
                }
                db.CommitTransaction();
                WebSecurity.ClearCache();
            }
        }

        /// <summary>
        /// Loads the stylesheet that belongs to this page.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            IncludeClientResource(new StylesheetResource("/pages/administration/security/userdirectories/manageuserdirectoriespage.cs.css"));
        }


        /// <summary>
        /// Enabling can never leave zero active directories, so unlike SetUserDirectoryEnabled
        /// there is no check before the update.
        /// </summary>
        void EnableBuiltInUserSignOn()
        {
            DB.UserDirectories_SetEnabled(WebSecurity.BuiltInDirectoryId, true);
            WebSecurity.ClearCache();
            // Redirecting reloads the page through a normal GET, so the panels are redrawn from
            // the cleared cache and a browser refresh does not resend the postback.
            Context.Response.Redirect(BuildUrl());
        }
    }
}
