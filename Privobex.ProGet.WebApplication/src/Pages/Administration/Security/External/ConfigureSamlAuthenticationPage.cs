/*
 * A modal administration page that edits the stored SAML sign-in settings in ProGetConfig.Saml.
 * Unless StartOver is set, it prefills the inputs from the current configuration and lists each
 * stored certificate with a parse status. On Save, the form is written back into configuration:
 * pasted metadata XML replaces the SSO endpoint and certificates, while StartOver with no metadata
 * clears them. Save then enables SAML sign-in, clears the security and configuration caches and
 * closes the modal. Disable only turns the enabled flag off, and exceptions thrown during Save are
 * shown in an error box on the page.
 */
using System;
using System.Linq;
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
using Privobex.ProGet.WebApplication.Pages.Administration.Security.External;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.External;

[PageTitle("Configure SAML Authentication")]
[ModalPage(Width = 720, Height = 600)]
[CanonicalUrl("/administration/security/external/configure-saml-authentication")]
[SecuredTaskRequired(ProGetSecuredTask.ConfigureSecurity)]
internal sealed class ConfigureSamlAuthenticationPage : ProGetSimplePage
{
    /// <summary>
    /// When true, every input starts blank, the existing certificate and endpoint fields and the
    /// Disable button are hidden, and a Save with empty metadata clears the stored endpoint and
    /// certificates.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool StartOver { get; set; }

    public static string BuildUrl(bool startOver = false) => BuildUrl<ConfigureSamlAuthenticationPage>(Arg(nameof(StartOver), startOver));

    protected override void CreateChildControls()
    {
        if (!ProGet.Licensing.LicensingInformation.IsEnterpriseEdition)
            this.MainContent.Add(InfoBox.Warning("SAML & Single Sign-on is a ProGet Enterprise feature, which means you can still be configure it, but it won't actually be used to authenticate users at log-in in ProGet Basic or ProGet Free editions."));

        var txtIssuer = new AhTextInput() { Required = true, Value = StartOver ? string.Empty : ProGetConfig.Saml.Issuer, Placeholder = "string from your SAML provider" };
        var txtDisplayNameAttr = new AhTextInput() { Placeholder = "DisplayName", Value = StartOver ? string.Empty : ProGetConfig.Saml.DisplayNameAttribute };
        var txtEmailAttr = new AhTextInput() { Placeholder = "Email", Value = StartOver ? string.Empty : ProGetConfig.Saml.EmailAttribute };
        var txtGroupAttr = new AhTextInput() { Placeholder = "Groups", Value = StartOver ? string.Empty : ProGetConfig.Saml.GroupsAttribute };
        var chkMapGroups = new AhCheckboxInput("Map SAML groups to ProGet groups") { Checked = !StartOver && ProGetConfig.Saml.MapGroups };
        // The metadata box is required only when starting over or when no SSO endpoint is stored
        // yet, so an existing setup can be re-saved without pasting the XML again.
        var txtMetadata = new AhTextArea { Required = StartOver || string.IsNullOrWhiteSpace(ProGetConfig.Saml.SSOEndpoint), Rows = 8, Placeholder = "XML content from your SAML provider" };

        // Stays hidden until the Save handler catches an exception, then shows the exception
        // message inside a paragraph.
        var ctlError = new InfoBox()
        {
            BoxType = InfoBoxType.Error,
            Visible = false
        };

        var certList = new Div();
        // The property pattern matches only a non-null array with at least one element, so a null
        // or empty array falls through to the placeholder text.
        if (!StartOver && ProGetConfig.Saml.X509Certificates is { Length: > 0 })
        {
            // Each stored string is paired with its GetCertificateInfo result and rendered as a
            // list item: an OK or Error badge followed by the thumbprint or the error text.
            certList.Controls.Add(
                new Ul(
                    ProGetConfig.Saml.X509Certificates.Select(
                        c => new { c, info = this.GetCertificateInfo(c) }
                    ).Select(
                        a => new Li(
                            new InfoBlock(a.info.HasError ? "Error" : "OK") { BlockType = a.info.HasError ? InfoBlockType.Failure : InfoBlockType.Success },
                            " - ",
                            a.info.Detail
                        )
                    )
                )
            );
        }
        else
        {
            certList.Controls.Add(new I("no existing certificates"));
        }

        var saveButton = new PostBackButtonLink(
            "Save",
            () =>
            {
                try
                {
                    // With empty metadata and no StartOver, the stored endpoint and certificates
                    // are left as they are, and only the fields below are rewritten.
                    if (!string.IsNullOrEmpty(txtMetadata.Value))
                    {
                        var metadata = SAML.ParseXmlMetadata(txtMetadata.Value);
                        ProGetConfig.Saml.SSOEndpoint = metadata.SsoEndpoint;
                        // Each public key's raw bytes are stored as Base64, the format that
                        // GetCertificateInfo decodes when the page is shown again. The whole array
                        // is replaced.
                        ProGetConfig.Saml.X509Certificates = [.. metadata.PublicKeys.Select(k => Convert.ToBase64String(k.RawData))];
                    }
                    else if (StartOver)
                    {
                        ProGetConfig.Saml.SSOEndpoint = null;
                        ProGetConfig.Saml.X509Certificates = null;
                    }

                    // Attribute names are stored exactly as entered, so an empty input stores an
                    // empty string.
                    ProGetConfig.Saml.Issuer = txtIssuer.Value;
                    ProGetConfig.Saml.DisplayNameAttribute = txtDisplayNameAttr.Value;
                    ProGetConfig.Saml.EmailAttribute = txtEmailAttr.Value;
                    ProGetConfig.Saml.GroupsAttribute = txtGroupAttr.Value;
                    ProGetConfig.Saml.MapGroups = chkMapGroups.Checked;
                    // Any successful Save turns SAML sign-in on, even if it was disabled before.
                    ProGetConfig.Web.SAMLAuthenticationEnabled = true;
                    // Both caches are cleared after all writes, so that later reads see the new
                    // settings.
                    Web.Security.WebSecurity.ClearCache();
                    ProGetConfig.InvalidateCache();
                    this.CloseModalWindow();

                }
                catch (Exception ex)
                {
                    // Assignments made before the exception are not undone. For example, if
                    // metadata parsing succeeded, the new endpoint and certificates remain set.
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new P("There was an error configuring SAML authentication: " + ex.Message));
                }
            }
        );
        var disableButton = new PostBackButtonLink(
            "Disable",
            () =>
            {
                // Only the flag changes, and the stored SAML settings are kept, so opening the
                // page again prefills them.
                ProGetConfig.Web.SAMLAuthenticationEnabled = false;
                Web.Security.WebSecurity.ClearCache();
                ProGetConfig.InvalidateCache();
                this.CloseModalWindow();
            }
        )
        {
            // Shown only when SAML is currently enabled and the page is not starting over.
            Visible = !StartOver && ProGetConfig.Web.SAMLAuthenticationEnabled,
            Color = ButtonColor.Red
        };


        this.MainContent.Add(
            ctlError,
            new SlimFormField("SAML issuer:", txtIssuer)
            {
                HelpText = "The SAML Issuer is an entity name or ID supplied by the identity provider. In practice, this is commonly referred to as the \"application\", and depending on the provider, may be a name or a GUID."
            },
            new SlimFormField("SAML metadata:", txtMetadata)
            {
                HelpText = "The SAML metadata file obtained from your identity provider."
            },
            new SlimFormField("Display name attribute:", txtDisplayNameAttr)
            {
                HelpText = "The SAML attribute that represents the ProGet display name."
            },
            new SlimFormField("Email attribute:", txtEmailAttr)
            {
                HelpText = "The SAML attribute that represents the user's email address."
            },
            new SlimFormField(
                "Groups attribute:",
                new Div(txtGroupAttr),
                new Div(chkMapGroups)
            )
            {
                HelpText = "The SAML attribute that represents the user's groups."
            },
            new SlimFormField("Existing certificates:", certList) { Visible = !StartOver },
            new SlimFormField("SSO Endpoint:", ProGetConfig.Saml.SSOEndpoint) { Visible = !StartOver },
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(disableButton),
                saveButton,
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Returns HasError with a detail string for one stored certificate. Empty input gives an error
    /// without parsing. Otherwise the string is Base64-decoded and loaded as an X509 certificate,
    /// and the thumbprint is returned. Any decode or load exception is caught and its message
    /// returned; for example, "abc" is not valid Base64 and yields an error entry.
    /// </summary>
    private (bool HasError, string Detail) GetCertificateInfo(string c)
    {
        if (string.IsNullOrEmpty(c))
            return (true, "Certificate data is empty");

        try
        {
            var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(c));
            return (false, cert.Thumbprint);
        }
        catch (Exception ex)
        {
            return (true, "Error parsing certificate: " + ex.Message);
        }
    }
}
