using Privobex.Serialization;

namespace Privobex.ProGet.Feeds
{
    public class FeedConfig : IMissingPersistentPropertyHandler
    {
        /// <summary>
        /// Layout configuration for the feed home page.
        /// Default value is null.
        /// </summary>
        [Persistent]
        public FeedLayoutConfig? LayoutConfig { get; set; }

        /// <summary>
        /// Gets or sets a value indicating which feed this feed would like to be promoted to.
        /// Default value is null.
        /// </summary>
        [Persistent]
        public int? PromoteToFeedId { get; set; }

        /// <summary>
        /// Gets or sets a value that indicates which usage instructions the user has chosen to never display.
        /// Default value is null (meaning all usage instructions are shown).
        /// </summary>
        [Persistent]
        public string[]? HiddenUsageInstructionNames { get; set; }

        /// <summary>
        /// Gets or sets a value that indicates which install instructions the user has chosen to never display.
        /// Default value is null (meaning all install instructions are shown).
        /// </summary>
        [Persistent]
        public string[]? HiddenPackageInstallInstructionNames { get; set; }

        [Persistent]
        public bool? Migration23Skipped { get; set; }

        [Persistent]
        public bool? MigratedTo23 { get; set; }

        [Persistent]
        public bool RetentionRulesEnabled { get; set; } = false;

        [Persistent]
        public int? DeletionRecordRetentionPeriod { get; set; } = null;

        [Persistent]
        public FeedUsage? FeedUsage { get; set; }

        [Persistent]
        public FeedFeatures FeedFeatures { get; set; }

        [Persistent]
        public FeedTips FeedTipsCleared { get; set; }

        [Persistent]
        public FeedTips FeedTipsEligible { get; set; }

        /// <summary>
        /// Gets or sets options for periodic integrity checks of this feed.
        /// </summary>
        [Persistent]
        public FeedIntegrityCheckOptions? IntegrityCheck { get; set; }

        [Persistent]
        public string? StorageQuota { get; set; }

        /// <summary>
        /// Returns this when already the requested type; otherwise copies only base FeedConfig
        /// properties whose runtime type exactly equals the declared (or underlying nullable) type, so null values and
        /// subclass-typed values are not carried over.
        /// </summary>
        public TConfig EnsureType<TConfig>() where TConfig : FeedConfig, new()
        {
            if (this is TConfig)
                return (TConfig)this;

            var newConfig = new TConfig();

            // copy properties to new instance
            foreach (var p in typeof(FeedConfig).GetProperties()!)
            {
                var value = p.GetValue(this);
                if (value != null && value.GetType() == (Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType))
                    p.SetValue(newConfig, p.GetValue(this));
            }

            return newConfig;
        }
        /// <summary>
        /// Maps older boolean settings found in stored XML onto FeedFeatures flags. Only the exact
        /// text "True" sets a flag, and existing flags are never cleared.
        /// </summary>
        void IMissingPersistentPropertyHandler.OnDeserializedMissingProperties(IReadOnlyDictionary<string, string> missingProperties)
        {
            void setFeature(FeedFeatures feature, string name)
            {
                if (missingProperties.TryGetValue(name, out var val) && val == bool.TrueString)
                    this.FeedFeatures |= feature;
            }

            setFeature(FeedFeatures.PackageDownloadStatistics, "PackageStatisticsEnabled");
            setFeature(FeedFeatures.PackageDownloadStatisticsRestricted, "RestrictPackageStatistics");
            setFeature(FeedFeatures.DeploymentRecords, "DeploymentRecordsEnabled");
            setFeature(FeedFeatures.UsageRecords, "UsageRecordsEnabled");
            setFeature(FeedFeatures.VulnerabilityScanning, "VulnerabilitiesEnabled");
            setFeature(FeedFeatures.LicenseDetection, "LicensesEnabled");
            setFeature(FeedFeatures.ProjectsAndBuilds, "UseWithProjects");
        }
    }
}
