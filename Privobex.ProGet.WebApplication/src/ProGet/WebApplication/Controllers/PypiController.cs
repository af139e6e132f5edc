/*
 * Regexes that find Markdown-style bold and italic spans in text.
 */
using System.Text.RegularExpressions;

namespace ProGet.WebApplication.Controllers
{
    internal partial class PypiController
    {
        /// <summary>
        /// The lazy match takes the shortest span, so **a** and **b** yields two matches.
        /// </summary>
        [GeneratedRegex(@"\*\*(.*?)\*\*", RegexOptions.Compiled | RegexOptions.Singleline)]
        private static partial Regex BoldRegex();

        [GeneratedRegex(@"\*([^\*]+)\*", RegexOptions.Compiled | RegexOptions.Singleline)]
        private static partial Regex ItalicRegex();
    }
}
