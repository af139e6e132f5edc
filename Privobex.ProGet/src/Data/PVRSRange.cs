/*
 * Holds a set of integer categories parsed from comma-separated text and tests whether a score is
 * one of them. TryParse is the only path that builds a value with categories, and equality,
 * hashing and ToString all work over the category array in its parsed order.
 */
using System;
using System.Linq;

#nullable enable

namespace Privobex.ProGet.Data;

public readonly struct PVRSRange : IEquatable<PVRSRange>
{
    private PVRSRange(params int[] categories) => this.Categories = categories;

    public int[] Categories { get; }

    public static bool operator ==(PVRSRange a, PVRSRange b) => a.Equals(b);
    public static bool operator !=(PVRSRange a, PVRSRange b) => !a.Equals(b);

    public static bool TryParse(string s, out PVRSRange value)
    {
        value = default;

        if (string.IsNullOrWhiteSpace(s))
            return false;

        // Splits on commas, trims each piece and drops empty ones, so " 1, ,3 " gives two pieces;
        // the check below treats a null from AH.ParseInt as an unparsable piece.
        var parts = s.Split([','], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(AH.ParseInt)
            .ToArray();

        // One bad piece fails the whole parse, so "1,x" returns false rather than a range holding
        // only 1.
        if (parts.Length == 0 || parts.Any(i => i == null))
            return false;

        value = new PVRSRange(parts.Cast<int>().ToArray());
        return true;
    }

    public bool Contains(int score) => Categories.Contains(score);

    public override bool Equals(object? obj) => obj is PVRSRange range && this.Equals(range);
    /// <summary>
    /// Comparison follows order, so ranges parsed from "1,2" and "2,1" are not equal.
    /// </summary>
    public bool Equals(PVRSRange other) => this.Categories.SequenceEqual(other.Categories);
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var category in this.Categories ?? [])
            hash.Add(category);
        return hash.ToHashCode();
    }

    public override string ToString() => string.Join(",", this.Categories);
}
