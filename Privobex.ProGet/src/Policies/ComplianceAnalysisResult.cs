namespace Privobex.ProGet.Policies;

/// <summary>
/// The outcome of a package analysis. The first three values are those of <see cref="PolicyRule"/>;
/// the order is that of the stored result codes (C, W, N, I, E), and a higher value wins when
/// results are combined.
/// </summary>
public enum ComplianceAnalysisResult
{
    Compliant = PolicyRule.Compliant,
    Warn = PolicyRule.Warn,
    Noncompliant = PolicyRule.Noncompliant,
    Inconclusive,
    Error
}
