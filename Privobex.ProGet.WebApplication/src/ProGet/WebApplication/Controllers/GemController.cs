/*
 * Source-generated regexes for parsing gem file names, package download paths and version-list
 * paths.
 */
using System.Text.RegularExpressions;

namespace ProGet.WebApplication.Controllers
{
    internal partial class GemController
    {
        /// <summary>
        /// For gems/rails-7.0.1-java.gem, groups 1, 2 and 3 are rails, 7.0.1 and java; the version
        /// must start with a digit.
        /// </summary>
        [GeneratedRegex(@"^gems/(?<1>.+)-(?<2>[0-9]+[\.0-9a-zA-Z]*)(-(?<3>.+))?\.gem$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant)]
        private static partial Regex GemRegex();

        /// <summary>
        /// No end anchor, so text after the command segment still matches.
        /// </summary>
        [GeneratedRegex(@"^(?<ns>[^/]+)/(?<nm>[^/]+)/(?<pv>[^/]+)/(?<ver>[^/]+)/(?<cmd>(download|content.zip|content.upack))", RegexOptions.IgnoreCase)]
        private static partial Regex PackageDownloadRegex();

        /// <summary>
        /// Each of the three segments before versions must be non-empty and free of slashes.
        /// </summary>
        [GeneratedRegex(@"^(?<ns>[^/]+)/(?<nm>[^/]+)/(?<pv>[^/]+)/versions$", RegexOptions.IgnoreCase)]
        private static partial Regex VersionListRegex();
    }
}
