// Stand-in for the maker's documentation library: the placeholder text of an editable property.
namespace Privobex.Documentation;

/// <summary>
/// Example text shown in an empty input of the property.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class PlaceholderTextAttribute(string text) : Attribute
{
    public string Text { get; } = text;
}
