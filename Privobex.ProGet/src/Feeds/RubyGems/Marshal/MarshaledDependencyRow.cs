using System.Collections;
using System.Diagnostics.CodeAnalysis;

#nullable disable warnings
namespace Privobex.ProGet.Feeds.RubyGems.Marshal;

/// <summary>
/// Dependency data processed by MarshaledToBinaryTable, benefits from reference-equality optimizations.
/// </summary>
internal sealed class MarshaledDependencyRow : IReadOnlyDictionary<object, object>
{
    public MarshaledDependencyRow(string name, string version, string platform, IEnumerable<RubyGemDependency> dependencies)
    {
        // for version, can't use rd.Number.ToString() because something funny happens with matching in Marshal.Dump (strings work though)
        //
        // I suspect some shared structure, instance equality, reference equality. The Hash basically becomes {"version"=>"1.8.7"} when picked up
        // by Marshal.Dump with calls to ToString() causing changes in the .as_json method call of Marshal.As.JsonConverter and breaks.

        this.Name = name;
        this.Number = version;
        this.Platform = platform;
        // Each dependency becomes a two-item array of gem name and requirement text.
        this.Dependencies = dependencies.Select(d => new object[] { d.Gem, d.Requirement.ToString() }).ToArray();
    }
    public MarshaledDependencyRow(string name, string version, string platform, object[] dependencies)
    {
        // for version, can't use rd.Number.ToString() because something funny happens with matching in Marshal.Dump (strings work though)
        //
        // I suspect some shared structure, instance equality, reference equality. The Hash basically becomes {"version"=>"1.8.7"} when picked up
        // by Marshal.Dump with calls to ToString() causing changes in the .as_json method call of Marshal.As.JsonConverter and breaks.

        this.Name = name;
        this.Number = version;
        this.Platform = platform;
        this.Dependencies = dependencies;
    }

    public string Name { get; }
    public string Number { get; }
    public string Platform { get; }
    public object[] Dependencies { get; }

    /// <summary>
    /// Dependencies are left out, so rows with the same name, number and platform count as equal
    /// whatever their dependencies.
    /// </summary>
    public bool Equals(MarshaledDependencyRow other)
    {
        if (ReferenceEquals(this, other))
            return true;
        if (other == null)
            return false;

        // reference-equality in marshaling logic, otherwise breaks in dumping
        return this.Name == other.Name && this.Number == other.Number && this.Platform == other.Platform;
    }
    public override bool Equals(object obj) => this.Equals(obj as MarshaledDependencyRow);
    /// <summary>
    /// Uses the default string hash, case-sensitive like the == comparison in Equals.
    /// </summary>
    public override int GetHashCode() => this.Name.GetHashCode() ^ this.Number.GetHashCode() ^ this.Platform.GetHashCode();

    // IReadOnlyDictionary<object, object>
    object IReadOnlyDictionary<object, object>.this[object key] => this.GetValueInternal(key, out var value) ? value : throw new KeyNotFoundException();
    IEnumerable<object> IReadOnlyDictionary<object, object>.Keys => new object[] { "name", "number", "platform", "dependencies" };
    IEnumerable<object> IReadOnlyDictionary<object, object>.Values => new object[] { this.Name, this.Number, this.Platform, this.Dependencies };
    int IReadOnlyCollection<KeyValuePair<object, object>>.Count => 4;
    bool IReadOnlyDictionary<object, object>.ContainsKey(object key) => (key as string) is "name" or "number" or "platform" or "dependencies";
    bool IReadOnlyDictionary<object, object>.TryGetValue(object key, [MaybeNullWhen(false)] out object value) => this.GetValueInternal(key, out value);
    IEnumerator<KeyValuePair<object, object>> IEnumerable<KeyValuePair<object, object>>.GetEnumerator() => this.GetEnumeratorInternal();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumeratorInternal();

    private bool GetValueInternal(object key, [MaybeNullWhen(false)] out object value)
    {
        // Keys that are not strings match no case and are reported as absent.
        switch (key as string)
        {
            case "name":
                value = this.Name;
                return true;
            case "number":
                value = this.Number;
                return true;
            case "platform":
                value = this.Platform;
                return true;
            case "dependencies":
                value = this.Dependencies;
                return true;

            default:
                value = null;
                return false;
        }
    }
    /// <summary>
    /// Enumeration order is fixed as name, number, platform, dependencies, the same as Keys and
    /// Values.
    /// </summary>
    private IEnumerator<KeyValuePair<object, object>> GetEnumeratorInternal()
    {
        yield return new("name", this.Name);
        yield return new("number", this.Number);
        yield return new("platform", this.Platform);
        yield return new("dependencies", this.Dependencies);
    }
}
