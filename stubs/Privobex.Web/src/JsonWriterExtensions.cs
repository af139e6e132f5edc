// Stand-in for the maker's web framework: the JSON writer helper that writes a property name and its value in one call.
using Newtonsoft.Json;

namespace Privobex.Web;

public static class JsonWriterExtensions
{
    public static void WriteProperty(this JsonWriter json, string name, object? value)
    {
        json.WritePropertyName(name);
        json.WriteValue(value);
    }
}
