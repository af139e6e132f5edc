/*
 * Defines a handler that keeps a page handler built from the given assembly and a compiled,
 * case-insensitive pattern for feed package paths.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages
{
    internal sealed class ProGetPageHandler : Handler
    {
        public ProGetPageHandler(Assembly assembly)
        {
            this.pageFree = new PageFreeHandler(assembly);
        }

        private readonly PageFreeHandler pageFree;

        /// <summary>
        /// Captures feedName and packageName from exactly two slash-free segments after the prefix,
        /// so an extra segment or trailing slash fails the match.
        /// </summary>
        private static readonly Regex feedUrlRegex = new Regex(@"^/feeeds/(?<feedName>[^/]+)/(?<packageName>[^/]+)$", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    }
}
