using Privobex.Serialization;

namespace Privobex.ProGet.Feeds
{
    public class FeedLayoutConfig
    {
        /// <summary>
        /// Persisted layout choices for the feed home page; null lists mean no filter is stored.
        /// </summary>
        [Persistent]
        public bool UseTileLayout { get; set; }
        /// <summary>
        /// Gets or sets the maximum number of packages to render on the overview page.
        /// Default value is null.
        /// </summary>
        [Persistent]
        public int? PackageCount { get; set; }
        [Persistent]
        public bool ShowViewAsList { get; set; }
        [Persistent]
        public string[]? GroupFilter { get; set; }
        [Persistent]
        public string[]? PackageFilter { get; set; }
    }
}
