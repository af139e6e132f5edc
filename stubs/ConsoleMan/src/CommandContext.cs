// Stand-in for the maker's ConsoleMan command-line framework: parsed option values handed to a command.
using System.Globalization;

namespace ConsoleMan;

public sealed class CommandContext
{
    private readonly Dictionary<Type, string> values;
    private readonly HashSet<Type> flags;

    internal CommandContext(Dictionary<Type, string> values, HashSet<Type> flags)
    {
        this.values = values;
        this.flags = flags;
    }

    /// <summary>Returns the given value, else the option's default; throws when there is neither.</summary>
    public string GetOption<TOption>() where TOption : IConsoleOption
    {
        return this.GetOptionOrDefault<TOption>() ?? throw new InvalidOperationException($"Option {TOption.Name} was not specified.");
    }

    public string? GetOptionOrDefault<TOption>() where TOption : IConsoleOption
    {
        return this.values.TryGetValue(typeof(TOption), out var value) ? value : TOption.DefaultValue;
    }

    public bool HasFlag<TFlag>() where TFlag : IConsoleFlagOption => this.flags.Contains(typeof(TFlag));

    /// <summary>Returns false when the option is absent or its value does not parse as <typeparamref name="TValue"/>.</summary>
    public bool TryGetOption<TOption, TValue>(out TValue value) where TOption : IConsoleOption where TValue : IParsable<TValue>
    {
        var text = this.GetOptionOrDefault<TOption>();
        if (text is not null && TValue.TryParse(text, CultureInfo.InvariantCulture, out var parsed))
        {
            value = parsed;
            return true;
        }

        value = default!;
        return false;
    }

    public TEnum GetEnumValue<TOption, TEnum>() where TOption : IConsoleEnumOption<TEnum> where TEnum : struct, Enum
    {
        return Enum.Parse<TEnum>(this.GetOption<TOption>(), ignoreCase: true);
    }
}
