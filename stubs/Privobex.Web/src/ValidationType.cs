// Stand-in for the maker's web framework: the kinds of value a text input takes.
namespace Privobex.Web;

/// <summary>
/// The kind of value a text input takes.
/// </summary>
public enum ValidationType
{
    Number,
    Float,
    Integer,
    Int,
    WholeNumber,
    PositiveInteger,
    IntegerPositive
}
