using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using Privobex.UPack;

namespace Privobex.ProGet.Feeds.Universal.JsonModels;

/// <summary>
/// The properties of a universal package as upack.json and the feed API describe it. Properties
/// this model does not name are kept in <see cref="ExtensionData"/> and written back unchanged.
/// </summary>
public abstract record UPackJsonData
{
    public string? Group { get; set; }
    public string? Name { get; set; }
    public string? Version { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? ShortDescription { get; set; }
    public string? Icon { get; set; }
    public string? ProjectUrl { get; set; }
    public List<string>? Tags { get; set; }
    /// <summary>
    /// One dependency per item, as "group/name:version-range".
    /// </summary>
    public List<string>? Dependencies { get; set; }
    public List<UPackRepackageHistoryData>? RepackageHistory { get; set; }
    [JsonExtensionData]
    public Dictionary<string, object>? ExtensionData { get; set; }

    [JsonIgnore]
    public PackageVersionId PUrl => new(new PackageNameId(FeedType.Universal, this.Name!, this.Group.NullIf(string.Empty)), this.Version!);

    /// <summary>
    /// Dependencies that do not parse are left out.
    /// </summary>
    public IEnumerable<UniversalPackageDependency> GetParsedDependencies()
    {
        foreach (var d in this.Dependencies ?? [])
        {
            UniversalPackageDependency? dependency;
            try
            {
                dependency = UniversalPackageDependency.Parse(d);
            }
            catch (FormatException)
            {
                continue;
            }
            yield return dependency;
        }
    }
    /// <summary>
    /// Title, project URL and tags, each only when set.
    /// </summary>
    public IEnumerable<TitledItem<FormattedText>> GetDisplayProperties()
    {
        if (!string.IsNullOrWhiteSpace(this.Title))
            yield return new("Title", new FormattedText(this.Title, TextFormat.Text));
        if (!string.IsNullOrWhiteSpace(this.ProjectUrl))
            yield return new("Project URL", new FormattedText(this.ProjectUrl, TextFormat.Text));
        if (this.Tags?.Count > 0)
            yield return new("Tags", new FormattedText(string.Join(", ", this.Tags), TextFormat.Text));
    }
    /// <summary>
    /// Looks a property up by its JSON name (ignoring case), named properties first.
    /// </summary>
    public bool TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
    {
        var property = this.GetType().GetProperties().FirstOrDefault(p => p.GetIndexParameters().Length == 0 && p.GetCustomAttributes(typeof(JsonIgnoreAttribute), true).Length == 0 && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) && p.Name != nameof(this.ExtensionData));
        value = property?.GetValue(this) switch
        {
            null => null,
            IEnumerable<string> items => string.Join(", ", items),
            var v => v
        };
        if (value == null && this.ExtensionData?.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value is { } extra)
            value = extra is JsonElement { ValueKind: JsonValueKind.String } s ? s.GetString()! : extra.ToString()!;
        return value != null;
    }
}

/// <summary>
/// One repackaging of a package: the id ("group:name:version") it was made from, the tool and user,
/// the date, and an optional reason.
/// </summary>
public sealed record UPackRepackageHistoryData
{
    public string? Id { get; set; }
    public string? Using { get; set; }
    public string? Date { get; set; }
    public string? Reason { get; set; }

    /// <summary>
    /// Null when the entry has no id.
    /// </summary>
    public RepackageHistory? ToRepackageHistory()
    {
        if (string.IsNullOrEmpty(this.Id))
            return null;

        // "group:name:version" or "name:version"; the group may itself hold slashes, not colons.
        var parts = this.Id.Split(':');
        var fromName = string.Join("/", parts[..^1]);
        var fromVersion = parts.Length > 1 ? parts[^1] : null;
        // "ProGet/x.y.z user" names the tool, then the user.
        var user = this.Using?.Split(' ', 2) is [_, var u] ? u : null;
        return new RepackageHistory(fromName, fromVersion, user, DateTimeOffset.TryParse(this.Date, out var date) ? date : null);
    }
}
