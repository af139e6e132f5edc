/*
 * Carries everything a unified package page can show: identity, versions, description and extra
 * sections, install tabs, dependencies, tags, files, flags, and URLs for actions such as download,
 * pull, delete and edit. Factories fill only the members their feed type supports, so unset
 * sequences and URLs are null. The version members are typed object and hold whatever value the
 * factory supplies.
 */
using System;
using System.Collections.Generic;
using Privobex.Feeds;
using Privobex.Serialization;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing
{
    internal sealed class UnifiedPackageInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Group { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// The Bower factory leaves this null because its packages have no versions.
        /// </summary>
        public object Version { get; set; }
        public object LatestVersion { get; set; }
        public object AbsoluteLatestVersion { get; set; }
        public FormattedText Description { get; set; }
        public IEnumerable<TitledText> AdditionalInformation { get; set; }
        public IEnumerable<InstallationInstructions> InstallationInstructions { get; set; }
        public IEnumerable<DependencyGroup> DependencyGroups { get; set; }
        public IEnumerable<Link> Tags { get; set; }
        public IEnumerable<Link> ContainerLinks { get; set; }
        public IEnumerable<UnifiedPackageVersion> OtherVersions { get; set; }
        public IPackageIdentifier PackageIdentifier { get; set; }
        public string ImageUrl { get; set; }
        public string ProjectUrl { get; set; }
        public Link Organization { get; set; }
        public IEnumerable<string> Licenses { get; set; }
        public DateTime? LastUpdatedDate { get; set; }
        public bool Cached { get; set; }
        /// <summary>
        /// Defaults to true, so a factory that never sets it marks the package as local.
        /// </summary>
        public bool Local { get; set; } = true;
        public bool Virtual { get; set; }
        public int? DownloadCount { get; set; }
        public bool HasSymbols { get; set; }
        public string ViewSymbolsUrl { get; set; }
        public string DownloadWithSymbolsUrl { get; set; }
        public string ListOrUnlist { get; set; }
        public bool HideVulnerabilityList { get; set; }
        /// <summary>
        /// The Bower factory sets this to true.
        /// </summary>
        public bool HideFileBrowser { get; set; }
        public byte[] SHA1Hash { get; set; }
        public IDictionary<string, string> Metadata { get; set; }
        public string DownloadUrl { get; set; }
        public string DownloadMetadataUrl { get; set; }
        public string PullUrl { get; set; }
        public string RepackageUrl { get; set; }
        public string DeleteUrl { get; set; }
        public string UnlistUrl { get; set; }
        public string StatisticsUrl { get; set; }
        public string EditUrl { get; set; }
        public string ViewTagsUrl { get; set; }
        public IEnumerable<PackageFile> PackageFiles { get; set; }
    }
}
