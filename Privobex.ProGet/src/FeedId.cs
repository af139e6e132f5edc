#nullable enable

namespace Privobex.ProGet;

/// <summary>
/// Names a feed by id, by name, or by both; an id of 0 means the feed is known by name only. A
/// feed known by id only gives its name from <see cref="FeedCache"/>.
/// </summary>
public readonly struct FeedId : IEquatable<FeedId>
{
    public FeedId(int id, string? name = null)
    {
        this.Id = id;
        this.name = name;
    }
    public FeedId(string name)
    {
        this.name = name;
    }

    private readonly string? name;

    public int Id { get; }
    public string? Name => this.name ?? (this.Id > 0 ? FeedCache.GetFeed(this.Id)?.Feed_Name : null);

    public static implicit operator FeedId(int id) => new(id);
    public static explicit operator FeedId(int? id) => new(id ?? 0);
    public static implicit operator int(FeedId feedId) => feedId.Id;
    public static bool operator ==(FeedId a, FeedId b) => a.Equals(b);
    public static bool operator !=(FeedId a, FeedId b) => !a.Equals(b);

    public bool Equals(FeedId other) => this.Id > 0 || other.Id > 0 ? this.Id == other.Id : string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
    public override bool Equals(object? obj) => obj is FeedId other && this.Equals(other);
    public override int GetHashCode() => this.Id > 0 ? this.Id : StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name ?? string.Empty);
    public override string ToString() => this.name ?? this.Id.ToString();
}
