// Stand-in for the maker's execution engine: text with $variable, $function(args), @(vector) and
// %(map) expressions, parsed once and evaluated against a variable context.
using System.Text;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.ExecutionEngine.Variables;

/// <summary>
/// Resolves the variables and functions an expression names; null means "no such name".
/// </summary>
public interface IVariableEvaluationContext
{
    RuntimeValue? TryGetVariableValue(RuntimeVariableName variableName);
    ValueTask<RuntimeValue?> TryGetVariableValueAsync(RuntimeVariableName variableName);
    ValueTask<RuntimeValue?> TryEvaluateFunctionAsync(RuntimeVariableName functionName, IReadOnlyList<RuntimeValue> arguments);
}

/// <summary>
/// Parsed text. $Name is a variable, or else a function called with no arguments; $Name(a, b) is a
/// function; ${Name} ends the name before following text; @(a, b) is a vector and %(k: v) a map;
/// a backtick takes the next character literally.
/// </summary>
public sealed class ProcessedString
{
    private ProcessedString(TextValueFragment value) => this.Value = value;

    public TextValueFragment Value { get; }

    public static ProcessedString Parse(string? text)
    {
        int pos = 0;
        return new ProcessedString(ParseFragment(text ?? string.Empty, ref pos, null));
    }

    /// <summary>
    /// When the text is a single expression, its value is returned as it is (which may be a
    /// vector or map); otherwise the parts are joined as text.
    /// </summary>
    public ValueTask<RuntimeValue> EvaluateValueAsync(IVariableEvaluationContext context) => this.Value.EvaluateAsync(context);

    private static TextValueFragment ParseFragment(string text, ref int pos, string? stopChars)
    {
        var parts = new List<TextValueFragment>();
        var literal = new StringBuilder();
        int depth = 0;

        while (pos < text.Length)
        {
            char c = text[pos];
            if (stopChars != null && depth == 0 && stopChars.Contains(c))
                break;

            if (c == '`' && pos + 1 < text.Length)
            {
                literal.Append(text[pos + 1]);
                pos += 2;
            }
            // An @ or % right after a letter or digit is text (an e-mail address, "50%off").
            else if ((c == '$' || ((c == '@' || c == '%') && (pos == 0 || !char.IsLetterOrDigit(text[pos - 1])))) && TryParseExpression(text, ref pos, out var expression))
            {
                if (literal.Length > 0)
                    parts.Add(new LiteralTextValue(literal.ToString()));
                literal.Clear();
                parts.Add(expression);
            }
            else
            {
                if (c == '(')
                    depth++;
                else if (c == ')')
                    depth--;
                literal.Append(c);
                pos++;
            }
        }

        if (literal.Length > 0)
            parts.Add(new LiteralTextValue(literal.ToString()));

        return parts.Count switch
        {
            0 => new LiteralTextValue(string.Empty),
            1 => parts[0],
            _ => new CompositeTextValue(parts)
        };
    }

    private static bool TryParseExpression(string text, ref int pos, out TextValueFragment expression)
    {
        char sigil = text[pos];
        int start = pos + 1;
        expression = null!;
        if (start >= text.Length)
            return false;

        if (text[start] == '(' && sigil != '$')
        {
            pos = start + 1;
            var items = ParseList(text, ref pos);
            if (sigil == '@')
            {
                expression = new ArrayTextValue(items);
                return true;
            }

            var map = new Dictionary<string, TextValueFragment>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
            {
                if (item is not LiteralTextValue && item is not CompositeTextValue)
                    throw new FormatException("Map entries must be written as key: value.");

                var (key, value) = SplitMapEntry(item);
                map[key] = value;
            }

            expression = new MapTextValue(map);
            return true;
        }

        string name;
        int end;
        if (text[start] == '{')
        {
            end = text.IndexOf('}', start);
            if (end < 0)
                return false;
            name = text[(start + 1)..end];
            end++;
        }
        else
        {
            end = start;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] is '_' or '-' or '.'))
                end++;
            // A trailing dot ends a sentence rather than the name.
            while (end > start && text[end - 1] == '.')
                end--;
            name = text[start..end];
        }

        if (name.Length == 0)
            return false;

        IReadOnlyList<TextValueFragment>? arguments = null;
        if (end < text.Length && text[end] == '(')
        {
            pos = end + 1;
            arguments = ParseList(text, ref pos);
        }
        else
        {
            pos = end;
        }

        expression = new VariableTextValue(sigil, new RuntimeVariableName(name), arguments);
        return true;
    }

    /// <summary>
    /// Reads comma-separated items up to the closing parenthesis; each item is trimmed.
    /// </summary>
    private static List<TextValueFragment> ParseList(string text, ref int pos)
    {
        var items = new List<TextValueFragment>();
        while (true)
        {
            var item = Trim(ParseFragment(text, ref pos, ",)"));
            if (pos >= text.Length)
                throw new FormatException("Missing ) in expression.");

            if (items.Count > 0 || text[pos] == ',' || item is not LiteralTextValue { Text: "" })
                items.Add(item);

            if (text[pos++] == ')')
                return items;
        }
    }

    private static (string Key, TextValueFragment Value) SplitMapEntry(TextValueFragment item)
    {
        var parts = item is CompositeTextValue c ? c.Parts : [item];
        if (parts[0] is LiteralTextValue first && first.Text.IndexOf(':') is int colon and >= 0)
        {
            var rest = new List<TextValueFragment>();
            var after = first.Text[(colon + 1)..];
            if (after.Length > 0)
                rest.Add(new LiteralTextValue(after));
            rest.AddRange(parts.Skip(1));
            var value = rest.Count == 1 ? rest[0] : rest.Count == 0 ? new LiteralTextValue(string.Empty) : new CompositeTextValue(rest);
            return (first.Text[..colon].Trim(), Trim(value));
        }

        throw new FormatException("Map entries must be written as key: value.");
    }

    private static TextValueFragment Trim(TextValueFragment fragment)
    {
        return fragment switch
        {
            LiteralTextValue l => new LiteralTextValue(l.Text.Trim()),
            CompositeTextValue c => new CompositeTextValue([TrimStart(c.Parts[0]), .. c.Parts.Skip(1).Take(c.Parts.Count - 2), TrimEnd(c.Parts[^1])]),
            _ => fragment
        };

        static TextValueFragment TrimStart(TextValueFragment f) => f is LiteralTextValue l ? new LiteralTextValue(l.Text.TrimStart()) : f;
        static TextValueFragment TrimEnd(TextValueFragment f) => f is LiteralTextValue l ? new LiteralTextValue(l.Text.TrimEnd()) : f;
    }
}

/// <summary>
/// A parsed piece of a <see cref="ProcessedString"/>.
/// </summary>
public abstract class TextValueFragment
{
    public abstract ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context);
}

public sealed class LiteralTextValue(string text) : TextValueFragment
{
    public string Text { get; } = text;

    public override ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context) => ValueTask.FromResult(new RuntimeValue(this.Text));
}

public sealed class ArrayTextValue(IReadOnlyList<TextValueFragment> items) : TextValueFragment
{
    public IReadOnlyList<TextValueFragment> Items { get; } = items;

    public override async ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context)
    {
        var values = new List<RuntimeValue>(this.Items.Count);
        foreach (var item in this.Items)
            values.Add(await item.EvaluateAsync(context).ConfigureAwait(false));
        return new RuntimeValue(values);
    }
}

public sealed class MapTextValue(IReadOnlyDictionary<string, TextValueFragment> map) : TextValueFragment
{
    public IReadOnlyDictionary<string, TextValueFragment> Map { get; } = map;

    public override async ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context)
    {
        var values = new Dictionary<string, RuntimeValue>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in this.Map)
            values[key] = await value.EvaluateAsync(context).ConfigureAwait(false);
        return new RuntimeValue(values);
    }
}

/// <summary>
/// Text and expressions side by side; evaluates to the text of each part joined.
/// </summary>
public sealed class CompositeTextValue(IReadOnlyList<TextValueFragment> parts) : TextValueFragment
{
    public IReadOnlyList<TextValueFragment> Parts { get; } = parts;

    public override async ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context)
    {
        var text = new StringBuilder();
        foreach (var part in this.Parts)
            text.Append((await part.EvaluateAsync(context).ConfigureAwait(false)).AsString());
        return new RuntimeValue(text.ToString());
    }
}

/// <summary>
/// $Name, @Name, %Name or $Name(arguments).
/// </summary>
public sealed class VariableTextValue(char sigil, RuntimeVariableName name, IReadOnlyList<TextValueFragment>? arguments) : TextValueFragment
{
    public char Sigil { get; } = sigil;
    public RuntimeVariableName Name { get; } = name;
    public IReadOnlyList<TextValueFragment>? Arguments { get; } = arguments;

    public override async ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context)
    {
        if (this.Arguments == null && await context.TryGetVariableValueAsync(this.Name).ConfigureAwait(false) is { } value)
            return value;

        var arguments = new List<RuntimeValue>();
        foreach (var argument in this.Arguments ?? [])
            arguments.Add(await argument.EvaluateAsync(context).ConfigureAwait(false));

        return await context.TryEvaluateFunctionAsync(this.Name, arguments).ConfigureAwait(false)
            ?? throw new ExecutionFailureException($"Could not resolve variable {this.Sigil}{this.Name.Name}.");
    }
}
