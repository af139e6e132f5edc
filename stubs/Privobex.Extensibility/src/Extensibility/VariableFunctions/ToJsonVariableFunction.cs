// Stand-in for the maker's built-in variable functions: $ToJson, which the default webhook
// templates of the notifiers call.
using System.ComponentModel;
using System.Text.Json;
using Privobex.ExecutionEngine;

namespace Privobex.Extensibility.VariableFunctions;

[ScriptAlias("ToJson")]
[Description("Converts a value to JSON: text becomes a string, a vector an array and a map an object.")]
public sealed class ToJsonVariableFunction : VariableFunction
{
    [VariableFunctionParameter(0)]
    [DisplayName("data")]
    public RuntimeValue? Data { get; set; }

    public override RuntimeValue Evaluate(IVariableFunctionContext context)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
        {
            Write(writer, this.Data ?? new RuntimeValue(string.Empty));
        }

        return new RuntimeValue(System.Text.Encoding.UTF8.GetString(buffer.ToArray()));
    }

    private static void Write(Utf8JsonWriter writer, RuntimeValue value)
    {
        switch (value.ValueType)
        {
            case RuntimeValueType.Vector:
                writer.WriteStartArray();
                foreach (var item in value.AsEnumerable())
                    Write(writer, item);
                writer.WriteEndArray();
                break;

            case RuntimeValueType.Map:
                writer.WriteStartObject();
                foreach (var (key, item) in value.AsDictionary())
                {
                    writer.WritePropertyName(key);
                    Write(writer, item);
                }
                writer.WriteEndObject();
                break;

            default:
                writer.WriteStringValue(value.AsString());
                break;
        }
    }
}
