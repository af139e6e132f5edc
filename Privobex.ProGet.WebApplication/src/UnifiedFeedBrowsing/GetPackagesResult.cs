/*
 * Result of a package listing: the packages, an optional total count and any messages. Both
 * sequences default to empty rather than null.
 */
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing
{
    internal sealed class GetPackagesResult
    {
        public bool IsPackageResult => true;
        public int? Count { get; set; }
        public IEnumerable<UnifiedPackageData> Packages { get; set; } = Enumerable.Empty<UnifiedPackageData>();
        public IEnumerable<MessageData> Messages { get; set; } = Enumerable.Empty<MessageData>();
    }
}
