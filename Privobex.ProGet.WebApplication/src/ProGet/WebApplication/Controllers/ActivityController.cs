/*
 * Supplies a source-generated regex for the activity API's just-updated path.
 */
using System.Text.RegularExpressions;

#nullable enable

namespace ProGet.WebApplication.Controllers
{
    internal partial class ActivityController
    {
        /// <summary>
        /// Group 1 captures the format suffix, json or yaml, in any letter case.
        /// </summary>
        [GeneratedRegex(@"^api/v1/activity/just_updated\.(?<1>json|yaml)$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant)]
        private static partial Regex ActivityRegex();
    }
}
