/*
 * Serves a diagnostic endpoint that reports in plain text what a posted SAML sign-in response
 * contains, and never signs anyone in. ProcessRequestAsync checks the same configuration gates as
 * the real callback, decodes and reindents the SAMLResponse, and lists the configured claim names.
 * It then parses the response and runs ValidateSignature, which calls IsSignatureBoundToResponse
 * before it tries each configured certificate. Parse and signature failures are written into the
 * report rather than thrown, so the report still completes. Only errors outside those try blocks
 * reach ProcessErrorAsync.
 */
using System.Security.Cryptography.X509Certificates;
using Privobex.Diagnostics;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Saml;

[CanonicalUrl("/saml-acs-callback-debug")]
internal sealed class SamlAcsCallbackDebugHandler : SimpleAsyncHandler
{
    protected override Task ProcessRequestAsync(AhHttpContext context)
    {
        context.Response.ContentType = "text/plain";

        // Each gate writes one explanatory line and ends with a completed task instead of
        // throwing, so the caller still gets a readable message.
        if (!ProGetConfig.Web.SAMLAuthenticationEnabled)
        {
            Respond("SAML-based authentication is disabled");
            return Task.CompletedTask;
        }

        if (ProGetConfig.Saml.X509Certificates.Length == 0)
        {
            Respond("SAML X509 certificates not configured, cannot validate the SAML signature");
            return Task.CompletedTask;
        }

        if (!WebSecurity.BuiltInActive)
        {
            Respond("Built-In User Directory is not enabled, SAML authentication is not permitted");
            return Task.CompletedTask;
        }

        var encodedResponse = context.Request.Form["SAMLResponse"];
        if (string.IsNullOrEmpty(encodedResponse))
        {
            Respond("SAMLResponse was empty");
            return Task.CompletedTask;
        }

        Respond("SAML Response:");
        Respond("---------------------------------------------------------------------------------------------------------");

        // Decoding sits outside every try block, so a body that is not valid base64 throws
        // FormatException out of the method and reaches ProcessErrorAsync with no further report
        // lines.
        var plainTextResponse = PrivobexLib.UTF8Encoding.GetString(Convert.FromBase64String(encodedResponse));
        try
        {
            var xml = System.Xml.Linq.XDocument.Parse(plainTextResponse);
            Respond(xml.ToString());
        }
        catch
        {
            Respond(plainTextResponse);
        }

        Respond();
        Respond();

        Respond("SAML Claim Attributes Configuration:");
        Respond("---------------------------------------------------------------------------------------------------------");
        Respond($"Email Claim: {SamlAttributeConfig.Current.Email}");
        Respond($"Display Name Claim: {SamlAttributeConfig.Current.DisplayName}");
        Respond($"Groups Claim: {SamlAttributeConfig.Current.Groups}");

        Respond();
        Respond();

        Respond("Parsed Response:");
        Respond("---------------------------------------------------------------------------------------------------------");

        try
        {
            var parsedResponse = SAML.ParseEncodedAuthnResponse(encodedResponse, SamlAttributeConfig.Current);

            Respond($"Issuer: {parsedResponse.Issuer}");
            Respond($"Request ID: {parsedResponse.RequestID}");
            Respond($"Subject Name ID: {parsedResponse.SubjectNameID}");
            Respond($"Display Name: {parsedResponse.DisplayName}");
            Respond($"Email: {parsedResponse.Email}");
            // Prints "No Groups Found" when the array is null or empty; otherwise the label stays
            // blank and each group follows on its own line, e.g. groups a and b give "Groups: "
            // then "- a" and "- b".
            Respond($"Groups: {((parsedResponse.Groups == null || parsedResponse.Groups.Length == 0) ? "No Groups Found" : string.Empty)}");
            foreach (var group in parsedResponse.Groups ?? [])
            {
                Respond($"- {group}");
            }

            // Signature failures are caught here so the display-name warning and attribute dump
            // still follow; the message and full exception text go into the report.
            try
            {
                ValidateSignature(parsedResponse.DecodedResponse);

                Respond($"Signature: Verified");
            }
            catch (Exception ex)
            {
                Respond($"Signature: Verification failed: - {ex.Message}");

                Respond(ex.ToString());
            }

            if (string.IsNullOrWhiteSpace(parsedResponse.DisplayName))
            {
                Respond($"The DisplayName is null for user {parsedResponse.SubjectNameID}. DisplayName is a required value, please ensure that the claim configured on your SAML provider is using a claim that ALWAYS has a value.  Falling back to SubjectNameID for DisplayName.");
            }

            Respond();
            Respond();

            Respond("Attribute Dictionary:");
            Respond(Newtonsoft.Json.JsonConvert.SerializeObject(parsedResponse.Attributes, Newtonsoft.Json.Formatting.Indented));
        }
        catch (Exception ex)
        {
            Respond($"Parsing failed: {ex.Message}");
            Respond(ex.ToString());
        }

        return Task.CompletedTask;

        // Local helper that appends CRLF to each line; called with no argument it writes an empty
        // line, used as spacing between sections.
        void Respond(string? line = null) => context.Response.Write((line ?? string.Empty) + "\r\n");
    }
    /// <summary>
    /// Logs the exception message and stack trace at Debug level under the SAML category, then lets
    /// the base handler produce its error response.
    /// </summary>
    protected override async Task ProcessErrorAsync(AhHttpContext context, Exception ex)
    {
        Logger.Log(MessageLevel.Debug, ex.Message, "SAML", ex.StackTrace!);

        await base.ProcessErrorAsync(context, ex);
    }

    /// <summary>
    /// Returns normally only when the signature covers the document, its root or its single
    /// assertion and at least one configured certificate verifies it; every failure surfaces as
    /// HttpException 403.
    /// </summary>
    private static void ValidateSignature(string samlResponse)
    {
        try
        {
            // Create XmlDocument
            var xmlDoc = new System.Xml.XmlDocument { PreserveWhitespace = true };
            // Whitespace is preserved because the signed digest covers the exact text; normalizing
            // it would change the digest and make a genuine signature fail.
            xmlDoc.LoadXml(samlResponse);

            // Create SignedXml object and load Signature element
            var signedXml = new System.Security.Cryptography.Xml.SignedXml(xmlDoc);
            var namespaceManager = new System.Xml.XmlNamespaceManager(xmlDoc.NameTable);
            namespaceManager.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");

            // Load just the <Signature> element from, e.g., <Assertion><Signature>
            var signatureXml = (System.Xml.XmlElement)xmlDoc.DocumentElement!.SelectSingleNode("//ds:Signature", namespaceManager)!;
            // The signature loaded is the first ds:Signature in document order, whether it sits on
            // the Response or inside an Assertion; the ds prefix registered above is what lets
            // that XPath match.
            signedXml.LoadXml(signatureXml);

            if (!IsSignatureBoundToResponse(xmlDoc, signedXml))
                throw new HttpException(403, "SAML signature check failed, the signature does not cover the SAML response or its assertion.");

            // Certificates are tried in configuration order and the first that verifies ends the
            // check; verifySignatureOnly limits the test to the signature value against the
            // certificate's key, without chain or date checks.
            foreach (var certBase64 in ProGetConfig.Saml.X509Certificates)
            {
                // Convert Base64 to X509Certificate2
                var certBytes = Convert.FromBase64String(certBase64);
                var cert = X509CertificateLoader.LoadCertificate(certBytes);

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
    /// Accepts only a SignedInfo with exactly one Reference whose URI is empty, meaning the whole
    /// document, or names the root's ID or the ID of the document's single SAML 2.0 Assertion. For
    /// example, "#_a1" with root ID "_r9" and one Assertion with ID "_a1" gives true; add a second
    /// Assertion and it gives false.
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
}
