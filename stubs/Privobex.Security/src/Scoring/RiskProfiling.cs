// Stand-in for the maker's security library (Privobex.Security.Scoring.RiskProfiling): the risk
// profile an organization states for its applications, used to tailor PVRS categories.
namespace Privobex.Security.Scoring.RiskProfiling;

public enum NetworkExposure
{
    /// <summary>Reachable from the public internet.</summary>
    External,
    /// <summary>Not reachable from the public internet.</summary>
    Internal,
    Public = External,
    Private = Internal
}

public enum AccessInterface
{
    /// <summary>Used mainly through a web browser.</summary>
    WebBrowser,
    /// <summary>Command line, desktop applications and the like.</summary>
    Unspecified,
    Interactive = WebBrowser
}

public enum RiskLevel
{
    /// <summary>No real impact.</summary>
    Tolerable,
    /// <summary>Operations would be impacted.</summary>
    Disruptive,
    /// <summary>Regulatory concerns.</summary>
    Unacceptable,
    Low = Tolerable,
    Medium = Disruptive,
    High = Unacceptable
}

public interface IRiskProfile
{
    /// <summary>
    /// The profile used where none is stated: internal, used through a web browser, and any loss of
    /// availability, integrity or confidentiality disruptive.
    /// </summary>
    static IRiskProfile Default { get; } = new DefaultRiskProfile();

    NetworkExposure NetworkExposure { get; }
    AccessInterface AccessInterface { get; }
    RiskLevel AvailabilitySensitivity { get; }
    RiskLevel IntegritySensitivity { get; }
    RiskLevel ConfidentialitySensitivity { get; }

    private sealed class DefaultRiskProfile : IRiskProfile
    {
        public NetworkExposure NetworkExposure => NetworkExposure.Internal;
        public AccessInterface AccessInterface => AccessInterface.WebBrowser;
        public RiskLevel AvailabilitySensitivity => RiskLevel.Disruptive;
        public RiskLevel IntegritySensitivity => RiskLevel.Disruptive;
        public RiskLevel ConfidentialitySensitivity => RiskLevel.Disruptive;
    }
}
