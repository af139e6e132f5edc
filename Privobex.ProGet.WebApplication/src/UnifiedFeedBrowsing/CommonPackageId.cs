using System;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing
{
    /// <summary>
    /// Contains the group, name, and version that identify a package.
    /// </summary>
    internal sealed class CommonPackageId
    {
        /// <summary>
        /// Gets or sets the namespace or group of the package.
        /// </summary>
        public string Group { get; set; }

        /// <summary>
        /// Gets or sets the name of the package.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the version of the package.
        /// </summary>
        public string Version { get; set; }
    }
}
