namespace Privobex.ProGet.Feeds.RubyGems;

/// <summary>
/// Maps one Ruby class (by its Marshal class name) to a .NET type for <see cref="RubyMarshal"/>.
/// </summary>
public interface IRubyValueConverter
{
    string ClassName { get; }
    Type ManagedType { get; }
}

/// <summary>
/// A class stored with Marshal's user-dump form ('U'): the object is written as another Marshal value.
/// </summary>
public interface IRubyDumpConverter : IRubyValueConverter
{
    object Dump(object value, IDictionary<string, object?> variables);
    object Load(object obj, IReadOnlyDictionary<string, object?> variables);
}

/// <summary>
/// A class stored with Marshal's raw user-dump form ('u'): the object is written as a byte string.
/// </summary>
public interface IRubyRawDumpConverter : IRubyValueConverter
{
    byte[] DumpRaw(object value, IDictionary<string, object?> variables);
    object LoadRaw(byte[] data, IReadOnlyDictionary<string, object?> variables);
}

/// <summary>
/// A plain Ruby object ('o'), read from and written to its instance variables.
/// </summary>
public interface IRubyObjectConverter : IRubyValueConverter
{
    object Read(IReadOnlyDictionary<string, object?> variables);
    void Write(object value, IDictionary<string, object?> variables);
}
