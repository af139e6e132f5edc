namespace Privobex.ProGet.Feeds.RubyGems;

/// <summary>
/// The kind of a gem dependency, as in a gemspec's "type" (:runtime or :development).
/// </summary>
public enum RubyGemDependencyType
{
    Runtime,
    Development
}
