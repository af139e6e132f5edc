/*
 * Renders the administration page for user directories and login options. Rows list every user
 * directory except the built-in one, each with enable/disable, delete and edit links. Warning
 * boxes cover the insecure default admin, anonymous admin access and the free edition. A panel
 * toggles built-in sign-on, and a table shows the state of each login option. Active Directory
 * entries describe how they search through reflection, and the current-domain name is filled in
 * later by an Ajax call to WriteCurrentDomainName. SetUserDirectoryEnabled and DeleteDirectory
 * each run inside a transaction and skip the change unless some other enabled directory remains,
 * then clear the WebSecurity cache so the new state takes effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Extensibility.UserDirectories;
using Privobex.Licensing;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories;

[PageTitle(PageTitle), CanonicalUrl("/administration/security/manage-directories"), Privobex.Security.SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.ManageUserDirectories)]
internal sealed class ManageUserDirectoriesPage : SecurityPageBase
{
    /// <summary>
    /// This is a const because the PageTitle attribute on the class needs a compile-time constant
    /// argument.
    /// </summary>
    public const string PageTitle = "Domains / User Directories";
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ManageUserDirectoriesPage>();

    protected override void AddMainContent(IList<ISimpleControl> mainContent)
    {
        // The built-in directory is left out of the table. It is controlled by the Built-in User
        // Sign-on panel further down.
        var directories = DB.UserDirectories_GetDirectories().Where(d => d.UserDirectory_Id != WebSecurity.BuiltInDirectoryId).ToList();

        var tblUserDirectories = new AhTable
        {
            ID = "tblUserDirectories",
        };

        // Each row shows the directory name with its enabled state, a description, and the
        // delete/enable/edit links.
        foreach (var d in directories)
        {
            object descr;

            UserDirectory? dir;
            // A failure while building or describing one directory stays in its own row. dir
            // becomes null and an error block replaces the description, and the rest of the table
            // still renders.
            try
            {
                dir = Factory.CreateUserDirectory(d);

                // The AD directory type is matched by its full name, and its properties are read
                // by reflection, so this page has no compile-time dependency on that type. If
                // GetProperty returns null, the dereference throws and the catch shows the error
                // block.
                if (dir.GetType().FullName == "Privobex.Extensions.UserDirectories.ADUserDirectory")
                {
                    var searchMode = dir.GetType().GetProperty("SearchMode")!.GetValue(dir)?.ToString();
                    if (AH.NullIf(searchMode, "CurrentDomain") is null)
                    {
                        // The domain name is fetched by a separate Ajax request to
                        // WriteCurrentDomainName. The placeholder text shows until that request
                        // answers.
                        descr = new AjaxDelegateRenderer(WriteCurrentDomainName)
                        {
                            ElementName = "span",
                            LoadingContent = new LiteralHtml("Search this machine's current domain (loading...)")
                        };
                    }
                    else if (searchMode == "SpecificDomains")
                    {
                        // For example, DomainsToSearch ["A", "B"] gives "Search domains: A, B".
                        var domains = (string[])dir.GetType().GetProperty("DomainsToSearch")!.GetValue(dir)!;
                        descr = "Search domains: " + string.Join(", ", domains);
                    }
                    else
                    {
                        // Any other SearchMode value lands here.
                        descr = "All trusted domains";
                    }
                }
                else
                {
                    // Other directory types describe themselves, and the description is turned
                    // into HTML.
                    descr = new LiteralHtml(dir.GetDescription().ToHtml());
                }
            }
            catch (Exception ex)
            {
                dir = null;
                descr = InfoBlock.Error("Error loading directory: ", ex.Message);
            }

            tblUserDirectories.AddRow(
                new AhTableRow(
                    new InfoBlock(d.UserDirectory_Name)
                    {
                        BlockType = d.Enabled_Indicator ? InfoBlockType.Success : InfoBlockType.Question,
                        Solid = false,
                        Title = d.Enabled_Indicator ? "Enabled" : "Disabled, and will not be used to login",
                        Style = d.Enabled_Indicator ? "" : "font-style:italic"
                    },
                    descr,
                    new AhTableCell(
                        new SimplePageControl(
                            new ActionHyperLink(ActionHandlerDirective.Create(DeleteDirectory, d.UserDirectory_Id), "delete") { ConfirmationMessage = "Are you sure you want to delete this directory? It cannot be undone.", RefreshOnClose = true },
                            " | "
                        )
                        {
                            // The delete link appears only for disabled directories, so an enabled
                            // directory has to be disabled first. DeleteDirectory still applies
                            // its own check on the server side.
                            Visible = !d.Enabled_Indicator
                        },
                        new ActionHyperLink(ActionHandlerDirective.Create(SetUserDirectoryEnabled, d.UserDirectory_Id, !d.Enabled_Indicator), d.Enabled_Indicator ? "disable" : "enable") { RefreshOnClose = true },
                        " | ",
                        new A(CreateOrEditUserDirectoryPage.BuildUrl(id: d.UserDirectory_Id), "edit").ToModalLink(refreshOnClose: true)
                    )
                )
            );
        }

        // Prefers the V4 AD directory component and falls back to the older AD type. The result is
        // null when neither component is installed.
        var adType = ExtensionsManager.GetComponentsByBaseClass<UserDirectory>().FirstOrDefault(c => c.ComponentType.FullName == "Privobex.Extensions.UserDirectories.ADUserDirectoryV4")?.ComponentType
            ?? ExtensionsManager.GetComponentsByBaseClass<UserDirectory>().FirstOrDefault(c => c.ComponentType.FullName == "Privobex.Extensions.UserDirectories.ADUserDirectory")?.ComponentType;

        // When an AD type exists, the add link opens its creation form directly. Otherwise the
        // user picks a directory type first.
        var addUrl = adType == null
            ? SelectNewUserDirectoryTypePage.BuildUrl()
            : CreateOrEditUserDirectoryPage.BuildUrl(adType);

        // Warns only while the default admin credentials are active and built-in sign-on is still
        // enabled.
        bool showBuiltInActive = WebSecurity.DefaultAdminCredentialsEnabled && WebSecurity.BuiltInActive;
        // If anonymous users can manage user directories, this is flagged as Administer access.
        bool showAnonActive = new TaskChecker().CanPerformTask(UserDirectory.AnonymousUser, Privobex.Security.ProGetSecuredTask.ManageUserDirectories);

        mainContent.Add(
            new ContentContainer(
                new InfoBox(
                    InfoBoxType.Warning,
                    new H2("This ProGet instance is not secure."),
                    new Ul(
                        new Li(
                            new B("The default, built-in administration account (Admin/Admin) still exists. "),
                            "You can change this on the ",
                            new A(BuiltInUsersAndGroupsPage.BuildUrl(), "built-in users & groups"),
                            " page."
                        )
                        {
                            Visible = showBuiltInActive
                        },
                        new Li(
                            new B("The Anonymous user has been granted Administer access. "),
                            "You can change this on the ",
                            new A(TasksPage.BuildUrl(), "tasks/permissions"),
                            " page."
                        )
                        {
                            Visible = showAnonActive
                        }
                    )
                )
                {
                    // The warning box appears when at least one of its two list items is visible.
                    Visible = showBuiltInActive || showAnonActive
                },
                new InfoBox(
                    InfoBoxType.Question,
                    new H2("Only the Built-in user directory will be used."),
                    new P(
                        "Only the Built-in user directory and the username/password login option are supported in the free edition of ProGet. ",
                        "You can configure other user directories and login options, but they won't actually be used to authenticate users and log-in. "
                    )
                )
                {
                    Visible = LicensingInformation.Current.LicenseKey?.LicenseType == ProGetLicenseType.Free && WebSecurity.UserDirectories.Value.Any(d => d.Item1.Enabled_Indicator && d.Item2 is not BuiltInUserDirectory)
                },
                new TwoColumnContainer(
                    new TitledContainer(
                        "Built-in User Sign-on",
                        InfoBox.Info(
                            new P(
                                new B("Built-in User Sign-on is " + (WebSecurity.BuiltInActive ? "Enabled" : "Disabled")),
                                ", which means users " + (WebSecurity.BuiltInActive ? "can" : "cannot") + " log-in with the username/passwords defined on the ",
                                new A(BuiltInUsersAndGroupsPage.BuildUrl(), "built-in users & groups"),
                                " page."
                            ),
                            new ActionButtonContainer(
                                new ButtonLink(DisableBuiltInUsersPage.BuildUrl(), "Disable Built-in User Sign-on") { Visible = WebSecurity.BuiltInActive }.ToModalLink(tblUserDirectories),
                                new PostBackButtonLink(
                                    "Enable Built-in User Sign-on",
                                    () =>
                                    {
                                        // Clearing the cache after the database write lets the
                                        // redirected page read the new BuiltInActive value.
                                        // Without the clear, the page could still show the old
                                        // state.
                                        DB.UserDirectories_SetEnabled(WebSecurity.BuiltInDirectoryId, true);
                                        WebSecurity.ClearCache();
                                        this.Context.Response.Redirect(BuildUrl());
                                    }
                                ) { Visible = !WebSecurity.BuiltInActive }
                            )
                            {
                                // Both sign-on buttons are hidden for the free edition, edge nodes
                                // and invalid licences, which leaves only the status text.
                                Visible = !LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
                            }
                        )
                    ),
                    new TitledContainer(
                        "Login Options",
                        new AhTable(
                            new AhTableRow(
                                "Username/Password",
                                new AhTableCell(
                                    ProGetConfig.Web.UsernamePasswordAuthenticationEnabled
                                    ? new InfoBlock("Enabled") { Solid = false, BlockType = InfoBlockType.Success }
                                    : new InfoBlock("Disabled") { Solid = false, BlockType = InfoBlockType.Question }
                                ),
                                new A(ToggleUserNamePasswordAuthenticationPage.BuildUrl(), "change").ToModalLink(refreshOnClose: true)
                            ),
                            new AhTableRow(
                                "Windows Integrated Authentication",
                                new AhTableCell(
                                    ProGetConfig.Web.IntegratedAuthenticationEnabled
                                    ? new InfoBlock("Enabled") { Solid = false, BlockType = InfoBlockType.Success }
                                    : new InfoBlock("Disabled") { Solid = false, BlockType = InfoBlockType.Question }
                                ),
                                new A(ToggleIntegratedAuthenticationPage.BuildUrl(), "change").ToModalLink(refreshOnClose: true)
                            ),
                            new AhTableRow(
                                "SAML",
                                new AhTableCell(
                                    ProGetConfig.Web.SAMLAuthenticationEnabled
                                    ? new InfoBlock("Enabled") { Solid = false, BlockType = InfoBlockType.Success }
                                    : new InfoBlock("Disabled") { Solid = false, BlockType = InfoBlockType.Question }
                                ),
                                new AhTableCell(
                                    new A(Privobex.ProGet.WebApplication.Pages.Administration.Security.External.SelectSamlProviderPage.BuildUrl(), "change") { Visible = !ProGetConfig.Web.SAMLAuthenticationEnabled }.ToModalLink(refreshOnClose: true),
                                    new A(Privobex.ProGet.WebApplication.Pages.Administration.Security.External.ConfigureSamlAuthenticationPage.BuildUrl(), "change") { Visible = ProGetConfig.Web.SAMLAuthenticationEnabled }.ToModalLink(refreshOnClose: true)
                                )
                            )
                        )
                        {
                            // Gives the login options table a fixed element id.
                            ID = "tblSso"
                        }
                    )
                ),
                new TitledContainer(
                    new TitledContainerHeading("User Directories / Domains", new A(addUrl, "add new directory / domain").ToModalLink(tblUserDirectories)),
                    tblUserDirectories
                )
            )
        );
    }
    /// <summary>
    /// Adds top-right links to the directory test modal and the domain credentials page.
    /// </summary>
    protected sealed override MultiButtonLink? GetTopRightMultiButtonLink()
    {
        return new MultiButtonLink(
            new A(TestUserDirectoriesPage.BuildUrl(), "Test User Directories").ToModalLink(),
            new A(Credentials.CredentialsOverviewPage.BuildUrl(), "Domain Credentials")
        );
    }

    /// <summary>
    /// Called by the AjaxDelegateRenderer created for AD directories that search the current
    /// domain. It writes either the resolved domain name or a warning block into the placeholder
    /// span.
    /// </summary>
    [AjaxMethod]
    private static void WriteCurrentDomainName(AhHttpContext c)
    {
#pragma warning disable CA1416 // Validate platform compatibility
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // This throws when the machine's domain cannot be found, for example when it is
                // not joined to a domain. The catch then writes the "(unknown)" warning with the
                // message as its title.
                var domainName = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().Name;
                c.Response.Write("Search this machine's current domain (" + domainName + ")");
            }
            catch (Exception ex)
            {
                c.Response.Write(new Privobex.Web.Controls.InfoBlock("Search this machine's current domain (unknown)") { Title = "Error finding domain name: " + ex.Message, Solid = false, BlockType = Privobex.Web.Controls.InfoBlockType.Warning }.ToString());
            }
        }
        else
        {
            c.Response.Write(new Privobex.Web.Controls.InfoBlock("Search this machine's current domain (unknown)") { Title = "Error finding domain name: Determining machine's domain only supported on Windows", Solid = false, BlockType = Privobex.Web.Controls.InfoBlockType.Warning }.ToString());
        }
#pragma warning restore CA1416 // Validate platform compatibility
    }
    /// <summary>
    /// Enables or disables one directory through the enable/disable row link.
    /// </summary>
    [AjaxMethod]
    private static void SetUserDirectoryEnabled(int userDirectoryId, bool enable)
    {
        var conn = new DB.Context();
        // The check on other enabled directories and the update run in the same transaction.
        conn.BeginTransaction();

        // Lists the other directories that are enabled, including the built-in one, because
        // GetDirectories is not filtered here.
        var others = conn.UserDirectories_GetDirectories().Where(dir => dir.UserDirectory_Id != userDirectoryId).Where(dir => dir.Enabled_Indicator);

        // Enabling always writes. Disabling writes only if another directory stays enabled, so if
        // directory 5 is the only enabled one, disabling it is skipped without an error and at
        // least one directory stays enabled.
        if (enable || others.Any())
        {
            conn.UserDirectories_SetEnabled(userDirectoryId, enable);
        }

        // The transaction is committed even when nothing was written. The cache is cleared
        // afterward so WebSecurity rereads the directories.
        conn.CommitTransaction();
        WebSecurity.ClearCache();
    }
    /// <summary>
    /// Deletes a directory through the row's delete link after the user confirms.
    /// </summary>
    [AjaxMethod]
    private static void DeleteDirectory(int id)
    {
        // The built-in directory is never deleted, whatever id the request sends.
        if (id == WebSecurity.BuiltInDirectoryId) return;

        var conn = new DB.Context();
        conn.BeginTransaction();

        var others = conn.UserDirectories_GetDirectories().Where(dir => dir.UserDirectory_Id != id).Where(dir => dir.Enabled_Indicator);

        // Same rule as disabling: the delete happens only if some other directory is enabled. This
        // method does not check whether the target itself is enabled, and the UI hides the link
        // for enabled directories instead.
        if (others.Any())
        {
            conn.UserDirectories_DeleteDirectory(id);
        }

        conn.CommitTransaction();
        // Clears the cache after the commit so the deleted directory stops being used for logins.
        WebSecurity.ClearCache();
    }

    protected sealed override void AddSideBySideResources()
    {
        // Loads this page's stylesheet next to its other resources.
        this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/administration/security/userdirectories/manageuserdirectoriespage.cs.css"));
    }
}
