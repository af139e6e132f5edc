using System.Data;
using Privobex.Data;

namespace Privobex.ProGet.Data;

partial class DB
{
    partial class Context
    {
        /// <summary>
        /// Async form of Policies_GetAllPolicyData: the same six result sets, read in the same order.
        /// </summary>
        public async Task<Outputs.Policies_GetAllPolicyData> Policies_GetAllPolicyDataAsync()
        {
            // args is kept in a variable so CopyOutputValues can write into the same array after
            // the reads.
            var args = ArgFactory.Policies_GetAllPolicyData();
            // MultipleResults returns all six sets on one reader. The using disposes it when the
            // method ends, after the outputs are copied.
            using var results = await this.ExecuteAsync("Policies_GetAllPolicyData", args, DatabaseCommandReturnType.MultipleResults).ConfigureAwait(false);
            // The object initializer runs in source order. The property order must therefore match
            // the order the procedure returns its sets, and moving one line would read a set as
            // the wrong table type.
            var outputs = new Outputs.Policies_GetAllPolicyData
            {
                Policies = await ReadAndAdvanceAsync<Tables.Policies>(results).ConfigureAwait(false),
                PolicyAssessmentTypeRules26 = await ReadAndAdvanceAsync<Tables.PolicyAssessmentTypeRules26>(results).ConfigureAwait(false),
                PolicyLicenseRules = await ReadAndAdvanceAsync<Tables.PolicyLicenseRules>(results).ConfigureAwait(false),
                PolicyExceptions = await ReadAndAdvanceAsync<Tables.PolicyExceptions>(results).ConfigureAwait(false),
                FeedPolicies = await ReadAndAdvanceAsync<Tables.FeedPolicies>(results).ConfigureAwait(false),
                ProjectPolicies = await ReadAndAdvanceAsync<Tables.ProjectPolicies>(results).ConfigureAwait(false)
            };
            // This runs only after every set has been read, because ADO.NET fills output
            // parameters once the results have been consumed.
            results.CopyOutputValues(args);
            return outputs;
        }
        /// <summary>
        /// FeedIds_Csv is a single string and may be null. Any splitting happens in the procedure.
        /// </summary>
        public void Policies_SetFeeds(int? Policy_Id, string? FeedIds_Csv)
        {
            this.ExecuteNonQuery("Policies_SetFeeds", ArgFactory.Policies_SetFeeds(Policy_Id, FeedIds_Csv));
        }
        public Task Policies_SetFeedsAsync(int? Policy_Id, string? FeedIds_Csv)
        {
            return this.ExecuteNonQueryAsync("Policies_SetFeeds", ArgFactory.Policies_SetFeeds(Policy_Id, FeedIds_Csv));
        }
        /// <summary>
        /// The rule rows go as one generic table argument, so any type implementing
        /// IPolicyAssessmentRuleEntry can be passed without conversion.
        /// </summary>
        public void Policies_UpdatePolicyAssessmentRules<TPolicyAssessmentRuleEntry>(int? Policy_Id, IEnumerable<TPolicyAssessmentRuleEntry> AssessmentRules_Table) where TPolicyAssessmentRuleEntry : TableTypes.IPolicyAssessmentRuleEntry
        {
            this.ExecuteNonQuery("Policies_UpdatePolicyAssessmentRules", ArgFactory.Policies_UpdatePolicyAssessmentRules(Policy_Id, AssessmentRules_Table));
        }
        public Task Policies_UpdatePolicyAssessmentRulesAsync<TPolicyAssessmentRuleEntry>(int? Policy_Id, IEnumerable<TPolicyAssessmentRuleEntry> AssessmentRules_Table) where TPolicyAssessmentRuleEntry : TableTypes.IPolicyAssessmentRuleEntry
        {
            return this.ExecuteNonQueryAsync("Policies_UpdatePolicyAssessmentRules", ArgFactory.Policies_UpdatePolicyAssessmentRules(Policy_Id, AssessmentRules_Table));
        }
        /// <summary>
        /// This has the same shape as the assessment-rule update, but its rows implement
        /// IPolicyLicenseRuleEntry.
        /// </summary>
        public void Policies_UpdatePolicyLicenseRules<TPolicyLicenseRuleEntry>(int? Policy_Id, IEnumerable<TPolicyLicenseRuleEntry> LicenseRules_Table) where TPolicyLicenseRuleEntry : TableTypes.IPolicyLicenseRuleEntry
        {
            this.ExecuteNonQuery("Policies_UpdatePolicyLicenseRules", ArgFactory.Policies_UpdatePolicyLicenseRules(Policy_Id, LicenseRules_Table));
        }
        public Task Policies_UpdatePolicyLicenseRulesAsync<TPolicyLicenseRuleEntry>(int? Policy_Id, IEnumerable<TPolicyLicenseRuleEntry> LicenseRules_Table) where TPolicyLicenseRuleEntry : TableTypes.IPolicyLicenseRuleEntry
        {
            return this.ExecuteNonQueryAsync("Policies_UpdatePolicyLicenseRules", ArgFactory.Policies_UpdatePolicyLicenseRules(Policy_Id, LicenseRules_Table));
        }
    }
}
