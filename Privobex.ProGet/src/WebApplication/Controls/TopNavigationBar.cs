/*
 * Builds the site's header bar once, in the constructor, as a tree of simple HTML controls held in
 * one div, and WriteHtml later only renders that tree. In order, the tree holds an optional
 * page-title line for dictionary edit mode, the logo linking home, the user navigation area with
 * an administration dropdown and an account dropdown, and then the main navigation list. The
 * visibility of each entry is settled at construction from the current user's authorization, the
 * authentication mode and the white-label configuration, so the bar reflects the request it was
 * built in.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Pages;
using Privobex.ProGet.WebApplication.Pages.Administration;
using Privobex.ProGet.WebApplication.Pages.Administration.Security.Users;
using Privobex.ProGet.WebApplication.Pages.Assets;
using Privobex.ProGet.WebApplication.Pages.Docker;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Notifications;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Pages.Replication;
using Privobex.ProGet.WebApplication.Pages.Sca;
using Privobex.ProGet.WebApplication.Pages.Users;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.UserSettingsNavigation;
using Localization = Privobex.ProGet.WebApplication.Localization;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class TopNavigationBar : ISimpleControl
    {
        private readonly Div div;

        public TopNavigationBar(Privobex.Web.PageFree.SimplePageBase page)
        {
            // Pages on the older ProGetSimplePageBase carry the same localized title.
            var localizedTitle = (page as ProGetSimplePage)?.LocalizedTitle ?? (page as ProGetSimplePageBase)?.LocalizedTitle;
            this.div = new Div();
            this.div.Classes.Add("content");
            this.div.IsIdRequired = false;

            // The title line appears only while dictionary edit mode is on and the page supplied a
            // localized title; a page of neither base type yields null and is skipped.
            if (UserConfig.DictionaryEditModeEnabled && localizedTitle != null)
            {
                this.div.Controls.Add(
                    new Div("Page Title: ", localizedTitle)
                );
            }

            // Session-based items need both a non-anonymous web user and an authenticated request
            // identity; a missing Context, User or Identity makes the comparison with true false,
            // so those items stay hidden.
            var useSessionAuth = !WebSecurity.IsUserAnonymous && page.Context?.User?.Identity?.IsAuthenticated == true;
            AhControls.Add(
                this.div.Controls,
                new A(new Img { Class = "logo", Src = this.LogoUrl }) { Href = this.HomeUrl },
                new UserNavigationControls(
                    new IUserNavigationControlsChildControl[]
                    {
                        new NavigationDropdown(NavigationDropdownType.Admin, new[]
                        {
                            new Li(new A(this.AdminUrl, "Administration")) { Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageGeneralConfiguration) },
                            new Li(new A(NotificationsOverviewPage.BuildUrl(), "Notifications")
                            {
                                Classes = { this.ShowAdminBadge() ? "alert-tab" : string.Empty }
                            }) { Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageGeneralConfiguration) }
                        })
                        {
                            // The dropdown and both of its entries share the
                            // ManageGeneralConfiguration check. ShowAdminBadge is evaluated
                            // separately here and on the Notifications link, so each call runs its
                            // own notification query for authorized users.
                            Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageGeneralConfiguration),
                            Classes = { this.ShowAdminBadge() ? "alert-tab" : string.Empty }
                        },
                        new NavigationDropdown(NavigationDropdownType.Account, new[]
                        {
                            new Li(new A(LogInPage.BuildUrl()) { Text = Localization.Global.LogIn }) { Visible = !WUtil.Authentication.IsAuthenticatedUsingIntegratedAuthentication && !useSessionAuth },
                            new Li(new A(LogInPage.BuildUrl()) { Text = "Login as a Different User" }) { Visible = WUtil.Authentication.IsAuthenticatedUsingIntegratedAuthentication && WUtil.Authentication.IsMultipleLoginMethodsEnabled && useSessionAuth },
                            new Li(new A(ListPersonalApiKeysPage.BuildUrl()) { Text = Localization.Global.PersonalApiKeys }) { Visible = useSessionAuth },
                            new Li(new ModalHyperLink(ChangePasswordPage.BuildUrl(), Localization.Global.ChangePassword)) { Visible = !WUtil.Authentication.IsAuthenticatedUsingIntegratedAuthentication && useSessionAuth },
                            new Li(new ModalHyperLink(UserPreferencesPage.BuildUrl(), Localization.Global.UserPreferences)) { Visible = useSessionAuth },
                            new Li(new A("https://vendor.example/support/documentation/proget?utm_source=proget&utm_medium=product&utm_campaign=proget26", Localization.Global.Documentation) { Target = "_blank" }),
                            new Li(new A(LogOutPage.BuildUrl(), Localization.Global.LogOff) { Classes = { "logoff" } }) { Visible = useSessionAuth && !WUtil.Authentication.IsAuthenticatedUsingIntegratedAuthentication }
                        })
                    }
                ),
                GetNavigationLinks()
            );

            // This static local function captures nothing from the constructor. A null, empty or
            // whitespace-only white-label NavigationLinksHtml gives the default links; any other
            // value replaces the whole list with that markup inside the same "navigation" list.
            static Ul GetNavigationLinks()
            {
                if (string.IsNullOrWhiteSpace(ProGetConfig.WhiteLabel.NavigationLinksHtml))
                {
                    return new Ul(
                        new Li(new A(ListFeedsPage.BuildUrl()) { Text = Localization.Global.Feeds }),
                        new Li(new A(ListLocalPackagesPage.BuildUrl()) { Text = Localization.Global.Packages }),
                        new Li(new A(AssetDirectoriesPage.BuildUrl()) { Text = Localization.Global.Assets }),
                        new Li(new A(ListLocalRepositoriesPage.BuildUrl()) { Text = Localization.Global.Containers }),
                        new Li(new A(ScaOverviewPage.BuildUrl()) { Text = Localization.Global.ReportingAndSCA }),
                        new Li(new A(ReplicationOverviewPage.BuildUrl()) { Text = "Replication" }.ToSecuredLink(ProGetSecuredTask.ManageGeneralConfiguration))
                    ) { Classes = { "navigation" } };
                }
                else
                {
                    return new Ul(new LiteralHtml(ProGetConfig.WhiteLabel.NavigationLinksHtml, false)) { Classes = { "navigation" } };
                }
            }
        }

        /// <summary>
        /// Uses the white-label logo URL, with AH.CoalesceString falling back to the bundled white
        /// logo path.
        /// </summary>
        private string LogoUrl => AH.CoalesceString(ProGetConfig.WhiteLabel.LogoUrl, "/resources/images/layout/logo-white.svg");
        private string AdminUrl => AdministrationOverviewPage.BuildUrl();
        private string HomeUrl => RootPage.BuildUrl();
        private string LogOutUrl
        {
            get
            {
                if (!WebUserContext.IsAvailable || WebUserContext.IsAnonymous)
                    return LogInPage.BuildUrl();

                return LogOutPage.BuildUrl();
            }
        }

        public void WriteHtml(SlimHtmlTextWriter writer) => this.div.WriteHtml(writer);

        /// <summary>
        /// The &amp;&amp; short-circuits on authorization, so the notifications query runs only for
        /// users who may manage configuration; the badge shows when that query returns at least one
        /// row.
        /// </summary>
        private bool ShowAdminBadge()
        {
            return
                WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageGeneralConfiguration)
                && DB.Notifications_GetNotifications(1, YNIndicator.No).Count > 0;
        }
    }
}
