namespace Privobex.Consolation;

/// <summary>
/// Used to set an alias for a command or option name.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Parameter, AllowMultiple = true)]
#nullable disable
public sealed class ConsoleAliasAttribute(string alias) : Attribute
{
    /// <summary>
    /// Gets the alias from this attribute instance.
    /// </summary>
    public string Alias { get; } = alias;
}
