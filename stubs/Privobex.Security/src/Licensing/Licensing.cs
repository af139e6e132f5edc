// Stand-in for the maker's licensing library (Privobex.Licensing). The licence check stays in
// force: no key string ever decodes, so no licence key object is ever made and every key reads as
// invalid; nothing here can be switched to "valid".
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Privobex.Licensing;

/// <summary>
/// The base of a product's licence key type (ProGetLicenseKey): its constructor decodes the key
/// text. This stand-in has no key decoder, so every key is refused with a LicensingException.
/// </summary>
public abstract class LicenseKey
{
    protected LicenseKey(string licenseKey) => Decode(licenseKey);

    internal static void Decode(string? licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            throw new LicensingException("No license key is specified.");

        throw new LicensingException("The license key is not valid.");
    }
}

/// <summary>
/// The status of a licence key and its activation, as the validator found it.
/// </summary>
public sealed class LicenseDetails
{
    public string? RawLicenseKey { get; init; }
    public LicenseKey? LicenseKey { get; init; }
    public bool IsLicenseKeyValid { get; init; }
    public bool IsLicenseKeyExpired { get; init; }
    public string? LicenseKeyStatusDescription { get; init; }
    public string? ActivationCode { get; init; }
    public bool InActivationGracePeriod { get; init; }
    public bool IsActivationCodeValid { get; init; }
    public string? ActivationCodeStatusDescription { get; init; }
    public bool IsValid { get; init; }
}

/// <summary>
/// The status of a licence key of one product's key type. Made from the validator's
/// <see cref="LicenseDetails"/>, whose key (if any) is of that type.
/// </summary>
public sealed class LicenseDetails<TKey> where TKey : LicenseKey
{
    private readonly LicenseDetails details;

    private LicenseDetails(LicenseDetails details) => this.details = details;

    public static implicit operator LicenseDetails<TKey>(LicenseDetails details) => new(details ?? throw new ArgumentNullException(nameof(details)));

    public string? RawLicenseKey => this.details.RawLicenseKey;
    public TKey? LicenseKey => (TKey?)this.details.LicenseKey;
    public bool IsLicenseKeyValid => this.details.IsLicenseKeyValid;
    public bool IsLicenseKeyExpired => this.details.IsLicenseKeyExpired;
    public string? LicenseKeyStatusDescription => this.details.LicenseKeyStatusDescription;
    public string? ActivationCode => this.details.ActivationCode;
    public bool InActivationGracePeriod => this.details.InActivationGracePeriod;
    public bool IsActivationCodeValid => this.details.IsActivationCodeValid;
    public string? ActivationCodeStatusDescription => this.details.ActivationCodeStatusDescription;
    public bool IsValid => this.details.IsValid;
}

public static class LicenseValidator
{
    /// <summary>
    /// An identifier of this machine, sent when asking for an activation code.
    /// </summary>
    public static string MachineUID { get; } = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant())))[..32];

    /// <summary>
    /// The status of a ProGet licence key with its stored activation codes. The key is decoded
    /// first; a key that does not decode (here: every key) is invalid, with the reason as its
    /// description, and cannot be activated.
    /// </summary>
    public static LicenseDetails GetProGetKeyStatus(string? licenseKey, string[] activationCodes)
    {
        try
        {
            LicenseKey.Decode(licenseKey);
        }
        catch (LicensingException ex)
        {
            return new LicenseDetails
            {
                RawLicenseKey = licenseKey,
                LicenseKeyStatusDescription = ex.Message,
                ActivationCode = activationCodes.LastOrDefault(),
                ActivationCodeStatusDescription = "The license key must be valid before it can be activated."
            };
        }

        // Decode refuses every key, so it never returns.
        throw new UnreachableException();
    }

    /// <summary>
    /// An activation code belongs to a valid licence key; no key is valid here, so no code is.
    /// </summary>
    public static bool ValidateActivationCode(string? activationCode, string? licenseKey) => ValidateActivationCode(activationCode, licenseKey, MachineUID);
    public static bool ValidateActivationCode(string? activationCode, string? licenseKey, string machineUID)
    {
        try
        {
            LicenseKey.Decode(licenseKey);
        }
        catch (LicensingException)
        {
            return false;
        }

        throw new UnreachableException();
    }
}

/// <summary>
/// The licence does not allow what was asked; the web module answers it with the licensing page.
/// </summary>
public class LicensingException(string message) : Exception(message)
{
}

/// <summary>
/// The licence key is valid but not activated.
/// </summary>
public sealed class ActivationException(string message) : LicensingException(message)
{
}

/// <summary>
/// The page, handler or method works without a valid licence (licensing and error pages).
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class LicenseNotRequiredAttribute : Attribute
{
}
