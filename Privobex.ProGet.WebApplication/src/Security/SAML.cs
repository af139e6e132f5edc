/*
 * Builds SAML 2.0 sign-in messages for the HTTP-Redirect binding and reads what the identity
 * provider sends back. CreateBase64AuthnRequest serializes, raw-deflates and Base64-encodes an
 * AuthnRequest, and CreateAuthnRequestUrl appends it with a relay state to the configured SSO
 * endpoint. ParseEncodedAuthnResponse turns a Base64 response whose status is Success into a
 * SamlAuthnResponse. The two metadata parsers, one taking a string and one fetching over HTTP,
 * extract the redirect endpoint and the certificates into a SamlMetadata.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Privobex.Diagnostics;

namespace Privobex.ProGet.WebApplication.Security;

internal static class SAML
{
    /// <summary>
    /// Every element lookup below is qualified with one of these namespaces, so elements in any
    /// other namespace are not found.
    /// </summary>
    private static readonly XNamespace Samlp = "urn:oasis:names:tc:SAML:2.0:protocol", Saml = "urn:oasis:names:tc:SAML:2.0:assertion", Md = "urn:oasis:names:tc:SAML:2.0:metadata", Ds = "http://www.w3.org/2000/09/xmldsig#";

    public static string CreateBase64AuthnRequest(string requestId)
    {
        // In the IssueInstant format, T and Z are copied literally; Z is correct only because the
        // time comes from UtcNow.
        var xml = new XDocument(
            new XElement(Samlp + "AuthnRequest",
                new XAttribute(XNamespace.Xmlns + "urn", Samlp),
                new XAttribute("ID", requestId),
                new XAttribute("Version", "2.0"),
                new XAttribute("IssueInstant", DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")),
                new XElement(Saml + "Issuer",
                    new XAttribute(XNamespace.Xmlns + "urn1", Saml),
                    new XText(ProGetConfig.Saml.Issuer)
                )
            )
        );

        var xmlRequest = xml.ToString();

        using var ms = new MemoryStream();
        // This writes raw DEFLATE, which is what the redirect binding expects. The stream must be
        // disposed before ToArray, because disposal flushes the last compressed block; leaveOpen
        // keeps the MemoryStream usable after that.
        using (var ds = new DeflateStream(ms, CompressionMode.Compress, true))
        {
            var bytes = PrivobexLib.UTF8Encoding.GetBytes(xmlRequest);
            ds.Write(bytes, 0, bytes.Length);
        }

        return Convert.ToBase64String(ms.ToArray());
    }
    /// <summary>
    /// Escaping is needed because +, / and = in Base64 would be misread in a query string, so ab+/=
    /// becomes ab%2B%2F%3D. A null returnUrl falls back to token.
    /// </summary>
    public static string CreateAuthnRequestUrl(string base64SamlRequest, string returnUrl = "token")
    {
        if (string.IsNullOrEmpty(base64SamlRequest))
        {
            throw new ArgumentNullException(nameof(base64SamlRequest));
        }

        if (string.IsNullOrEmpty(ProGetConfig.Saml.SSOEndpoint))
        {
            throw new InvalidOperationException("SSOEndpoint is not configured.");
        }

        return ProGetConfig.Saml.SSOEndpoint + "?SAMLRequest=" + Uri.EscapeDataString(base64SamlRequest) + "&RelayState=" + Uri.EscapeDataString(returnUrl ?? "token");
    }

    public static SamlAuthnResponse ParseEncodedAuthnResponse(string samlResponseBase64, SamlAttributeConfig config)
    {
        // The response is Base64-decoded but not inflated. If Status, Assertion, Subject,
        // AttributeStatement or Issuer is missing, the chained lookups throw
        // NullReferenceException.
        var xmlResponse = PrivobexLib.UTF8Encoding.GetString(Convert.FromBase64String(samlResponseBase64));

        var xml = XDocument.Parse(xmlResponse);
        var statusCode = xml.Root.Element(Samlp + "Status").Element(Samlp + "StatusCode").Attribute("Value").Value;
        if (!string.Equals(statusCode, "urn:oasis:names:tc:SAML:2.0:status:Success", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("SAML response status code did not indicate success, was: " + statusCode);
        }

        var assertion = xml.Root.Element(Saml + "Assertion");
        var nameId = assertion.Element(Saml + "Subject").Element(Saml + "NameID");
        var attributeStatement = assertion.Element(Saml + "AttributeStatement");
        // Attributes that share a Name are merged in document order, so two Groups attributes
        // holding a and then b, c give [a, b, c]; lookups by name ignore case.
        var attributes = attributeStatement.Elements(Saml + "Attribute")
            .GroupBy(a => a.Attribute("Name").Value)
            .ToDictionary(a => a.Key, a => a.Elements(Saml + "AttributeValue").Select(v => v.Value).ToArray(), StringComparer.OrdinalIgnoreCase);

        // A missing InResponseTo yields null through the explicit string conversion.
        return new SamlAuthnResponse(xmlResponse, xml.Root.Element(Saml + "Issuer").Value, (string)xml.Root.Attribute("InResponseTo"), nameId.Value, config, attributes);
    }

    public static SamlMetadata ParseXmlMetadata(string metadataXml)
    {
        var metadata = XDocument.Parse(metadataXml);

        // Only the first SingleSignOnService with the HTTP-Redirect binding counts. If none
        // matches, the result is null and the check below throws; a match without Location throws
        // NullReferenceException.
        var ssoEndpoint = metadata.Descendants(Md + "SingleSignOnService")
            .FirstOrDefault(e => string.Equals(e.Attribute("Binding").Value, "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", StringComparison.OrdinalIgnoreCase))
            ?.Attribute("Location")
            .Value;

        if (string.IsNullOrEmpty(ssoEndpoint))
        {
            throw new InvalidOperationException("IdP metadata missing SingleSignOnService attribute with HTTP-Redirect binding.");
        }

        // Takes every X509Certificate under an IDPSSODescriptor that is a direct child of the
        // root, whatever key use it is listed under.
        var certs = metadata.Root.Element(Md + "IDPSSODescriptor").Descendants(Ds + "X509Certificate")
            .Select(c => new X509Certificate2(Convert.FromBase64String(c.Value))).ToArray();

        if (!certs.Any())
        {
            throw new InvalidOperationException("No certificates found in IdP metadata.");
        }

        return new SamlMetadata(certs, ssoEndpoint);
    }
    public static async Task<SamlMetadata> ParseXmlMetadataFromUrlAsync(string federationMetadataUrl)
    {
        var httpClient = SDK.CreateHttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, federationMetadataUrl);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/xml"));
        using var response = await httpClient.SendAsync(request).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The status code is logged as an error and the response body at debug level, and then
            // the method throws.
            Logger.Log(Diagnostics.MessageLevel.Error, "Federation metadata URL returned failure error code: " + ((int)response.StatusCode).ToString(), "SAML");            
            var responseContent = await response.Content.ReadAsStringAsync();
            Logger.Log(Diagnostics.MessageLevel.Debug, "Federation Metadata Content of response: " + responseContent, "SAML");
            throw new InvalidOperationException("Federation metadata URL returned failure error code: " + ((int)response.StatusCode).ToString());
        }
        var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        // The reader decodes UTF-8 and disposes the stream when it is disposed; the extraction
        // below repeats the checks in ParseXmlMetadata.
        using var reader = new StreamReader(stream, PrivobexLib.UTF8Encoding);
        var metadata = XDocument.Load(reader);

        var ssoEndpoint = metadata.Descendants(Md + "SingleSignOnService")
        .FirstOrDefault(e => string.Equals(e.Attribute("Binding").Value, "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", StringComparison.OrdinalIgnoreCase))
        ?.Attribute("Location")
        .Value;

        if (string.IsNullOrEmpty(ssoEndpoint))
        {
            throw new InvalidOperationException("IdP metadata missing SingleSignOnService attribute with HTTP-Redirect binding.");
        }

        var certs = metadata.Root.Element(Md + "IDPSSODescriptor").Descendants(Ds + "X509Certificate")
            .Select(c => new X509Certificate2(Convert.FromBase64String(c.Value))).ToArray();

        if (!certs.Any())
        {
            throw new InvalidOperationException("No certificates found in IdP metadata.");
        }

        return new SamlMetadata(certs, ssoEndpoint);
    }
}

/// <summary>
/// Marker attribute with no members; it is allowed once per class and is not inherited, so a
/// derived class needs its own.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class SkipIntegratedAuthenticationAttribute : Attribute
{
}
