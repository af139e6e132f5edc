/*
 * Holds a read-only snapshot of license key and activation status that LicensingInformation caches
 * and uses in its edition checks. One factory copies a validator result and widens the activation
 * grace period with a local seven-day window. The other builds fixed details for an edge node,
 * which has no key at all.
 */
using System;
using Privobex.Licensing;

#nullable enable
namespace Privobex.ProGet.Licensing;

public record ProGetLicenseKeyDetailsFacade
{
    public static ProGetLicenseKeyDetailsFacade CreateFromLicenseDetails(LicenseDetails<ProGetLicenseKey> key)
    {
        return new ProGetLicenseKeyDetailsFacade
        {
            RawLicenseKey = key.RawLicenseKey,
            LicenseKey = key.LicenseKey,
            IsLicenseKeyValid = key.IsLicenseKeyValid,
            IsLicenseKeyExpired = key.IsLicenseKeyExpired,
            LicenseKeyStatusDescription = key.LicenseKeyStatusDescription,
            ActivationCode = key.ActivationCode,
            InActivationGracePeriod = key.InActivationGracePeriod || InLocalGracePeriod(),
            IsActivationCodeValid = key.IsActivationCodeValid,
            ActivationCodeStatusDescription = key.ActivationCodeStatusDescription,
            IsValid = key.IsValid
        };
    }

    public static ProGetLicenseKeyDetailsFacade CreateForEdgeNode()
    {
        // LicenseKey and RawLicenseKey stay null here, so callers that read the key type see null
        // on an edge node.
        return new ProGetLicenseKeyDetailsFacade
        {
            IsLicenseKeyValid = true,
            IsLicenseKeyExpired = false,
            LicenseKeyStatusDescription = "Key not required for Edge Node",
            ActivationCode = null,
            InActivationGracePeriod = false,
            IsActivationCodeValid = true,
            ActivationCodeStatusDescription = "Activation not required",
            IsValid = true
        };
    }

    public string? RawLicenseKey { get; init; }
    public ProGetLicenseKey? LicenseKey { get; init; }
    public bool IsLicenseKeyValid { get; init; }
    public bool IsLicenseKeyExpired { get; init; }
    public string? LicenseKeyStatusDescription { get; init; }
    public string? ActivationCode { get; init; }
    public bool InActivationGracePeriod { get; init; }
    public bool IsActivationCodeValid { get; init; }
    public string? ActivationCodeStatusDescription { get; init; }
    public bool IsValid { get; init; }

    private static bool InLocalGracePeriod()
    {
        // For example, a key added three days ago gives true and one added eight days ago gives
        // false; with no recorded date the result is false.
        var keyAddedDate = ProGetConfig.Licensing.KeyAddedDate;
        if (keyAddedDate.HasValue)
            return DateTime.UtcNow.Subtract(keyAddedDate.GetValueOrDefault()) < TimeSpan.FromDays(7);

        return false;
    }
}
