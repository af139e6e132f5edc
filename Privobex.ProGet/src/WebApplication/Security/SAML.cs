/*
 * Builds SAML 2.0 authentication requests for the HTTP-Redirect binding and reads identity
 * provider responses and metadata. CreateBase64AuthnRequest makes a deflated, base64 AuthnRequest,
 * and CreateAuthnRequestUrl appends it, with a RelayState, to the configured SSO endpoint.
 * ParseEncodedAuthnResponse decodes the returned response, requires a Success status, and packs
 * the issuer, InResponseTo, NameID and attributes into a SamlAuthnResponse. That object reads
 * DisplayName, Email and Groups from the attributes using the names held by SamlAttributeConfig.
 * The two metadata parsers apply the same extraction to a string or a downloaded document and
 * yield SamlMetadata with the redirect SSO location and the provider's certificates.
 */
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace Privobex.ProGet.WebApplication.Security;

internal static class SAML
{
    private static readonly XNamespace Samlp = XNamespace.Get("urn:oasis:names:tc:SAML:2.0:protocol");
    private static readonly XNamespace Saml = XNamespace.Get("urn:oasis:names:tc:SAML:2.0:assertion");
    private static readonly XNamespace Md = XNamespace.Get("urn:oasis:names:tc:SAML:2.0:metadata");
    private static readonly XNamespace Ds = XNamespace.Get("http://www.w3.org/2000/09/xmldsig#");

    public static string CreateBase64AuthnRequest(string requestId)
    {
        // The request carries requestId as its ID, so a response's InResponseTo, exposed as
        // SamlAuthnResponse.RequestID, can be compared with it.
        var xdoc = new XDocument(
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

        // XDocument.ToString omits the XML declaration, so only the AuthnRequest element is
        // encoded.
        var samlXmlStr = xdoc.ToString();

        using var outStream = new MemoryStream();
        // DeflateStream writes raw DEFLATE with no zlib header, as the redirect binding expects;
        // leaveOpen keeps outStream usable after this block.
        using (var zipStream = new System.IO.Compression.DeflateStream(outStream, System.IO.Compression.CompressionMode.Compress, leaveOpen: true))
        {
            var arr = PrivobexLib.UTF8Encoding.GetBytes(samlXmlStr);
            // The deflate stream must be disposed, which flushes its final block, before outStream
            // is read; reading earlier would give truncated data.
            zipStream.Write(arr, 0, arr.Length);
        }

        // The base64 text is not yet URL-safe; CreateAuthnRequestUrl escapes it.
        return Convert.ToBase64String(outStream.ToArray());
    }

    public static string CreateAuthnRequestUrl(string base64SamlRequest, string returnUrl = "token")
    {
        // A null or empty request is rejected with ArgumentNullException in both cases.
        if (string.IsNullOrEmpty(base64SamlRequest))
        {
            throw new ArgumentNullException("base64SamlRequest");
        }

        if (string.IsNullOrEmpty(ProGetConfig.Saml.SSOEndpoint))
        {
            throw new InvalidOperationException("SSOEndpoint is not configured.");
        }

        // Escaping is needed because base64 uses '+', '/' and '=', e.g. "ab+/=" becomes
        // "ab%2B%2F%3D". A null returnUrl falls back to "token". The endpoint must have no query
        // string of its own, since '?' is appended directly.
        return ProGetConfig.Saml.SSOEndpoint + "?SAMLRequest=" + Uri.EscapeDataString(base64SamlRequest) + "&RelayState=" + Uri.EscapeDataString(returnUrl ?? "token");
    }

    public static SamlAuthnResponse ParseEncodedAuthnResponse(string samlResponseBase64, SamlAttributeConfig config)
    {
        // The response is plain base64 with no inflate step, unlike the outgoing request.
        var rawXml = PrivobexLib.UTF8Encoding.GetString(Convert.FromBase64String(samlResponseBase64));
        var xdoc = XDocument.Parse(rawXml);

        // Each missing element or attribute on this path throws NullReferenceException. The status
        // is compared case-insensitively, and any other value throws with the received code.
        var statusCode = xdoc.Root!.Element(Samlp + "Status")!.Element(Samlp + "StatusCode")!.Attribute("Value")!.Value;
        if (!string.Equals(statusCode, "urn:oasis:names:tc:SAML:2.0:status:Success", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("SAML response status code did not indicate success, was: " + statusCode);
        }

        // Only the first Assertion is read, and it must carry Subject/NameID and an
        // AttributeStatement.
        var assertion = xdoc.Root.Element(Saml + "Assertion")!;
        var nameId = assertion.Element(Saml + "Subject")!.Element(Saml + "NameID")!;

        var att = assertion.Element(Saml + "AttributeStatement")!;
        // Attribute elements sharing a Name are grouped and their values are concatenated in
        // document order. For example, two "Groups" attributes holding "a" and "b" give ["a","b"].
        // Grouping is case-sensitive but the dictionary is not, so names differing only by case
        // make ToDictionary throw ArgumentException.
        var attributes = att.Elements(Saml + "Attribute")
            .GroupBy(a => a.Attribute("Name")!.Value)
            .ToDictionary(a => a.Key, a => a.Elements(Saml + "AttributeValue").Select(v => v.Value).ToArray(), StringComparer.OrdinalIgnoreCase);

        // The Issuer comes from the response root, not the assertion. The explicit string cast
        // yields null when InResponseTo is absent.
        return new(
            rawXml,
            xdoc.Root.Element(Saml + "Issuer")!.Value,
            (string)xdoc.Root.Attribute("InResponseTo"),
            nameId.Value,
            config,
            attributes
        );
    }

    public static SamlMetadata ParseXmlMetadata(string metadataXml)
    {
        var xdoc = XDocument.Parse(metadataXml);
        // Takes the first SingleSignOnService whose Binding is HTTP-Redirect. If any element
        // checked lacks Binding, or the match lacks Location, a NullReferenceException is thrown.
        var redirectUrl = xdoc.Descendants(Md + "SingleSignOnService")
            .FirstOrDefault(e => string.Equals(e.Attribute("Binding")!.Value, "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", StringComparison.OrdinalIgnoreCase))
            ?.Attribute("Location")!.Value;

        if (string.IsNullOrEmpty(redirectUrl))
        {
            throw new InvalidOperationException("IdP metadata missing SingleSignOnService attribute with HTTP-Redirect binding.");
        }

        // The root must contain IDPSSODescriptor directly. Every X509Certificate beneath it is
        // loaded, whatever its key use, and bad base64 throws FormatException.
        var idpCertificates = xdoc.Root!.Element(Md + "IDPSSODescriptor")!.Descendants(Ds + "X509Certificate")
            .Select(c => X509CertificateLoader.LoadCertificate(Convert.FromBase64String(c.Value)))
            .ToArray();

        if (!idpCertificates.Any())
        {
            throw new InvalidOperationException("No certificates found in IdP metadata.");
        }

        return new SamlMetadata(idpCertificates, redirectUrl);
    }

    public static async Task<SamlMetadata> ParseXmlMetadataFromUrlAsync(string federationMetadataUrl)
    {
        var client = Privobex.SDK.CreateHttpClient();

        using var request = new HttpRequestMessage(HttpMethod.Get, federationMetadataUrl);
        // Both XML media types are offered so the server can answer with either.
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/xml"));
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/xml"));

        using var response = await client.SendAsync(request).ConfigureAwait(false);
        // On failure the status code is logged at Error level and the body at Debug level before
        // throwing.
        if (!response.IsSuccessStatusCode)
        {
            Logger.Log(MessageLevel.Error, "Federation metadata URL returned failure error code: " + (int)response.StatusCode, "SAML");
            var respText = await response.Content.ReadAsStringAsync();
            Logger.Log(MessageLevel.Debug, "Federation Metadata Content of response: " + respText, "SAML");
            throw new InvalidOperationException("Federation metadata URL returned failure error code: " + (int)response.StatusCode);
        }
        var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        // The body is decoded as UTF-8 whatever charset the response declares; the extraction
        // below matches ParseXmlMetadata.
        using var sr = new StreamReader(stream, PrivobexLib.UTF8Encoding);
        var xdoc = XDocument.Load(sr);
        var redirectUrl = xdoc.Descendants(Md + "SingleSignOnService")
            .FirstOrDefault(e => string.Equals(e.Attribute("Binding")!.Value, "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", StringComparison.OrdinalIgnoreCase))
            ?.Attribute("Location")!.Value;

        if (string.IsNullOrEmpty(redirectUrl))
        {
            throw new InvalidOperationException("IdP metadata missing SingleSignOnService attribute with HTTP-Redirect binding.");
        }

        var idpCertificates = xdoc.Root!.Element(Md + "IDPSSODescriptor")!.Descendants(Ds + "X509Certificate")
            .Select(c => X509CertificateLoader.LoadCertificate(Convert.FromBase64String(c.Value)))
            .ToArray();

        if (!idpCertificates.Any())
        {
            throw new InvalidOperationException("No certificates found in IdP metadata.");
        }

        return new SamlMetadata(idpCertificates, redirectUrl);
    }
}

internal sealed class SamlAttributeConfig
{
    /// <summary>
    /// A new instance is built on each read, so the next parse sees current configuration values.
    /// </summary>
    public static SamlAttributeConfig Current => new(ProGetConfig.Saml.EmailAttribute, ProGetConfig.Saml.DisplayNameAttribute, ProGetConfig.Saml.GroupsAttribute);

    public SamlAttributeConfig(string email, string displayName, string groups)
    {
        this.Email = AH.CoalesceString(email, "Email");
        this.DisplayName = AH.CoalesceString(displayName, "DisplayName");
        this.Groups = AH.CoalesceString(groups, "Groups");
    }

    public string Email { get; }
    public string DisplayName { get; }
    public string Groups { get; }
}
/// <summary>
/// Holds the decoded response XML with the values read from it. Attribute lookups are
/// case-insensitive because of how ParseEncodedAuthnResponse builds the dictionary.
/// </summary>
internal sealed class SamlAuthnResponse
{
    internal SamlAuthnResponse(string decodedResponse, string issuer, string requestId, string nameId, SamlAttributeConfig attributeConfig, IReadOnlyDictionary<string, string[]> attributes)
    {
        this.DecodedResponse = decodedResponse;
        this.Issuer = issuer;
        this.RequestID = requestId;
        this.SubjectNameID = nameId;
        this.AttributeConfig = attributeConfig;
        this.Attributes = attributes;
    }

    public string DecodedResponse { get; }
    public string Issuer { get; }
    public string RequestID { get; }
    public string? SubjectNameID { get; }
    public SamlAttributeConfig AttributeConfig { get; }
    public IReadOnlyDictionary<string, string[]> Attributes { get; }

    public string? DisplayName
    {
        get
        {
            // Takes the first value of the configured display-name attribute, or null when it is
            // absent or empty.
            var values = this.Attributes.GetValueOrDefault(this.AttributeConfig.DisplayName);
            return values?.FirstOrDefault();
        }
    }
    public string? Email
    {
        get
        {
            var values = this.Attributes.GetValueOrDefault(this.AttributeConfig.Email);
            return values?.FirstOrDefault();
        }
    }
    public string[] Groups
    {
        get
        {
            // When group mapping is off, no groups are reported even if the attribute is present.
            if (!ProGetConfig.Saml.MapGroups)
                return Array.Empty<string>();

            return this.Attributes.GetValueOrDefault(this.AttributeConfig.Groups) ?? Array.Empty<string>();
        }
    }
}

/// <summary>
/// Carries what ParseXmlMetadata extracts: the provider's certificates and its HTTP-Redirect SSO
/// location.
/// </summary>
internal sealed class SamlMetadata
{
    public SamlMetadata(X509Certificate2[] certs, string ssoEndpoint)
    {
        this.PublicKeys = certs;
        this.SsoEndpoint = ssoEndpoint;
    }

    public X509Certificate2[] PublicKeys { get; }
    public string SsoEndpoint { get; }
}
