/*
 * Two administration pages switch sign-in between LDAP and the built-in scheme, and they share one
 * abstract base that builds the page and performs the switch. Each sealed subclass supplies only
 * its direction through EnableLDAP, plus its URL, heading and breadcrumb, which the base's
 * CreateChildControls calls. The base checks the license edition, whether Windows Authentication
 * is available (only when enabling), and whether the target scheme has any type "G" privileges. It
 * then shows matching error, info or warning boxes. The switch button sits only in the warning
 * box, and its handler writes both configuration flags, clears the user context cache and
 * redirects to the administration overview.
 */
using System;
using System.Linq;
using Privobex.Data;
using Privobex.Licensing;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Security.Privileges;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security
{
    /// <summary>
    /// Both pages need the Admin_Configure secured task and differ only in URL, title, heading
    /// text, breadcrumb label and the EnableLDAP value.
    /// </summary>
    [CanonicalUrl("/administration/security/disable-ldap")]
    [SecuredTaskRequired(SecuredTask.Admin_Configure)]
    internal sealed class DisableLDAPPage : ToggleLDAPPageBase
    {
        public DisableLDAPPage()
        {
            this.Title = "Disable LDAP Authentication";
        }

        /// <summary>
        /// Wraps the optional confirmed value with Arg under the name "Confirmed", the same name as
        /// the base's query-string property, so the built URL binds back to it.
        /// </summary>
        public static string BuildUrl(bool? confirmed = null)
        {
            return BuildBaseUrl<DisableLDAPPage>(Arg("Confirmed", confirmed));
        }

        /// <summary>
        /// Selects which way this page switches: false moves sign-in to the built-in scheme.
        /// </summary>
        protected override bool EnableLDAP
        {
            get { return false; }
        }

        /// <summary>
        /// Gives the base a way to get this page's URL without knowing the concrete type, by
        /// forwarding to the static BuildUrl.
        /// </summary>
        protected override string BuildPageUrl(bool? confirmed)
        {
            return BuildUrl(confirmed);
        }

        protected override PageHeading BuildPageHeadingControl()
        {
            return new PageHeading
            {
                Title = this.Title,
                Description = "Disabling LDAP authentication will cause ProGet to revert to its built-in authentication mechanism."
            };
        }

        protected override Breadcrumb BuildBreadcrumb()
        {
            // The first entry links to the administration overview, and the second is given an
            // empty string in place of a URL.
            return new Breadcrumb(
                Tuple.Create("Administration", AdministrationOverviewPage.BuildUrl()),
                Tuple.Create("Disable LDAP", string.Empty)
            );
        }
    }

    [CanonicalUrl("/administration/security/enable-ldap")]
    [SecuredTaskRequired(SecuredTask.Admin_Configure)]
    internal sealed class EnableLDAPPage : ToggleLDAPPageBase
    {
        public EnableLDAPPage()
        {
            this.Title = "Enable LDAP Authentication";
        }

        public static string BuildUrl(bool? confirmed = null)
        {
            return BuildBaseUrl<EnableLDAPPage>(Arg("Confirmed", confirmed));
        }

        /// <summary>
        /// True moves sign-in to LDAP.
        /// </summary>
        protected override bool EnableLDAP
        {
            // With true, the base shows privileges from the LDAP side and writes true to both
            // authentication flags when the switch is clicked.
            get { return true; }
        }

        protected override string BuildPageUrl(bool? confirmed)
        {
            return BuildUrl(confirmed);
        }

        protected override PageHeading BuildPageHeadingControl()
        {
            return new PageHeading
            {
                Title = this.Title,
                Description = "LDAP authentication allows ProGet to integrate with users and groups defined in Active Directory."
            };
        }

        protected override Breadcrumb BuildBreadcrumb()
        {
            return new Breadcrumb(
                Tuple.Create("Administration", AdministrationOverviewPage.BuildUrl()),
                Tuple.Create("Enable LDAP", string.Empty)
            );
        }
    }

    /// <summary>
    /// LDAP enable/disable page.
    /// </summary>
    internal abstract class ToggleLDAPPageBase : ProGetPageBase
    {
        protected ToggleLDAPPageBase()
        {
        }

        /// <summary>
        /// Gets or sets whether the operation has been confirmed.
        /// </summary>
        [YNQueryStringArgument(IsOptional = true)]
        public bool? Confirmed { get; set; }

        /// <summary>
        /// EnableLDAP drives every direction-dependent choice in the base: the scheme argument
        /// passed to Security_GetPrivileges, the scheme names, the Windows Authentication check,
        /// the directory shown by PrivilegeTable, the argument to AddPrivilegePage and the values
        /// written on switch.
        /// </summary>
        protected abstract bool EnableLDAP { get; }
        protected abstract string BuildPageUrl(bool? confirmed);
        protected abstract Controls.Breadcrumb BuildBreadcrumb();
        protected abstract Controls.PageHeading BuildPageHeadingControl();

        /// <summary>
        /// This property and OldAuthenticationSchemeName always return opposite names. For example,
        /// when EnableLDAP is true, new is "LDAP" and old is "Built-In"; these names feed the
        /// button text and the box messages.
        /// </summary>
        private string NewAuthenticationSchemeName
        {
            get { return this.EnableLDAP ? "LDAP" : "Built-In"; }
        }

        private string OldAuthenticationSchemeName
        {
            get { return this.EnableLDAP ? "Built-In" : "LDAP"; }
        }

        /// <summary>
        /// Sealed so subclasses cannot change the layout or checks; they shape the page only
        /// through the abstract members.
        /// </summary>
        protected sealed override void CreateChildControls()
        {
            // The license type is read from the configured key each time the controls are built. A
            // Free edition blocks the switch in both directions and hides every box except the
            // first.
            var isLicenseFreeEdition = new ProGetLicenseKey(ProGetConfig.LicenseKey).LicenseType == ProGetLicenseType.Free;

            // Outside the integrated web server, an empty LOGON_USER means IIS Windows
            // Authentication is off, and switching to LDAP is blocked.
            bool isWindowsAuthBlocked = this.EnableLDAP && !ProGetConfig.UseIntegratedWebServer && string.IsNullOrEmpty(this.Request.ServerVariables["LOGON_USER"]);

            // Privileges are read for the target scheme: "N" when enabling LDAP, "Y" when
            // reverting to built-in. Only type "G" counts, so the switch needs at least one such
            // privilege there, which helps keep admins from being locked out.
            bool anyPrivileges = StoredProcs.Security_GetPrivileges(this.EnableLDAP ? "N" : "Y", null)
                .ExecuteDataTable()
                .AsStrongTyped<Tables.Privileges_Extended>()
                .Where(p => p.PrivilegeType_Code == "G")
                .Any();

            // canSwitch is worked out while the page is built. The click handler checks it again,
            // because a postback can arrive even when the button is hidden.
            bool canSwitch = !isLicenseFreeEdition && !isWindowsAuthBlocked && anyPrivileges;

            // The text names the target scheme, so the disable page shows "Enable Built-In
            // Authentication".
            var btnSwitch = new PostBackButtonLink
            {
                InnerText = string.Format("Enable {0} Authentication", this.NewAuthenticationSchemeName)
            };
            // The handler captures the local canSwitch value worked out in this same
            // CreateChildControls call, rather than re-running the checks.
            btnSwitch.Click += delegate
            {
                // A blocked switch returns without changing configuration or showing any message,
                // so the page simply renders again.
                if (!canSwitch)
                    return;

                // Both flags take the same value as EnableLDAP, so disabling sets both to false.
                WebAppConfig.LDAPEnabled = this.EnableLDAP;
                // LDAP and integrated authentication are always set together, so they never
                // disagree after a switch.
                WebAppConfig.IntegratedAuthenticationEnabled = this.EnableLDAP;
                // The user context cache is cleared so that privileges for the new scheme apply
                // from the next request on.
                WebUserContext.ClearCache();
                // The redirect comes after the configuration writes and the cache clear, so the
                // overview page loads under the new settings.
                this.RedirectAndCompleteRequest(AdministrationOverviewPage.BuildUrl());
            };

            // Box visibility follows the checks. For example, enabling LDAP on a paid license with
            // no LOGON_USER but with "G" privileges shows the LOGON_USER error and the privilege
            // box, and hides the warning box that holds the switch button. The privilege box is an
            // error when no privileges exist and an info box otherwise, and its Assign Privileges
            // modal refreshes the page on close so the checks run again.
            this.MainContent.Add(
                this.BuildBreadcrumb(),
                this.BuildPageHeadingControl(),
                new InfoBox
                {
                    BoxType = InfoBox.InfoBoxTypes.Error,
                    Controls =
                    {
                        new P("ProGet Free does not support LDAP Authentication."),
                        new P { InnerHtml = "Please visit <a href=\"http://privobex.com/proget\">privobex.com/proget</a> or contact Privobex to upgrade to ProGet Enterprise." }
                    },
                    Visible = isLicenseFreeEdition
                },
                new InfoBox
                {
                    Visible = ((!isLicenseFreeEdition) && isWindowsAuthBlocked),
                    BoxType = InfoBox.InfoBoxTypes.Error,
                    Controls =
                    {
                        new P("The LOGON_USER request header is not present. You must enable Windows Authentication in IIS to use LDAP authentication in ProGet.")
                    }
                },
                new InfoBox
                {
                    Visible = !isLicenseFreeEdition,
                    BoxType = anyPrivileges ? InfoBox.InfoBoxTypes.Info : InfoBox.InfoBoxTypes.Error,
                    Controls =
                    {
                        new P(string.Format("There are currently no privileges granted to any {0} users or groups. You must grant privileges before switching to {0} authentication.", this.NewAuthenticationSchemeName)) { Visible = !anyPrivileges },
                        new P(string.Format("The following privileges are currently assigned to {0} users and groups:", this.NewAuthenticationSchemeName)) { Visible = anyPrivileges },
                        new PrivilegeTable { UseBuiltInDirectory = !this.EnableLDAP, Visible = anyPrivileges },
                        new ActionButtonContainer(
                            new OpenModalButtonLink
                            {
                                InnerText = "Assign Privileges",
                                Href = AddPrivilegePage.BuildUrl(!this.EnableLDAP),
                                ModalHeight= 500,
                                RefreshOnClose = true
                            }
                        )
                    }
                },
                new InfoBox
                {
                    Visible = isLicenseFreeEdition ? false : (isWindowsAuthBlocked ? false : anyPrivileges),
                    BoxType = InfoBox.InfoBoxTypes.Warning,
                    Controls =
                    {
                        new P(string.Format("After you enable {0} authentication, {1} authentication will be disabled. Verify that the privileges listed in the table above are correct before continuing.", this.NewAuthenticationSchemeName, this.OldAuthenticationSchemeName)),
                        new ActionButtonContainer(
                            btnSwitch
                        )
                    }
                }
            );
        }
    }
}
