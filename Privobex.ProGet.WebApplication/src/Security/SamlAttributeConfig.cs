/*
 * Holds the three attribute names that SamlAuthnResponse uses as keys into a response's
 * attributes, pairing each constructor argument with a literal fallback name.
 */
namespace Privobex.ProGet.WebApplication.Security;

internal sealed class SamlAttributeConfig
{
    public SamlAttributeConfig(string email, string displayName, string groups)
    {
        this.Email = AH.CoalesceString(email, "Email");
        this.DisplayName = AH.CoalesceString(displayName, "DisplayName");
        this.Groups = AH.CoalesceString(groups, "Groups");
    }

    /// <summary>
    /// Builds a new instance on each access, so configuration changes show up on the next read.
    /// </summary>
    public static SamlAttributeConfig Current => new SamlAttributeConfig(
        ProGetConfig.Saml.EmailAttribute,
        ProGetConfig.Saml.DisplayNameAttribute,
        ProGetConfig.Saml.GroupsAttribute
    );

    public string Email { get; }
    public string DisplayName { get; }
    public string Groups { get; }
}
