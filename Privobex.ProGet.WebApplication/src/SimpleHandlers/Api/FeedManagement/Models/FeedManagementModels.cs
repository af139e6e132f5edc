/*
 * Defines plain property-bag models for the feed management API: package access rules, package
 * filters, retention rules and variables. Each model has an empty constructor and a constructor
 * that copies values from the matching Privobex.ProGet.Data.Tables row type. The models hold no
 * logic and share no state; their only job is to reshape a table row into a flat object for
 * output.
 */
using System.Collections.Generic;
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.FeedManagement.Models
{
    /// <summary>
    /// API copy of one package access rule attached to a feed: the feed id, the rule's
    /// Sequence_Number, its name and its configuration string.
    /// </summary>
    public class FeedPackageAccessRulesModel
    {
        /// <summary>
        /// Leaves every property at its default: Feed_Id is 0, and Sequence_Number and the strings
        /// are null.
        /// </summary>
        public FeedPackageAccessRulesModel()
        { }

        /// <summary>
        /// Copies the four fields from the table row one to one. The row's members are read without
        /// a check, so s must not be null.
        /// </summary>
        public FeedPackageAccessRulesModel(Privobex.ProGet.Data.Tables.FeedPackageAccessRules s)
        {
            this.Feed_Id = s.Feed_Id;
            this.PackageAccessRule_Configuration = s.PackageAccessRule_Configuration;
            this.PackageAccessRule_Name = s.PackageAccessRule_Name;
            this.Sequence_Number = s.Sequence_Number;
        }

		public int Feed_Id
		{
		  get;
		  set;
		}

		public int? Sequence_Number
		{
		  get;
		  set;
		}

		public string PackageAccessRule_Name
		{
		  get;
		  set;
		}

		public string PackageAccessRule_Configuration
		{
		  get;
		  set;
		}
    }

    /// <summary>
    /// Same shape and copy rules as FeedPackageAccessRulesModel, applied to a feed's package
    /// filters instead of access rules.
    /// </summary>
    public class FeedPackageFiltersModel
    {
        public FeedPackageFiltersModel()
        { }

        public FeedPackageFiltersModel(Privobex.ProGet.Data.Tables.FeedPackageFilters s)
        {
            this.Feed_Id = s.Feed_Id;
            this.PackageFilter_Configuration = s.PackageFilter_Configuration;
            this.PackageFilter_Name = s.PackageFilter_Name;
            this.Sequence_Number = s.Sequence_Number;
        }

		public int Feed_Id
		{
		  get;
		  set;
		}

		public int? Sequence_Number
		{
		  get;
		  set;
		}

		public string PackageFilter_Name
		{
		  get;
		  set;
		}

		public string PackageFilter_Configuration
		{
		  get;
		  set;
		}
    }


    public class FeedRetentionsJsonModel
    {
        public FeedRetentionsJsonModel()
        { }

        /// <summary>
        /// Flattens one extended retention rule row field by field, including the feed's name and
        /// type name, so each rule carries its feed context.
        /// </summary>
        public FeedRetentionsJsonModel(Privobex.ProGet.Data.Tables.FeedRetentionRules_Extended s)
        {
            this.Feed_Id = s.Feed_Id;
            this.FeedType_Name = s.FeedType_Name;
            this.Feed_Name = s.Feed_Name;
            // The three indicator fields go through an explicit (string) cast instead of a direct
            // assignment, so they are stored and emitted as strings.
            this.DeleteCached_Indicator = (string)s.DeleteCached_Indicator;
            this.DeletePackageIds_Csv = s.DeletePackageIds_Csv;
            this.DeletePrereleaseVersions_Indicator = (string)s.DeletePrereleaseVersions_Indicator;
            this.KeepPackageIds_Csv = s.KeepPackageIds_Csv;
            this.KeepUsedWithin_Days = s.KeepUsedWithin_Days;
            this.KeepVersions_Count = s.KeepVersions_Count;
            this.Sequence_Number = s.Sequence_Number;
            this.SizeExclusive_Indicator = (string)s.SizeExclusive_Indicator;
            this.SizeTrigger_KBytes = s.SizeTrigger_KBytes;
            this.TriggerDownload_Count = s.TriggerDownload_Count;
        }

        public int Feed_Id
        {
            get;
            set;
        }

        public string Feed_Name
        {
            get;
            set;
        }

        public string FeedType_Name
        {
            get;
            set;
        }

        public int? Sequence_Number
        {
            get;
            set;
        }

        public string DeletePrereleaseVersions_Indicator
        {
            get;
            set;
        }

        public int? KeepVersions_Count
        {
            get;
            set;
        }

        public int? KeepUsedWithin_Days
        {
            get;
            set;
        }

        public string DeletePackageIds_Csv
        {
            get;
            set;
        }

        public string KeepPackageIds_Csv
        {
            get;
            set;
        }

        public string DeleteCached_Indicator
        {
            get;
            set;
        }

        public long? SizeTrigger_KBytes
        {
            get;
            set;
        }

        public string SizeExclusive_Indicator
        {
            get;
            set;
        }

        public int? TriggerDownload_Count
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Wraps one stored variable as a dictionary keyed by its name.
    /// </summary>
    public class VariableModel
    {
        /// <summary>
        /// Leaves Variable null; only the other constructor creates the dictionary.
        /// </summary>
        public VariableModel()
        { }

        public VariableModel(Privobex.ProGet.Data.Tables.Variables s)
        {
            this.Variable = new Dictionary<string, string>();
            // Builds a dictionary with exactly one entry: Variable_Name mapped to the text of
            // Variable_Value. Dictionary.Add throws ArgumentNullException if the name is null.
            this.Variable.Add(s.Variable_Name, s.Variable_Value.ToString());
        }

		public Dictionary<string, string> Variable
		{
		  get;
		  set;
		}
    }
}
