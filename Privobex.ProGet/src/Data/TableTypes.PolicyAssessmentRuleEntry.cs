#nullable enable

namespace Privobex.ProGet.Data.TableTypes;

/// <summary>
/// One row of the AssessmentRules_Table argument: the rule code a policy gives one
/// vulnerability assessment type.
/// </summary>
public interface IPolicyAssessmentRuleEntry
{
    int AssessmentType_Id { get; }
    string Rule_Code { get; }
}

public sealed class PolicyAssessmentRuleEntry : IPolicyAssessmentRuleEntry
{
    public int AssessmentType_Id { get; set; }
    public required string Rule_Code { get; set; }
}
