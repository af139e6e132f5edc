/*
 * Completes a SAML sign-in. ProcessRequestAsync answers 400 unless SAML, certificates and the
 * built-in user directory are all set up. It then parses the posted SAMLResponse and verifies its
 * signature before any claim is used. The verified claims become an external user passed to
 * EnsureUser, after which Enterprise and edge-node installs get an auth cookie and a redirect, and
 * other editions get a page saying no login took place. Unlike the debug handler, every failure
 * here is thrown and reaches ProcessErrorAsync.
 */
using Privobex.Diagnostics;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Pages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

#nullable enable

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Saml;

[CanonicalUrl("/saml-acs-callback")]
internal sealed class SamlAcsCallbackHandler : SimpleAsyncHandler
{
    protected override Task ProcessRequestAsync(AhHttpContext context)
    {
        if (!ProGetConfig.Web.SAMLAuthenticationEnabled)
            throw new HttpException(400, "SAML-based authentication is disabled");

        if (!ProGetConfig.Saml.X509Certificates.Any())
            throw new HttpException(400, "SAML X509 certificates not configured, cannot validate the SAML signature");

        if (!WebSecurity.BuiltInActive)
            throw new HttpException(400, "Built-In User Directory is not enabled, SAML authentication is not permitted");

        var encodedResponse = context.Request.Form["SAMLResponse"];
        if (string.IsNullOrEmpty(encodedResponse))
            throw new HttpException(400, "SAMLResponse was empty");

        // ValidateSignature below checks the DecodedResponse returned by this parse, not the raw
        // form value.
        var parsedResponse = SAML.ParseEncodedAuthnResponse(encodedResponse, SamlAttributeConfig.Current);

        // Must stay before EnsureUser and the cookie: a failed check throws 403 before any account
        // or session is touched.
        ValidateSignature(parsedResponse.DecodedResponse);

        if (string.IsNullOrWhiteSpace(parsedResponse.DisplayName))
        {
            Logger.Log(MessageLevel.Error, $"The DisplayName is null for user {parsedResponse.SubjectNameID}. DisplayName is a required value, please ensure that the claim configured on your SAML provider is using a claim that ALWAYS has a value.  Falling back to SubjectNameID for DisplayName.", "SAML");
        }

        // Only a null DisplayName is replaced by SubjectNameID here; an empty or blank one is
        // passed on as it is.
        var user = new ProGet.Extensions.UserDirectories.ExternalUserInfo(parsedResponse.SubjectNameID, parsedResponse.DisplayName ?? parsedResponse.SubjectNameID, parsedResponse.Email, parsedResponse.Groups);
        // Runs before the edition check, so it happens for every edition, including those that get
        // no cookie.
        WebSecurity.EnsureUser(user);

        if (LicensingInformation.IsEnterpriseEdition || LicensingInformation.IsEdgeNode)
        {
            AhAuthentication.SetAuthCookie(user.Name, false);

            var redirect = AH.NullIf(context.Request.Form["RelayState"], "token");
            WebUserContext.ClearCache();
            context.Response.Redirect(AH.CoalesceString(redirect, RootPage.BuildUrl()));
        }
        else
        {
            // No auth cookie is set on this path; the page only confirms that the external
            // identity was accepted.
            RenderNonEnterprisePage(context.Response, user);
        }

        return Task.CompletedTask;
    }
    /// <summary>
    /// Exceptions handed here, including the 400 and 403 HttpExceptions above, are logged at Debug
    /// level with their stack trace before the base handler answers.
    /// </summary>
    protected override async Task ProcessErrorAsync(AhHttpContext context, Exception ex)
    {
        Logger.Log(MessageLevel.Debug, ex.Message, "SAML", ex.StackTrace!);

        await base.ProcessErrorAsync(context, ex);
    }

    /// <summary>
    /// Answers 403 when the signature is not bound to the document, root or single assertion, or
    /// when no configured certificate verifies it; CryptographicException is rewrapped as 403, and
    /// a normal return means success.
    /// </summary>
    private static void ValidateSignature(string samlResponse)
    {
        try
        {
            // Create XmlDocument
            var xmlDoc = new System.Xml.XmlDocument { PreserveWhitespace = true };
            // Whitespace must survive loading, or the recomputed digest would not match the signed
            // one.
            xmlDoc.LoadXml(samlResponse);

            // Create SignedXml object and load Signature element
            var signedXml = new System.Security.Cryptography.Xml.SignedXml(xmlDoc);
            var namespaceManager = new System.Xml.XmlNamespaceManager(xmlDoc.NameTable);
            namespaceManager.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");

            // Load just the <Signature> element from, e.g., <Assertion><Signature>
            var signatureXml = (System.Xml.XmlElement)xmlDoc.DocumentElement!.SelectSingleNode("//ds:Signature", namespaceManager)!;
            signedXml.LoadXml(signatureXml);

            if (!IsSignatureBoundToResponse(xmlDoc, signedXml))
                throw new HttpException(403, "SAML signature check failed, the signature does not cover the SAML response or its assertion.");

            // The first configured certificate that verifies ends the loop; only the signature
            // value is checked, not the certificate chain.
            foreach (var certBase64 in ProGetConfig.Saml.X509Certificates)
            {
                // Convert Base64 to X509Certificate2
                var certBytes = Convert.FromBase64String(certBase64);
                var cert = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(certBytes);

                // Validate signature
                if (signedXml.CheckSignature(cert, verifySignatureOnly: true))
                {
                    return;
                }
            }

            throw new HttpException(403, "SAML signature check failed, no certificates could verify the signature. Ensure the Saml.X509Certificates configuration value is a valid base-64-encoded certificate (or comma-separated list of certificates).");
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            throw new HttpException(403, $"SAML signature check failed. Ensure the Saml.X509Certificates configuration value is a valid base-64-encoded certificate (or comma-separated list of certificates). Underlying error was: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Requires exactly one Reference whose URI is empty, "#" plus the root ID, or "#" plus the ID
    /// of the only Assertion; e.g. "#_a1" fails when the root ID differs and two Assertions exist.
    /// </summary>
    private static bool IsSignatureBoundToResponse(System.Xml.XmlDocument xmlDoc, System.Security.Cryptography.Xml.SignedXml signedXml)
    {
        var references = signedXml.SignedInfo?.References;
        if (references == null || references.Count != 1)
            return false;

        var uri = ((System.Security.Cryptography.Xml.Reference)references[0]!).Uri ?? string.Empty;
        if (uri.Length == 0)
            return true;
        if (!uri.StartsWith('#'))
            return false;

        var id = uri[1..];
        if (xmlDoc.DocumentElement!.GetAttribute("ID") == id)
            return true;

        var assertions = xmlDoc.GetElementsByTagName("Assertion", "urn:oasis:names:tc:SAML:2.0:assertion");
        return assertions.Count == 1 && ((System.Xml.XmlElement)assertions[0]!).GetAttribute("ID") == id;
    }

    /// <summary>
    /// Writes an HTML page whose body onload sets the opener window's location to redirectUrl,
    /// placed inside a single-quoted JavaScript string, and then closes itself.
    /// </summary>
    private static void RenderCloseWindowPage(AhHttpResponse response, string redirectUrl)
    {
        response.ContentType = "text/html";
        var html = new Element("html",
            new Element("head",
                new Element("title", "Please close this window")
            ),
            new Element("body", "Please close this window")
            {
                Attributes = { { "onload", $"opener.location.href = '{redirectUrl}'; self.close();" } }
            }
        );
        response.Output.Write(html.ToString());
    }
    /// <summary>
    /// Writes an HTML page naming the user and stating that SAML sign-in is an Enterprise feature,
    /// so no login took place.
    /// </summary>
    private static void RenderNonEnterprisePage(AhHttpResponse response, ProGet.Extensions.UserDirectories.ExternalUserInfo user)
    {
        response.ContentType = "text/html";
        var html = new Element("html",
            new Element("head",
                new Element("title", "Authentication was Successful!")
            ),
            new Element("body", $"Although external authentication as \"{user.Name}\" was successful, because SAML & Single Sign-on is a ProGet Enterprise feature, you will ", "not be logged-in as this user. You can close this window.")
        );
        response.Output.Write(html.ToString());
    }
}
