/*
 * Renders the user directory administration page. It shows built-in security warnings, a
 * free-edition notice, the built-in sign-on and login-option settings, and a table of every
 * directory except the built-in one. Each table row gets a preview text: the page instantiates the
 * directory and, for the AD type, reads its search settings by reflection. The current domain name
 * is fetched later by an Ajax call to WriteCurrentDomainName. The enable/disable and delete links
 * call Ajax methods that run inside a database transaction, refuse changes that would leave no
 * other enabled directory, and clear the WebSecurity cache so the refreshed page shows the new
 * state.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.Data;
using Privobex.Extensibility;
using Privobex.Extensibility.UserDirectories;
using Privobex.Extensions.UserDirectories;
using Privobex.Licensing;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Pages.Administration.Credentials;
using Privobex.ProGet.WebApplication.Pages.Administration.Security.External;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories
{
    [PageTitle("Domains / User Directories")]
    [CanonicalUrl("/administration/security/manage-directories61")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageUsers)]
    internal sealed class ManageUserDirectoriesPage61 : SecurityPageBase61
    {
        public const string PageTitle = "Domains / User Directories";

        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ManageUserDirectoriesPage61>();

        protected override void AddMainContent(IList<ISimpleControl> mainContent)
        {
            // The built-in directory is left out of the table because it has its own Built-in User
            // Sign-on section below.
            var directories = DB.UserDirectories_GetDirectories()
                .Where(d => d.UserDirectory_Id != WebSecurity.BuiltInDirectoryId)
                .ToList();

            var tbl = new AhTable
            {
                ID = "tblUserDirectories"
            };

            foreach (var ud in directories)
            {
                object previewContent;
                UserDirectory instance;

                try
                {
                    // Creating the instance can throw for a broken configuration. The catch below
                    // turns that into an error cell instead of failing the whole page.
                    instance = Factory.CreateUserDirectory(ud);
                    // The AD type is matched by its full name string, and its SearchMode and
                    // DomainsToSearch properties are read through reflection, so this page needs
                    // no compile-time reference to that type.
                    if (instance.GetType().FullName == "Privobex.Extensions.UserDirectories.ADUserDirectory")
                    {
                        var old = instance.GetType().GetProperty("SearchMode").GetValue(instance)?.ToString();
                        // NullIf yields null both when SearchMode is missing and when it equals
                        // "CurrentDomain", so both cases get the current-domain preview.
                        if (AH.NullIf(old, "CurrentDomain") == null)
                        {
                            // Looking up the domain name can be slow or can fail, so it is
                            // rendered through an Ajax call to WriteCurrentDomainName. The loading
                            // text shows until that call answers.
                            previewContent = new AjaxDelegateRenderer(WriteCurrentDomainName)
                            {
                                ElementName = "span",
                                LoadingContent = new LiteralHtml("Search this machine's current domain (loading...)")
                            };
                        }
                        else if (old == "SpecificDomains")
                        {
                            // If DomainsToSearch is null, string.Join throws
                            // ArgumentNullException. The outer catch then shows an error for this
                            // row.
                            previewContent = "Search domains: " + string.Join(", ", (string[])instance.GetType().GetProperty("DomainsToSearch").GetValue(instance));
                        }
                        else
                        {
                            // Any SearchMode value other than CurrentDomain or SpecificDomains
                            // gets this text.
                            previewContent = "All trusted domains";
                        }
                    }
                    else if (instance is HybridUserDirectory hybrid)
                    {
                        // getName is a local function declared further down, which C# allows. If
                        // resolving any name fails, the row falls back to a generic description
                        // instead of an error.
                        try
                        {
                            // Example: DirectoryIDs {3, 7}, where 7 is not in the cached list,
                            // renders "Search directories: <name of 3>, Unknown".
                            previewContent = "Search directories: " + string.Join(", ", hybrid.DirectoryIDs.Select(getName));
                        }
                        catch
                        {
                            previewContent = "Searches multiple directories";
                        }
                    }
                    else
                    {
                        previewContent = new LiteralHtml(instance.GetDescription().ToHtml(), false);
                    }
                }
                catch (Exception ex)
                {
                    // The row is still added with its actions after an error, so a broken
                    // directory can still be disabled, deleted or edited from this table.
                    instance = null;
                    previewContent = InfoBlock.Error("Error loading directory: ", ex.Message);
                }

                // Each row holds three cells: the name, coloured green when enabled and shown as a
                // warning in italics when disabled; the preview built above; and the action links.
                tbl.AddRow(
                    new AhTableRow(
                        new InfoBlock(ud.UserDirectory_Name)
                        {
                            BlockType = ud.Enabled_Indicator ? InfoBlockType.Success : InfoBlockType.Warning,
                            Solid = false,
                            Title = ud.Enabled_Indicator ? "Enabled" : "Disabled, and will not be used to login",
                            Style = ud.Enabled_Indicator ? "" : "font-style:italic",
                        },
                        previewContent,
                        new AhTableCell(
                            new SimplePageControl(
                                new ActionHyperLink(ActionHandlerDirective.Create(DeleteDirectory, ud.UserDirectory_Id), "delete")
                                {
                                    ConfirmationMessage = "Are you sure you want to delete this directory? It cannot be undone.",
                                    RefreshOnClose = true
                                },
                                " | "
                            )
                            {
                                // The delete link and its separator appear only for disabled
                                // directories. DeleteDirectory still checks on the server side
                                // that another enabled directory remains.
                                Visible = !ud.Enabled_Indicator
                            },
                            new ActionHyperLink(
                                ActionHandlerDirective.Create(SetUserDirectoryEnabled, ud.UserDirectory_Id, !ud.Enabled_Indicator),
                                ud.Enabled_Indicator ? "disable" : "enable"
                            )
                            {
                                RefreshOnClose = true
                            },
                            " | ",
                            new A(
                                CreateOrEditUserDirectoryPage.BuildUrl(ud.UserDirectory_Id),
                                "edit"
                            ).ToModalLink(true)
                        )
                    )
                );
            }

            // If the AD extension component is installed, "add new directory" opens the create
            // page preset to that type. Otherwise it opens the page for choosing a directory type.
            var adType = ExtensionsManager.GetComponentsByBaseClass<UserDirectory>(ExtensionComponentFilterOptions.Default)
                .FirstOrDefault(c => c.ComponentType.FullName == "Privobex.Extensions.UserDirectories.ADUserDirectory")
                ?.ComponentType;

            // Looks up the name in the cached WebSecurity.UserDirectories list and falls back to
            // "Unknown" when no matching directory name is found.
            string getName(int directoryId) => WebSecurity.UserDirectories.Value.FirstOrDefault(d => d.Item1.UserDirectory_Id == directoryId).Item1?.UserDirectory_Name ?? "Unknown";

            var newLocationUrl = adType == null
                ? SelectNewUserDirectoryTypePage.BuildUrl()
                : CreateOrEditUserDirectoryPage.BuildUrl(adType, null);

            // The default admin credentials are only worth a warning while built-in sign-on is
            // active, because otherwise nobody can log in with them.
            var showDefaultPasswordWarning = WebSecurity.DefaultAdminCredentialsEnabled && WebSecurity.BuiltInActive;
            // Checks whether the anonymous user passes the ManageUsers check with a null scope
            // argument.
            var showAnonymousAdminWarning = new TaskChecker().CanPerformTask(UserDirectory.AnonymousUser, ProGetSecuredTask.ManageUsers, null);

            // The outer warning box is hidden unless at least one of its two list items would be
            // visible.
            var hasBuiltInSecurityWarning = showDefaultPasswordWarning || showAnonymousAdminWarning;

            // Sections render in this order: the security warnings, the free-edition notice, the
            // two-column sign-on and login options, and the directory table.
            mainContent.Add(
                new ContentContainer(
                    new InfoBox(InfoBoxType.Warning,
                        new H2("This ProGet instance is not secure."),
                        new Ul(
                            new Li(
                                new B("The default, built-in administration account (Admin/Admin) still exists. "),
                                "You can change this on the ",
                                new A(BuiltInUsersAndGroupsPage.BuildUrl(), "built-in users & groups"),
                                " page."
                            )
                            {
                                // Each warning item is shown only when its own condition holds, so
                                // the box can show one item or both.
                                Visible = showDefaultPasswordWarning
                            },
                            new Li(
                                new B("The Anonymous user has been granted Administer access. "),
                                "You can change this on the ",
                                new A(TasksPage61.BuildUrl(), "tasks/permissions"),
                                " page."
                            )
                            {
                                Visible = showAnonymousAdminWarning
                            }
                        )
                    )
                    {
                        Visible = hasBuiltInSecurityWarning
                    },
                    new InfoBox(InfoBoxType.Info,
                        new H2("Only the Built-in user directory will be used."),
                        new P("Only the Built-in user directory and the username/password login option are supported in the free edition of ProGet. ",
                        "You can configure other user directories and login options, but they won't actually be used to authenticate users and log-in. ")
                    )
                    {
                        Visible = LicensingInformation.Current.LicenseKey?.LicenseType == ProGetLicenseType.Free && WebSecurity.UserDirectories.Value.Any(d => d.Item1.Enabled_Indicator && !(d.Item2 is BuiltInUserDirectory))
                    },
                    new TwoColumnContainer(
                            new TitledContainer
                            (
                                "Built-in User Sign-on",
                                InfoBox.Info(
                                    new P(
                                        new B("Built-in User Sign-on is " + (WebSecurity.BuiltInActive ? "Enabled" : "Disabled")),
                                        ", which means users ",
                                        WebSecurity.BuiltInActive ? "can" : "cannot",
                                        " log-in with the username/passwords defined on the ",
                                        new A(BuiltInUsersAndGroupsPage.BuildUrl(), "built-in users & groups"),
                                        " page."
                                    ),
                                    new ActionButtonContainer(
                                        new ButtonLink(DisableBuiltInUsersPage.BuildUrl(), "Disable Built-in User Sign-on")
                                        {
                                            Visible = WebSecurity.BuiltInActive
                                        }.ToModalLink(tbl),
                                        new PostBackButtonLink("Enable Built-in User Sign-on", () =>
                                        {
                                            // Writes the enabled flag, then clears the cache so
                                            // that WebSecurity.BuiltInActive reads the new state.
                                            // The redirect reloads the page with a fresh request,
                                            // so it renders with that state.
                                            DB.UserDirectories_SetEnabled(WebSecurity.BuiltInDirectoryId, true);
                                            WebSecurity.ClearCache();
                                            this.Context.Response.Redirect(ManageUserDirectoriesPage61.BuildUrl());
                                        })
                                        {
                                            // Exactly one of the disable and enable buttons is
                                            // visible, picked by the current BuiltInActive value.
                                            Visible = !WebSecurity.BuiltInActive
                                        }
                                    )
                                    {
                                        // In the free edition, or with an invalid license, neither
                                        // button is shown, so only the status text remains.
                                        Visible = !LicensingInformation.IsFreeEditionOrInvalid
                                    }
                                )
                            ),
                            new TitledContainer("Login Options", new AhTable(
                                new AhTableRow("Username/Password", new AhTableCell(
                                    new InfoBlock(ProGetConfig.Web.UsernamePasswordAuthenticationEnabled ? "Enabled" : "Disabled")
                                    {
                                        Solid = false,
                                        BlockType = ProGetConfig.Web.UsernamePasswordAuthenticationEnabled ? InfoBlockType.Success : InfoBlockType.Warning
                                    }
                                ), new A(
                                    ToggleUserNamePasswordAuthenticationPage61.BuildUrl(),"change"
                                ).ToModalLink(true)),
                                new AhTableRow("Windows Integrated Authentication", new AhTableCell(
                                    new InfoBlock(ProGetConfig.Web.IntegratedAuthenticationEnabled ? "Enabled" : "Disabled")
                                    {
                                        Solid = false,
                                        BlockType = ProGetConfig.Web.IntegratedAuthenticationEnabled ? InfoBlockType.Success : InfoBlockType.Warning
                                    }
                                ), new A(
                                    ToggleIntegratedAuthenticationPage61.BuildUrl(),"change"
                                ).ToModalLink(true)),
                                new AhTableRow("SAML", new AhTableCell(
                                    new InfoBlock(ProGetConfig.Web.SAMLAuthenticationEnabled ? "Enabled" : "Disabled")
                                    {
                                        Solid = false,
                                        BlockType =
                                            ProGetConfig.Web.SAMLAuthenticationEnabled ? InfoBlockType.Success : InfoBlockType.Warning
                                    }
                                ), new AhTableCell(
                                    new A(
                                        SelectSamlProviderPage61.BuildUrl(),"change"
                                    )
                                    {
                                        Visible = !ProGetConfig.Web.SAMLAuthenticationEnabled
                                    }.ToModalLink(true),
                                    new A(
                                        ConfigureSamlAuthenticationPage61.BuildUrl(false),"change"
                                    )
                                    {
                                        Visible = ProGetConfig.Web.SAMLAuthenticationEnabled
                                    }.ToModalLink(true)
                                ))
                            ){ ID = "tblSso" })
                    ),
                    new TitledContainer(
                    new TitledContainerHeading("User Directories / Domains",new A(newLocationUrl,"add new directory / domain").ToModalLink(tbl)),
                    tbl
                )
                )
            );
        }
        /// <summary>
        /// Top-right links: one opens the directory test page in a modal, the other opens the
        /// username/password credentials overview.
        /// </summary>
        protected override MultiButtonLink GetTopRightMultiButtonLink() => new(
            new A(TestUserDirectoriesPage.BuildUrl(), "Test User Directories").ToModalLink(),
            new A(CredentialsOverviewPage.BuildUrl("UsernamePassword"), "Domain Credentials")
        );

        [AjaxMethod]
        private static void WriteCurrentDomainName(HttpContext c)
        {
            try
            {
                // Domain.GetCurrentDomain throws when the machine's domain cannot be found. The
                // catch then writes an error block in place of the name.
                string name = Domain.GetCurrentDomain().Name;
                c.Response.Write("Search this machine's current domain (" + name + ")");
            }
            catch (Exception ex)
            {
                // The error block keeps the "(unknown)" text visible and puts the exception
                // message in its title.
                c.Response.Write(new InfoBlock("Search this machine's current domain (unknown)")
                {
                    Title = $"Error finding domain name: {ex.Message}",
                    Solid = false,
                    BlockType = InfoBlockType.Error
                }.ToString());
            }
        }

        [AjaxMethod]
        private static void SetUserDirectoryEnabled(int userDirectoryId, bool enable)
        {
            var db = new DB.Context();
            db.BeginTransaction();

            // The query is lazy and only runs at Any(), inside the transaction opened above, so
            // the check and the write see the same data.
            var other = db.UserDirectories_GetDirectories()
                .Where(dir => dir.UserDirectory_Id != userDirectoryId)
                .Where(dir => (bool)dir.Enabled_Indicator);

            // only allow someone to disable a directory if another is already enabled...this avoids "lockouts"
            if (enable || other.Any())
                db.UserDirectories_SetEnabled(userDirectoryId, enable);

            // The commit and cache clear also run when the write was refused. That is harmless
            // because nothing changed.
            db.CommitTransaction();
            WebSecurity.ClearCache();
        }

        [AjaxMethod]
        private static void DeleteDirectory(int id)
        {
            // The built-in directory can never be deleted through this method, whatever its
            // enabled state.
            if (id == WebSecurity.BuiltInDirectoryId)
                return;

            var db = new DB.Context();
            db.BeginTransaction();

            var other = db.UserDirectories_GetDirectories()
                .Where(dir => dir.UserDirectory_Id != id)
                .Where(dir => (bool)dir.Enabled_Indicator);

            // Deletion needs another enabled directory, built-in included. Example: if the
            // built-in directory is disabled and 4 is the only enabled directory, deleting the
            // disabled directory 9 is allowed. Deleting 4 is refused, and with the delete link
            // hidden for enabled rows, that case needs a crafted request.
            if (other.Any())
                db.UserDirectories_DeleteDirectory(id);

            db.CommitTransaction();
            WebSecurity.ClearCache();
        }

        protected override void AddSideBySideResources()
        {
            // Adds the page's own stylesheet next to the page's other client resources.
            IncludeClientResource(new StylesheetResource("/pages/administration/security/userdirectories/manageuserdirectoriespage61.cs.css"));
        }
    }
}
