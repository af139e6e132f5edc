/*
 * Holds the persisted settings of one policy exception, which PolicyException reads to build its
 * name and version matchers.
 */
using System;
using Privobex.Serialization;

namespace Privobex.ProGet.Policies;

public sealed class PolicyExceptionInfo
{
    [Persistent]
    public string? PackageNameFilter { get; set; }

    [Persistent]
    public string? VersionRange { get; set; }

    [Persistent]
    public PolicyRuleExemptions? Exemptions { get; set; }

    [Persistent]
    public DateTime? Expiry { get; set; }
}
