/*
 * Stores five optional risk settings as nullable persisted values, and through the IRiskProfile
 * interface each unset setting falls back to the matching value of IRiskProfile.Default, so
 * interface readers always see a complete profile. Equality works on those resolved values, not on
 * the raw fields.
 */
using Privobex.Security.Scoring.RiskProfiling;
using Privobex.Serialization;

#nullable enable

namespace Privobex.ProGet.Policies;

public sealed class RiskProfile : IRiskProfile, IEquatable<RiskProfile>
{
    /// <inheritdoc cref="IRiskProfile.NetworkExposure"/>
    [Persistent]
    public NetworkExposure? Network { get; set; }
    /// <inheritdoc cref="IRiskProfile.AccessInterface"/>
    [Persistent]
    public AccessInterface? Access { get; set; }
    /// <inheritdoc cref="IRiskProfile.AvailabilitySensitivity"/>
    [Persistent]
    public RiskLevel? Outage { get; set; }
    /// <inheritdoc cref="IRiskProfile.ConfidentialitySensitivity"/>
    [Persistent]
    public RiskLevel? Breach { get; set; }
    /// <inheritdoc cref="IRiskProfile.IntegritySensitivity"/>
    [Persistent]
    public RiskLevel? Tamper { get; set; }

    /// <summary>
    /// True only when none of the five settings has been set.
    /// </summary>
    public bool AllNull => this.Network == null && this.Access == null && this.Outage == null && this.Breach == null && this.Tamper == null;

    NetworkExposure IRiskProfile.NetworkExposure => this.Network ?? IRiskProfile.Default.NetworkExposure;
    AccessInterface IRiskProfile.AccessInterface => this.Access ?? IRiskProfile.Default.AccessInterface;
    RiskLevel IRiskProfile.AvailabilitySensitivity => this.Outage ?? IRiskProfile.Default.AvailabilitySensitivity;
    RiskLevel IRiskProfile.IntegritySensitivity => this.Tamper ?? IRiskProfile.Default.IntegritySensitivity;
    RiskLevel IRiskProfile.ConfidentialitySensitivity => this.Breach ?? IRiskProfile.Default.ConfidentialitySensitivity;

    /// <summary>
    /// A null other is compared as the default profile, so a profile whose settings are unset or
    /// match the defaults counts as equal to null.
    /// </summary>
    bool IEquatable<RiskProfile>.Equals(RiskProfile? other) => Equals(this, other ?? IRiskProfile.Default);
    /// <summary>
    /// Compares resolved values, so a null Network equals a Network explicitly set to the default
    /// exposure.
    /// </summary>
    internal static bool Equals(IRiskProfile a, IRiskProfile b)
    {
        return a.NetworkExposure == b.NetworkExposure
            && a.AccessInterface == b.AccessInterface
            && a.AvailabilitySensitivity == b.AvailabilitySensitivity
            && a.IntegritySensitivity == b.IntegritySensitivity
            && a.ConfidentialitySensitivity == b.ConfidentialitySensitivity;
    }
}
