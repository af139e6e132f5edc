/*
 * Carries the fields of a parsed SAML response along with its raw decoded XML. It resolves email,
 * display name and groups by looking up the names held in its SamlAttributeConfig.
 */
using Privobex.Serialization;

namespace Privobex.ProGet.WebApplication.Security;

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
    public string SubjectNameID { get; }
    public SamlAttributeConfig AttributeConfig { get; }
    public IReadOnlyDictionary<string, string[]> Attributes { get; }

    /// <summary>
    /// Each of these takes the first value of the configured attribute, or null when that attribute
    /// is absent.
    /// </summary>
    public string DisplayName => this.Attributes.GetValueOrDefault(this.AttributeConfig.DisplayName)?.FirstOrDefault();
    public string Email => this.Attributes.GetValueOrDefault(this.AttributeConfig.Email)?.FirstOrDefault();
    /// <summary>
    /// Reads configuration on every access and is empty when group mapping is off; it is null when
    /// mapping is on but the attribute is absent.
    /// </summary>
    public string[] Groups => ProGetConfig.Saml.MapGroups ? this.Attributes.GetValueOrDefault(this.AttributeConfig.Groups) : [];
}
