#nullable enable

namespace Privobex.ProGet.Data.TableTypes;

/// <summary>
/// One row of the LicenseRules_Table argument: the rule code a policy gives one license.
/// </summary>
public interface IPolicyLicenseRuleEntry
{
    int License_Id { get; }
    string Rule_Code { get; }
}

public sealed class PolicyLicenseRuleEntry : IPolicyLicenseRuleEntry
{
    public int License_Id { get; set; }
    public required string Rule_Code { get; set; }
}
