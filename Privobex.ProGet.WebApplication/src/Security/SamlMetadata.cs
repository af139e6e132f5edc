/*
 * Holds the certificates and the HTTP-Redirect endpoint that the SAML metadata parsers extract,
 * storing the passed array as given.
 */
using System.Security.Cryptography.X509Certificates;

namespace Privobex.ProGet.WebApplication.Security;


internal sealed class SamlMetadata
{
    public SamlMetadata(
        X509Certificate2[] certs, string ssoEndpoint

    )
    {
        this.PublicKeys = certs;
        this.SsoEndpoint = ssoEndpoint;
    }

    public X509Certificate2[] PublicKeys { get; }
    public string SsoEndpoint { get; }
}
