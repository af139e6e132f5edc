using Privobex.Serialization;

namespace Privobex.ProGet.RMetadata;
/// <summary>
/// Holds include and ignore wildcard patterns for package names; an ignore match always wins over a
/// search match.
/// </summary>
public class RMetadataProviderConfig
{
    [Persistent]
    public string[] SearchPatterns { get; set; }
    [Persistent]
    public string[] IgnorePatterns { get; set; }

    private Privobex.WildcardMatcher[] searchMatchers;
    private Privobex.WildcardMatcher[] ignoreMatchers;
    /// <summary>
    /// Matchers are built once on first use and cached, so changing SearchPatterns or
    /// IgnorePatterns afterwards does not affect matching on this instance.
    /// </summary>
    private Privobex.WildcardMatcher[] SearchMatchers => this.searchMatchers ??= GetMatchers(this.SearchPatterns);
    private Privobex.WildcardMatcher[] IgnoreMatchers => this.ignoreMatchers ??= GetMatchers(this.IgnorePatterns);
    private static Privobex.WildcardMatcher[] GetMatchers(string[] patterns)
    {
        // Null or empty pattern lists yield no matchers rather than failing.
        if (patterns == null || patterns.Length == 0)
            return Array.Empty<Privobex.WildcardMatcher>();

        var matchers = new Privobex.WildcardMatcher[patterns.Length];
        for (int i = 0; i < patterns.Length; i++)
        {
            matchers[i] = Privobex.WildcardMatcher.Create(patterns[i]);
        }
        return matchers;
    }
    /// <summary>
    /// With no search patterns every name not ignored matches; with search patterns a name must
    /// match at least one of them.
    /// </summary>
    public bool MatchesPatterns(string packageName)
    {
        // first, we check if it's ignored, and no match if it matches any ignore pattern
        foreach (var matcher in this.IgnoreMatchers)
        {
            if (matcher.IsMatch(packageName))
                return false;
        }
        // then we check if it matches any of the search patterns
        foreach (var matcher in this.SearchMatchers)
        {
            if (matcher.IsMatch(packageName))
                return true;
        }
        // if there are no search patterns, we return true, otherwise false since there's a pattern but it's not a match
        return (this.SearchPatterns?.Length ?? 0) == 0;
    }
}
