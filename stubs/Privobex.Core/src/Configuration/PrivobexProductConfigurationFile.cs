// Stands in for Privobex.Configuration.PrivobexProductConfigurationFile from the maker's
// configuration library: a product's shared XML configuration file, kept in
// CommonApplicationData/Privobex/SharedConfig/<Product>.config and read by the product itself and
// by the hub.
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace Privobex.Configuration;

/// <summary>
/// The root element is PrivobexAppConfig and each setting is a child element named after its
/// property, for example:
/// <code>
/// &lt;PrivobexAppConfig&gt;
///   &lt;PostgresEnabled&gt;true&lt;/PostgresEnabled&gt;
///   &lt;PostgresConnectionString&gt;Host=localhost; Database=proget&lt;/PostgresConnectionString&gt;
///   &lt;WebServerEnabled&gt;true&lt;/WebServerEnabled&gt;
///   &lt;WebServerUrls&gt;http://*:8624/;https://*:8625/&lt;/WebServerUrls&gt;
///   &lt;WebServerCertificate&gt;
///     &lt;Subject&gt;ProGetSelfSigned&lt;/Subject&gt;
///     &lt;Location&gt;CurrentUser&lt;/Location&gt;
///   &lt;/WebServerCertificate&gt;
/// &lt;/PrivobexAppConfig&gt;
/// </code>
/// Missing elements leave their property unset (WebServerEnabled false); unset properties are not
/// written.
/// </summary>
public sealed class PrivobexProductConfigurationFile
{
    public string? ConnectionString { get; set; }
    public string? PostgresConnectionString { get; set; }
    public bool? PostgresEnabled { get; set; }
    public bool WebServerEnabled { get; set; }
    /// <summary>
    /// Written as one element with the URLs separated by semicolons.
    /// </summary>
    public IReadOnlyList<string>? WebServerUrls { get; set; }
    public SecureString? EncryptionKey { get; set; }
    public PrivobexProductCertificateConfiguration? WebServerCertificate { get; set; }
    public bool? IntegratedAuthenticationEnabled { get; set; }
    public bool? UseHttpsRedirection { get; set; }
    public bool? EnableRequestLogging { get; set; }
    public string? RequestLoggingDirectory { get; set; }

    public static PrivobexProductConfigurationFile Load(string fileName)
    {
        using var stream = File.OpenRead(fileName);
        return Load(stream);
    }
    /// <summary>
    /// Throws on text that is not XML, on another root element and on a flag that is not a boolean.
    /// </summary>
    public static PrivobexProductConfigurationFile Load(Stream stream)
    {
        var root = XDocument.Load(stream).Root!;
        if (root.Name.LocalName != "PrivobexAppConfig")
            throw new InvalidDataException($"Expected a PrivobexAppConfig root element, found {root.Name.LocalName}.");

        var key = (string?)root.Element(nameof(EncryptionKey));
        return new PrivobexProductConfigurationFile
        {
            ConnectionString = (string?)root.Element(nameof(ConnectionString)),
            PostgresConnectionString = (string?)root.Element(nameof(PostgresConnectionString)),
            PostgresEnabled = (bool?)root.Element(nameof(PostgresEnabled)),
            WebServerEnabled = (bool?)root.Element(nameof(WebServerEnabled)) ?? false,
            WebServerUrls = ((string?)root.Element(nameof(WebServerUrls)))?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            EncryptionKey = string.IsNullOrEmpty(key) ? null : AH.CreateSecureString(key),
            WebServerCertificate = ReadCertificate(root.Element(nameof(WebServerCertificate))),
            IntegratedAuthenticationEnabled = (bool?)root.Element(nameof(IntegratedAuthenticationEnabled)),
            UseHttpsRedirection = (bool?)root.Element(nameof(UseHttpsRedirection)),
            EnableRequestLogging = (bool?)root.Element(nameof(EnableRequestLogging)),
            RequestLoggingDirectory = (string?)root.Element(nameof(RequestLoggingDirectory))
        };
    }

    public void Save(string fileName)
    {
        using var stream = File.Create(fileName);
        this.Save(stream);
    }
    public void Save(Stream stream)
    {
        var root = new XElement(
            "PrivobexAppConfig",
            Element(nameof(this.ConnectionString), this.ConnectionString),
            Element(nameof(this.PostgresConnectionString), this.PostgresConnectionString),
            Element(nameof(this.PostgresEnabled), this.PostgresEnabled),
            Element(nameof(this.WebServerEnabled), this.WebServerEnabled),
            Element(nameof(this.WebServerUrls), this.WebServerUrls is null ? null : string.Join(';', this.WebServerUrls)),
            Element(nameof(this.EncryptionKey), this.EncryptionKey.Unprotect()),
            this.WebServerCertificate is { } cert ? new XElement(
                nameof(this.WebServerCertificate),
                Element(nameof(cert.CertFile), cert.CertFile),
                Element(nameof(cert.KeyFile), cert.KeyFile),
                Element(nameof(cert.Password), cert.Password),
                Element(nameof(cert.Subject), cert.Subject),
                Element(nameof(cert.Thumbprint), cert.Thumbprint),
                Element(nameof(cert.Location), cert.Location),
                Element(nameof(cert.Store), cert.Store),
                Element(nameof(cert.AllowInvalid), cert.AllowInvalid)
            ) : null,
            Element(nameof(this.IntegratedAuthenticationEnabled), this.IntegratedAuthenticationEnabled),
            Element(nameof(this.UseHttpsRedirection), this.UseHttpsRedirection),
            Element(nameof(this.EnableRequestLogging), this.EnableRequestLogging),
            Element(nameof(this.RequestLoggingDirectory), this.RequestLoggingDirectory)
        );
        new XDocument(root).Save(stream);

        static XElement? Element(string name, object? value) => value is null ? null : new XElement(name, value is bool b ? (b ? "true" : "false") : value);
    }

    private static PrivobexProductCertificateConfiguration? ReadCertificate(XElement? element)
    {
        if (element is null)
            return null;

        var location = (string?)element.Element(nameof(PrivobexProductCertificateConfiguration.Location));
        return new PrivobexProductCertificateConfiguration
        {
            CertFile = (string?)element.Element(nameof(PrivobexProductCertificateConfiguration.CertFile)),
            KeyFile = (string?)element.Element(nameof(PrivobexProductCertificateConfiguration.KeyFile)),
            Password = (string?)element.Element(nameof(PrivobexProductCertificateConfiguration.Password)),
            Subject = (string?)element.Element(nameof(PrivobexProductCertificateConfiguration.Subject)),
            Thumbprint = (string?)element.Element(nameof(PrivobexProductCertificateConfiguration.Thumbprint)),
            Location = string.IsNullOrEmpty(location) ? StoreLocation.LocalMachine : Enum.Parse<StoreLocation>(location, true),
            Store = (string?)element.Element(nameof(PrivobexProductCertificateConfiguration.Store)),
            AllowInvalid = (bool?)element.Element(nameof(PrivobexProductCertificateConfiguration.AllowInvalid)) ?? false
        };
    }
}
