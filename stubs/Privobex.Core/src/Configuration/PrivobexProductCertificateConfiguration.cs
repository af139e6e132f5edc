// Stands in for Privobex.Configuration.PrivobexProductCertificateConfiguration from the maker's
// configuration library: where the web server's HTTPS certificate comes from, either a file or a
// certificate store.
using System.Security.Cryptography.X509Certificates;

namespace Privobex.Configuration;

public sealed class PrivobexProductCertificateConfiguration
{
    /// <summary>
    /// Certificate file: PEM (with <see cref="KeyFile"/>) or PKCS#12 (with <see cref="Password"/>).
    /// </summary>
    public string? CertFile { get; set; }
    public string? KeyFile { get; set; }
    public string? Password { get; set; }
    /// <summary>
    /// Store certificate, found by <see cref="Thumbprint"/> or else by <see cref="Subject"/>.
    /// </summary>
    public string? Subject { get; set; }
    public string? Thumbprint { get; set; }
    public StoreLocation Location { get; set; } = StoreLocation.LocalMachine;
    public string? Store { get; set; }
    /// <summary>
    /// Also accept a store certificate that does not validate (for example self-signed).
    /// </summary>
    public bool AllowInvalid { get; set; }
}
