/*
 * Supplies a source-generated regex for the search API path.
 */
using System.Text.RegularExpressions;

#nullable enable

namespace ProGet.WebApplication.Controllers
{
    internal partial class SearchController
    {
        /// <summary>
        /// Group 1 captures json or yaml; IgnoreCase also accepts forms like JSON.
        /// </summary>
        [GeneratedRegex(@"^api/v1/search\.(?<1>json|yaml)$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant)]
        private static partial Regex AjaxSearchRegex();
    }
}
