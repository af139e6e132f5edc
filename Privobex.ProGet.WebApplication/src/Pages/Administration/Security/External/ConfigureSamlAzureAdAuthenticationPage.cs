/*
 * A two-tab modal wizard that sets up SAML sign-in against Entra ID. The first tab gives setup
 * steps for the Azure portal, including a reply URL built from the configured base URL or, failing
 * that, from the current request and its forwarding headers. The second tab collects the
 * application ID, the federation metadata URL and optional attribute names. On Save, the metadata
 * is downloaded and parsed, the SSO endpoint and certificates are stored, blank attribute names
 * are filled with claim URIs, SAML sign-in is enabled, the caches are cleared and the modal
 * closes. Any exception is shown in an error box instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Diagnostics;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.External;

[PageTitle("Configure Entra ID (Azure AD) Authentication")]
[ModalPage(Width = 720, Height = 600)]
[CanonicalUrl("/administration/security/external/configure-saml-azure-ad")]
[SecuredTaskRequired(ProGetSecuredTask.ConfigureSecurity)]
internal sealed class ConfigureSamlAzureAdAuthenticationPage : ProGetSimplePage
{
    /// <summary>
    /// Selects which tab is marked active: 1 for instructions, 2 for configuration. Any other
    /// value, including 0 when the argument is absent, passes false to both tabs.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int Step { get; set; }

    /// <summary>
    /// Defaults to step 1. Step 1's Next button calls this with 2.
    /// </summary>
    public static string BuildUrl(int step = 1) => BuildUrl<ConfigureSamlAzureAdAuthenticationPage>(Arg(nameof(Step), step));

    protected override void CreateChildControls()
    {
        // Both tabs are built on every request, and Step only sets each tab's selected flag. The
        // Init call is emitted after the tabs.
        this.MainContent.Add(
            new TabbedContainer(
                new TabbedContent(
                    new Tab("Instructions", "#", Step == 1) { ID = "step1_tab" },
                    this.Step1()
                ),
                new TabbedContent(
                    new Tab("Configuration", "#", Step == 2) { ID = "step2_tab" },
                    this.Step2()
                )
            ),
            new JavascriptBlock("ConfigureSamlAzureAdAuthenticationPage.Init();")
        );
    }

    private List<ISimpleControl> Step1()
    {
        var controls = new List<ISimpleControl>();

        // A warning only, because the configuration is still saved on other editions.
        if (!ProGet.Licensing.LicensingInformation.IsEnterpriseEdition)
            controls.Add(InfoBox.Warning("SAML & Single Sign-on is a ProGet Enterprise feature, which means you can still be configure it, but it won't actually be used to authenticate users at log-in in ProGet Basic or ProGet Free editions."));

        // The base URL always ends in "/", so this appends the callback path directly. With the
        // "/" fallback, for example, the result is "/saml-acs-callback".
        string callbackUrl = this.GetProGetBaseUrl() + "saml-acs-callback";
        // The check is case-insensitive. A relative fallback URL such as "/saml-acs-callback" also
        // shows the warning.
        if (!callbackUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            controls.Add(InfoBox.Warning("Entra ID (Azure AD) Single Sign-on requires ProGet to be configured to use SSL connections."));
        }

        controls.Add(
            new Div(
                InfoBox.Info("ProGet supports using Entra ID (Azure AD)'s Single Sign-On provider via Azure's Enterprise Applications for use with logging into ProGet's UI."),
                new P("To prepare Azure to work with ProGet:"),
                new Ol(
                    new Li(
                        "Navigate to ", new B("Enterprise Applications"), " and click ", new I("\"New application\"")
                    ),
                    new Li(
                        "Click ", new I("\"Create your own application\""),
                        new Ol(
                            new Li("Enter a name (e.g. ProGet SAML)"),
                            new Li("Select ", new I("\"Integrate any other application you don't find in the gallery (Non-gallery)\""))
                        )
                    ),
                    new Li(
                        "On the overview page, make note of the ", new B("\"Application ID\""), ", you will need this in the next step."
                    ),
                    new Li(
                        "Click ", new I("\"Users and groups\""), " on the left and add your users to this application in Azure"
                    ),
                    new Li(
                        "Click ", new I("\"Single sign-on\""), " on the left",

                        new Ol(
                            new Li(
                                "Select ", new I("\"SAML\"")
                            ),
                            new Li(
                                "Click ", new I("\"Edit\""), " in the \"Basic SAML Configuration\" block",
                                new Ol(
                                    new Li(
                                        "Click ", new I("\"Add Identifier\""), " and enter an identifier (e.g proget-saml)"
                                    ),
                                    new Li(
                                        "Click ", new I("\"Add reply URL\""), " and enter \"", new I(callbackUrl), "\""
                                    ),
                                    new Li(
                                        "Click ", new I("\"Save\"")
                                    )
                                )
                            ),
                            new Li(
                                "In the \"SAML Signing Certificate\" block, copy the ", new B("\"App Federation Metadata URL\""), ", this will be used in the next step"
                            )
                        )
                    )
                ),
                new P("For more advanced configurations, see our ", PrivobexDocsLink.AzureAdSaml("Entra ID (Azure AD) Single Sign-on", null), " documentation.")
            ),
            new ActionButtonContainer(
                new ButtonLink(BuildUrl(2), "Next »") { ID = "btnStep1OfTheNext" },
                new CloseModalButtonLink()
            ).Apply(a => a.Classes.Add("fixed"))
        );

        return controls;
    }
    private List<ISimpleControl> Step2()
    {
        var controls = new List<ISimpleControl>();
        // Only the application ID and metadata URL are required. Blank attribute inputs are given
        // defaults at save time.
        var txtIssuer = new AhTextInput() { Required = true, Placeholder = "Your Enterprise Application ID" };
        var txtFederationMetadataUrl = new AhTextInput() { Required = true, Placeholder = "SAML Metadata URL" };
        var txtDisplayNameAttr = new AhTextInput() { Placeholder = "(Optional) Use the default value" };
        var txtEmailAttr = new AhTextInput() { Placeholder = "(Optional) Use the default value" };
        var txtGroupAttr = new AhTextInput() { Placeholder = "(Optional) Use the default value" };
        var chkMapGroups = new AhCheckboxInput("Map SAML groups to ProGet groups");

        var ctlError = new InfoBox()
        {
            BoxType = InfoBoxType.Error,
            Visible = false
        };

        var saveButton = new PostBackButtonLink(
            "Save",
            async () =>
            {
                try
                {
                    // The metadata is fetched and parsed before anything is written, so if the
                    // download or parse throws, the stored configuration is unchanged.
                    var metadata = await SAML.ParseXmlMetadataFromUrlAsync(txtFederationMetadataUrl.Value);
                    ProGetConfig.Saml.SSOEndpoint = metadata.SsoEndpoint;
                    // Certificates are stored as Base64 of each key's raw bytes, the same format
                    // used by the generic SAML page.
                    ProGetConfig.Saml.X509Certificates = [.. metadata.PublicKeys.Select(k => Convert.ToBase64String(k.RawData))];

                    ProGetConfig.Saml.Issuer = txtIssuer.Value;
                    // Blank or whitespace-only input is replaced by the claim URI shown in the
                    // help text. For example, "  " stores the givenname URI.
                    ProGetConfig.Saml.DisplayNameAttribute = string.IsNullOrWhiteSpace(txtDisplayNameAttr.Value) ? "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname" : txtDisplayNameAttr.Value;
                    ProGetConfig.Saml.EmailAttribute = string.IsNullOrWhiteSpace(txtEmailAttr.Value) ? "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress" : txtEmailAttr.Value;
                    ProGetConfig.Saml.GroupsAttribute = string.IsNullOrWhiteSpace(txtGroupAttr.Value) ? "http://schemas.microsoft.com/ws/2008/06/identity/claims/groups" : txtGroupAttr.Value;
                    ProGetConfig.Saml.MapGroups = chkMapGroups.Checked;
                    // As on the generic SAML page, saving enables SAML sign-in and then clears
                    // both caches so the new values are read afresh.
                    ProGetConfig.Web.SAMLAuthenticationEnabled = true;
                    Web.Security.WebSecurity.ClearCache();
                    ProGetConfig.InvalidateCache();
                    this.CloseModalWindow();

                }
                catch (Exception ex)
                {
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new P("There was an error configuring SAML authentication: " + ex.Message));
                }
            }
        );

        controls.Add(
            ctlError,
            new SlimFormField("Application ID:", txtIssuer)
            {
                HelpText = "The Application ID is the SAML Issuer supplied by Entra ID (Azure AD).  This can be found on the Enterprise Application overview page."
            },
            new SlimFormField("App Federation Metadata URL:", txtFederationMetadataUrl)
            {
                HelpText = "The Single Sign-on App Federation Metadata URL specified by the Enterprise Application. This is commonly found on the Single Sign-On page in the SAML Signing Certificate block."
            },
            new SlimFormField("Display name attribute:", txtDisplayNameAttr)
            {
                HelpText = new LiteralHtml("The SAML attribute that represents the ProGet display name.<br/><br/>Defaults to: \"http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname\"", false)
            },
            new SlimFormField("Email attribute:", txtEmailAttr)
            {
                HelpText = new LiteralHtml("The SAML attribute that represents the user's email address.<br/><br/>Defaults to: \"http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress\"", false)
            },
            new SlimFormField(
                "Group attribute:",
                new Div(txtGroupAttr),
                new Div(chkMapGroups)
            )
            {
                HelpText = new LiteralHtml("The SAML attribute that represents the user's groups.<br/><br/>Defaults to: \"http://schemas.microsoft.com/ws/2008/06/identity/claims/groups\"", false)
            },
            new ActionButtonContainer(
                saveButton,
                new CloseModalButtonLink()
            )
        );

        return controls;
    }

    /// <summary>
    /// Returns a base URL that always ends in "/". A configured BaseUrl takes priority, with
    /// trailing slashes trimmed and one added back, so "x//" becomes "x/".
    /// </summary>
    private string GetProGetBaseUrl()
    {
        string? url = ProGetConfig.Web.BaseUrl;

        if (string.IsNullOrEmpty(url))
        {
            // With no configured value, the URL is rebuilt from the current request. Each
            // forwarded header overrides its matching request URL part independently.
            var request = AhHttpContext.Current?.Request;
            if (request is not null)
            {
                var uri = request.Url;
                string? host = request.Headers["X-Forwarded-Host"];
                // If the forwarded port header gives no value, the request URL's port is used.
                int? port = AH.ParseInt(request.Headers["X-Forwarded-Port"]);
                string? proto = request.Headers["X-Forwarded-Proto"];

                host = AH.CoalesceString(host, uri.Host);
                proto = AH.CoalesceString(proto, uri.Scheme);
                port ??= uri.Port;

                var ub = new UriBuilder(proto, host, port.GetValueOrDefault());

                if (ub.Uri.IsDefaultPort)
                    ub.Port = -1;

                url = ub.ToString();

                // This ensures the trailing slash whatever UriBuilder produced.
                if (!url.EndsWith("/"))
                    url += "/";
            }
            else
            {
                // With no HTTP context, a relative "/" is used. The reply URL shown is then
                // relative, and the SSL warning appears.
                url = "/";
            }
        }
        else
        {
            url = url.TrimEnd('/') + "/";
        }

        return url;
    }

    /// <summary>
    /// Adds this page's JavaScript file as a client resource next to the page.
    /// </summary>
    protected override void AddSideBySideResources() => this.IncludeClientResource(new Privobex.Web.ClientResources.JavascriptResource("/pages/administration/security/external/configuresamlazureadauthenticationpage.cs.js"));
}
