using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// These names differ from the ArgFactory ones (feedId becomes Feed_Id, allow becomes
    /// Allow_Indicator, rank becomes Rank). The values are passed by position, so the parameter
    /// order here must keep matching ArgFactory.
    /// </summary>
    public static void LicenseRules_CreateOrUpdateLicenseRule(int? feedId, int? licenseId, string Selected_Value = null, string Value3 = null, YNIndicator? allow = null, string rank = null)
        => Context.Default.LicenseRules_CreateOrUpdateLicenseRule(feedId, licenseId, Selected_Value, Value3, allow, rank);

    public static Task LicenseRules_CreateOrUpdateLicenseRuleAsync(int? feedId, int? licenseId, string Selected_Value = null, string Value3 = null, YNIndicator? allow = null, string rank = null)
        => Context.Default.LicenseRules_CreateOrUpdateLicenseRuleAsync(feedId, licenseId, Selected_Value, Value3, allow, rank);

    public static void LicenseRules_DeleteLicenseRule(int? LicenseRule_Id)
        => Context.Default.LicenseRules_DeleteLicenseRule(LicenseRule_Id);

    public static Task LicenseRules_DeleteLicenseRuleAsync(int? LicenseRule_Id)
        => Context.Default.LicenseRules_DeleteLicenseRuleAsync(LicenseRule_Id);

    partial class Context
    {
        /// <summary>
        /// One procedure covers both create and update. Which one happens is left to the procedure;
        /// this method only passes the six values on.
        /// </summary>
        public void LicenseRules_CreateOrUpdateLicenseRule(int? feedId, int? licenseId, string Selected_Value = null, string Value3 = null, YNIndicator? allow = null, string rank = null)
        {
            this.ExecuteNonQuery("LicenseRules_CreateOrUpdateLicenseRule", ArgFactory.LicenseRules_CreateOrUpdateLicenseRule(feedId, licenseId, Selected_Value, Value3, allow, rank));
        }
        public Task LicenseRules_CreateOrUpdateLicenseRuleAsync(int? feedId, int? licenseId, string Selected_Value = null, string Value3 = null, YNIndicator? allow = null, string rank = null)
        {
            return this.ExecuteNonQueryAsync("LicenseRules_CreateOrUpdateLicenseRule", ArgFactory.LicenseRules_CreateOrUpdateLicenseRule(feedId, licenseId, Selected_Value, Value3, allow, rank));
        }
        /// <summary>
        /// Deletes a rule by its own id, not by feed or license.
        /// </summary>
        public void LicenseRules_DeleteLicenseRule(int? LicenseRule_Id)
        {
            this.ExecuteNonQuery("LicenseRules_DeleteLicenseRule", ArgFactory.LicenseRules_DeleteLicenseRule(LicenseRule_Id));
        }
        public Task LicenseRules_DeleteLicenseRuleAsync(int? LicenseRule_Id)
        {
            return this.ExecuteNonQueryAsync("LicenseRules_DeleteLicenseRule", ArgFactory.LicenseRules_DeleteLicenseRule(LicenseRule_Id));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// Only Feed_Id and License_Id have no default; the other four go to the procedure as
            /// null when omitted. Allow_Indicator is sent as AnsiStringFixedLength rather than as a
            /// string or an integer. Rank travels as a string, not a number.
            /// </summary>
            public static GenericDbParameter[] LicenseRules_CreateOrUpdateLicenseRule(
                int? Feed_Id,
                int? License_Id,
                string Selected_Value = null,
                string Value3 = null,
                YNIndicator? Allow_Indicator = null,
                string Rank = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@License_Id", DbType.Int32, -1, ParameterDirection.Input, License_Id),
                    new GenericDbParameter("@Selected_Value", DbType.String, -1, ParameterDirection.Input, Selected_Value),
                    new GenericDbParameter("@Value3", DbType.String, -1, ParameterDirection.Input, Value3),
                    new GenericDbParameter("@Allow_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Allow_Indicator),
                    new GenericDbParameter("@Rank", DbType.String, -1, ParameterDirection.Input, Rank),
                };
            }
            /// <summary>
            /// Sends one Int32 input; a null id is passed on as is.
            /// </summary>
            public static GenericDbParameter[] LicenseRules_DeleteLicenseRule(
                int? LicenseRule_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@LicenseRule_Id", DbType.Int32, -1, ParameterDirection.Input, LicenseRule_Id),
                };
            }
            /// <summary>
            /// Builds the arguments for LicenseRules_GetLicenseRules. Every filter defaults to
            /// null, and both indicators use AnsiStringFixedLength, like Allow_Indicator above.
            /// </summary>
            public static GenericDbParameter[] LicenseRules_GetLicenseRules(
                int? Feed_Id = null,
                YNIndicator? Value1 = null,
                YNIndicator? ApplyToGlobal_Indicator = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Value1", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Value1),
                    new GenericDbParameter("@ApplyToGlobal_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, ApplyToGlobal_Indicator),
                };
            }
        }
    }
}
