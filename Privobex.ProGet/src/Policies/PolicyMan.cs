/*
 * Loads every policy from the database into a lazily cached list and evaluates package compliance
 * against those policies. Callers pick policies by feed or project, and each evaluation sorts them
 * by evaluation priority and then by name. In most rule and setting lookups, a later policy in
 * that order overrides an earlier one. Analysis first checks for known malicious packages, then
 * collects exemptions from matching exceptions, and then runs the license, vulnerability,
 * deprecation, unlisted, aged, recently-published and latest-patch checks. Each check that finds a
 * problem records it in one report builder, which produces the final report. InvalidateCache drops
 * the cached list and makes sure a "Global" policy row exists.
 */
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.RMetadata;
using Privobex.ProGet.Vulnerabilities;
using Privobex.Serialization;

namespace Privobex.ProGet.Policies;

public static class PolicyMan
{
    /// <summary>
    /// Filled on first read of Value by LoadPolicies and kept until InvalidateCache calls
    /// Invalidate, so every accessor below shares the same snapshot.
    /// </summary>
    private static readonly LazyCached<IReadOnlyList<Policy>> policies = new(LoadPolicies);

    /// <summary>
    /// An immutable view of one policy row together with its related feeds, projects, rules and
    /// exceptions, as built by LoadPolicies.
    /// </summary>
    public sealed class Policy
    {
        required public int Id { get; init; }
        required public string Name { get; init; }
        required public string PriorityOverrideCode { get; init; }
        required public IReadOnlyList<LicenseRule> LicenseRules { get; init; }
        required public IReadOnlyList<AssessmentTypeRule> AssessmentTypeRules { get; init; }
        required public PolicyOtherRules OtherRules { get; init; }
        required public RiskProfile RiskProfile { get; init; }

        /// <summary>
        /// All of the feeds this policy applies to.
        /// </summary>
        required public IReadOnlyList<Data.Tables.Feeds> Feeds { get; init; }

        /// <summary>
        /// All of the projects this policy applies to.
        /// </summary>
        required public IReadOnlyList<int> ProjectIds { get; init; }

        /// <summary>
        /// All of the exceptions in this policy.
        /// </summary>
        required public IReadOnlyList<PolicyException> Exceptions { get; init; }

        public bool IsGlobal() => string.Equals(this.Name, "Global", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// A policy counts as a feed policy when its name resolves to a feed in FeedCache, not when
        /// it has entries in Feeds.
        /// </summary>
        public bool IsFeed() => FeedCache.GetFeed(this.Name) is not null;
        public Data.Tables.Feeds? GetFeed() => FeedCache.GetFeed(this.Name);
        /// <summary>
        /// Shared means neither Global nor named after a feed, so a policy can be attached to feeds
        /// through Feeds and still be shared.
        /// </summary>
        public bool IsShared() => !this.IsGlobal() && !this.IsFeed();

        /// <summary>
        /// RiskProfile, Feeds and ProjectIds are not considered, so a policy with only a risk
        /// profile or only attachments still counts as empty.
        /// </summary>
        public bool IsEmpty() => this.AssessmentTypeRules.Count == 0 && this.Exceptions.Count == 0 && this.LicenseRules.Count == 0 && this.OtherRules.AllNull;

        /// <summary>
        /// <para>
        /// Gets the priority that the policy should be evaluated in. Lower numbers are evaluated first. This mostly
        /// used for sharded policies that may have contradictory rules, but it follows a strictness ordering:
        /// </para>
        /// <list type="number">
        /// <item>Global policy</item>
        /// <item>Priority override code as an integer</item>
        /// <item>Shared policy</item>
        /// <item>Feed policy</item>
        /// </list>
        /// </summary>
        public int GetEvaluationPriority()
        {
            // Global always sorts at 3 and feed policies always at 7, whatever their override
            // code.
            if (this.IsGlobal())
                return 3;

            if (this.IsFeed())
                return 7;

            // Only shared policies use the override code. For example, "4" gives 4 (before the
            // default 5), "2" gives 2 (before Global's 3), and an empty or non-numeric code such
            // as "abc" falls back to 5.
            return int.TryParse(this.PriorityOverrideCode, out int pri) ? pri : 5;
        }
    }

    /// <summary>
    /// Pairs a license definition with the compliance rule a policy assigns to it.
    /// </summary>
    public sealed record LicenseRule(LicenseMan.LicenseDefinition License, PolicyRule Rule);
    public sealed record AssessmentTypeRule(PgvdAssessmentTypes AssessmentType, PolicyRule Rule);

    /// <summary>
    /// Unordered snapshot of the cache; callers that depend on precedence must sort it themselves,
    /// as the methods below do.
    /// </summary>
    public static IReadOnlyList<Policy> AllPolicies => policies.Value;

    public static IReadOnlyList<Policy> GetFeedPolicies(FeedId feedId)
    {
        // A policy applies to a feed if it is Global, if it is named after the feed
        // (case-insensitive), or if the feed's id appears in its Feeds list.
        return policies.Value
            .Where(p => p.IsGlobal() || string.Equals(feedId.Name, p.Name, StringComparison.OrdinalIgnoreCase) || p.Feeds.Any(f => (FeedId)f.Feed_Id == feedId))
            .OrderBy(p => p.GetEvaluationPriority())
            .ThenBy(p => p.Name)
            .ToList();
    }

    public static IReadOnlyList<Policy> GetProjectPolicies(int projectId)
    {
        // Only Global policies and policies whose ProjectIds contain the project are returned,
        // sorted the same way as the feed list.
        return policies.Value
            .Where(p => p.IsGlobal() || p.ProjectIds.Contains(projectId))
            .OrderBy(p => p.GetEvaluationPriority())
            .ThenBy(p => p.Name)
            .ToList();
    }

    /// <summary>
    /// Builds the combined risk profile for a feed, a project or the Global policy alone. If both
    /// ids are given, feedId wins and projectId is ignored.
    /// </summary>
    public static RiskProfile GetRiskProfile(int? feedId = null, int? projectId = null)
    {
        // Free, edge-node or invalid licensing gets a default profile without consulting any
        // policy.
        if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            return new RiskProfile();

        // Only Enterprise edition uses feed or project policies; every other edition, and
        // Enterprise with neither id, uses Global policies only.
        var policies = LicensingInformation.IsEnterpriseEdition
            ? feedId != null
                ? GetFeedPolicies(new(feedId.Value))
                : (projectId != null)
                    ? GetProjectPolicies(projectId.Value)
                    : AllPolicies.Where(p => p.IsGlobal())
            : AllPolicies.Where(p => p.IsGlobal());

        // policies will aready be sorted, but this also handles null feeds/projects
        var orderedPolicies = policies
            .OrderBy(p => p.GetEvaluationPriority())
            .ThenBy(p => p.Name)
            .ToList();

        return GetRiskProfile(orderedPolicies);
    }

    /// <summary>
    /// Merges profiles field by field: for each of the five categories, the last policy in the
    /// given order with a non-null value wins. For example, if Global sets Network and Access and a
    /// later feed policy sets only Access, the result has Global's Network and the feed policy's
    /// Access.
    /// </summary>
    public static RiskProfile GetRiskProfile(IReadOnlyList<Policy> orderedPolicies)
    {
        // An empty list returns a default profile, the same as a list whose policies set nothing.
        if (orderedPolicies.Count < 1)
            return new RiskProfile();

        var combinedProfile = new RiskProfile();

        foreach (var sharedPolicy in orderedPolicies)
        {
            if (sharedPolicy.RiskProfile.Network != null)
                combinedProfile.Network = sharedPolicy.RiskProfile.Network;
            if (sharedPolicy.RiskProfile.Access != null)
                combinedProfile.Access = sharedPolicy.RiskProfile.Access;
            if (sharedPolicy.RiskProfile.Outage != null)
                combinedProfile.Outage = sharedPolicy.RiskProfile.Outage;
            if (sharedPolicy.RiskProfile.Breach != null)
                combinedProfile.Breach = sharedPolicy.RiskProfile.Breach;
            if (sharedPolicy.RiskProfile.Tamper != null)
                combinedProfile.Tamper = sharedPolicy.RiskProfile.Tamper;
        }

        return combinedProfile;
    }

    /// <summary>
    /// Reloads policies and makes sure a Global policy exists, creating one in the database when
    /// the reload finds none.
    /// </summary>
    public static void InvalidateCache()
    {
        policies.Invalidate();

        // Reading Value here forces an immediate reload, so the Global check sees current database
        // contents.
        var global = policies.Value.FirstOrDefault(p => p.IsGlobal());

        if (global is null)
        {
            // After creating the row, the cache is invalidated again so the next read loads a list
            // that includes it.
            DB.Policies_CreateOrUpdatePolicy("Global", null, null, null);
            policies.Invalidate();
        }
    }

    /// <summary>
    /// Analyzes a package that has local metadata. The package is also the only source of the
    /// AllowOverride, Deprecated, Listed and Published values used by the analysis.
    /// </summary>
    public static PackageAnalysisReport.Full AnalyzePackage(
        IEnumerable<Policy> policies,
        IPackageMetadata package,
        IEnumerable<LicenseMan.FoundLicense>? foundLicenses,
        IEnumerable<PgvdVulnerability>? vulns,
        int? projectId,
        Func<PackageVersion>? getLatestPatchHandler,
        ILogSink log
    )
    {
        // Passes both the package and its PUrl. Because rMetadata is null, the report is not
        // marked as lacking metadata.
        return Analyze(
            policies,
            package, package.PUrl, // package.PUrl may be different than purl in a namespace upgrade scenario (i.e. different registry)
            null,
            foundLicenses, vulns,
            projectId, getLatestPatchHandler,
            log
        );
    }

    public static PackageAnalysisReport.Full AnalyzePurl(
        IEnumerable<Policy> policies,
        PackageVersionId purl,
        IEnumerable<LicenseMan.FoundLicense>? foundLicenses,
        IEnumerable<PgvdVulnerability>? vulns,
        int? projectId,
        Func<PackageVersion>? getLatestPatchHandler,
        ILogSink log
    )
    {
        // Passing neither a package nor remote metadata makes the builder's missing-metadata flag
        // true, leaves deprecation and unlisted status unknown, and means a malicious match can
        // never be overridden.
        return Analyze(
            policies,
            null, purl,
            null,
            foundLicenses, vulns,
            projectId, getLatestPatchHandler,
            log
        );
    }

    /// <summary>
    /// Analyzes a package known only by remote metadata. That metadata supplies the deprecated and
    /// unlisted values, but there is no publish date, so aged and recently-published rules treat
    /// the date as unknown.
    /// </summary>
    public static PackageAnalysisReport.Full AnalyzeRemoteMetadata(
        IEnumerable<Policy> policies,
        PackageVersionId purl,
        RemotePackageMetadata rMetadata,
        IEnumerable<LicenseMan.FoundLicense>? foundLicenses,
        IEnumerable<PgvdVulnerability>? vulns,
        int? projectId,
        Func<PackageVersion>? getLatestPatchHandler,
        ILogSink log
    )
    {
        return Analyze(
            policies,
            null, purl,
            rMetadata,
            foundLicenses, vulns,
            projectId, getLatestPatchHandler,
            log
        );
    }

    /// <summary>
    /// Shared evaluation core. policies may be in any order because they are re-sorted here, and
    /// later policies in the sorted order take precedence in most lookups.
    /// </summary>
    private static PackageAnalysisReport.Full Analyze(
        IEnumerable<Policy> policies,
        IPackageMetadata? package,
        PackageVersionId purl,
        RemotePackageMetadata? rMetadata,
        IEnumerable<LicenseMan.FoundLicense>? foundLicenses,
        IEnumerable<PgvdVulnerability>? vulns,
        int? projectId,
        Func<PackageVersion>? getLatestPatchHandler,
        ILogSink log
    )
    {
        // The malicious check runs before exceptions, so no policy exception can exempt a known
        // malicious package.
        if (Vulnerabilities.MaliciousPackageMan.IsKnownMaliciousPackage(purl))
        {
            // Only a local package with AllowOverride set to true continues past a malicious
            // match; for purl-only or remote-metadata analysis, package is null and the early
            // return always happens.
            if (package is null || package.AllowOverride != true)
            {
                LogSink.LogWarning(log, "Package is Malicious and thus always Noncompliant; no further analysis will be performed.");
                return new PackageAnalysisReport.Full(ComplianceAnalysisResult.Noncompliant, [new PackageComplianceIssue.Malicious()], foundLicenses, vulns);
            }

            LogSink.LogInformation(log, "Package is Malicious, but forced noncompliance has been overidden by setting AlwaysAllowDownload to True.");
        }

        // SUPER IMPORTANT THAT THIS BOOL IS NEVER SET TO FALSE
        // Basic edition cannot force us to think the user is Enterprise.
        // The reverse can happen (if user is Enterprise, they can force us to think they are Basic).
        bool isBasicEdition = !LicensingInformation.IsEnterpriseEdition;

        // Order policies by Evaluation Priority and then by Name.
        IEnumerable<Policy> orderedPolicies = policies
            .OrderBy(p => p.GetEvaluationPriority())
            .ThenBy(p => p.Name)
            .ToList();

        // On Basic, the first shared policy in priority order is kept and every later shared
        // policy is dropped. Global and feed policies are never removed here.
        if (isBasicEdition)
        {
            // On Basic, only a single shared policy is allowed.
            if (orderedPolicies.Count(i => i.IsShared()) > 1)
            {
                var disabled = orderedPolicies.Where(i => i.IsShared()).Skip(1).ToList();

                LogSink.LogWarning(log, "ProGet Basic only supports one shared policy, ignoring policies: " + string.Join(", ", disabled.Select(p => p.Name)));

                // The cast succeeds because orderedPolicies was built with ToList above; removing
                // from that list also changes every later loop in this method.
                foreach (var remove in disabled)
                    (orderedPolicies as List<Policy>)?.Remove(remove);
            }
        }

        if (orderedPolicies.Count() > 1)
        {
            LogSink.LogDebug(log, "Policies rules will be applied in following order: " + string.Join(", ", orderedPolicies.Select(p => p.Name)));
        }

        // The first argument is true only when there is neither a local package nor remote
        // metadata.
        var reportBuilder = new PackageAnalysisReportBuilder(
            package == null && rMetadata == null,
            foundLicenses, vulns
        );

        // Exemptions is a flag set; each matching, unexpired exception adds its flags with a
        // bitwise OR, so exceptions from different policies combine.
        var exemptions = PolicyRuleExemptions.None;
        if (orderedPolicies.SelectMany(p => p.Exceptions).Any())
        {
            LogSink.LogDebug(log, "Checking exemptions...");
            foreach (var policy in orderedPolicies)
            {
                // The counter resets for each policy, so the Basic limit of three applies per
                // policy and not in total.
                int maxExceptions = isBasicEdition ? 3 : int.MaxValue;
                foreach (var policyException in policy.Exceptions)
                {
                    // The decrement happens before the name match, so the limit counts every
                    // exception in order, matching or not. With a start of 3, the first three pass
                    // (2, 1, 0) and the fourth reaches -1 and is ignored.
                    if (--maxExceptions < 0)
                    {
                        // really should just warn once, but if we only allow three, won't matter anyway
                        LogSink.LogWarning(log, "ProGet Basic only supports three exceptions per policy; ignoring: " + policyException.PackageNameFilter);
                        continue;
                    }

                    if (policyException.MatchesName(purl.Name.Name, purl.Name.Group))
                    {
                        LogSink.LogDebug(log, "Exception on \"" + policy.Name + "\" policy has matching name: " + policyException.PackageNameFilter);

                        // An exception with no version filter matches every version of a matching
                        // name.
                        if (!string.IsNullOrEmpty(policyException.VersionFilter))
                        {
                            var purlVersion = purl.ToVersion();
                            // If the purl's version cannot be parsed, an exception that has a
                            // version filter is skipped rather than applied.
                            if (purlVersion == null)
                            {
                                LogSink.LogDebug(log, $"The version \"{purl.Version}\" cannot be parsed to determine if it matches the filter: " + policyException.VersionFilter);
                                continue;
                            }

                            if (!policyException.MatchesVersion(purlVersion))
                            {
                                LogSink.LogDebug(log, $"Package version {purlVersion} does not match range expression: {policyException.VersionFilter}");
                                continue;
                            }
                            else
                            {
                                LogSink.LogDebug(log, $"Version {purl.Version} matches range expression: " + policyException.VersionFilter);
                            }
                        }

                        // An expiration date at or before the current UTC time disables the
                        // exception, even when name and version match.
                        if (policyException.ExpirationDate is { } expireDate && expireDate <= DateTime.UtcNow)
                        {
                            LogSink.LogDebug(log, "However, it expired on " + expireDate.ToShortDateString() + " and will not be used.");
                            continue;
                        }

                        exemptions |= policyException.Exemptions;
                    }
                }
            }

            if (exemptions != PolicyRuleExemptions.None)
                LogSink.LogInformation(log, $"Package has an exception, which will skip evaluation of: {exemptions}");
        }

        // License Analysis
        if (!exemptions.HasFlag(PolicyRuleExemptions.Licenses) && foundLicenses != null)
        {
            // License analysis is skipped entirely when licenses are exempted or when
            // foundLicenses is null; an empty list, in contrast, is handled as undetectable.
            LogSink.LogDebug(log, "Beginning license rule analysis...");

            // identify proper license settings
            var undectableLicenseRule = PolicyRule.Warn;
            // Defaults are Warn for undetectable and Compliant for unspecified; each policy that
            // sets a value overrides them, so the last one in priority order wins.
            var unspecifiedLicenseRule = PolicyRule.Compliant;
            foreach (var policy in orderedPolicies)
            {
                if (policy.OtherRules.UndectableLicense != null)
                {
                    undectableLicenseRule = policy.OtherRules.UndectableLicense.Value;
                    LogSink.LogDebug(log, $"Policy \"{policy.Name}\" specified undectableLicense={undectableLicenseRule}");
                }
                if (policy.OtherRules.UnspecifiedLicense != null)
                {
                    unspecifiedLicenseRule = policy.OtherRules.UnspecifiedLicense.Value;
                    LogSink.LogDebug(log, $"Policy \"{policy.Name}\" specified unspecifiedLicense={unspecifiedLicenseRule}");
                }
            }
            LogSink.LogDebug(log, $"Default rules: undectableLicense={undectableLicenseRule}, unspecifiedLicense={unspecifiedLicenseRule}");


            if (!foundLicenses.Any())
            {
                // For Maven, this missing-metadata warning is not logged, although the
                // undetectable rule still applies.
                if (package == null && purl.Name.FeedType != FeedType.Maven)
                    LogSink.LogWarning(log, "The package is not cached or local to any feed; without package metadata, license detection is limited.");

                LogSink.LogDebug(log, $"No licenses detected on package; applying undectableLicense rule ({undectableLicenseRule})");
                // The undetectable rule is recorded only when it is more severe than Compliant.
                if (undectableLicenseRule > PolicyRule.Compliant)
                    reportBuilder.SetUndectableLicense(undectableLicenseRule);
            }
            else
            {
                // short lived
                var checkingList = new List<(PolicyRule Rule, LicenseMan.FoundLicense License)>();

                // For each license, every policy is scanned and the last policy with a rule for
                // that license id decides; if none has one, the unspecified rule applies.
                foreach (var lic in foundLicenses)
                {
                    PolicyRule? rule = null;

                    LogSink.LogDebug(log, $"Checking {lic.Definition.Code} against rules...");
                    foreach (var policy in orderedPolicies)
                    {
                        var matching = policy.LicenseRules.FirstOrDefault(l => l.License.Id == lic.Definition.Id);
                        if (matching != null)
                        {
                            LogSink.LogDebug(log, $"Policy \"{policy.Name}\" considers license {matching.Rule}");
                            rule = matching.Rule;
                        }
                    }

                    if (rule is null)
                    {
                        LogSink.LogDebug(log, $"No matching license rules; applying unspecifiedLicense rule ({unspecifiedLicenseRule})");
                        rule = unspecifiedLicenseRule;
                    }

                    checkingList.Add((rule.Value, lic));
                }

                // Licenses are flagged only when every detected license is non-compliant. For
                // example, a package offering one license rated Compliant and another rated
                // Noncompliant gets no license issue, while Warn plus Noncompliant flags both with
                // their own rules.
                if (checkingList.Select(l => l.Rule).All(l => l > PolicyRule.Compliant)) // all licenses are NC if they have a rule that isn't compliant
                {
                    foreach (var lR in checkingList)
                        reportBuilder.SetUnacceptableLicense(lR.Rule, lR.License);
                }
            }

            LogSink.LogDebug(log, "License rule analysis complete.");
        }

        // Vulnerability Analysis
        if (vulns != null && vulns.Any())
        {
            // Each vulnerability is assessed on its own: a ProGet assessment is tried first, then
            // a severity derived from a risk profile, and then a rule is chosen for the result.
            LogSink.LogDebug(log, $"Package has {vulns.Count()} vulnerabilities.");

            LogSink.LogDebug(log, "Beginning vulnerability rule analysis...");
            foreach (var vuln in vulns)
            {
                LogSink.LogDebug(log, $"Checking {vuln.PgvdId} against rules...");

                PgvdAssessment? myAss = null;

                // Only ProGetVulnerability instances carry manual assessments; other
                // vulnerabilities always go straight to risk-profile severity.
                if (vuln is ProGetVulnerability pgvuln)
                {
                    myAss = GetProGetAssessmentToUse(pgvuln, projectId, orderedPolicies, log);
                    if (myAss == null)
                    {
                        LogSink.LogDebug(log, $"Vulnerability was Unassessed.");
                    }
                }

                // This branch also runs when a ProGet vulnerability had no usable assessment, so
                // it falls back to computed severity.
                if (myAss == null)
                {
                    // We don't want to sum the CVSS for each single policy
                    // Only use the Policy we plan to use? But it's difficult to explain if there's a difference between the assessment and what the package has.

                    var applyRp = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
                            ? null
                            : orderedPolicies.Reverse().FirstOrDefault(r => r.RiskProfile != null && (!isBasicEdition || r.IsGlobal()))?.RiskProfile;  // use the winning risk profile (if Basic, only use global)

                    // The winning profile is taken from the last policy in priority order, and on
                    // Basic only from a Global policy. Free, edge-node or invalid licensing always
                    // uses a default profile.
                    var riskProfile = applyRp ?? new RiskProfile();

                    // Severity comes from the vulnerability's category under the chosen profile; a
                    // null result means no severity data, and the vulnerability is handled as
                    // unassessed below.
                    myAss = VulnerabilityMan.AssessSeverity(vuln.GetPvrsCategory(riskProfile));
                    // note that this could still be null (won't apply CVSS if no data)

                    if (myAss == null)
                    {
                        LogSink.LogDebug(log, $"Vulnerability is Unassessed.");
                    }
                    else
                    {
                        LogSink.LogDebug(log, $"Vulnerability is considered {myAss.Name}.");
                    }
                }

                // find rule

                PolicyRule? policy_rule = null;

                // Unassessed vulnerabilities use the last policy that sets an unassessed rule; if
                // no policy sets one, the result is Noncompliant.
                if (myAss == null)
                {
                    // use default
                    if (orderedPolicies.Reverse().FirstOrDefault(r => r.OtherRules.UnassessedVulnerability != null) is { } firstUnassPolicyRule)
                    {
                        policy_rule = firstUnassPolicyRule.OtherRules.UnassessedVulnerability;
                        LogSink.LogDebug(log, $"Policy \"{firstUnassPolicyRule.Name}\" considers Unassessed {policy_rule}");
                    }
                    else
                    {
                        policy_rule = PolicyRule.Noncompliant;
                        LogSink.LogDebug(log, $"No policies override the default ({policy_rule}).");
                    }
                }
                else
                {
                    // An assessed vulnerability first looks for the last policy with a rule for
                    // that exact assessment type; the FirstOrDefault inside cannot be null because
                    // the same predicate matched in the outer search.
                    if (orderedPolicies.Reverse().FirstOrDefault(r => r.AssessmentTypeRules.Any(r => r.AssessmentType.AssessmentType_Id == myAss.AssessmentTypeId)) is { } firstPolicyWithNamedRule)
                    {
                        policy_rule = firstPolicyWithNamedRule.AssessmentTypeRules.FirstOrDefault(r => r.AssessmentType.AssessmentType_Id == myAss.AssessmentTypeId)!.Rule;
                        LogSink.LogDebug(log, $"Policy \"{firstPolicyWithNamedRule.Name}\" considers {myAss.Name} {policy_rule}");
                    }
                    else
                    {
                        // default

                        var eSev = myAss.EmittedSeverity; // NCLMH
                        // Without a matching policy rule, emitted severity decides: N and L are
                        // Compliant, M is Warn, and H and C are Noncompliant. Any other code
                        // yields null, so nothing is recorded.
                        policy_rule = eSev switch
                        {
                            "N" => PolicyRule.Compliant,
                            "L" => PolicyRule.Compliant,
                            "M" => PolicyRule.Warn,
                            "H" => PolicyRule.Noncompliant,
                            "C" => PolicyRule.Noncompliant,
                            _ => null
                        };

                        LogSink.LogDebug(log, $"No policies override the default ({policy_rule}).");
                    }
                }

                // The lifted comparison is false for null, so only a non-null rule stricter than
                // Compliant adds the vulnerability to the report.
                if (policy_rule > PolicyRule.Compliant)
                    reportBuilder.SetVulnerability(policy_rule.Value, vuln);
            }
            LogSink.LogDebug(log, "Vulnerability assessment rule analysis complete.");
        }

        // v26.0 - RETIRED DEPRECATION & UNLISTED FROM BASIC

        bool? deprecated = package is null ? (rMetadata is null ? (bool?)null : rMetadata.Deprecated == true) : package.Deprecated;
        // Without a package, missing remote metadata makes both values null (unknown).
        // Null also occurs when a package's own Deprecated or Listed value is null.
        bool? unlisted = package is null ? (rMetadata is null ? (bool?)null : rMetadata.Listed == false) : !package.Listed;

        // Deprecation Analysis
        if (!exemptions.HasFlag(PolicyRuleExemptions.Deprecation))
        {
            // Unknown status (null) goes through the rule lookup like a deprecated package, so
            // missing metadata can still produce a deprecation result.
            if (deprecated is true or null)
            {
                // Maven packages are evaluated and logged here, but the condition below never
                // records a deprecation result for them.
                if (purl.Name.FeedType == FeedType.Maven)
                {
                    LogSink.LogDebug(log, "Maven feeds do not support deprecation, so this rule will be ignored.");
                }
                else if (deprecated is null)
                {
                    LogSink.LogWarning(log, "The package is not cached or local to any feed; cannot determine if Deprecated.");
                }
                else
                {
                    LogSink.LogDebug(log, "Package is deprecated.");
                }

                PolicyRule? policy_rule = null;

                // The last policy in priority order that sets a deprecation rule wins; if none
                // does, the default is Warn.
                foreach (var policy in orderedPolicies)
                {
                    if (policy.OtherRules.Deprecated != null)
                    {
                        policy_rule = policy.OtherRules.Deprecated;
                        LogSink.LogDebug(log, $"Policy \"{policy.Name}\" considers deprecation {policy_rule}");
                    }
                }

                if (policy_rule == null)
                {
                    // default
                    LogSink.LogDebug(log, $"No policies define a deprecation rule, so default {PolicyRule.Warn} will be used.");
                    policy_rule = PolicyRule.Warn;
                }

                // A rule of Compliant, or a Maven package, leaves the report unchanged.
                if (policy_rule > PolicyRule.Compliant && purl.Name.FeedType != FeedType.Maven)
                    reportBuilder.SetDeprecated(policy_rule.Value);
            }
        }

        // Unlisted Analysis
        if (!exemptions.HasFlag(PolicyRuleExemptions.Unlisted))
        {
            // Uses the same flow as deprecation: null counts as possibly unlisted, Maven is only
            // logged, and Warn is the default.
            if (unlisted is true or null)
            {
                if (purl.Name.FeedType == FeedType.Maven)
                {
                    LogSink.LogDebug(log, "Maven feeds do not support Unlisted, so this rule will be ignored.");
                }
                else if (unlisted is null)
                {
                    LogSink.LogWarning(log, "The package is not cached or local to any feed; cannot determine if Unlisted.");
                }
                else
                {
                    LogSink.LogDebug(log, "Package is Unlisted.");
                }

                PolicyRule? policy_rule = null;

                // The last policy in priority order that sets an unlisted rule wins.
                foreach (var policy in orderedPolicies)
                {
                    if (policy.OtherRules.Unlisted != null)
                    {
                        policy_rule = policy.OtherRules.Unlisted;
                        LogSink.LogDebug(log, $"Policy \"{policy.Name}\" considers unlisted {policy_rule}");
                    }
                }

                if (policy_rule == null)
                {
                    // default
                    LogSink.LogDebug(log, $"No policies define an unlisted rule, so default {PolicyRule.Warn} will be used.");
                    policy_rule = PolicyRule.Warn;
                }

                if (policy_rule > PolicyRule.Compliant && purl.Name.FeedType != FeedType.Maven)
                    reportBuilder.SetUnlisted(policy_rule.Value);
            }
        }

        // Aged Analysis
        if (!exemptions.HasFlag(PolicyRuleExemptions.AgedPackage))
        {
            // A non-null agedRule is the only signal that the check is enabled; agedYears comes
            // from the same policy that supplied the rule.
            PolicyRule? agedRule = null;
            decimal? agedYears = null;

            foreach (var policy in orderedPolicies)
            {
                if (policy.OtherRules.Aged != null)
                {
                    agedRule = policy.OtherRules.Aged;
                    // A policy that sets the rule without a year count uses 3 years.
                    agedYears = policy.OtherRules.AgedYears ?? 3m;
                    LogSink.LogDebug(log, $"Policy \"{policy.Name}\" considers aged packages ({agedYears} years) {agedRule}");
                }
            }

            // On Basic, the check still runs for logging, but the branches below never record an
            // aged result.
            if (isBasicEdition && agedRule != null)
            {
                LogSink.LogWarning(log, "ProGet Basic does not support Aged rules. Instead of setting a compliance result, it will just be logged here.");
            }

            if (agedRule == null)
            {
                LogSink.LogDebug(log, "No policies define a aged or recently published rule, so the published date will not be checked");
            }
            else
            {
                // Only local packages have a publish date; purl-only and remote-metadata analysis
                // always reach the unknown-date branch.
                var published = package is null ? null : package.Published;

                if (published == null)
                {
                    LogSink.LogWarning(log, "The package is not cached or local to any feed; cannot determine Publish Date.");

                    // On non-Basic editions, an unknown publish date still records a result
                    // through the builder using the aged rule.
                    if (isBasicEdition)
                        LogSink.LogDebug(log, "Ignored on Basic edition");
                    else if (agedRule != null)
                        reportBuilder.SetRecentlyPublished(agedRule.Value);
                }
                else if (agedRule != null && agedYears != null)
                {
                    // Years are converted to whole days by truncation. For example, 1.5 years is
                    // 547.5 days, which becomes 547, and the package is aged once that date falls
                    // before today (UTC).
                    var agedDate = published.Value.Date.AddDays((int)(agedYears.Value * 365));
                    if (agedDate < DateTime.UtcNow.Date) // Compare only dates (not times)
                    {
                        LogSink.LogDebug(log, $"Publish date of {published.Value.Date:d} is considered aged.");
                        if (!isBasicEdition)
                            reportBuilder.SetAged(agedRule.Value);
                    }
                }
            }
        }

        // Recently Published Analysis
        if (!exemptions.HasFlag(PolicyRuleExemptions.RecentlyPublished))
        {
            // The last policy in priority order that sets the rule wins, and its day count (30 if
            // unset) goes with it.
            PolicyRule? recentRule = null;
            int? daysOld = null;

            foreach (var policy in orderedPolicies)
            {
                if (policy.OtherRules.RecentlyPublished != null)
                {
                    recentRule = policy.OtherRules.RecentlyPublished;
                    daysOld = policy.OtherRules.RecentlyPublishedDays ?? 30;
                    LogSink.LogDebug(log, $"Policy \"{policy.Name}\" considers recently published ({daysOld} days) {recentRule}");
                }
            }

            // As with aged rules, Basic still evaluates and logs but never records a result.
            if (isBasicEdition && recentRule != null)
            {
                LogSink.LogWarning(log, "ProGet Basic does not support Recently Published rules. Instead of setting a compliance result, it will just be logged here.");
            }

            if (recentRule == null)
            {
                LogSink.LogDebug(log, "No policies define a recently published rule, so the published date will not be checked");
            }
            else
            {
                var published = package is null ? null : package.Published;

                if (published == null)
                {
                    LogSink.LogWarning(log, "The package is not cached or local to any feed; cannot determine Publish Date.");

                    if (isBasicEdition)
                        LogSink.LogDebug(log, "Ignored on Basic edition");
                    else if (recentRule != null)
                        reportBuilder.SetRecentlyPublished(recentRule.Value);
                }
                else if (recentRule != null && daysOld != null)
                {
                    // A package is recent while its publish date plus daysOld is after today. With
                    // 30 days, a package published 10 days ago is recent; one published exactly 30
                    // days ago is not, because the dates are equal.
                    var agedDate = published.Value.Date.AddDays(daysOld.Value);
                    if (agedDate > DateTime.UtcNow.Date) // Compare only dates (not times)
                    {
                        LogSink.LogDebug(log, $"Publish date of {published.Value.Date:d} is considered recently published.");
                        if (!isBasicEdition)
                            reportBuilder.SetRecentlyPublished(recentRule.Value);
                    }
                }
            }
        }

        // Latest Patch Analysis
        if (getLatestPatchHandler != null && !exemptions.HasFlag(PolicyRuleExemptions.LatestPatch))
        {
            // If I am version 30.1.5, and there is a newer version of 30.1.6 but not 30.2.5 and it doesn't break ABI, then it is a recommended update
            // We can't know ABI is broken (even with Semver), so we just check for patch versions.

            PolicyRule? patchRule = null;

            // The check needs a handler, no LatestPatch exemption and a non-Compliant rule from
            // the last policy that sets one.
            foreach (var policy in orderedPolicies)
            {
                if (policy.OtherRules.LatestPatch != null)
                {
                    patchRule = policy.OtherRules.LatestPatch;
                    LogSink.LogDebug(log, $"Policy \"{policy.Name}\" considers LatestPatch {patchRule}");
                }
            }

            if (patchRule == null)
            {
                LogSink.LogDebug(log, "No policies define a latest patch, so latest patch will not be checked.");
            }
            else if (patchRule == PolicyRule.Compliant)
            {
                LogSink.LogDebug(log, "No policies define a latest patch that isn't Compliant, so latest patch will not be checked.");
            }
            else
            {
                LogSink.LogDebug(log, "Checking if Latest Patch Version...");

                // Basic still calls the handler and logs whether a newer patch exists, but does
                // not record a result.
                if (isBasicEdition)
                {
                    LogSink.LogWarning(log, "ProGet Basic does not support the Latest Patch Version rule. Instead of setting a compliance result, it will just be logged here.");
                    // keep going - still want to log to console
                }

                // The handler is called only after every other condition has passed, so any lookup
                // it performs is skipped when the rule is absent or Compliant.
                var latestPatch = getLatestPatchHandler.Invoke();

                // The purl's version string is parsed through latestPatch's ParseOther so the two
                // values can be compared directly; a null handler result counts as already latest.
                if (latestPatch != null && latestPatch > latestPatch.ParseOther(purl.Version)) // all we really care about here is the Patch, for minor and major could run into ABI breaking changes
                {
                    LogSink.LogWarning(log, $"A new patch version ({latestPatch}) is available.");

                    if (!isBasicEdition)
                        reportBuilder.SetLatestPatch(patchRule.Value, latestPatch);
                }
                else
                {
                    LogSink.LogDebug(log, $"Version {purl.Version} is the latest available patch.");
                }
            }
        }

        var report = reportBuilder.ToReport();

        // Any result greater than zero is logged as a warning; a zero result is logged at debug
        // level.
        LogSink.Log(log, report.Result > 0 ? MessageLevel.Warning : MessageLevel.Debug, $"Analysis resulted in a {report.Result} result.");
        return report;
    }

    /// <summary>
    /// Estimates the rule a license would get across all policies, returning the rule and a short
    /// trace text, without any feed or project context.
    /// </summary>
    public static (PolicyRule Rule, string Trace) AnalyzeLicense(int licenseId)
    {
        // Order policies by Evaluation Priority and then by Name.
        var orderedPolicies = AllPolicies
            .OrderBy(p => p.GetEvaluationPriority())
            .ThenBy(p => p.Name)
            .ToList();

        var res = PolicyRule.Compliant;

        // When the only policy is Global, the answer is fixed: that policy's license rule, else
        // its unspecified rule, else Compliant, with the trace "Always …".
        if (orderedPolicies.Count == 1)
        {
            var firstPolicy = orderedPolicies[0];

            if (firstPolicy.IsGlobal())
            {
                var rule = firstPolicy.LicenseRules.FirstOrDefault(r => r.License.Id == licenseId)?.Rule
                    ?? firstPolicy.OtherRules.UnspecifiedLicense ?? PolicyRule.Compliant;

                res = rule;

                return (res, $"Always {res}");
            }
        }

        // Otherwise the result only moves away from Compliant. A Compliant match in a later policy
        // does not undo an earlier Warn, so Global Warn followed by a feed Compliant gives
        // "Conditionally Warn". With no policies at all, the loop never runs and the result is
        // Compliant.
        foreach (var policy in orderedPolicies)
        {
            // For each shared policy, only set the rule if its not compliant

            var rule = policy.OtherRules.UnspecifiedLicense ?? PolicyRule.Compliant;
            // A policy's explicit license rule takes precedence over its own unspecified-license
            // rule.
            var matching = policy.LicenseRules.FirstOrDefault(r => r.License.Id == licenseId)?.Rule;
            if (matching != null)
            {
                if (matching != PolicyRule.Compliant && res != matching)
                    res = matching.Value;
            }
            else
            {
                // The unspecified rule counts only for policies without an explicit rule for this
                // license.
                if (rule is not PolicyRule.Compliant)
                    res = rule;
            }

            // early end
            if (res is PolicyRule.Noncompliant)
                break;
        }

        // Looping stops at Noncompliant, so policies later in priority order are never consulted
        // once that result is reached.
        return (res, $"Conditionally {res}");
    }

    /// <summary>
    /// Builds every Policy from one bulk query result, joining each policy row to its feeds,
    /// projects, license rules, assessment-type rules and exceptions by Policy_Id.
    /// </summary>
    private static List<Policy> LoadPolicies()
    {
        // One call returns all policy-related tables; the joins below filter those in-memory
        // lists.
        var allData = DB.Policies_GetAllPolicyData();

        // The projection chain is deferred until the final ToList, and the inner sequences are
        // materialized by the ToList calls in the Policy initializer. Assessment types are fetched
        // once per policy row inside the first Select.
        var retVal = allData.Policies
            .Select(p => new
            {
                p,
                assTypes = DB.PgvdAssessmentTypes_GetPgvdAssessmentTypes((Privobex.Data.YNIndicator)false).ToDictionary(k => k.AssessmentType_Id)
            })
            .Select(a => new
            {
                a.p,
                a.assTypes,
                feeds = allData.FeedPolicies
                    .Where(fp => fp.Policy_Id == a.p.Policy_Id)
                    .Select(fp => new
                    {
                        fp,
                        feed = FeedCache.GetFeed(fp.Feed_Id)
                    })
                    .Where(c => c.feed is not null)
                    .Select(d => d.feed!)
            })
            .Select(a => new
            {
                a.p,
                a.assTypes,
                a.feeds,
                projectIds = allData.ProjectPolicies
                    .Where(pp => pp.Policy_Id == a.p.Policy_Id)
                    .Select(pp => pp.Project_Id)
            })
            .Select(a => new
            {
                a.p,
                a.assTypes,
                a.feeds,
                a.projectIds,
                licenseRules = allData.PolicyLicenseRules
                    .Where(l => l.Policy_Id == a.p.Policy_Id)
                    .Select(l => new
                    {
                        l,
                        lic = LicenseMan.GetLicenseDefinition(l.License_Id)
                    })
                    .Where(c => c.lic is not null)
                    .Select(d => new LicenseRule(d.lic!, PolicyRules.ToPolicyRule(d.l.Rule_Code)))
            })
            .Select(a => new
            {
                a.p,
                a.feeds,
                a.projectIds,
                a.licenseRules,
                assTypeRules = allData.PolicyAssessmentTypeRules26
                    .Where(r => r.Policy_Id == a.p.Policy_Id)
                    .Where(r => a.assTypes.ContainsKey(r.AssessmentType_Id))
                    .Select(r => new AssessmentTypeRule(a.assTypes[r.AssessmentType_Id], PolicyRules.ToPolicyRule(r.Rule_Code)))
            })
            .Select(a => new
            {
                a.p,
                a.feeds,
                a.projectIds,
                a.licenseRules,
                a.assTypeRules,
                exceptions = allData.PolicyExceptions.Where(e => e.Policy_Id == a.p.Policy_Id)
            })
            .Select(a => new
            {
                a.p,
                a.feeds,
                a.projectIds,
                a.licenseRules,
                a.assTypeRules,
                a.exceptions,
                otherRules = a.p.OtherRules_Configuration == null
                    ? new PolicyOtherRules()
                    : Persistence.DeserializeFromPersistedObjectXml<PolicyOtherRules>(a.p.OtherRules_Configuration, true)
            })
            .Select(a => new
            {
                a.p,
                a.feeds,
                a.projectIds,
                a.licenseRules,
                a.assTypeRules,
                a.exceptions,
                a.otherRules,
                riskProfile = a.p.RiskProfile_Configuration == null
                    ? new RiskProfile()
                    : Persistence.DeserializeFromPersistedObjectXml<RiskProfile>(a.p.RiskProfile_Configuration, true)
            })
            .Select(a => new Policy
            {
                Id = a.p.Policy_Id,
                Name = a.p.Policy_Name,
                PriorityOverrideCode = a.p.PriorityOverride_Code,
                LicenseRules = a.licenseRules.ToList(),
                AssessmentTypeRules = a.assTypeRules.ToList(),
                OtherRules = a.otherRules,
                RiskProfile = a.riskProfile,
                Feeds = a.feeds.ToList(),
                ProjectIds = a.projectIds.ToList(),
                Exceptions = a.exceptions.Select(e => new PolicyException(e)).ToList()
            }).ToList();

        return retVal;
    }

    /// <summary>
    /// Chooses a single manual assessment for a ProGet vulnerability, preferring a project-level
    /// one and then the highest-priority policy, so repeated evaluations pick the same assessment.
    /// </summary>
    private static PgvdAssessment? GetProGetAssessmentToUse(ProGetVulnerability pgvuln, int? projectId, IEnumerable<Policy> orderedPolicies, ILogSink log)
    {
        // Only security assessments effect package compliance.

        // Order assessments to be processed:
        // Project
        // Highest Policy .. Lowest Policy
        // (For each Policy, Shared before Global)

        var allAssessments = pgvuln.GetProGetAssessments().ToList();


        // Project have highest soecificity, so they apply first
        var assessment = projectId != null
            ? allAssessments.FirstOrDefault(a => a.ProjectId == projectId)
            : null;

        // When a project-level assessment exists, the method returns here even if that assessment
        // has expired; the result is then null, and policy-level assessments are not consulted.
        if (assessment != null)
        {
            if (assessment.ExpiryDate is { } expiryDate && expiryDate <= DateTime.UtcNow)
            {
                LogSink.LogDebug(log, $"The project-level {assessment.Name} assessment expired on {assessment.ExpiryDate} and will be ignored.");
                assessment = null;
            }
            else
            {
                LogSink.LogDebug(log, $"The project-level {assessment.Name} assessment will be considered.");
            }

            return assessment;
        }

        // Now, we need to apply a deterministic pick between multiple Assessments of the same risk profile category.
        // So, if folks are evaluating a package by Access, it'll always be the same result.

        foreach (var policy in orderedPolicies.Reverse())
        {
            // Policies are walked from last to first in priority order, so the highest-precedence
            // policy gets the first match; assessments already chosen are not replaced.
            foreach (var assmt in allAssessments)
            {
                // If the assessment is Global it should apply to all global policies
                if (!assmt.IsGlobal || !policy.IsGlobal())
                {
                    // If it's non global, then only a policy matching the Id can use it
                    if (assmt.PolicyId != policy.Id)
                        continue;
                }

                // Expired assessments are skipped before the already-chosen check, so an expired
                // one never blocks a later valid one.
                if (assmt.ExpiryDate is { } expiryDate && expiryDate <= DateTime.UtcNow)
                {
                    LogSink.LogDebug(log, $"The {policy.Name}-level {assmt.Name} assessment expired on {assmt.ExpiryDate} and will be ignored.");
                    continue;
                }

                // After a choice is made, the loops keep running only to log each later match as
                // ignored.
                if (assessment != null)
                {
                    LogSink.LogDebug(log, $"The {policy.Name}-level {assmt.Name} will be ignored.");
                    continue;
                }

                LogSink.LogDebug(log, $"The {policy.Name}-level {assmt.Name} will be considered.");
                assessment = assmt;
            }
        }

        return assessment;
    }
}
