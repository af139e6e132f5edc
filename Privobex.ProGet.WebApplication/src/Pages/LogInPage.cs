/*
 * Renders the log-in page and handles its post-backs for up to three sign-in methods: SAML single
 * sign-on, integrated Windows credentials and username/password. CreateChildControls reads
 * configuration and license edition to decide which warnings, method tabs and default-admin notice
 * appear, and it may redirect straight to the identity provider before building anything. The SAML
 * request URL is held in a lazy field created at the start of CreateChildControls and read by both
 * that redirect and getSaml, so one generated request serves the whole page. Both post-back
 * handlers set an auth cookie and then redirect either to a local ReturnUrl accepted by isLocalUrl
 * or to the root page.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Web;
using Privobex.Extensibility.UserDirectories;
using Privobex.Licensing;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

namespace Privobex.ProGet.WebApplication.Pages;

[LicenseNotRequired]
[PageTitle("Log In")]
[CanonicalUrl("/log-in")]
[AuthenticationNotRequired]
internal sealed class LogInPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Captured once when the page is constructed; it only decides whether the footer note about
    /// domain credentials has any text.
    /// </summary>
    private readonly bool isBuiltin = WebSecurity.UsingOnlyBuiltIn;
    /// <summary>
    /// Holds either the identity-provider URL or the error message from building it. It is assigned
    /// at the top of CreateChildControls, so getSaml must not run before that assignment.
    /// </summary>
    private Lazy<(string url, string error)> samlUrl;

    /// <summary>
    /// Path and query to return to after a successful log-in; the handlers follow it only when
    /// isLocalUrl accepts it and it is not "/".
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string ReturnUrl { get; set; }

    /// <summary>
    /// Passing true uses the current request's path and query as the return target, so a page that
    /// sends an anonymous visitor here gets them back afterwards; with no current context, or with
    /// false, no ReturnUrl is added.
    /// </summary>
    public static string BuildUrl(bool setReturnUrl = true) => BuildUrl(setReturnUrl ? AhHttpContext.Current?.Request.Url.PathAndQuery : null);
    public static string BuildUrl(string returnUrl)
    {
        // Example: "/feeds?x=1" becomes "?ReturnUrl=%2Ffeeds%3Fx%3D1", because EscapeDataString
        // also encodes '/' and '?', so the nested query cannot merge with this page's own query
        // string.
        var returnUrlQueryString = string.Empty;
        if (returnUrl != null)
            returnUrlQueryString = "?ReturnUrl=" + Uri.EscapeDataString(returnUrl);

        return HttpArgumentProvider.BuildUrl<LogInPage>() + returnUrlQueryString;
    }

    protected override void IncludePageClientResources()
    {
        this.IncludeClientResource(Privobex.Web.ClientResources.PrivobexLibCR.AH);
        base.IncludePageClientResources();
    }
    protected override void CreateChildControls()
    {
        // Deferred so the GUID-based ID and AuthnRequest are generated only if a SAML path reads
        // the value, and then only once per page instance. Exceptions are logged and turned into
        // the error half of the tuple instead of escaping, which lets getSaml display them.
        this.samlUrl = new(() =>
        {
            string error = null;
            string remoteUrl = null;
            try
            {
                var generatedId = "ID-" + Guid.NewGuid().ToString();
                var authnRequest = Security.SAML.CreateBase64AuthnRequest(generatedId);
                remoteUrl = Security.SAML.CreateAuthnRequestUrl(authnRequest, this.ReturnUrl);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Privobex.Diagnostics.LogSink.LogError(this, ex);
            }
            return (remoteUrl, error);
        });

        var content = new SimplePageControl();

        if (ProGetConfig.Web.SAMLAuthenticationEnabled)
        {
            // Outside Enterprise or edge-node licensing there is no redirect; a warning explains
            // that an external log-in will not sign the user in to ProGet.
            if (LicensingInformation.IsEnterpriseEdition || LicensingInformation.IsEdgeNode)
            {
                if (!WUtil.Authentication.IsMultipleLoginMethodsEnabled)
                {
                    // With SAML as the only licensed method, the page renders nothing and goes
                    // straight to the identity provider. If URL generation failed, url is null
                    // here and the page renders so the SAML error can be shown.
                    if (!string.IsNullOrEmpty(this.samlUrl.Value.url))
                    {
                        this.Context.Response.Redirect(this.samlUrl.Value.url);
                        // Stops building the page once the redirect has been issued.
                        return;
                    }
                }
            }
            else
            {
                content.Controls.Add(
                new InfoBox(
                        InfoBoxType.Warning,
                        "Although SAML & Single Sign-on is enabled, this feature requires a ProGet Enterprise license. " +
                        "You can still go to the ",
                        new SimpleHtml.A(SamlLoginPage.BuildUrl(this.ReturnUrl), "SAML Log-in Page"),
                        " but after logging-in externally, you won't actually be logged-in to ProGet."
                    )
                );
            }
        }
        else
        {
            // Any exception while reading the license simply leaves this warning off.
            try
            {
                if (LicensingInformation.Current.LicenseKey.LicenseType == ProGetLicenseType.FreeEdition && !WebSecurity.UsingOnlyBuiltIn)
                    content.Controls.Add(
                        new InfoBox(
                            InfoBoxType.Warning,
                            "Although LDAP / Active Directory is enabled, this feature is not available in ProGet Free. ",
                            "Use your Built-in Directory Username and Password to log-in."
                        )
                    );
            }
            catch { }
        }

        // Try to block an insecure status not allowing a default user account login. Without username and password authentication enabled, if a user has already logged in they
        // will not even have the option of logging out, potentially causing additional confusion
        var allowDefaultUserLogin = (ProGetConfig.Web.UsernamePasswordAuthenticationEnabled || (!ProGetConfig.Web.SAMLAuthenticationEnabled && !ProGetConfig.Web.IntegratedAuthenticationEnabled)) || LicensingInformation.Current.LicenseKey.LicenseType == ProGetLicenseType.FreeEdition;

        // allowDefaultUserLogin is true when username/password is enabled, when neither SAML nor
        // integrated auth is on, or on the Free edition. Example: SAML on, username/password off
        // and a Basic license give false, which hides both this admin notice and the
        // username/password tab.
        var ctlDefaultUser = new SimplePageControl(
            new InfoBox(
                InfoBoxType.Error,
                new SimpleHtml.H2("This ProGet instance is not secure.")
            ),
            new SimpleHtml.P("The default administration account created during installation still exists:"),
            new SimpleHtml.Ul(
                new SimpleHtml.Li("Username: ", new Element("code", "Admin")),
                new SimpleHtml.Li("Password: ", new Element("code", "Admin"))
            ),
            new SimpleHtml.P("This message will go away if you change the password, delete the default user, or enable active directory authentication."),
            new ActionButtonContainer(
                new ButtonLink()
                {
                    ID = "auto-login",
                    InnerText = "Log In as Admin/Admin",
                    Class = "button red",
                    Href = "#"
                }
            )
        )
        {
            Visible = WebSecurity.DefaultAdminCredentialsEnabled && allowDefaultUserLogin
        };
            
        // Hidden until a post-back handler fails; the handlers append exception messages as extra
        // paragraphs beneath the fixed sentence.
        var ctlLogInError = new InfoBox(
            InfoBoxType.Error,
            new SimpleHtml.P("Your login attempt was not successful.")
        )
        {
            Visible = false
        };

        var ctlLogInContent = new SimpleHtml.Div(ctlLogInError)
        {
            Class = "login-form"
        };

        // Add SAML if enabled
        var tabs = new List<TabbedContent>();
        // The SAML tab uses the same edition check as the redirect above, so on other editions
        // only the warning added to content appears.
        if (ProGetConfig.Web.SAMLAuthenticationEnabled)
        {
            if (LicensingInformation.IsEnterpriseEdition || LicensingInformation.IsEdgeNode)
                tabs.Add(new TabbedContent("Single Sign-On", this.getSaml()));
        }

        // If integrated authentication is enabled, add IntegratedWindows
        if (ProGetConfig.Web.IntegratedAuthenticationEnabled && LicensingInformation.Current.LicenseKey.LicenseType != ProGetLicenseType.FreeEdition)
            tabs.Add(new TabbedContent("Windows Credentials", this.getIntegratedWindows(ctlLogInError)));

        // if the Free Edition is in use or username/password is enabled, create the username+password
        if (allowDefaultUserLogin)
        {
            // The tab object is passed into getUsernamePassword so that its post-back handler can
            // mark this tab.
            var tab = new Tab("Username/password", "#") { ID = "username_password_tab" };
            tabs.Add(new TabbedContent(tab, this.getUsernamePassword(ctlLogInError, tab)));
        }

        // Two or three methods are shown as tabs, a single method has its contents added directly,
        // and with none the form area holds only the hidden error box.
        if(tabs.Count>1) // add a TabbedContainer if there are multiple tabs
            ctlLogInContent.Controls.Add(new TabbedContainer(tabs));
        else if (tabs.Count == 1)
            ctlLogInContent.Controls.Add(tabs?[0]?.Contents);

        // The anonymous-user warning shows only when the visitor is anonymous and arrived with a
        // ReturnUrl. The white-label logo falls back to the bundled image when no URL is
        // configured.
        this.MainContent.Add(
        new ContentContainer(
            new SimpleHtml.Div(
                new SimpleHtml.Div(new SimpleHtml.Img(AH.CoalesceString(ProGetConfig.WhiteLabel.LoginPageLogoUrl, "/Resources/Images/Layout/logo.png"), "")) { Class = "logo" },
                new LiteralHtml(ProGetConfig.WhiteLabel.LoginPageAdditionalHtml),
                new InfoBlock("The page you are attempting to access requires authentication and you are currently browsing as the anonymous user.")
                {
                    BlockType = InfoBlockType.Warning,
                    Solid = false,
                    Visible = WebUserContext.IsAnonymous && this.ReturnUrl != null,
                    Style = "text-align: left"
                },
                content,
                ctlDefaultUser,
                ctlLogInContent,
                new SimpleHtml.P(isBuiltin ? string.Empty : "*Log in with your domain username and password") { Class = "directory-info" }
            )
            {
                Class = "log-in-page"
            }
        ));
    }
        
    /// <summary>
    /// Reads the Windows logon name stored in Context.Items. Blank values and the "Uninclused"
    /// marker both become "Unknown", which getIntegratedWindows takes to mean the name must be
    /// fetched by script.
    /// </summary>
    private string getLogonUserName()
    {
        var logonUser = Context.Items["ORIGINAL_LOGON_USER"]?.ToString();
        if (string.IsNullOrWhiteSpace(logonUser) || logonUser.Equals("Uninclused", StringComparison.OrdinalIgnoreCase))
            return "Unknown";
            
        return logonUser;
    }
        
    /// <summary>
    /// Ajax endpoint called by the integrated tab's script. It answers 401 when the logon value
    /// cannot be parsed as a domain user, which makes the jQuery call fail and triggers the
    /// script's single retry before it shows "Unknown"; the body is still the raw name or
    /// "Unknown".
    /// </summary>
    [AjaxMethod]
    private static void GetIntegratedLoginName(AhHttpContext context)
    {
        var logonUser = context.Items["ORIGINAL_LOGON_USER"]?.ToString();
        var logonDomainUser = WebSecurity.TryParseLogonUser(logonUser);
        if (logonDomainUser == null)
            context.Response.StatusCode = 401;

        string logonUserName = logonUser;
        if (string.IsNullOrWhiteSpace(logonUser) || logonUser.Equals("Uninclused", StringComparison.OrdinalIgnoreCase))
            logonUserName = "Unknown";

        context.Response.Write(logonUserName);
    }

    protected override void AddSideBySideResources()
    {
        // Adds this page's own stylesheet and script alongside the shared resources.
        this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/loginpage.cs.css"));
        this.IncludeClientResource(new Privobex.Web.ClientResources.JavascriptResource("/pages/loginpage.cs.js"));
    }

    /// <summary>
    /// Reading samlUrl.Value here triggers the deferred request generation if the redirect path has
    /// not already done so. An empty URL produces an error box with the captured message; otherwise
    /// a Sign In link points directly at the identity provider.
    /// </summary>
    private SimplePageControl getSaml()
    {
        var loginPrompt = new SimpleHtml.Div();

        if (string.IsNullOrEmpty(this.samlUrl.Value.url))
        {
            loginPrompt.Controls.Add(
                new InfoBox(InfoBoxType.Error, new SimpleHtml.P("There was an error generating a \"AuthnRequest\" URL: " + this.samlUrl.Value.error),
                    new SimpleHtml.P(
                        "This usually happens when the SAML configuration is incorrect. You will be unable to login with SAML until this is resolved, or until an administrator " +
                        "resets the directory configuration. See the ",
                        PrivobexDocsLink.Saml("SAML & Single Sign-on"),
                        " documentation to learn more."
                    ))
            );
        }
        else
        {
            if (LicensingInformation.IsEnterpriseEdition || LicensingInformation.IsEdgeNode)
                loginPrompt.Controls.Add(
                    new InfoBox(InfoBoxType.Information, "Authentication for this instance of ProGet is handled by a third-party identity provider. Use the Sign In button below to begin the authentication process.")
                );
            else
                loginPrompt.Controls.Add(
                    new InfoBox(InfoBoxType.Warning,
                        "Although SAML & Single Sign-on is enabled, this feature requires a ProGet Enterprise license. You can try out the ",
                        "process by using the Sign In button below, but when the process completes, you'll still be on this page. ")
                );

            loginPrompt.Controls.Add(
                new ActionButtonContainer(new ButtonLink()
                {
                    InnerText = "Sign In...",
                    Href = this.samlUrl.Value.url
                })
            );
        }
            
        return new SimplePageControl(loginPrompt);
    }
    private SimplePageControl getIntegratedWindows(InfoBox ctlLogInError)
    {
        // Runs when the Log In button posts back. It parses the logon value from Context.Items
        // into a domain user; if that fails, it sets 401 and throws, so the message ends up in the
        // error box.
        var logOnButton = new PostBackButtonLink("Log In", () =>
        {
            try
            {
                var logonUser = Context.Items["ORIGINAL_LOGON_USER"]?.ToString();

                var logonDomainUser = WebSecurity.TryParseLogonUser(logonUser);
                if (logonDomainUser == null)
                {
                    Context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                    throw new InvalidOperationException("The username was not found; this typically means ProGet is not properly configured with your domain.");
                }

                var authTicketUserName = logonDomainUser.Name;

                AhAuthentication.SetAuthCookie(authTicketUserName, false);

                // Only a local path other than "/" is followed; "/" and anything isLocalUrl
                // rejects go to RootPage.BuildUrl instead.
                if (isLocalUrl(ReturnUrl) && ReturnUrl != "/")
                {
                    Context.Response.Redirect(ReturnUrl);
                }
                else
                {
                    Context.Response.Redirect(RootPage.BuildUrl());
                }
            }
            catch (Exception ex)
            {
                ctlLogInError.Visible = true;
                ctlLogInError.Controls.Add(new P(ex.Message));

                // DirectoryServicesCOMException derives from ExternalException, so the cast
                // exposes ErrorCode; the domain-name hint is added only for this one code.
                if (ex is DirectoryServicesCOMException && ((ExternalException)ex).ErrorCode == -2147016661)
                {
                    ctlLogInError.Controls.Add(new P("A referral typically means the domain name is incorrect (e.g. user@domain.com instead of user@domain.local)."));
                }
            }
        })
        {
            ID = "proget-integrated-login-button"
        };

        // When the name is already known on the server, it is shown directly and the script block
        // is hidden. Otherwise "loading..." is shown and the script fetches the name, retrying
        // once before falling back to "Unknown".
        var logonUserName = this.getLogonUserName();
        var hideLogonUser = logonUserName.Equals("Unknown", StringComparison.OrdinalIgnoreCase);
        var content = new SimplePageControl(
            new Div(
                new Element("label", "User name:"),
                new Span(!hideLogonUser ? (object)logonUserName : new I("loading..."))
                {
                    ID = "lbl-username"
                },
                new JavascriptBlock(@"function getUsername(){ return $.post('" + Ajax.GetUrl(GetIntegratedLoginName) + @"').done(function(data){ $('#lbl-username').text(data); }); }; $(document).ready(function(){" +
                "getUsername().fail(function(){ getUsername().fail(function(){ $('#lbl-username').text('Unknown'); }); }); });")
                {
                    Visible = hideLogonUser,
                }
            ),
            new ActionButtonContainer(logOnButton)
        );
                    
        return content;
    }
    /// <summary>
    /// Builds the username and password fields with their Log In button; tab may be null when the
    /// form is shown without tabs.
    /// </summary>
    private SimplePageControl getUsernamePassword(InfoBox ctlLogInError, Tab tab=null)
    {
        var txtUserName = new AhTextInput()
        {
            ID = "proget-login-user",
            AllowBrowserAutoComplete = true
        };
        var txtPassword = new AhPasswordInput()
        {
            ID = "proget-login-password",
            Placeholder = null,
            AllowBrowserAutoComplete = true
        };
        var logOnButton = new PostBackButtonLink("Log In", () =>
        {
            // Adds the current-tab class on every post-back of this button, including failed
            // attempts that re-render the page.
            tab?.Classes.Add("current-tab");
            try
            {
                // Empty fields are reported through the catch below, so the required-fields
                // message appears in the error box like any other failure.
                if (string.IsNullOrEmpty(txtUserName.Value) || string.IsNullOrEmpty(txtPassword.PasswordValue))
                {
                    throw new InvalidOperationException("Username and Password are required.");
                }

                var authTicketUser = WebSecurity.GetUser(txtUserName.Value, txtPassword.PasswordValue);

                // A null user means the credentials were rejected; the box then shows only its
                // fixed sentence, with no detail about which field was wrong.
                if (authTicketUser == null)
                {
                    ctlLogInError.Visible = true;
                    return;
                }

                AhAuthentication.SetAuthCookie(authTicketUser.Name, false);

                if (isLocalUrl(ReturnUrl) && ReturnUrl != "/")
                {
                    Context.Response.Redirect(ReturnUrl);
                }
                else
                {
                    Context.Response.Redirect(RootPage.BuildUrl());
                }
            }
            catch (Exception ex)
            {
                ctlLogInError.Visible = true;
                ctlLogInError.Controls.Add(new P(ex.Message));

                if (ex is DirectoryServicesCOMException comEx && comEx.ErrorCode == -2147016661)
                {
                    ctlLogInError.Controls.Add(new P("A referral typically means the domain name is incorrect (e.g. user@domain.com instead of user@domain.local)."));
                }
            }
        })
        {
            ID = "proget-login-button"
        };
        var content = new SimplePageControl(
                    new Div(
                        new Element("label", "User name:"),
                        txtUserName
                    ),
                    new Div(
                        new Element("label", "Password:"),
                        txtPassword
                    ),
                    new ActionButtonContainer(logOnButton)
                );
        return content;
    }
    private static bool isLocalUrl(string url)
    {
        if (string.IsNullOrEmpty(url) || url[0] != '/')
            return false;
        foreach (var c in url)
        {
            if (char.IsControl(c))
                return false;
        }
        return url.Length == 1 || (url[1] != '/' && url[1] != '\\');
    }
    /// <summary>
    /// No privilege check is made, matching the AuthenticationNotRequired attribute on this class.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges() { }
}
