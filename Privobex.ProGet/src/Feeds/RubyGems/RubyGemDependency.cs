using Privobex.Diagnostics;

namespace Privobex.ProGet.Feeds.RubyGems;

/// <summary>
/// Represents a RubyGems package dependency.
/// </summary>
public sealed class RubyGemDependency
{
    /// <summary>
    /// Shared converter that maps Ruby "Gem::Dependency" objects to and from this class; it keeps
    /// no state, so one instance serves every reader and writer.
    /// </summary>
    internal static readonly IRubyObjectConverter Marshaller = new DependencyConverter();

    /// <summary>
    /// Initializes a new instance of the <see cref="RubyGemDependency"/> class.
    /// </summary>
    /// <param name="gem">Name of the gem dependency.</param>
    /// <param name="type">Type of dependency.</param>
    /// <param name="prerelease">Specifies whether the dependency is a prerelease.</param>
    /// <param name="requirement">Version requirement.</param>
    public RubyGemDependency(string gem, RubyGemDependencyType type, bool prerelease, RubyGemRequirement requirement)
    {
        this.Gem = gem;
        this.DependencyType = type;
        this.Prerelease = prerelease;
        this.Requirement = requirement;
    }

    /// <summary>
    /// Gets the name of the gem dependency.
    /// </summary>
    public string Gem { get; }
    /// <summary>
    /// Gets the type of dependency.
    /// </summary>
    public RubyGemDependencyType DependencyType { get; }
    /// <summary>
    /// Gets a value specifying whether the dependency is a prerelease.
    /// </summary>
    public bool Prerelease { get; }
    /// <summary>
    /// Gets the version requirement.
    /// </summary>
    public RubyGemRequirement Requirement { get; }

    private sealed class DependencyConverter : IRubyObjectConverter
    {
        public string ClassName => "Gem::Dependency";
        public Type ManagedType => typeof(RubyGemDependency);

        public object Read(IReadOnlyDictionary<string, object?> variables)
        {
            // Missing variables come back as null rather than throwing; only @name and @type are
            // then checked explicitly.
            var gem = variables.GetValueOrDefault("@name")?.ToString();
            var requirement = (RubyGemRequirement?)variables.GetValueOrDefault("@requirement");
            // A dependency with no @type is treated as runtime, the same default the comparison
            // below falls back on.
            var type = variables.GetValueOrDefault("@type")?.ToString() ?? "runtime";
            var prerelease = variables.GetValueOrDefault("@prerelease") as bool? ?? false;

            if (string.IsNullOrEmpty(gem))
                throw new InvalidOperationException("Missing @name variable in dependency.");

            if (string.IsNullOrEmpty(type))
                throw new InvalidOperationException("Missing @type variable in dependency.");

            // Any type string other than "runtime" maps to Development, and a missing requirement
            // becomes RubyGemRequirement.Default.
            return new RubyGemDependency(gem, type == "runtime" ? RubyGemDependencyType.Runtime : RubyGemDependencyType.Development, prerelease, requirement ?? RubyGemRequirement.Default);
        }

        public void Write(object value, IDictionary<string, object?> variables)
        {
            var dep = (RubyGemDependency)value;
            variables["@name"] = dep.Gem;
            variables["@requirement"] = dep.Requirement;
            // Enum names are lowercased, so Runtime is written as "runtime", the form the reader
            // above compares against.
            variables["@type"] = dep.DependencyType.ToString().ToLowerInvariant();
            variables["@prerelease"] = dep.Prerelease;
            // The requirement is written under both @requirement and @version_requirements; the
            // writer tracks objects by reference, so the second copy is emitted as an object link.
            variables["@version_requirements"] = dep.Requirement;
        }
    }
}
