// Stands in for Privobex.Configuration.PrivobexProductConfigurationFile from the maker's
// configuration library: a product's shared XML configuration file, kept in
// CommonApplicationData/Privobex/SharedConfig/<Product>.config and read by the product itself and
// by the hub.
using System.Security;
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
/// &lt;/PrivobexAppConfig&gt;
/// </code>
/// Missing elements leave their property unset (WebServerEnabled false).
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
            EncryptionKey = string.IsNullOrEmpty(key) ? null : AH.CreateSecureString(key)
        };
    }
}
