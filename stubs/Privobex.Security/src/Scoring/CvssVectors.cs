// Stand-in for the maker's security library (Privobex.Security.Scoring.CvssVectors): the base
// metrics of CVSS vectors (versions 2.0, 3.0, 3.1), parsed from their text.
namespace Privobex.Security.Scoring.CvssVectors;

/// <summary>
/// The metrics of a vector, by abbreviation ("AV") and value code ("N"). Each property gives the
/// value's name ("Network").
/// </summary>
public abstract class CvssVector
{
    private readonly string text;
    private readonly Dictionary<string, string> codes;

    private protected CvssVector(string text, Dictionary<string, string> codes)
    {
        this.text = text;
        this.codes = codes;
    }

    public abstract decimal Version { get; }
    internal abstract decimal BaseScore { get; }
    private protected abstract IReadOnlyDictionary<string, Dictionary<string, string>> Metrics { get; }

    private protected string Code(string metric) => this.codes[metric];
    private protected string Name(string metric) => this.Metrics[metric][this.codes[metric]];

    public override string ToString() => this.text;

    /// <summary>
    /// The value codes of "AB:C/DE:F" when every metric is known, none repeats and all are given.
    /// </summary>
    private protected static Dictionary<string, string>? ParseMetrics(string metricsText, IReadOnlyDictionary<string, Dictionary<string, string>> metrics)
    {
        var codes = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in metricsText.Split('/'))
        {
            var pair = part.Split(':');
            if (pair.Length != 2 || !metrics.TryGetValue(pair[0], out var values) || !values.ContainsKey(pair[1]) || !codes.TryAdd(pair[0], pair[1]))
                return null;
        }

        return codes.Count == metrics.Count ? codes : null;
    }
}

public sealed class CVSS2 : CvssVector
{
    private static readonly Dictionary<string, string> Impact = new() { ["N"] = "None", ["P"] = "Partial", ["C"] = "Complete" };
    private static readonly IReadOnlyDictionary<string, Dictionary<string, string>> metrics = new Dictionary<string, Dictionary<string, string>>
    {
        ["AV"] = new() { ["L"] = "Local", ["A"] = "Adjacent Network", ["N"] = "Network" },
        ["AC"] = new() { ["H"] = "High", ["M"] = "Medium", ["L"] = "Low" },
        ["Au"] = new() { ["M"] = "Multiple", ["S"] = "Single", ["N"] = "None" },
        ["C"] = Impact,
        ["I"] = Impact,
        ["A"] = Impact
    };

    private CVSS2(string text, Dictionary<string, string> codes) : base(text, codes)
    {
    }

    private protected override IReadOnlyDictionary<string, Dictionary<string, string>> Metrics => metrics;

    public override decimal Version => 2.0m;
    public string AccessVector => this.Name("AV");
    public string AccessComplexity => this.Name("AC");
    public string Authentication => this.Name("Au");
    public string Confidentiality => this.Name("C");
    public string Integrity => this.Name("I");
    public string Availability => this.Name("A");

    /// <summary>
    /// The CVSS 2.0 base equation.
    /// </summary>
    internal override decimal BaseScore
    {
        get
        {
            double impact = 10.41 * (1 - (1 - ImpactOf("C")) * (1 - ImpactOf("I")) * (1 - ImpactOf("A")));
            double av = this.Code("AV") switch { "L" => 0.395, "A" => 0.646, _ => 1.0 };
            double ac = this.Code("AC") switch { "H" => 0.35, "M" => 0.61, _ => 0.71 };
            double au = this.Code("Au") switch { "M" => 0.45, "S" => 0.56, _ => 0.704 };
            double exploitability = 20 * av * ac * au;
            double score = ((0.6 * impact) + (0.4 * exploitability) - 1.5) * (impact == 0 ? 0 : 1.176);
            return Math.Round((decimal)score, 1, MidpointRounding.AwayFromZero);

            double ImpactOf(string metric) => this.Code(metric) switch { "P" => 0.275, "C" => 0.660, _ => 0 };
        }
    }

    /// <summary>
    /// "AV:N/AC:L/Au:N/C:P/I:P/A:P", optionally in parentheses or after "CVSS:2.0/".
    /// </summary>
    internal static CVSS2? TryParse(string text)
    {
        var metricsText = text.StartsWith("CVSS:2.0/", StringComparison.Ordinal) ? text[9..] : text.Trim('(', ')');
        var codes = ParseMetrics(metricsText, metrics);
        return codes is null ? null : new CVSS2(text, codes);
    }
}

public sealed class CVSS3 : CvssVector
{
    private static readonly Dictionary<string, string> Impact = new() { ["H"] = "High", ["L"] = "Low", ["N"] = "None" };
    private static readonly IReadOnlyDictionary<string, Dictionary<string, string>> metrics = new Dictionary<string, Dictionary<string, string>>
    {
        ["AV"] = new() { ["N"] = "Network", ["A"] = "Adjacent", ["L"] = "Local", ["P"] = "Physical" },
        ["AC"] = new() { ["L"] = "Low", ["H"] = "High" },
        ["PR"] = new() { ["N"] = "None", ["L"] = "Low", ["H"] = "High" },
        ["UI"] = new() { ["N"] = "None", ["R"] = "Required" },
        ["S"] = new() { ["U"] = "Unchanged", ["C"] = "Changed" },
        ["C"] = Impact,
        ["I"] = Impact,
        ["A"] = Impact
    };
    private readonly decimal version;

    private CVSS3(string text, decimal version, Dictionary<string, string> codes) : base(text, codes) => this.version = version;

    private protected override IReadOnlyDictionary<string, Dictionary<string, string>> Metrics => metrics;

    public override decimal Version => this.version;
    public string AttackVector => this.Name("AV");
    public string AttackComplexity => this.Name("AC");
    public string PrivilegesRequired => this.Name("PR");
    public string UserInteraction => this.Name("UI");
    public string Scope => this.Name("S");
    public string Confidentiality => this.Name("C");
    public string Integrity => this.Name("I");
    public string Availability => this.Name("A");

    internal bool IsNetworkAttack => this.Code("AV") == "N";
    internal bool RequiresUserInteraction => this.Code("UI") == "R";
    internal bool IsHighImpact(string metric) => this.Code(metric) == "H";

    /// <summary>
    /// The CVSS 3.x base equations; 3.0 rounds up to one decimal, 3.1 with the 3.1 Roundup.
    /// </summary>
    internal override decimal BaseScore
    {
        get
        {
            bool changed = this.Code("S") == "C";
            double iss = 1 - (1 - ImpactOf("C")) * (1 - ImpactOf("I")) * (1 - ImpactOf("A"));
            double impact = changed ? 7.52 * (iss - 0.029) - 3.25 * Math.Pow(iss - 0.02, 15) : 6.42 * iss;
            if (impact <= 0)
                return 0;

            double av = this.Code("AV") switch { "N" => 0.85, "A" => 0.62, "L" => 0.55, _ => 0.2 };
            double ac = this.Code("AC") == "L" ? 0.77 : 0.44;
            double pr = this.Code("PR") switch { "N" => 0.85, "L" => changed ? 0.68 : 0.62, _ => changed ? 0.5 : 0.27 };
            double ui = this.Code("UI") == "N" ? 0.85 : 0.62;
            double exploitability = 8.22 * av * ac * pr * ui;
            double score = Math.Min((changed ? 1.08 : 1) * (impact + exploitability), 10);
            return this.version == 3.0m ? Math.Ceiling((decimal)score * 10) / 10 : Roundup(score);

            double ImpactOf(string metric) => this.Code(metric) switch { "H" => 0.56, "L" => 0.22, _ => 0 };
        }
    }

    /// <summary>
    /// The smallest number with one decimal that is not below the input (CVSS 3.1, appendix A).
    /// </summary>
    private static decimal Roundup(double value)
    {
        long scaled = (long)Math.Round(value * 100000);
        return scaled % 10000 == 0 ? scaled / 100000m : (Math.Floor(scaled / 10000m) + 1) / 10m;
    }

    /// <summary>
    /// "CVSS:3.1/AV:N/AC:L/PR:N/UI:N/S:U/C:H/I:H/A:H" (or 3.0).
    /// </summary>
    internal static CVSS3? TryParse(string text)
    {
        decimal version = text.StartsWith("CVSS:3.1/", StringComparison.Ordinal) ? 3.1m : text.StartsWith("CVSS:3.0/", StringComparison.Ordinal) ? 3.0m : 0;
        var codes = version == 0 ? null : ParseMetrics(text[9..], metrics);
        return codes is null ? null : new CVSS3(text, version, codes);
    }
}

/// <summary>
/// A CVSS 4.0 vector. Version 4.0 scores come from the specification's table of macro vectors,
/// which this stand-in does not have, so 4.0 vectors are not scored: CvssScore.TryParse skips
/// them and no instance is made. The type is here for the code that shows one.
/// </summary>
public sealed class CVSS4 : CvssVector
{
    private CVSS4() : base(string.Empty, [])
    {
    }

    public override decimal Version => 4.0m;
    internal override decimal BaseScore => throw new NotSupportedException("CVSS 4.0 vectors are not scored.");
    private protected override IReadOnlyDictionary<string, Dictionary<string, string>> Metrics => new Dictionary<string, Dictionary<string, string>>();

    public string? AttackVector => null;
    public string? AttackComplexity => null;
    public string? AttackRequirements => null;
    public string? PrivilegesRequired => null;
    public string? UserInteraction => null;
    public string? VulnerableSystemConfidentiality => null;
    public string? VulnerableSystemIntegrity => null;
    public string? VulnerableSystemAvailability => null;
    public string? SubsequentSystemConfidentiality => null;
    public string? SubsequentSystemIntegrity => null;
    public string? SubsequentSystemAvailability => null;
    public string? ExploitMaturity => null;
    public string? ConfidentialityRequirements => null;
    public string? IntegrityRequirements => null;
    public string? AvailabilityRequirements => null;
    public string? Safety => null;
    public string? Automatable => null;
    public string? Recovery => null;
    public string? ValueDensity => null;
    public string? VulnerabilityResponseEffort => null;
    public string? ProviderUrgency => null;
}
