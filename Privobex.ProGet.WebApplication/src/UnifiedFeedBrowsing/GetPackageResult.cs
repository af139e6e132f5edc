/*
 * Carries the result of looking up one package for feed browsing, together with any messages to
 * show with it.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.UnifiedFeedBrowsing;
using Privobex.ProGet.WebApplication.Controls;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing
{
    internal sealed class GetPackageResult
    {
        public bool IsPackageResult => true;
        public UnifiedPackageInfo Package { get; set; }
        /// <summary>
        /// Starts as an empty sequence, so it can be enumerated without a null check until a caller
        /// assigns something else.
        /// </summary>
        public IEnumerable<MessageData> Messages { get; set; } = Enumerable.Empty<MessageData>();
    }
}
