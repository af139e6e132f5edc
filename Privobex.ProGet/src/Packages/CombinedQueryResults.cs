using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.NuGet.V2;

#nullable enable

namespace Privobex.ProGet.Packages;

/// <summary>
/// Joins the v2 query results of a NuGet feed's own packages and its connectors into one result.
/// Sources are read in the order given, so a local package hides a connector's package of the same
/// id and version. With several sources the joined items are sorted again by the query's $orderby,
/// a latest-version $filter keeps only the highest version of each id, and $top is applied to the
/// whole.
/// </summary>
public sealed class CombinedQueryResults : ICombinedQueryResults<ProGetFeedPackageV2>
{
    private readonly IReadOnlyList<IPackageQueryResults<ProGetFeedPackageV2>> sources;
    private readonly int? top;
    private readonly string? filter;
    private readonly string? orderBy;

    /// <summary>
    /// The feed is the one all sources belong to; nothing more is read from it.
    /// </summary>
    public CombinedQueryResults(IEnumerable<IPackageQueryResults<ProGetFeedPackageV2>> results, int? top, string? filter, string? orderBy, NuGetFeed feed)
    {
        this.sources = results.ToList();
        this.top = top;
        this.filter = filter;
        this.orderBy = orderBy;
    }

    public IEnumerable<Exception> Errors => this.sources.Select(s => s.Error).OfType<Exception>();

    /// <summary>
    /// The sum of the sources' totals, or null when no source knows its total.
    /// </summary>
    public int? TotalCount
    {
        get
        {
            var counts = this.sources.Where(s => s.Error is null).Select(s => s.TotalCount).OfType<int>().ToList();
            return counts.Count > 0 ? counts.Sum() : null;
        }
    }

    public IEnumerator<ProGetFeedPackageV2> GetEnumerator()
    {
        var working = this.sources.Where(s => s.Error is null).ToList();
        if (working.Count == 1)
            return (this.top is int t ? working[0].Take(t) : working[0]).GetEnumerator();

        IEnumerable<ProGetFeedPackageV2> packages = working.SelectMany(s => s).Distinct<ProGetFeedPackageV2>(NuGetPackageComparer.IdVersion);

        if (this.filter?.Contains("IsLatestVersion", StringComparison.OrdinalIgnoreCase) == true || this.filter?.Contains("IsAbsoluteLatestVersion", StringComparison.OrdinalIgnoreCase) == true)
            packages = packages.GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.MaxBy(p => p.Version)!);

        packages = this.Sort(packages);

        if (this.top is int count)
            packages = packages.Take(count);

        return packages.GetEnumerator();
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.GetEnumerator();

    /// <summary>
    /// Sorts by each "Property [asc|desc]" term of $orderby in turn; with no $orderby, by id.
    /// </summary>
    private IEnumerable<ProGetFeedPackageV2> Sort(IEnumerable<ProGetFeedPackageV2> packages)
    {
        var terms = (this.orderBy ?? "Id").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        IOrderedEnumerable<ProGetFeedPackageV2>? sorted = null;
        foreach (var term in terms)
        {
            var parts = term.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var name = parts[0];
            var descending = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
            Func<ProGetFeedPackageV2, object?> key = p => p.GetPropertyValueOrDefault<object>(name) is string s ? s.ToUpperInvariant() : p.GetPropertyValueOrDefault<object>(name);
            sorted = sorted is null
                ? (descending ? packages.OrderByDescending(key) : packages.OrderBy(key))
                : (descending ? sorted.ThenByDescending(key) : sorted.ThenBy(key));
        }

        return sorted ?? packages;
    }
}
