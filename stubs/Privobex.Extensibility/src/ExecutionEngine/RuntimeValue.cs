// Stand-in for the maker's execution engine: the values and variable names that script text
// evaluates to and refers to.
using System.Collections;

namespace Privobex.ExecutionEngine;

public enum RuntimeValueType
{
    Scalar,
    Vector,
    Map
}

/// <summary>
/// A scalar (text), a vector (list of values) or a map (values by name).
/// </summary>
public sealed class RuntimeValue
{
    private readonly string? scalar;
    private readonly IReadOnlyList<RuntimeValue>? vector;
    private readonly IReadOnlyDictionary<string, RuntimeValue>? map;

    public RuntimeValue(string? value)
    {
        this.scalar = value ?? string.Empty;
        this.ValueType = RuntimeValueType.Scalar;
    }
    public RuntimeValue(IEnumerable<RuntimeValue> values)
    {
        this.vector = [.. values];
        this.ValueType = RuntimeValueType.Vector;
    }
    public RuntimeValue(IDictionary<string, RuntimeValue> values)
    {
        this.map = new Dictionary<string, RuntimeValue>(values, StringComparer.OrdinalIgnoreCase);
        this.ValueType = RuntimeValueType.Map;
    }

    public RuntimeValueType ValueType { get; }

    public static implicit operator RuntimeValue(string? value) => new(value);

    /// <summary>
    /// Turns a function's result into a value: strings and values as they are, dictionaries into
    /// maps, other sequences into vectors, anything else into its text.
    /// </summary>
    public static RuntimeValue FromObject(object? value)
    {
        return value switch
        {
            RuntimeValue v => v,
            null => new RuntimeValue(string.Empty),
            string s => new RuntimeValue(s),
            IDictionary<string, RuntimeValue> d => new RuntimeValue(d),
            IEnumerable e => new RuntimeValue(e.Cast<object?>().Select(FromObject)),
            _ => new RuntimeValue(value.ToString())
        };
    }

    public IReadOnlyList<RuntimeValue> AsEnumerable() => this.vector ?? throw new InvalidOperationException("The value is not a vector.");
    public IReadOnlyDictionary<string, RuntimeValue> AsDictionary() => this.map ?? throw new InvalidOperationException("The value is not a map.");

    /// <summary>
    /// The text of a scalar; vectors and maps are written as @(a, b) and %(k: v) literals.
    /// </summary>
    public string AsString()
    {
        return this.ValueType switch
        {
            RuntimeValueType.Vector => "@(" + string.Join(", ", this.vector!.Select(v => v.AsString())) + ")",
            RuntimeValueType.Map => "%(" + string.Join(", ", this.map!.Select(p => p.Key + ": " + p.Value.AsString())) + ")",
            _ => this.scalar!
        };
    }

    public override string ToString() => this.AsString();
}

/// <summary>
/// The name a script uses for a variable or function, without its $, @ or % sigil.
/// </summary>
public sealed class RuntimeVariableName(string name)
{
    public string Name { get; } = name;

    public override string ToString() => this.Name;
}
