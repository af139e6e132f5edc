// Stand-in for the maker's documentation library: how an editor draws a string property's text
// box. (007 holds its own copy in Privobex.ProGet.Web.Controls.Extensions for its property
// editors; the server's callers take it from this namespace.)
namespace Privobex.Documentation;

public enum FieldEditMode
{
    Singleline,
    Multiline,
    Password
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class FieldEditModeAttribute(FieldEditMode fieldEditMode) : Attribute
{
    public FieldEditMode EditMode { get; } = fieldEditMode;
}
