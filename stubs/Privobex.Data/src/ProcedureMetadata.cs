// Stand-in for the maker's database layer (Privobex.Data): the markers for data domains and
// table-valued arguments in generated data-access code.

namespace Privobex.Data;

/// <summary>
/// Marks a class of constants that lists the codes a database column may hold.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class DbDataDomainAttribute : Attribute
{
}

/// <summary>
/// Marks a row type that is passed to a stored procedure as a table-valued argument.
/// </summary>
public interface ITableValuedInput
{
}
