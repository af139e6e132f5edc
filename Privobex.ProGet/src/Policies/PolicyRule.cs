namespace Privobex.ProGet.Policies;

/// <summary>
/// What a policy rule makes of a package it matches. The values are shared with
/// <see cref="ComplianceAnalysisResult"/> (the report builder casts one to the other), and a higher
/// value is stricter.
/// </summary>
public enum PolicyRule
{
    Compliant = 0,
    Warn = 1,
    Noncompliant = 2
}
