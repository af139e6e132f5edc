// Stands in for Privobex.WildcardMatcher from the maker's core library: matches text against a
// pattern where * stands for any run of characters and ? for one character, ignoring case.
using System.Text.RegularExpressions;

namespace Privobex;

public sealed class WildcardMatcher
{
    private readonly Regex regex;

    private WildcardMatcher(string pattern)
    {
        this.regex = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    }

    public static WildcardMatcher Create(string pattern) => new(pattern);

    /// <summary>
    /// False (and no matcher) when the pattern has no wildcard, so it can be compared as plain text.
    /// </summary>
    public static bool TryCreate(string? pattern, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out WildcardMatcher? matcher)
    {
        matcher = pattern is not null && pattern.AsSpan().IndexOfAny('*', '?') >= 0 ? new WildcardMatcher(pattern) : null;
        return matcher is not null;
    }

    public bool IsMatch(string? text) => text is not null && this.regex.IsMatch(text);
}
