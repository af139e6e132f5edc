using Privobex.ProGet.Feeds.RubyGems.Marshal;

namespace Privobex.ProGet.Feeds.RubyGems;

internal sealed class RubyGemVersionConverter : IRubyDumpConverter
{
    private RubyGemVersionConverter() { }

    public static readonly IRubyDumpConverter Instance = new RubyGemVersionConverter();

    public string ClassName => "Gem::Version";
    public Type ManagedType => typeof(RubyGemVersion);

    /// <summary>
    /// Serialized as a one-element array holding the version string.
    /// </summary>
    public object Dump(object value, IDictionary<string, object?> variables)
    {
        // when dumping the version, do NOT dump the instance variables (and thus we cannot use a RubyDumpedObject)
        return new object[]
        {
            value.ToString() ?? throw new ArgumentException("Unexpected null value dumping version")
        };
    }
    /// <summary>
    /// Expects the array produced by Dump and rebuilds the version from element 0.
    /// </summary>
    public object Load(object obj, IReadOnlyDictionary<string, object> variables)
    {
        // when loading the version, there will be an instance variable "version" but it is redundant
        return RubyGemVersion.Parse(((IReadOnlyList<object>)obj)[0].ToString() ?? throw new ArgumentException("Unexpected null value loading version dump"));
    }
}
