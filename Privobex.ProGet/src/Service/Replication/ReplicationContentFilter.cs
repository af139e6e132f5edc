using System.Text.RegularExpressions;

namespace Privobex.ProGet.Service.Replication;

/// <summary>
/// The package names a replication covers: one wildcard pattern per line (e.g. MyCorpRepos*) that
/// lists either the only names replicated or, when excluding, the names left out. A name with a
/// group also matches a pattern as "group/name". No patterns means everything is included.
/// </summary>
internal sealed class ReplicationContentFilter
{
    private readonly Regex[] patterns;
    private readonly bool exclude;

    public ReplicationContentFilter(string? filter, bool exclude)
    {
        this.patterns = (filter ?? string.Empty)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => new Regex("^" + Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            .ToArray();
        this.exclude = exclude;
    }

    public bool HasFilter => this.patterns.Length > 0;

    public bool IncludedInContentFilter(ReadOnlySpan<char> name) => this.Included(name.ToString());
    public bool IncludedInContentFilter(ReadOnlySpan<char> group, ReadOnlySpan<char> name)
        => group.IsEmpty ? this.Included(name.ToString()) : this.Included(name.ToString(), $"{group}/{name}");

    private bool Included(params string[] names)
    {
        if (!this.HasFilter)
            return true;

        return this.patterns.Any(p => names.Any(p.IsMatch)) != this.exclude;
    }
}
