/*
 * Handles the SAML assertion consumer callback: it reads the posted SAMLResponse, checks its XML
 * signature against the configured certificates, then creates or updates the matching user.
 * Several preconditions are checked first, and each failure raises an HttpException. On enterprise
 * or edge nodes a successful login sets an auth cookie and redirects to a local RelayState URL or
 * the root page. Other editions get an HTML page that confirms authentication but sets no cookie.
 * Errors are logged at debug level before the base error handling runs.
 */
using System;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Threading.Tasks;
using System.Xml;
using Privobex.Diagnostics;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.Web.Security;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Pages;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Saml;

[CanonicalUrl("/saml-acs-callback")]
internal sealed class SamlAcsCallbackHandler : SimpleAsyncHandler
{
    /// <summary>
    /// The checks run in a fixed order: the feature flag, then certificates, then the built-in
    /// directory, then the form field. Each failure returns 400 before any parsing happens.
    /// </summary>
    protected override Task ProcessRequestAsync(AhHttpContext context)
    {
        if (!ProGetConfig.Web.SAMLAuthenticationEnabled)
        {
            throw new HttpException(400, "SAML-based authentication is disabled");
        }

        if (!ProGetConfig.Saml.X509Certificates.Any())
        {
            throw new HttpException(400, "SAML X509 certificates not configured, cannot validate the SAML signature");
        }

        if(!WebSecurity.BuiltInActive)
        {
            throw new HttpException(400, "Built-In User Directory is not enabled, SAML authentication is not permitted");
        }

        var encodedSamlResponse = context.Request.Form["SAMLResponse"];
        if(string.IsNullOrEmpty(encodedSamlResponse))
        {
            throw new HttpException(400, "SAMLResponse was empty");
        }

        // The parsed identity fields are not used until ValidateSignature returns, because that
        // method throws on every failed check.
        var response = SAML.ParseEncodedAuthnResponse(encodedSamlResponse, SamlAttributeConfig.Current);

        ValidateSignature(response.DecodedResponse);

        if(string.IsNullOrWhiteSpace(response.DisplayName))
        {
            Logger.Log(MessageLevel.Error, $"The DisplayName is null for user {response.SubjectNameID}. DisplayName is a required value, please ensure that the claim configured on your SAML provider is using a claim that ALWAYS has a value.  Falling back to SubjectNameID for DisplayName.", "SAML");
        }

        var user = new ExternalUserInfo(
            response.SubjectNameID,
            response.DisplayName ?? response.SubjectNameID,
            response.Email,
            response.Groups
        );

        WebSecurity.EnsureUser(user);

        // Only enterprise and edge nodes get a session cookie. Other editions go through user
        // creation but are never logged in.
        if(LicensingInformation.IsEnterpriseEdition || LicensingInformation.IsEdgeNode)
        {
            AhAuthentication.SetAuthCookie(user.Name, false);

            var visitingUrl = AH.NullIf(context.Request.Form["RelayState"], "token");
            WebUserContext.ClearCache();
            context.Response.Redirect(IsLocalUrl(visitingUrl) ? visitingUrl : RootPage.BuildUrl());
        }
        else
        {
            RenderNonEnterprisePage(context.Response, user);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The exception message and stack trace are logged under the SAML category, and then the
    /// default error response is produced.
    /// </summary>
    protected override async Task ProcessErrorAsync(AhHttpContext context, Exception ex)
    {
        Logger.Log(MessageLevel.Debug, ex.Message, "SAML", ex.StackTrace);
        await base.ProcessErrorAsync(context, ex);
    }

    /// <summary>
    /// Validation accepts the signature only if it has exactly one reference, and that reference
    /// resolves to the document root or to the only saml:Assertion. The configured certificates are
    /// then tried in order, and the method returns on the first one that verifies.
    /// </summary>
    private static void ValidateSignature(string samlResponse)
    {
        try
        {
            var xmlDoc = new XmlDocument();
            // Whitespace is kept because the signature digest is computed over the exact content.
            // Normalizing whitespace would change the digest and fail verification.
            xmlDoc.PreserveWhitespace = true;
            xmlDoc.LoadXml(samlResponse);

            var signedXml = new SignedXml(xmlDoc);
            var nsManager = new XmlNamespaceManager(xmlDoc.NameTable);
            nsManager.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            // This takes the first ds:Signature found anywhere in the document.
            var nodeList = (XmlElement)xmlDoc.DocumentElement!.SelectSingleNode("//ds:Signature", nsManager)!;
            signedXml.LoadXml(nodeList);

            var references = signedXml.SignedInfo!.References;
            if(references.Count != 1 || references[0] is not Reference reference)
            {
                throw new HttpException(403, "SAML signature check failed, the signature must contain exactly one reference.");
            }

            string? referenceUri = reference.Uri;
            // An empty URI refers to the whole document, and "#id" is resolved by ID lookup. Any
            // other form, or an unknown ID, gives null, which the coverage check below rejects.
            XmlElement? signedElement = string.IsNullOrEmpty(referenceUri)
                ? xmlDoc.DocumentElement
                : referenceUri.StartsWith('#') ? signedXml.GetIdElement(xmlDoc, referenceUri.Substring(1)) : null;

            nsManager.AddNamespace("saml", "urn:oasis:names:tc:SAML:2.0:assertion");
            var assertions = xmlDoc.SelectNodes("//saml:Assertion", nsManager);
            // This makes the verified signature cover the response or the sole assertion, so a
            // valid signature on some other element is not accepted. With two assertions, only a
            // signature over the root passes.
            bool coversResponse = signedElement != null && signedElement == xmlDoc.DocumentElement;
            bool coversAssertion = signedElement != null && assertions != null && assertions.Count == 1 && signedElement == assertions[0];
            if(!coversResponse && !coversAssertion)
            {
                throw new HttpException(403, "SAML signature check failed, the signature does not cover the SAML response or its assertion.");
            }
            
            foreach(var cert in ProGetConfig.Saml.X509Certificates)
            {
                var certBytes = Convert.FromBase64String(cert);
                var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(certBytes);

                // With verifySignatureOnly set, only the signature is checked against the
                // certificate's key. The certificate's chain and validity dates are not evaluated.
                if(signedXml.CheckSignature(certificate, verifySignatureOnly: true))
                {
                    return;
                }
            }

            throw new HttpException(403, "SAML signature check failed, no certificates could verify the signature. Ensure the Saml.X509Certificates configuration value is a valid base-64-encoded certificate (or comma-separated list of certificates).");
        }
        catch(System.Security.Cryptography.CryptographicException ex)
        {
            throw new HttpException(403, $"SAML signature check failed. Ensure the Saml.X509Certificates configuration value is a valid base-64-encoded certificate (or comma-separated list of certificates). Underlying error was: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Only app-relative paths count as local. "/" and "/a" return true, while "//x" and "/\x"
    /// return false. "~/" and "~/a" return true, "~//x" returns false, and absolute URLs return
    /// false.
    /// </summary>
    private static bool IsLocalUrl(string? url)
    {
        if(string.IsNullOrEmpty(url))
            return false;
        if(url[0] == '/')
            return url.Length == 1 || (url[1] != '/' && url[1] != '\\');
        if(url.Length > 1 && url[0] == '~' && url[1] == '/')
            return url.Length == 2 || (url[2] != '/' && url[2] != '\\');
        return false;
    }

    private static void RenderCloseWindowPage(AhHttpResponse response, string redirectUrl)
    {
        response.ContentType = "text/html";
        var head = new Element("head",
            new Element("title",
                "Please close this window"
            )
        );
        var body = new Element("body",
            "Please close this window"
        );
        body.Attributes.Add("onload", $"opener.location.href = '{redirectUrl}'; self.close();");
        var content = new Element("html",
            head,
            body
        );
        response.Output.Write(content.ToString());
    }

    /// <summary>
    /// This page confirms that authentication succeeded, but it sets no cookie, so the user stays
    /// logged out.
    /// </summary>
    private static void RenderNonEnterprisePage(AhHttpResponse response, ExternalUserInfo user)
    {
        response.ContentType = "text/html";
        var content = new Element("html",
            new Element("head", 
                new Element("title", "Authentication was Successful!")
            ),
            new Element("body", 
                $@"Although external authentication as ""{user.Name}"" was successful, because SAML & Single Sign-on is a ProGet Enterprise feature, you will ",
                "not be logged-in as this user. You can close this window."
            )
        );
        response.Output.Write(content.ToString());
    }
}
