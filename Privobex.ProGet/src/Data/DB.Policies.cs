/*
 * Gathers policy and policy-exception maintenance as static DB members: create-or-update, delete,
 * read all policy data, set a policy's feeds, and replace its assessment and license rules. Every
 * call passes its arguments in order to Context.Default and comes as a synchronous and an
 * asynchronous pair with the same parameters.
 */
using Privobex.Data;
using Privobex.ProGet.Data.Tables;
using TableTypes = Privobex.ProGet.Data.TableTypes;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// PolicyException_Configuration is passed as an opaque string, and PolicyException_Id, when
    /// omitted, goes through as null.
    /// </summary>
    public static int? Policies_CreateOrUpdateException(int? Policy_Id, string? PolicyException_Configuration, int? PolicyException_Id = null)
        => Context.Default.Policies_CreateOrUpdateException(Policy_Id, PolicyException_Configuration, PolicyException_Id);

    public static Task<int?> Policies_CreateOrUpdateExceptionAsync(int? Policy_Id, string? PolicyException_Configuration, int? PolicyException_Id = null)
        => Context.Default.Policies_CreateOrUpdateExceptionAsync(Policy_Id, PolicyException_Configuration, PolicyException_Id);

    /// <summary>
    /// All four descriptive values are strings passed through untouched, so no format checking of
    /// the configuration text happens in this wrapper; Policy_Id defaults to null.
    /// </summary>
    public static int? Policies_CreateOrUpdatePolicy(string? Policy_Name, string? PriorityOverride_Code, string? OtherRules_Configuration, string? RiskProfile_Configuration, int? Policy_Id = null)
        => Context.Default.Policies_CreateOrUpdatePolicy(Policy_Name, PriorityOverride_Code, OtherRules_Configuration, RiskProfile_Configuration, Policy_Id);

    public static Task<int?> Policies_CreateOrUpdatePolicyAsync(string? Policy_Name, string? PriorityOverride_Code, string? OtherRules_Configuration, string? RiskProfile_Configuration, int? Policy_Id = null)
        => Context.Default.Policies_CreateOrUpdatePolicyAsync(Policy_Name, PriorityOverride_Code, OtherRules_Configuration, RiskProfile_Configuration, Policy_Id);

    public static void Policies_DeleteException(int? PolicyException_Id)
        => Context.Default.Policies_DeleteException(PolicyException_Id);

    public static Task Policies_DeleteExceptionAsync(int? PolicyException_Id)
        => Context.Default.Policies_DeleteExceptionAsync(PolicyException_Id);

    public static void Policies_DeletePolicy(int? Policy_Id)
        => Context.Default.Policies_DeletePolicy(Policy_Id);

    public static Task Policies_DeletePolicyAsync(int? Policy_Id)
        => Context.Default.Policies_DeletePolicyAsync(Policy_Id);

    /// <summary>
    /// Takes no arguments and returns a single Outputs object rather than a list, so there is no
    /// ToList step as on the list-returning wrappers.
    /// </summary>
    public static Outputs.Policies_GetAllPolicyData Policies_GetAllPolicyData()
        => Context.Default.Policies_GetAllPolicyData();

    public static Task<Outputs.Policies_GetAllPolicyData> Policies_GetAllPolicyDataAsync()
        => Context.Default.Policies_GetAllPolicyDataAsync();

    /// <param name="Policy_Id">The Policy whose feeds will be updated</param>
    /// <param name="FeedIds_Csv">A list of comma-separated integers representing Feed_Id's to be included in the policy. Any feeds not in the list will be removed. The order will not be changed.</param>
    public static void Policies_SetFeeds(int? Policy_Id, string? FeedIds_Csv)
        => Context.Default.Policies_SetFeeds(Policy_Id, FeedIds_Csv);

    /// <summary>
    /// Takes FeedIds_Csv in the same comma-separated form as the synchronous overload and returns
    /// the Context task without awaiting it.
    /// </summary>
    public static Task Policies_SetFeedsAsync(int? Policy_Id, string? FeedIds_Csv)
        => Context.Default.Policies_SetFeedsAsync(Policy_Id, FeedIds_Csv);

    /// <summary>
    /// The generic parameter lets callers pass any sequence of a type implementing
    /// TableTypes.IPolicyAssessmentRuleEntry without converting it; the sequence is handed on
    /// without being enumerated here, so a lazy query runs, if at all, only when the callee reads
    /// it.
    /// </summary>
    public static void Policies_UpdatePolicyAssessmentRules<TPolicyAssessmentRuleEntry>(int? Policy_Id, IEnumerable<TPolicyAssessmentRuleEntry> AssessmentRules_Table)
        where TPolicyAssessmentRuleEntry : TableTypes.IPolicyAssessmentRuleEntry
        => Context.Default.Policies_UpdatePolicyAssessmentRules(Policy_Id, AssessmentRules_Table);

    public static Task Policies_UpdatePolicyAssessmentRulesAsync<TPolicyAssessmentRuleEntry>(int? Policy_Id, IEnumerable<TPolicyAssessmentRuleEntry> AssessmentRules_Table)
        where TPolicyAssessmentRuleEntry : TableTypes.IPolicyAssessmentRuleEntry
        => Context.Default.Policies_UpdatePolicyAssessmentRulesAsync(Policy_Id, AssessmentRules_Table);

    /// <summary>
    /// Mirrors the assessment-rule update for license rules: entries must implement
    /// TableTypes.IPolicyLicenseRuleEntry, and the sequence is passed on unread.
    /// </summary>
    public static void Policies_UpdatePolicyLicenseRules<TPolicyLicenseRuleEntry>(int? Policy_Id, IEnumerable<TPolicyLicenseRuleEntry> LicenseRules_Table)
        where TPolicyLicenseRuleEntry : TableTypes.IPolicyLicenseRuleEntry
        => Context.Default.Policies_UpdatePolicyLicenseRules(Policy_Id, LicenseRules_Table);

    public static Task Policies_UpdatePolicyLicenseRulesAsync<TPolicyLicenseRuleEntry>(int? Policy_Id, IEnumerable<TPolicyLicenseRuleEntry> LicenseRules_Table)
        where TPolicyLicenseRuleEntry : TableTypes.IPolicyLicenseRuleEntry
        => Context.Default.Policies_UpdatePolicyLicenseRulesAsync(Policy_Id, LicenseRules_Table);
}
