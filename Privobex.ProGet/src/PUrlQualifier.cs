using System.Collections;

#nullable enable

namespace Privobex.ProGet;

/// <summary>
/// The qualifier part of a package URL ("arch=amd64&amp;distro=stable"). Pairs are kept sorted by
/// key, so the same qualifiers written in another order give the same text and compare equal.
/// Values are held unescaped and escaped again by ToString.
/// </summary>
public readonly struct PUrlQualifier : IReadOnlyDictionary<string, string>, IEquatable<PUrlQualifier>
{
    private readonly KeyValuePair<string, string>[]? pairs;

    public PUrlQualifier(string? text)
    {
        // Leaves pairs null, the same state as default(PUrlQualifier).
        if (string.IsNullOrEmpty(text))
            return;

        // Splits only at the first '=', so values may contain '='. A key without '=' gets an empty
        // value, and only values are unescaped. The ordinal sort makes "b=2&a=1" become "a=1&b=2".
        // Duplicate keys are kept in their original relative order.
        this.pairs = text.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .Select(p => new KeyValuePair<string, string>(p[0], Uri.UnescapeDataString(p.Length > 1 ? p[1] : string.Empty)))
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .ToArray();
    }

    public static implicit operator PUrlQualifier(string? text) => new(text);
    /// <summary>
    /// An empty qualifier converts to null, never to an empty string.
    /// </summary>
    public static implicit operator string?(PUrlQualifier qualifier) => qualifier.IsEmpty ? null : qualifier.ToString();
    public static bool operator ==(PUrlQualifier a, PUrlQualifier b) => a.Equals(b);
    public static bool operator !=(PUrlQualifier a, PUrlQualifier b) => !a.Equals(b);

    public bool IsEmpty => this.pairs is null || this.pairs.Length == 0;
    public int Count => this.pairs?.Length ?? 0;

    /// <summary>
    /// A missing key gives null rather than an exception.
    /// </summary>
    public string? this[string key] => this.TryGetValue(key, out var value) ? value : null;
    /// <summary>
    /// Unlike the public indexer, the interface indexer throws on a missing key.
    /// </summary>
    string IReadOnlyDictionary<string, string>.this[string key] => this[key] ?? throw new KeyNotFoundException(key);

    public IEnumerable<string> Keys => this.Select(p => p.Key);
    public IEnumerable<string> Values => this.Select(p => p.Value);

    public bool ContainsKey(string key) => this.TryGetValue(key, out _);
    public bool TryGetValue(string key, out string value)
    {
        // Linear scan; with duplicate keys the first pair wins.
        foreach (var p in this.pairs ?? [])
        {
            if (p.Key == key)
            {
                value = p.Value;
                return true;
            }
        }

        value = null!;
        return false;
    }

    /// <summary>
    /// Compares the re-escaped text, so "a=%41" equals "a=A".
    /// </summary>
    public bool Equals(PUrlQualifier other) => this.ToString() == other.ToString();
    public override bool Equals(object? obj) => obj is PUrlQualifier other && this.Equals(other);
    public override int GetHashCode() => this.ToString().GetHashCode();
    public override string ToString() => string.Join('&', (this.pairs ?? []).Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));

    public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => ((IEnumerable<KeyValuePair<string, string>>)(this.pairs ?? [])).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
}
