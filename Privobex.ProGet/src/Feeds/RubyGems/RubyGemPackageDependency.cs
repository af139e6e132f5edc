/*
 * Pairs a dependency name with its requirement text and shows them as the display name and
 * version; the second constructor takes them from a RubyGemDependency, formatting its requirement
 * with "&".
 */
namespace Privobex.ProGet.Feeds.RubyGems;

public class RubyGemPackageDependency : IDisplayableDependency
{
    public RubyGemPackageDependency(string name, string requirements)
    {
        this.Name = name;
        this.Requirements = requirements;
    }
    public RubyGemPackageDependency(RubyGemDependency d) : this(d.Gem, $"{d.Requirement:&}")
    {
    }


    public string Name { get; }
    public string Requirements { get; }
    public string? DisplayName => this.Name;
    public string? DisplayVersion => this.Requirements;
}
