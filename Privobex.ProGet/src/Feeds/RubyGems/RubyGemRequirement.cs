/*
 * Represents RubyGems version requirements as either a single operator-version pair or a set of
 * pairs, and converts them to Ruby syntax text and to the nested array shape used when marshalling
 * a Gem::Requirement. The private constructor limits subclasses to the nested types. TryCreate
 * validates operators and builds single requirements, and its set overload flattens, de-duplicates
 * and picks between the single and multi forms. Dump and the converter's Load mirror each other
 * through that array shape, and Load rebuilds requirements through TryCreate, so invalid pairs are
 * skipped.
 */
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ProGet.Feeds.RubyGems;

/// <summary>
/// Version requirement expression; taken from https://github.com/rubygems/rubygems/blob/master/lib/rubygems/requirement.rb.
/// </summary>
public abstract class RubyGemRequirement : IFormattable
{
    private static readonly string[] ValidOperators = ["=", "!=", ">", "<", ">=", "<=", "~>"];

    /// <summary>
    /// Being private, this lets only the nested classes derive, which the set overload of TryCreate
    /// relies on when it casts every non-multi requirement.
    /// </summary>
    private RubyGemRequirement()
    {
    }

    /// <summary>
    /// Gets a requirement that requires any version of the package.
    /// </summary>
    public static RubyGemRequirement Default { get; } = new StandardRequirement(">=", RubyGemVersion.Parse("0"));

    /// <summary>
    /// Dumps spec requirements.
    /// </summary>
    internal abstract object Dump();

    /// <summary>
    /// Creates a version requirement from the specified operator and version.
    /// </summary>
    /// <param name="operator">Relational operator; may be '=', '!=', '>', '<', '>=', '<=', or '~>'.</param>
    /// <param name="version">RubyGem version.</param>
    /// <returns>Created requirement or null if the operator or version is invalid.</returns>
    public static RubyGemRequirement? TryCreate(string @operator, RubyGemVersion version)
    {
        if (string.IsNullOrEmpty(@operator) || version is null)
            return null;

        // The operator must match one of the listed strings exactly, so ">= " with a trailing
        // space or "==" yields null.
        if (Array.IndexOf(ValidOperators, @operator) < 0)
            return null;

        return new StandardRequirement(@operator, version);
    }
    /// <summary>
    /// Attempts to create an <see cref="RubyGemRequirement"/> from the specified requirements.
    /// </summary>
    /// <param name="requirements">Set of requirements.</param>
    /// <returns>Created requirement or null if creation fails (e.g. no requirements are given).</returns>
    public static RubyGemRequirement? TryCreate(IEnumerable<RubyGemRequirement> requirements)
    {
        ArgumentNullException.ThrowIfNull(requirements);

        var standard = new List<StandardRequirement>();
        // Multi requirements are flattened into their parts. List.Contains uses the IEquatable
        // equality, so a pair with the same operator and version is kept only at its first
        // position.
        foreach (var requirement in requirements)
        {
            if (requirement is MultiRequirement multi)
            {
                foreach (var subRequirement in multi.Requirements)
                {
                    if (!standard.Contains(subRequirement))
                        standard.Add(subRequirement);
                }
            }
            else
            {
                var cast = (StandardRequirement)requirement;
                if (!standard.Contains(cast))
                    standard.Add(cast);
            }
        }

        // One distinct pair comes back as a plain requirement rather than a one-element multi, and
        // no pairs at all give null.
        if (standard.Count == 1)
            return standard[0];

        if (standard.Count > 0)
            return new MultiRequirement([.. standard]);

        return null;
    }

    /// <summary>
    /// Performs conversion of version requirements to Ruby syntax.
    /// </summary>
    /// <param name="format">Unused.</param>
    /// <param name="formatProvider">Unused.</param>
    /// <returns>String value.</returns>
    public abstract string ToString(string? format, IFormatProvider? formatProvider);

    public override string ToString() => this.ToString(null, null);

    internal static readonly IRubyDumpConverter Marshaller = new RequirementConverter();

    private sealed class StandardRequirement : RubyGemRequirement, IEquatable<StandardRequirement>
    {
        public StandardRequirement(string op, RubyGemVersion version)
        {
            // Interning lets equal operators share one string instance; equality still compares
            // the strings by value.
            this.Operator = string.Intern(op);
            this.Version = version;
        }
        public string Operator { get; }
        public RubyGemVersion Version { get; }

        public bool Equals(StandardRequirement? other)
        {
            // With no == overload this is a reference check, used as a shortcut before comparing
            // operator and version.
            if (this == other)
                return true;
            if (other is null)
                return false;

            return this.Operator == other.Operator && this.Version.Equals(other.Version);
        }
        public override bool Equals(object? obj) => this.Equals(obj as StandardRequirement);
        public override int GetHashCode() => HashCode.Combine(this.Operator, this.Version);
        public override string ToString() => $"{this.Operator} {this.Version}";
        public override string ToString(string? format, IFormatProvider? formatProvider) => this.ToString();

        /// <summary>
        /// Nests the pair so that a single requirement has the same shape as a multi: a one-element
        /// array holding the list of pairs, here a list with just this pair.
        /// </summary>
        internal override object Dump() => new object[]
        {
            new object[]
            {
                new object[] { this.Operator, this.Version }
            }
        };
    }
    private sealed class MultiRequirement(StandardRequirement[] requirements) : RubyGemRequirement
    {
        public StandardRequirement[] Requirements { get; } = requirements;

        public override string ToString() => string.Join(", ", this.Requirements);
        public override string ToString(string? format, IFormatProvider? formatProvider)
        {
            // The "&" format joins with no spaces, e.g. ">= 1.0&< 2.0", instead of the default ",
            // " separator.
            if (format == "&")
                return string.Join('&', this.Requirements);

            return this.ToString();
        }

        internal override object Dump()
        {
            var specs = new object[this.Requirements.Length];
            for (int i = 0; i < specs.Length; i++)
            {
                specs[i] = new object[] { this.Requirements[i].Operator, this.Requirements[i].Version };
            }

            return new object[]
            {
                specs
            };
        }
    }

    private sealed class RequirementConverter : IRubyDumpConverter
    {
        public string ClassName => "Gem::Requirement";
        public Type ManagedType => typeof(RubyGemRequirement);

        public object Dump(object value, IDictionary<string, object?> variables) => ((RubyGemRequirement)value).Dump();
        public object Load(object obj, IReadOnlyDictionary<string, object?> variables)
        {
            // Expects the Dump shape: the first element holds the pairs, each an array of exactly
            // two items, operator then version. Any other length throws, and a version of the
            // wrong type fails the cast.
            var rawSpecs = (object[])obj;
            var rawReqs = (object[])rawSpecs[0];
            var simpleReqs = new List<RubyGemRequirement>(rawReqs.Length);
            foreach (var rawReq in rawReqs)
            {
                var reqs = (object[])rawReq;
                if (reqs.Length != 2)
                    throw new ArgumentException();

                // A pair with an unknown or empty operator is skipped rather than failing the
                // load.
                var simpleReq = TryCreate(reqs[0].ToString()!, (RubyGemVersion)reqs[1]);
                if (simpleReq is not null)
                    simpleReqs.Add(simpleReq);
            }

            if (simpleReqs.Count == 1)
                return simpleReqs[0];

            // With several pairs this merges and de-duplicates them, so two identical pairs come
            // back as one plain requirement.
            var r = TryCreate(simpleReqs);
            if (r is not null)
                return r;

            // Reached only when no pair was usable; an empty multi is returned instead of null.
            return new MultiRequirement([]);
        }
    }
}
