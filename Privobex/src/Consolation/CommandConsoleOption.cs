/*
 * Wraps a reflected method parameter as a console option, reading its flag, default, positional,
 * required and browsable settings from its type and attributes once at construction, then holding
 * the value parsed from command-line text or set as a flag.
 */
using System.ComponentModel;
using System.Reflection;

namespace Privobex.Consolation;

internal sealed class CommandConsoleOption : ConsoleOption
{
    private readonly ParameterInfo parameter;
    private object? currentValue;

    internal CommandConsoleOption(ParameterInfo parameter) : base(parameter)
    {
        this.parameter = parameter;

        // Nullable bool also counts as a flag, so SetFlag can fill either form.
        this.IsFlag = parameter.ParameterType == typeof(bool) || parameter.ParameterType == typeof(bool?);
        if (this.parameter.HasDefaultValue)
            this.DefaultValue = this.parameter.DefaultValue!;
        this.IsPositional = parameter.IsDefined(typeof(PositionalArgumentAttribute));
        this.IsRequired = parameter.IsDefined(typeof(RequiredValueAttribute));

        // Without a BrowsableAttribute the option stays browsable.
        if (parameter.GetCustomAttribute(typeof(BrowsableAttribute)) is BrowsableAttribute b)
            this.IsBrowsable = b.Browsable;
        else
            this.IsBrowsable = true;
    }

    public override object? CurrentValue => this.currentValue;

    public bool IsPositional { get; }
    public bool IsRequired { get; }
    public bool IsBrowsable { get; }

    public override void SetValue(string valueText) => this.currentValue = ParseValue(valueText, this.parameter.ParameterType)!;
    public override void SetFlag(bool enableDisable) => this.currentValue = enableDisable;
}
