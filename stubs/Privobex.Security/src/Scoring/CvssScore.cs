// Stand-in for the maker's security library (Privobex.Security.Scoring): CVSS scores parsed from
// their vectors, and the PVRS category of a vulnerability.
using Privobex.Security.Scoring.CvssVectors;
using Privobex.Security.Scoring.RiskProfiling;

namespace Privobex.Security.Scoring;

public abstract class CvssScore
{
    private protected CvssScore()
    {
    }

    public abstract decimal Version { get; }
    public abstract decimal BaseScore { get; }

    /// <summary>
    /// Parses one vector or several separated by commas. Versions 2.0, 3.0 and 3.1 are scored;
    /// 4.0 vectors are skipped (see <see cref="CVSS4"/>). False when no vector is given or one is
    /// not a vector.
    /// </summary>
    public static bool TryParse(string? text, out CvssScore[] scores)
    {
        scores = [];
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var parsed = new List<CvssScore>();
        foreach (var vector in text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (vector.StartsWith("CVSS:4.0/", StringComparison.Ordinal))
                continue;

            if (CVSS3.TryParse(vector) is { } v3)
                parsed.Add(new CvssScore<CVSS3>(v3));
            else if (CVSS2.TryParse(vector) is { } v2)
                parsed.Add(new CvssScore<CVSS2>(v2));
            else
                return false;
        }

        scores = [.. parsed];
        return scores.Length > 0;
    }
}

public sealed class CvssScore<TVector> : CvssScore where TVector : CvssVector
{
    internal CvssScore(TVector vector)
    {
        this.Vector = vector;
        this.BaseScore = vector.BaseScore;
    }

    public TVector Vector { get; }
    public override decimal Version => this.Vector.Version;
    public override decimal BaseScore { get; }

    public override string ToString() => this.Vector.ToString();
}

/// <summary>
/// The PVRS category (1 to 5) of a vulnerability: how soon it should be remediated, from its CVSS
/// score tailored by the risk profile. Category 5 is given by the vulnerability data itself.
/// Otherwise the CVSS severity gives the start (low 1, medium 2, high 3, critical 4; no score 2),
/// then one step down each when a network attack meets an internal application, when user
/// interaction or cross-site scripting (CWE-79) meets an application not used in a browser, and
/// when every high impact falls on a tolerable risk; one step up when a high impact falls on an
/// unacceptable risk. The result stays within 1 to 4.
/// </summary>
public sealed class PvrsCategory
{
    public PvrsCategory(CvssScore? cvssScore, IRiskProfile riskProfile, IEnumerable<string>? cwes, bool category5)
    {
        ArgumentNullException.ThrowIfNull(riskProfile);

        this.CvssScore = cvssScore;
        this.Category = category5 ? 5 : Evaluate(cvssScore, riskProfile, cwes ?? []);
    }

    public CvssScore? CvssScore { get; }
    public int Category { get; }

    private static int Evaluate(CvssScore? score, IRiskProfile profile, IEnumerable<string> cwes)
    {
        if (score is null)
            return 2;

        int category = score.BaseScore switch
        {
            >= 9.0m => 4,
            >= 7.0m => 3,
            >= 4.0m => 2,
            _ => 1
        };

        bool browserOnlyWeakness = cwes.Any(c => string.Equals(c, "CWE-79", StringComparison.OrdinalIgnoreCase));
        (bool network, bool userInteraction, bool c, bool i, bool a) = score switch
        {
            CvssScore<CVSS3> v3 => (v3.Vector.IsNetworkAttack, v3.Vector.RequiresUserInteraction, v3.Vector.IsHighImpact("C"), v3.Vector.IsHighImpact("I"), v3.Vector.IsHighImpact("A")),
            CvssScore<CVSS2> v2 => (v2.Vector.AccessVector == "Network", false, v2.Vector.Confidentiality == "Complete", v2.Vector.Integrity == "Complete", v2.Vector.Availability == "Complete"),
            _ => (false, false, false, false, false)
        };

        if (network && profile.NetworkExposure == NetworkExposure.Internal)
            category--;

        if ((userInteraction || browserOnlyWeakness) && profile.AccessInterface == AccessInterface.Unspecified)
            category--;

        var highImpactRisks = new[] { (c, profile.ConfidentialitySensitivity), (i, profile.IntegritySensitivity), (a, profile.AvailabilitySensitivity) }
            .Where(x => x.Item1)
            .Select(x => x.Item2)
            .ToList();

        if (highImpactRisks.Contains(RiskLevel.Unacceptable))
            category++;
        else if (highImpactRisks.Count > 0 && highImpactRisks.All(r => r == RiskLevel.Tolerable))
            category--;

        return Math.Clamp(category, 1, 4);
    }
}
