/*
 * One entry in a package's list of other versions: its number, view URL, optional download count,
 * and whether to show it as a modal.
 */
using Privobex.Serialization;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing
{
    internal sealed class UnifiedPackageVersion
    {
        public string VersionNumber { get; set; }
        public string ViewPackageUrl { get; set; }
        public int? DownloadCount { get; set; }
        public bool ShowAsModal { get; set; }
    }
}
