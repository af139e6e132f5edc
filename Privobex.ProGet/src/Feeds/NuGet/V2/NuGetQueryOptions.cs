using Privobex.ProGet.Feeds.NuGet.V2.OData;

namespace Privobex.ProGet.Feeds.NuGet.V2;

/// <summary>
/// The OData options of a NuGet v2 query ($filter, $orderby, $skip, $top, $select, $inlinecount),
/// plus the key values of an addressed entry such as Packages(Id='A',Version='1.0').
/// A null member means the option was absent.
/// </summary>
public sealed class NuGetQueryOptions
{
    public NuGetQueryOptions()
    {
    }
    /// <summary>
    /// Copies every option and key value, so the copy can be changed without touching the original.
    /// </summary>
    public NuGetQueryOptions(NuGetQueryOptions other)
    {
        this.Filter = other.Filter;
        this.OrderBy = other.OrderBy;
        this.Skip = other.Skip;
        this.Top = other.Top;
        this.Select = other.Select;
        this.InlineCount = other.InlineCount;
        this.CountOnly = other.CountOnly;
        this.FollowNextLinks = other.FollowNextLinks;
        this.PropertyValues = new Dictionary<string, string>(other.PropertyValues, StringComparer.OrdinalIgnoreCase);
    }

    public string? Filter { get; set; }
    public string? OrderBy { get; set; }
    public int? Skip { get; set; }
    public int? Top { get; set; }
    public string? Select { get; set; }
    public InlineCountMode InlineCount { get; set; }
    /// <summary>
    /// Only the number of matching entries is wanted ($count).
    /// </summary>
    public bool CountOnly { get; set; }
    /// <summary>
    /// A remote feed's next-page links are followed, so every page is returned.
    /// </summary>
    public bool FollowNextLinks { get; set; }
    public IDictionary<string, string> PropertyValues { get; private set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The id and version when the query addresses exactly one package by both keys; otherwise null.
    /// </summary>
    public (string Id, string Version)? TryGetIdVersion()
    {
        if (this.PropertyValues.Count == 2 && this.PropertyValues.TryGetValue("Id", out var id) && this.PropertyValues.TryGetValue("Version", out var version))
            return (id, version);

        return null;
    }
}
