/*
 * Builds the page header as one content div holding, in order, a logo link to the home page, a
 * user menu and the main navigation list. The constructor assembles the whole control tree once
 * from the page and the current security state, and WriteHtml only renders that prebuilt div. The
 * user menu pairs an administration icon link, shown only to users allowed to manage the server,
 * with a dropdown whose entries are shown or hidden by authentication checks. GetNavigationLinks
 * is static so the navigation list can be built without a header, and it returns either the
 * default section links or configured white-label markup.
 */
using Privobex.ProGet.WebApplication.Pages;
using Privobex.ProGet.WebApplication.Pages.Administration;
using Privobex.ProGet.WebApplication.Pages.Assets;
using Privobex.ProGet.WebApplication.Pages.Docker;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Pages.Replication;
using Privobex.ProGet.WebApplication.Pages.Sca;
using Privobex.ProGet.WebApplication.Pages.Users;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.UserSettingsNavigation;

#nullable enable

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class TopNavigationBar : ISimpleControl
    {
        private readonly Div div;

        public TopNavigationBar(ProGetSimplePage page)
        {
            this.div = new Div
            {
                Classes = { "content" },
                IsIdRequired = false
            };

            // The page title is shown only while dictionary edit mode is on, and only when the
            // page has a localized title to display.
            if (UserConfig.DictionaryEditModeEnabled && page.LocalizedTitle != null)
                this.div.Controls.Add(new Div("Page Title: ", page.LocalizedTitle));

            // The chain of null-conditional operators turns a missing context, user or identity
            // into false, so both the WebSecurity check and the identity check must pass for the
            // flag to be true.
            bool isAuthenticatedWindowsUser = !WebSecurity.IsUserAnonymous && (page.Context?.User?.Identity?.IsAuthenticated ?? false);

            // Each dropdown entry has its own Visible rule built from isAuthenticatedWindowsUser
            // and the integrated-authentication flags, and the documentation entry has no rule.
            // For example, with integrated authentication and multiple login methods enabled, an
            // authenticated user sees "Login as a Different User", personal API keys, preferences
            // and documentation. The same user does not see log in, change password or log off,
            // because those entries require that integrated authentication is not in use.
            AhControls.Add(
                this.div.Controls,
                new A
                {
                    Href = this.HomeUrl,
                    Controls =
                    {
                        new Img { Classes = { "logo" }, Src = this.LogoUrl }
                    }
                },
                new UserNavigationControls(
                    new NavigationLink
                    {
                        Href = this.AdminUrl,
                        DropdownType = NavigationDropdownType.IconLink,
                        Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageServer)
                    },
                    new NavigationDropdown(
                        NavigationDropdownType.UserLink,
                        new Li { Controls = { new A { Href = LogInPage.BuildUrl(true), Text = Localization.Global.LogIn } }, Visible = !WUtil.Authentication.IsAuthenticatedUsingIntegratedAuthentication && !isAuthenticatedWindowsUser },
                        new Li { Controls = { new A { Href = LogInPage.BuildUrl(true), Text = "Login as a Different User" } }, Visible = WUtil.Authentication.IsAuthenticatedUsingIntegratedAuthentication && WUtil.Authentication.IsMultipleLoginMethodsEnabled && isAuthenticatedWindowsUser },
                        new Li { Controls = { new A { Href = ListPersonalApiKeysPage.BuildUrl(), Text = Localization.Global.PersonalApiKeys } }, Visible = isAuthenticatedWindowsUser },
                        new Li { Controls = { new ModalHyperLink(ChangePasswordPage.BuildUrl(), Localization.Global.ChangePassword) }, Visible = !WUtil.Authentication.IsAuthenticatedUsingIntegratedAuthentication && isAuthenticatedWindowsUser },
                        new Li { Controls = { new ModalHyperLink(UserPreferencesPage.BuildUrl(), Localization.Global.UserPreferences) }, Visible = isAuthenticatedWindowsUser },
                        new Li { Controls = { new A { Href = "http://docs.example/support/documentation/proget?utm_source=proget&utm_medium=product&utm_campaign=proget5", Target = "_blank", Text = Localization.Global.Documentation } } },
                         new Li { Controls = { new A { Href = LogOutPage.BuildUrl(), Classes = { "logoff" }, Text = Localization.Global.LogOff } }, Visible = !WUtil.Authentication.IsAuthenticatedUsingIntegratedAuthentication && isAuthenticatedWindowsUser }
                           )),
                GetNavigationLinks()
            );
        }

        /// <summary>
        /// Falls back to the bundled logo path when no white-label logo URL is configured.
        /// </summary>
        private string LogoUrl => AH.CoalesceString(ProGetConfig.WhiteLabel.LogoUrl, "/resources/images/layout/logo.svg");
        private string AdminUrl => AdministrationOverviewPage.BuildUrl();
        private string HomeUrl => RootPage.BuildUrl();
        private string LogOutUrl
        {
            get
            {
                // An unavailable or anonymous user context gets the login URL, so there is no
                // log-out link for someone who is not signed in.
                if (!WebUserContext.IsAvailable || WebUserContext.IsAnonymous)
                    return LogInPage.BuildUrl(true);
                else
                    return LogOutPage.BuildUrl();
            }
        }

        /// <summary>
        /// All controls already exist after construction, so rendering just writes the div.
        /// </summary>
        public void WriteHtml(SlimHtmlTextWriter writer) => this.div.WriteHtml(writer);

        internal static Ul GetNavigationLinks()
        {
            // Whitespace-only white-label markup counts as unset, so the default links are used.
            if (string.IsNullOrWhiteSpace(ProGetConfig.WhiteLabel.NavigationLinksHtml))
            {
                // The replication link is wrapped by ToSecuredLink with the ManageServer task,
                // while the other section links get no such check here.
                var links = new Ul(
                    new Li(new A(Localization.Global.Feeds) { Href = ListFeedsPage.BuildUrl() }),
                    new Li(new A(Localization.Global.Packages) { Href = ListLocalPackagesPage.BuildUrl() }),
                    new Li(new A(Localization.Global.Assets) { Href = AssetDirectoriesPage.BuildUrl() }),
                    new Li(new A(Localization.Global.Containers) { Href = ListLocalRepositoriesPage.BuildUrl() }),
                    new Li(new A(Localization.Global.ReportingAndSCA) { Href = ScaOverviewPage.BuildUrl() }),
                    new Li(new A("Replication") { Href = ReplicationOverviewPage.BuildUrl() }.ToSecuredLink(ProGetSecuredTask.ManageServer))
                )
                {
                    Classes = { "navigation" }
                };
                return links;
            }
            else
            {
                // Configured markup is placed inside the list as a single literal. It keeps the
                // "navigation" class so it is styled like the default list.
                var links = new Ul(new LiteralHtml(ProGetConfig.WhiteLabel.NavigationLinksHtml, false))
                {
                    Classes = { "navigation" }
                };
                return links;
            }
        }
    }
}
