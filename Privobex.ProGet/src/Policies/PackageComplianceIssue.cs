/*
 * Describes the ways a package version can fall short of a compliance policy, as a closed set of
 * nested sealed records. Each case carries a ComplianceAnalysisResult, and some also carry details
 * such as a vulnerability, license, version or age flag. Each case overrides ToString to give a
 * short human-readable message. Because these are records, two issues with equal result and
 * payload compare equal.
 */
using Privobex.ProGet.Vulnerabilities;

namespace Privobex.ProGet.Policies;

/// <summary>
/// Represents a non-compliant condition for a particular package and version.
/// </summary>
public abstract record PackageComplianceIssue(ComplianceAnalysisResult Result)
{
    /// <summary>
    /// Malicious takes no result argument and always reports Noncompliant, unlike every other case
    /// here.
    /// </summary>
    public sealed record Malicious() : PackageComplianceIssue(ComplianceAnalysisResult.Noncompliant)
    {
        public override string ToString() => "Package is Malicious";
    }

    /// <summary>
    /// The caller supplies the result, so an unknown status can be rated at whatever severity the
    /// caller's policy chooses.
    /// </summary>
    public sealed record PackageStatusUnknown(ComplianceAnalysisResult Result) : PackageComplianceIssue(Result)
    {
        public override string ToString() => "Package Status (Unlisted, Deprecated) is unknown";
    }

    public sealed record PublishDateUnknown(ComplianceAnalysisResult Result) : PackageComplianceIssue(Result)
    {
        public override string ToString() => "Publish Date (Recent, Aged) is unknown";
    }


    public sealed record Unlisted(ComplianceAnalysisResult Result) : PackageComplianceIssue(Result)
    {
        public override string ToString() => "Package Status is Unlisted";
    }

    public sealed record Deprecated(ComplianceAnalysisResult Result) : PackageComplianceIssue(Result)
    {
        public override string ToString() => "Package Status is Deprecated";
    }

    /// <summary>
    /// The message shows only Vuln.PgvdId; the rest of the vulnerability stays available through
    /// Vuln.
    /// </summary>
    public sealed record Vulnerability(ComplianceAnalysisResult Result, PgvdVulnerability Vuln) : PackageComplianceIssue(Result)
    {
        public override string ToString() => $"Vulnerability ({Vuln.PgvdId})";
    }

    public sealed record UnacceptableLicense(ComplianceAnalysisResult Result, Licenses.LicenseMan.LicenseDefinition Lic) : PackageComplianceIssue(Result)
    {
        public override string ToString() => $"Vulnerability ({Lic.Code})";
    }


    public sealed record UndectableLicense(ComplianceAnalysisResult Result) : PackageComplianceIssue(Result)
    {
        public override string ToString() => $"No license detected";
    }

    /// <summary>
    /// NewerPatchVersion is put into the message through its own ToString.
    /// </summary>
    public sealed record NewerPatch(ComplianceAnalysisResult Result, PackageVersion NewerPatchVersion) : PackageComplianceIssue(Result)
    {
        public override string ToString() => $"Newer patch version ({NewerPatchVersion}) is Available";
    }

    /// <summary>
    /// One record covers both ages: Aged true gives the aged message, false the recently published
    /// one.
    /// </summary>
    public sealed record PublishDate(ComplianceAnalysisResult Result, bool Aged) : PackageComplianceIssue(Result)
    {
        public override string ToString() => Aged ? $"Package is Aged" : $"Package is Recently Published";
    }
}
