/*
 * Turns a stored policy exception row into a matcher that decides whether a package name and
 * version fall under the exception. The constructor reads the row's configuration once and chooses
 * the matchers. The name filter becomes either a wildcard or an exact name. The version filter
 * becomes either a wildcard or a parsed range. Configuration that is invalid, or that will not
 * parse, is recorded in LoadError instead of being thrown. MatchesName and MatchesVersion then
 * test a package against whichever matchers were set.
 */
using System;
using Privobex;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Policies;
using Privobex.Security;
using Privobex.Serialization;

namespace Privobex.ProGet.Policies;

public sealed class PolicyException
{
    /// <summary>
    /// At most one of versionWildcard and range is set; both stay null when the configuration is
    /// invalid or the range fails to parse.
    /// </summary>
    private readonly WildcardMatcher? versionWildcard;
    private readonly AffectedVersionRange? range;

    private readonly WildcardMatcher? nameWildcard;
    private readonly string? exactNameMatch;

    public PolicyException(PolicyExceptions exceptions)
    {
        if (exceptions.PolicyException_Configuration.IsValid)
        {
            var info = exceptions.PolicyException_Configuration.Value!;

            this.PackageNameFilter = info.PackageNameFilter;
            this.VersionFilter = info.VersionRange;
            this.ExpirationDate = info.Expiry;
            this.Exemptions = info.Exemptions ?? PolicyRuleExemptions.None;

            // A null or empty version filter falls to the else branch and uses
            // AffectedVersionRange.All.
            if (!string.IsNullOrEmpty(info.VersionRange))
            {
                if (WildcardMatcher.TryCreate(info.VersionRange, out var versionWildcard))
                {
                    this.versionWildcard = versionWildcard;
                }
                else
                {
                    try
                    {
                        this.range = AffectedVersionRange.Parse(info.VersionRange);
                    }
                    catch (Exception ex)
                    {
                        // A range that fails to parse is reported as a load error and matches no
                        // version.
                        this.LoadError = ex.Message;
                    }
                }
            }
            else
            {
                this.range = AffectedVersionRange.All;
            }

            if (!string.IsNullOrEmpty(info.PackageNameFilter))
            {
                // A filter not accepted as a wildcard is kept as an exact name, compared
                // case-insensitively in MatchesName.
                if (WildcardMatcher.TryCreate(info.PackageNameFilter, out var nameWildcard))
                    this.nameWildcard = nameWildcard;
                else
                    this.exactNameMatch = info.PackageNameFilter;
            }
        }
        else
        {
            // Invalid configuration leaves every matcher null, so MatchesName returns true and
            // MatchesVersion returns false.
            this.LoadError = exceptions.PolicyException_Configuration.ErrorMessage ?? "Invalid exception data";
        }

        this.Id = exceptions.PolicyException_Id;
        this.PolicyId = exceptions.Policy_Id;
    }

    public int Id { get; }
    public int PolicyId { get; }
    public string? PackageNameFilter { get; }
    public string? VersionFilter { get; }
    public DateTime? ExpirationDate { get; }
    public PolicyRuleExemptions Exemptions { get; }
    public string? LoadError { get; }

    public bool MatchesName(string name, string? group)
    {
        // With no name filter configured, every name matches.
        if (this.exactNameMatch != null || this.nameWildcard != null)
        {
            string fullName = name;
            if (!string.IsNullOrEmpty(group))
                fullName = $"{group.AsSpan().TrimEnd('/')}/{name}";

            if (this.exactNameMatch != null)
                return string.Equals(fullName, this.exactNameMatch, StringComparison.OrdinalIgnoreCase);
            else
                return this.nameWildcard!.IsMatch(fullName);
        }

        return true;
    }

    public bool MatchesVersion(PackageVersion version)
    {
        // The wildcard is tested against the version's original string, not its parsed form.
        if (this.versionWildcard != null)
            return this.versionWildcard.IsMatch(version.OriginalString);
        else
            return this.range?.IsVersionAffected(version) ?? false;
    }
}
