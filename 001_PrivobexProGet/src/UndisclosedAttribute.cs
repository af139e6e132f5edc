namespace Privobex.ProGet;

/// <summary>
/// Marks a configuration property (or a component class) that is left out of the advanced
/// settings page, and of the settings API unless all settings are asked for.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Class)]
public sealed class UndisclosedAttribute : Attribute
{
}
