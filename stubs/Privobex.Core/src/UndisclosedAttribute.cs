// Stands in for Privobex.UndisclosedAttribute of the maker's core library (the framework's own
// controls and the server's configuration and property editors carry it).
namespace Privobex;

/// <summary>
/// Marks a configuration property (or a component class) that is left out of the advanced
/// settings page, and of the settings API unless all settings are asked for.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Class)]
public sealed class UndisclosedAttribute : Attribute
{
}
