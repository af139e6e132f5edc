using Privobex.Licensing;

#nullable enable

namespace Privobex.ProGet;

/// <summary>
/// A ProGet license key, decoded from its text by the licensing library's <see cref="LicenseKey"/>
/// base, which refuses any key it cannot decode (with a <see cref="LicensingException"/> saying
/// why). The properties are the key's edition and the features it allows.
/// </summary>
public sealed class ProGetLicenseKey(string licenseKey) : LicenseKey(licenseKey)
{
    public ProGetLicenseType LicenseType { get; }
    public DateTime? ExpiresDate { get; }
    public bool HighAvailability { get; }
    public bool LoadBalancing { get; }
    public int EdgeNodeServerCount { get; }
    public bool AllowFreeConnectors { get; }
    public bool Whitelabeling { get; }
}
