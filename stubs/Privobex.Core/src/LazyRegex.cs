// Stands in for Privobex.LazyRegex from the maker's core library: a regular expression that is
// built the first time it is used, for static fields.
using System.Text.RegularExpressions;

namespace Privobex;

public sealed class LazyRegex(string pattern, RegexOptions options = RegexOptions.None)
{
    private readonly Lazy<Regex> regex = new(() => new Regex(pattern, options));

    public Regex Value => this.regex.Value;

    public Match Match(string input) => this.Value.Match(input);
    public bool IsMatch(string input) => this.Value.IsMatch(input);
    public string Replace(string input, string replacement) => this.Value.Replace(input, replacement);
    public string Replace(string input, MatchEvaluator evaluator) => this.Value.Replace(input, evaluator);
    public string[] Split(string input) => this.Value.Split(input);
}
