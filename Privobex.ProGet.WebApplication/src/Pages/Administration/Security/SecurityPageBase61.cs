/*
 * Builds the shared layout for the preview security administration pages. A derived page supplies
 * its main content and may add a top-right button and extra banner sections. The base adds tabs, a
 * preview notice, a breadcrumb and a heading taken from the current tab. When preview features are
 * off, it redirects to the older tasks page instead. A nested modal page reverts to
 * single-directory mode: it checks credentials against a chosen enabled directory, grants the
 * Administer role if the user needs it, switches the configured directory, clears the security
 * cache and signs that user in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.Web;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security
{
    internal abstract class SecurityPageBase61 : ProGetSimplePageBase
    {
        /// <summary>
        /// Called after the tabs and preview notice are already in the list, so whatever a derived
        /// page adds appears beneath them.
        /// </summary>
        protected abstract void AddMainContent(IList<ISimpleControl> mainContent);

        protected sealed override void CreateChildControls()
        {
            // Returning right after the redirect leaves MainContent empty, so no preview layout is
            // built.
            if (!WebSecurity.UseV61PreviewFeatures)
            {
                this.Context.Response.Redirect(TasksPage.BuildUrl());
                return;
            }

            // Each tab marks itself current by a runtime type check on this page, so exactly one
            // of these four matches when the page is one of those types.
            var tabs = new List<(string Text, string Url, bool IsCurrentTab)>
            {
                ("Domains / User Directories", UserDirectories.ManageUserDirectoriesPage61.BuildUrl(), this is UserDirectories.ManageUserDirectoriesPage61),
                ("Built-In Users & Groups", BuiltInUsersAndGroupsPage.BuildUrl(), this is BuiltInUsersAndGroupsPage),
                ("API Keys", ApiKeys.ListApiKeysPage61.BuildUrl(), this is ApiKeys.ListApiKeysPage61),
                ("Tasks / Permissions", TasksPage61.BuildUrl(), this is TasksPage61)
            };

            // The SAML tab is never marked current and links to the users page of the first
            // external directory.
            if (WebSecurity.ExternalActive)
                tabs.Add(("SAML Users & Groups", External.ExternalUsersPage.BuildUrl(WebSecurity.ExternalDirectories.Value.First().UserDirectoryId), false));

            // Single throws if no tab or more than one tab is current, so a derived page of any
            // type other than the four listed fails here.
            var selectedTab = tabs.Single(t => t.IsCurrentTab);

            var solidTabs = new SolidTabs(tabs.Select(t => new Tab(t.Text, t.Url, t.IsCurrentTab)));

            var pageContent = new ContentContainer();

            // A supplied button shares a container with the tabs; with the default null, the tabs
            // are added alone.
            var tabRightButton = this.GetTopRightMultiButtonLink();
            if (tabRightButton != null)
                pageContent.Controls.Add(new TabsAndButtonContainer(solidTabs, tabRightButton));
            else
                pageContent.Controls.Add(solidTabs);

            pageContent.Controls.Add(
                new P(
                    new I(
                        "This is a preview of the new Security Management behaviors and UI. You can ",
                        new ModalHyperLink(Revert61PreviewPage.BuildUrl(), "revert to single-directory mode"),
                        ", which will restore UI/behavior of 6.0."
                    )
                )
                { Style = "margin: -6px 0 14px 15px; font-size: 12px;" }
            );

            this.AddMainContent(pageContent.Controls);

            // The heading repeats the current tab's text, while the Security crumb always points
            // to the directories page, whichever tab is open.
            var banner = new Banner(
                new BannerSection(
                    new Breadcrumb()
                    {
                        {"Administration", AdministrationOverviewPage.BuildUrl() },
                        {"Security", UserDirectories.ManageUserDirectoriesPage61.BuildUrl() }
                    },
                    new H1(selectedTab.Text)
                )
            );

            // The hook receives the content container after it has been filled, so extra sections
            // can depend on it; null adds nothing.
            var bannerSections = this.CreateBannerSections(pageContent);
            if(bannerSections != null)
                banner.Controls.Add(bannerSections);

            this.MainContent.Add(
                banner,
                pageContent
            );
        }
        /// <summary>
        /// Default hooks return null, meaning no top-right button and no extra banner sections.
        /// </summary>
        protected virtual MultiButtonLink GetTopRightMultiButtonLink() => null;
        protected virtual BannerSection[] CreateBannerSections(ContentContainer mainContent) => null;

        [ModalPage]
        [PageTitle("Disable Built-in User Sign-On")]
        [SecuredTaskRequired(ProGetSecuredTask.Administrator)]
        [CanonicalUrl("/administration/security/revert-61-preview")]
        private sealed class Revert61PreviewPage : ProGetSimplePageBase
        {
            public static string BuildUrl()
            {
                return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<Revert61PreviewPage>();
            }

            protected override void CreateChildControls()
            {
                // Reverting requires built-in sign-on to be active; otherwise only a warning and a
                // close button are shown.
                if (!WebSecurity.BuiltInActive)
                {
                    this.MainContent.Add(
                        InfoBox.Warning(
                            new P("You must enable Built-in User Sign-on before disabling this ProGet 6.1 Preview Feature/UI."),
                            new ActionButtonContainer(
                                new CloseModalButtonLink()
                            )
                        )
                    );
                    return;
                }

                // Only enabled directories are offered, and each option's value is the directory
                // id as text, which int.Parse turns back into a number on postback.
                var ddlDirectories = new Select(
                    DB.UserDirectories_GetDirectories()
                        .Where(d => d.Enabled_Indicator)
                        .Select(d => new Option(d.UserDirectory_Name, d.UserDirectory_Id.ToString()))
                );
                var txtUserName = new AhTextInput
                {
                    Required = true,
                    Placeholder = "a username from the selected directory"
                };
                var txtPassword = new AhPasswordInput
                {
                    Placeholder = "password for that username"
                };
                // Hidden until a postback fails; messages are appended to it and it is made
                // visible before returning.
                var ctlErrorBox = new InfoBox(InfoBoxType.Error) { Visible = false };

                var revertLink = new PostBackButtonLink("Revert to Single-Directory Mode", () =>
                {
                    // Credentials are checked against the selected directory; a null result means
                    // no match.
                    var builtInUser = Factory.CreateUserDirectory(int.Parse(ddlDirectories.SelectedValue)).TryGetAndValidateUser(txtUserName.Value, AH.Unprotect(txtPassword.Password));
                    if (builtInUser == null)
                    {
                        ctlErrorBox.Visible = true;
                        ctlErrorBox.Controls.Add(new LiteralHtml("Invalid credentials. The user name or password is incorrect."));
                        return;
                    }

                    // Parses the same selected value that the credential check used, so the
                    // privilege, the checker and the config all refer to that directory.
                    int userDirectoryId = int.Parse(ddlDirectories.SelectedValue);

                    const ProGetSecuredTask AdminTask = ProGetSecuredTask.Administrator;

                    var checker = new TaskChecker(userDirectoryId);
                    // If the validated user lacks the Administrator task in this directory, looks
                    // up a role named Administer, ignoring case, and grants it to that user by
                    // name and role id.
                    if (!checker.CanPerformTask(builtInUser, AdminTask, null))
                    {
                        var adminRole = DB.Security_GetRoles().Roles.FirstOrDefault(r => string.Equals(r.Role_Name, "Administer", StringComparison.OrdinalIgnoreCase));
                        if (adminRole != null)
                        {
                            DB.Security_AddPrivilege(
                                null,
                                userDirectoryId,
                                builtInUser.Name,
                                "U",
                                adminRole.Role_Id,
                                null,
                                null,
                                "G"
                            );
                        }
                    }

                    // A fresh checker is built after the possible grant, so the re-check can see
                    // the new privilege; it still fails if no Administer role existed.
                    checker = new TaskChecker(userDirectoryId);
                    if (!checker.CanPerformTask(builtInUser, AdminTask, null))
                    {
                        ctlErrorBox.Visible = true;
                        ctlErrorBox.Controls.Add(
                            new P($"User {builtInUser.Name} does not have permission to perform the {AdminTask} task attribute, and the \"Administer\" task could not be automatically assigned."),
                            new P(
                                "Before disabling Built-in User Sign-on, you'll need ",
                                new A(TasksPage.BuildUrl(userDirectoryId), "assign privileges") { Target = "_top" },
                                "."
                            )
                        );
                        return;
                    }

                    // Switches the configured directory first and then clears the security cache,
                    // so later lookups use the new directory. The auth cookie is then issued with
                    // persistence off, and the modal closes and navigates to the tasks page.
                    ProGetConfig.Web.UserDirectoryId = userDirectoryId;
                    WebSecurity.ClearCache();
                    System.Web.Security.FormsAuthentication.SetAuthCookie(builtInUser.Name, false);
                    this.CloseModalWindow(TasksPage.BuildUrl());
                });

                // Lays out the warning, the error box, the three fields and the buttons in display
                // order; revertLink runs its handler only on postback.
                this.MainContent.Add(
                    InfoBox.Warning(
                        new P("There are no advantages to using Single-Directory mode, and you should only revert if you are having major issues with the 6.1 preview features. "),
                        new P("The login you provide will be given the \"Administrator\" task (if it doesn't already have it), and a different set of privileges will be used than what's currently configured on the Tasks/Permissions page.")
                    ),
                    ctlErrorBox,
                    new SlimFormField("Directory to use:", ddlDirectories),
                    new SlimFormField("User name:", txtUserName),
                    new SlimFormField("Password:", txtPassword),
                    new ActionButtonContainer(
                        revertLink,
                        new CloseModalButtonLink()
                    )
                );
            }
        }
    }
}
