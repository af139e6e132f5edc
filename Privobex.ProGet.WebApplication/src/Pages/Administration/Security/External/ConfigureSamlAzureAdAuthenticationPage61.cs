/*
 * Renders a two-tab modal that walks an administrator through registering ProGet as an Azure AD
 * enterprise application over SAML, then saves the resulting settings. The Step query value only
 * decides which tab starts active. The instructions tab is built around a reply URL derived by
 * GetProGetBaseUrl, and its Next button links back to this page with Step 2. The configuration
 * tab's Save postback downloads the federation metadata, writes the SSO endpoint, certificates,
 * issuer and attribute names into ProGetConfig, turns SAML sign-in on, clears the security and
 * config caches, and closes the modal.
 */
using System;
using System.Linq;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.External
{
    [Privobex.Web.PageFree.ModalPageAttribute(Width = 720, Height = 600)]
    [Privobex.Security.SecuredTaskRequiredAttribute(Privobex.Security.ProGetSecuredTask.ManageSecurity)]
    [Privobex.Web.PageFree.PageTitleAttribute("Configure Azure AD Authentication")]
    [Privobex.Web.PageFree.CanonicalUrlAttribute("/administration/security/external/configure-saml-azure-ad61")]
    internal sealed class ConfigureSamlAzureAdAuthenticationPage61 : ProGetSimplePageBase
    {
        /// <summary>
        /// Optional, so a request without it leaves Step at 0, and then neither tab below gets its
        /// active flag from the server.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int Step { get; set; }

        /// <summary>
        /// The instructions tab calls BuildUrl(2) so its Next button reopens this page with the
        /// configuration tab flagged active.
        /// </summary>
        public static string BuildUrl(int step = 1) => HttpArgumentProvider.BuildUrl<ConfigureSamlAzureAdAuthenticationPage61>(SimplePageBase.Arg(nameof(Step), step));

        protected override void CreateChildControls()
        {
            // Both tab bodies are built on every request whatever Step is, so Step 1 flags
            // Instructions, Step 2 flags Configuration, and any other value flags neither.
            this.MainContent.Add(
                new TabbedContainer(
                    new TabbedContent(new Tab("Instructions", "#", this.Step == 1) { ID = "step1_tab" }, this.Step1()),
                    new TabbedContent(new Tab("Configuration", "#", this.Step == 2) { ID = "step2_tab" }, this.Step2())
                ),
                new JavascriptBlock("ConfigureSamlAzureAdAuthenticationPage61.Init();")
            );
        }

        private SimpleControlCollection Step1()
        {
            var collection = new SimpleControlCollection();

            // The warning only informs; the instructions and the Save handler below still run, and
            // Save still enables SAML without Enterprise features.
            if (!LicensingInformation.HasEnterpriseFeatures)
            {
                collection.Add(
                    InfoBox.Warning("SAML & Single Sign-on is a ProGet Enterprise feature, which means you can still be configure it, but it won't actually be used to authenticate users at log-in. ")
                );
            }
            // GetProGetBaseUrl always returns a value ending in one slash, so the callback path is
            // appended directly, giving for example the https scheme, the host and
            // /saml-acs-callback when the port is the default.
            var replyUrl = GetProGetBaseUrl() + "saml-acs-callback";
            // Only the scheme prefix is checked, ignoring case; when there is no current request
            // the base is just "/", the reply URL is relative, and this warning is shown too.
            if (!replyUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                collection.Add(
                    InfoBox.Warning("Azure AD Single Sign-on requires ProGet to be configured to use SSL connections.")
                );
            }

            // The computed reply URL is written into the steps so the administrator enters in
            // Azure exactly the value this server derived.
            collection.Add(
                new Div(
                    InfoBox.Info("ProGet supports using Azure AD's Single Sign-On provider via Azure's Enterprise Applications for use with logging into ProGet's UI."),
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
                                        new Li("Click ", new I("\"Add Identifier\""), " and enter an identifier (e.g proget-saml)"),
                                        new Li("Click ", new I("\"Add reply URL\""), " and enter \"", new I(replyUrl), "\""),
                                        new Li("Click ", new I("\"Save\""))
                                    )
                                ),
                                new Li(
                                    "In the \"SAML Signing Certificate\" block, copy the ", new B("\"App Federation Metadata URL\""), ", this will be used in the next step"
                                )
                            )
                        )
                    ),
                    new P("For more advanced configurations, see our ", PrivobexDocsLink.AzureAdSaml("Azure AD Single Sign-on"), " documentation.")
                ),
                new ActionButtonContainer(
                    new ButtonLink(BuildUrl(2), "Next »") { ID = "btnStep1OfTheNext" },
                    new CloseModalButtonLink()
                ) { Classes = { "fixed" } }
            );

            return collection;
        }
        private SimpleControlCollection Step2()
        {
            var collection = new SimpleControlCollection();

            // Issuer and metadata URL are required; the two attribute inputs may stay blank and
            // then take the Azure claim URI defaults applied at save time.
            var txtIssuer = new AhTextInput { Required = true, Placeholder = "Your Enterprise Application ID" };
            var txtFederationMetadataUrl = new AhTextInput { Required = true, Placeholder = "SAML Metadata URL" };
            var txtDisplayNameAttr = new AhTextInput { Placeholder = "(Optional) Use the default value" };
            var txtEmailAttr = new AhTextInput { Placeholder = "(Optional) Use the default value" };
            // Starts hidden and is only revealed by the catch block of the Save handler below.
            var ctlError = new InfoBox
            {
                BoxType = InfoBoxType.Error,
                Visible = false
            };

            // The handler is async because the federation metadata is fetched from the entered URL
            // before any setting is written.
            var okCommand = new PostBackButtonLink(
                "Save",
                async () =>
                {
                    try
                    {
                        // Fetching and parsing happen before any ProGetConfig write, so a bad URL
                        // or unreadable metadata lands in the catch with stored settings
                        // unchanged; a failure in a later assignment would leave the earlier ones
                        // already written.
                        var metadata = await SAML.ParseXmlMetadataFromUrlAsync(txtFederationMetadataUrl.Value);
                        ProGetConfig.Saml.SSOEndpoint = metadata.SsoEndpoint;
                        // Each public key in the metadata becomes the Base64 text of its raw
                        // certificate bytes, so metadata listing two signing certificates stores a
                        // two-element array.
                        ProGetConfig.Saml.X509Certificates = metadata.PublicKeys.Select(k => Convert.ToBase64String(k.RawData)).ToArray();
                        ProGetConfig.Saml.Issuer = txtIssuer.Value;
                        // Blank or whitespace-only input falls back to the given-name claim URI;
                        // the help text further down repeats this literal, so both must change
                        // together.
                        ProGetConfig.Saml.DisplayNameAttribute = string.IsNullOrWhiteSpace(txtDisplayNameAttr.Value)
                            ? "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname"
                            : txtDisplayNameAttr.Value;
                        // Same fallback rule as the display name, using the email address claim
                        // URI that the email help text also quotes.
                        ProGetConfig.Saml.EmailAttribute = string.IsNullOrWhiteSpace(txtEmailAttr.Value)
                            ? "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress"
                            : txtEmailAttr.Value;
                        // Set even when Step1 showed the Enterprise licensing warning.
                        ProGetConfig.Web.SAMLAuthenticationEnabled = true;

                        // The caches are cleared only after every setting is written, so the next
                        // reads pick up the complete new SAML configuration.
                        WebSecurity.ClearCache();

                        ProGetConfig.InvalidateCache();

                        // Reached only when every step above succeeded; an exception keeps the
                        // modal open and shows the error instead.
                        this.CloseModalWindow(true);
                    }
                    catch (Exception e)
                    {
                        // Reveals the error box and appends the exception message as a paragraph.
                        ctlError.Visible = true;
                        ctlError.Controls.Add(
                            new P("There was an error configuring SAML authentication: " + e.Message)
                        );
                    }
                }
            );

            // The error box is added first, so a failure message appears above the form fields.
            collection.Add(
                ctlError,
                new SlimFormField("Application ID:", txtIssuer)
                {
                    HelpText = "The Application ID is the SAML Issuer supplied by Azure AD.  This can be found on the Enterprise Application overview page."
                },
                new SlimFormField("App Federation Metadata URL:", txtFederationMetadataUrl)
                {
                    HelpText = "The Single Sign-on App Federation Metadata URL specified by the Enterprise Application. This is commonly found on the Single Sign-On page in the SAML Signing Certificate block."
                },
                new SlimFormField("Display name attribute:", txtDisplayNameAttr)
                {
                    HelpText = new LiteralHtml("The SAML attribute that represents the ProGet display name.<br/><br/>Defaults to: \"http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname\"")
                },
                new SlimFormField("Email attribute:", txtEmailAttr)
                {
                    HelpText = new LiteralHtml("The SAML attribute that represents the user's email address.<br/><br/>Defaults to: \"http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress\"")
                },
                new ActionButtonContainer(okCommand, new CloseModalButtonLink())
            );

            return collection;
        }
        
        /// <summary>
        /// Uses the configured BaseUrl when one is set; otherwise it rebuilds scheme, host and port
        /// from the current request, consulting the X-Forwarded-Proto, X-Forwarded-Host and
        /// X-Forwarded-Port headers alongside the request URL. Each branch returns a string ending
        /// in a slash.
        /// </summary>
        private string GetProGetBaseUrl()
        {
            var baseUrl = ProGetConfig.Web.BaseUrl;
            // A whitespace-only BaseUrl is not empty, so it takes the else branch.
            if (string.IsNullOrEmpty(baseUrl))
            {
                // Without a current request there is nothing to build from, so the else below
                // returns the relative root "/".
                var context = PrivobexHttpContext.Current?.Request;
                if (context != null)
                {
                    var uri = context.Url;
                    var host = context.Headers["X-Forwarded-Host"];
                    // port is nullable here, and the ?? further down substitutes the request URL's
                    // port whenever it is null.
                    var port = AH.ParseInt(context.Headers["X-Forwarded-Port"]);
                    var scheme = context.Headers["X-Forwarded-Proto"];

                    // The request URL's own host and scheme are passed as the alternatives to the
                    // forwarded header values.
                    host = AH.CoalesceString(host, uri.Host);
                    scheme = AH.CoalesceString(scheme, uri.Scheme);
                    port = port ?? uri.Port;

                    // port.Value is safe to read because the ?? above always leaves a value. With
                    // https and 443 the port is a default, so Port becomes -1 and is left out of
                    // the string; with 8443 it stays in.
                    var uriBuilder = new System.UriBuilder(scheme, host, port.Value) ;
                    // remove the port if it's the default
                    if (uriBuilder.Uri.IsDefaultPort) uriBuilder.Port = -1;
                    baseUrl = uriBuilder.ToString();
                    // Ensures the returned value ends in a slash whatever the builder's string
                    // looks like.
                    if (!baseUrl.EndsWith("/")) baseUrl = baseUrl + "/";
                }
                else
                    baseUrl = "/";
            }
            else
            {
                // A configured value with no trailing slash, or with several, ends up with exactly
                // one.
                baseUrl = baseUrl.TrimEnd('/') + "/";
            }

            return baseUrl;
        }

        /// <summary>
        /// Registers this page's JavaScript resource to be included with the page.
        /// </summary>
        protected override void AddSideBySideResources() => this.IncludeClientResource(new Privobex.Web.ClientResources.JavascriptResource("/pages/administration/security/external/configuresamlazureadauthenticationpage61.cs.js"));
    }
}
