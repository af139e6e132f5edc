/*
 * Represents the result of a package compliance analysis as a result level, detail text and
 * analysis time. It comes in four forms: a fresh Full report, an Error that wraps an exception, a
 * Cached view over a stored analysis row, and an Aggregated merge of several reports. ResultCode
 * maps whichever Result applies back to its stored code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Vulnerabilities;

namespace Privobex.ProGet.Policies;

public abstract class PackageAnalysisReport
{
    public abstract ComplianceAnalysisResult Result { get; }
    public abstract string ResultDetails { get; }
    public abstract DateTime AnalysisDate { get; }

    public string ResultCode => PackageAnalysisResults.GetValue(this.Result);

    /// <summary>
    /// Returns null for an empty list and the lone report itself for a single item, so an
    /// Aggregated wrapper is built only when there are two or more reports to merge.
    /// </summary>
    public static PackageAnalysisReport? Combine(IReadOnlyList<PackageAnalysisReport> reports)
    {
        return reports.Count switch
        {
            0 => null,
            1 => reports[0],
            _ => new PackageAnalysisReport.Aggregated(reports)
        };
    }

    public sealed class Aggregated : PackageAnalysisReport
    {
        private readonly IReadOnlyList<PackageAnalysisReport> reports;

        public Aggregated(IReadOnlyList<PackageAnalysisReport> reports) 
        {
            this.reports = reports;
            // Computed once at construction, so the aggregate reports the oldest analysis time and
            // the highest Result value among its parts. Min and Max throw on an empty list, and
            // Combine never passes one.
            AnalysisDate = this.reports.Min(r => r.AnalysisDate);
            Result = this.reports.Max(r => r.Result);
        }

        public override DateTime AnalysisDate { get; }
        public override ComplianceAnalysisResult Result { get; }
        /// <summary>
        /// Only parts that are not Compliant add details, joined with "; ". When every part is
        /// Compliant, the joined string is empty and is handed to NullIf.
        /// </summary>
        public override string? ResultDetails => ValueHelpers.NullIf(string.Join("; ", this.reports.Where(r => r.Result != ComplianceAnalysisResult.Compliant).Select(r => r.ResultDetails)), "");
    }

    public sealed class Error(Exception ex) : PackageAnalysisReport
    {
        private readonly Exception inner = ex;

        public override ComplianceAnalysisResult Result => ComplianceAnalysisResult.Error;
        public override string ResultDetails => "An unexpected error occurred: " + this.inner.Message;
        /// <summary>
        /// The time is taken in UTC when the Error object is created and stays fixed afterwards.
        /// </summary>
        public override DateTime AnalysisDate { get; } = DateTime.UtcNow;
    }

    public sealed class Full : PackageAnalysisReport
    {
        private readonly ComplianceAnalysisResult result;
        private readonly IEnumerable<LicenseMan.FoundLicense>? foundLicenses;

        public Full(ComplianceAnalysisResult result, IEnumerable<PackageComplianceIssue> issues, IEnumerable<LicenseMan.FoundLicense>? foundLicenses, IEnumerable<PgvdVulnerability>? vulns)
        {
            this.result = result;
            this.foundLicenses = foundLicenses;
            this.AnalysisDate = DateTime.UtcNow;
            this.Issues = issues.ToList();
            this.Vulnerabilities = vulns?.ToList() ?? [];
        }

        public IReadOnlyList<PackageComplianceIssue> Issues;
        public IReadOnlyList<PgvdVulnerability> Vulnerabilities;

        public override ComplianceAnalysisResult Result => this.result;
        public override DateTime AnalysisDate { get; }
        public override string? ResultDetails => string.Join(';', this.Issues);
        /// <summary>
        /// Builds a new list on every read, and a null license sequence gives an empty list.
        /// </summary>
        public IReadOnlyList<LicenseMan.FoundLicense> FoundLicenses => this.foundLicenses?.ToList() ?? [];
    }

    public sealed class Cached(FeedPackageVersionAnalyses data) : PackageAnalysisReport
    {
        /// <summary>
        /// Each member reads the stored row on every access, and the stored result code is
        /// translated back to a ComplianceAnalysisResult here.
        /// </summary>
        public override ComplianceAnalysisResult Result => PackageAnalysisResults.ToComplianceResult(data.Result_Code);
        public override DateTime AnalysisDate => data.Analysis_Date;
        public override string? ResultDetails => data.Detail_Text;
    }
}
