/*
 * Collects the outcome of each policy check for one package and turns it into a Full analysis
 * report. Every Set call raises the overall result, and all but the license and vulnerability
 * calls also raise their own rule field. Nothing is ever lowered, so calls may come in any order
 * and repeats keep the most severe level. License and vulnerability findings also go into Warn or
 * Noncompliant lists, and ToReport lists the issues that fit the final overall level. When the
 * package is not in ProGet, a Noncompliant status, date or license-detection outcome is recorded
 * as Inconclusive and reported as an unknown-data issue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Vulnerabilities;

#nullable enable

namespace Privobex.ProGet.Policies;

public sealed class PackageAnalysisReportBuilder(bool packageNotInProGet, IEnumerable<LicenseMan.FoundLicense>? foundLicenses, IEnumerable<PgvdVulnerability>? vulns)
{
    /// <summary>
    /// Starts at the enum's zero value and only rises. ToReport compares it with Compliant to
    /// decide whether any issues are listed.
    /// </summary>
    private ComplianceAnalysisResult overallResult;

    private ComplianceAnalysisResult deprecated;
    private ComplianceAnalysisResult unlisted;
    private ComplianceAnalysisResult undectableLicense;
    private ComplianceAnalysisResult latestPatch;
    private ComplianceAnalysisResult recentlyPublished;
    private ComplianceAnalysisResult aged;

    private PackageVersion? newerPatchVersion;

    private readonly List<PgvdVulnerability> warnVulnerabilities = new List<PgvdVulnerability>();
    private readonly List<PgvdVulnerability> nonVulnerabilities = new List<PgvdVulnerability>();
    private readonly List<LicenseMan.FoundLicense> warnLicenses = new List<LicenseMan.FoundLicense>();
    private readonly List<LicenseMan.FoundLicense> nonLicenses = new List<LicenseMan.FoundLicense>();

    /// <summary>
    /// EnumerateReasons produces issues lazily, but Full copies them to a list in its constructor.
    /// The reasons therefore reflect the builder's state at the moment ToReport is called.
    /// </summary>
    public PackageAnalysisReport.Full ToReport() => new(
        this.overallResult,
        this.overallResult == ComplianceAnalysisResult.Compliant ? [] : this.EnumerateReasons(),
        foundLicenses,
        vulns
    );

    private IEnumerable<PackageComplianceIssue> EnumerateReasons()
    {
        // Only findings whose level equals the overall result are listed. With a Noncompliant
        // overall result, Warn-level vulnerabilities are left out, and any other overall level,
        // such as Inconclusive, lists none.
        var vulnerabilities = this.overallResult switch
        {
            ComplianceAnalysisResult.Warn => this.warnVulnerabilities,
            ComplianceAnalysisResult.Noncompliant => this.nonVulnerabilities,
            _ => []
        };
        foreach (var v in vulnerabilities)
        {
            yield return new PackageComplianceIssue.Vulnerability(this.overallResult, v);
        }

        var licenses = this.overallResult switch
        {
            ComplianceAnalysisResult.Warn => this.warnLicenses,
            ComplianceAnalysisResult.Noncompliant => this.nonLicenses,
            _ => []
        };
        foreach (var l in licenses)
        {
            yield return new PackageComplianceIssue.UnacceptableLicense(this.overallResult, l.Definition);
        }

        // Without ProGet data, unlisted and deprecated merge into one status-unknown issue, and
        // the two date rules merge into one date-unknown issue, each at the higher of its two
        // levels. For example, unlisted at 0 and deprecated at 2 give one issue at level 2.
        if (packageNotInProGet)
        {
            if ((int)this.unlisted > 0 || (int)this.deprecated > 0)
            {
                yield return new PackageComplianceIssue.PackageStatusUnknown((ComplianceAnalysisResult)Math.Max((int)this.unlisted, (int)this.deprecated));
            }
            if ((int)this.recentlyPublished > 0 || (int)this.aged > 0)
            {
                yield return new PackageComplianceIssue.PublishDateUnknown((ComplianceAnalysisResult)Math.Max((int)this.recentlyPublished, (int)this.aged));
            }
        }
        else
        {
            if ((int)this.unlisted > 0)
            {
                yield return new PackageComplianceIssue.Unlisted(this.unlisted);
            }
            if ((int)this.deprecated > 0)
            {
                yield return new PackageComplianceIssue.Deprecated(this.deprecated);
            }
            // A recently-published finding takes precedence. The aged finding is reported only
            // while recentlyPublished is still zero, and the flag passed marks which case applies.
            if ((int)this.recentlyPublished > 0)
            {
                yield return new PackageComplianceIssue.PublishDate(this.recentlyPublished, false);
            }
            else if ((int)this.aged > 0)
            {
                yield return new PackageComplianceIssue.PublishDate(this.aged, true);
            }
        }

        // Requires both a positive level and a recorded newer version.
        if (this.newerPatchVersion != null && (int)this.latestPatch > 0)
        {
            yield return new PackageComplianceIssue.NewerPatch(this.latestPatch, this.newerPatchVersion);
        }

        if ((int)this.undectableLicense > 0)
        {
            yield return new PackageComplianceIssue.UndectableLicense(this.undectableLicense);
        }
    }

    /// <summary>
    /// Raises only the overall result. The license is kept in the list for its level, and a level
    /// other than Noncompliant or Warn counts toward the overall result without being listed.
    /// </summary>
    public void SetUnacceptableLicense(PolicyRule value, LicenseMan.FoundLicense lic)
    {
        this.SetValue(ref this.overallResult, value);
        if (value == PolicyRule.Noncompliant)
            this.nonLicenses.Add(lic);
        else if (value == PolicyRule.Warn)
            this.warnLicenses.Add(lic);
    }

    public void SetVulnerability(PolicyRule value, PgvdVulnerability vuln)
    {
        this.SetValue(ref this.overallResult, value);
        if (value == PolicyRule.Noncompliant)
            this.nonVulnerabilities.Add(vuln);
        else if (value == PolicyRule.Warn)
            this.warnVulnerabilities.Add(vuln);
    }

    public void SetUndectableLicense(PolicyRule value)
    {
        // Outside ProGet, a Noncompliant outcome is recorded as Inconclusive in both this field
        // and the overall result. The unlisted, deprecated, recently-published and aged setters do
        // the same.
        if (packageNotInProGet && value == PolicyRule.Noncompliant)
            this.SetValueAndOverallResults(ref this.undectableLicense, ComplianceAnalysisResult.Inconclusive);
        else
            this.SetValueAndOverallResults(ref this.undectableLicense, value);
    }

    public void SetUnlisted(PolicyRule value)
    {
        if (packageNotInProGet && value == PolicyRule.Noncompliant)
            this.SetValueAndOverallResults(ref this.unlisted, ComplianceAnalysisResult.Inconclusive);
        else
            this.SetValueAndOverallResults(ref this.unlisted, value);
    }

    public void SetDeprecated(PolicyRule value)
    {
        if (packageNotInProGet && value == PolicyRule.Noncompliant)
            this.SetValueAndOverallResults(ref this.deprecated, ComplianceAnalysisResult.Inconclusive);
        else
            this.SetValueAndOverallResults(ref this.deprecated, value);
    }

    /// <summary>
    /// The level only rises, but the version is replaced on every call, so the version from the
    /// last call is kept.
    /// </summary>
    public void SetLatestPatch(PolicyRule value, PackageVersion otherVersion)
    {
        this.SetValueAndOverallResults(ref this.latestPatch, value);
        this.newerPatchVersion = otherVersion;
    }

    public void SetRecentlyPublished(PolicyRule value)
    {
        if (packageNotInProGet && value == PolicyRule.Noncompliant)
            this.SetValueAndOverallResults(ref this.recentlyPublished, ComplianceAnalysisResult.Inconclusive);
        else
            this.SetValueAndOverallResults(ref this.recentlyPublished, value);
    }

    public void SetAged(PolicyRule value)
    {
        if (packageNotInProGet && value == PolicyRule.Noncompliant)
            this.SetValueAndOverallResults(ref this.aged, ComplianceAnalysisResult.Inconclusive);
        else
            this.SetValueAndOverallResults(ref this.aged, value);
    }

    /// <summary>
    /// The cast maps by underlying number, so each PolicyRule member becomes the
    /// ComplianceAnalysisResult with the same value.
    /// </summary>
    private void SetValueAndOverallResults(ref ComplianceAnalysisResult result, PolicyRule value) => this.SetValueAndOverallResults(ref result, (ComplianceAnalysisResult)value);

    /// <summary>
    /// Raises the field and the overall result independently, each only when value is higher. For
    /// example, a field at 2 with the overall result at 3 and a value of 1 leaves both unchanged.
    /// </summary>
    private void SetValueAndOverallResults(ref ComplianceAnalysisResult result, ComplianceAnalysisResult value)
    {
        if (result < value)
        {
            result = value;
        }
        if (this.overallResult < value)
        {
            this.overallResult = value;
        }
    }

    private void SetValue(ref ComplianceAnalysisResult result, PolicyRule value) => this.SetValue(ref result, (ComplianceAnalysisResult)value);

    private void SetValue(ref ComplianceAnalysisResult result, ComplianceAnalysisResult value)
    {
        if (result < value)
        {
            result = value;
        }
    }
}
