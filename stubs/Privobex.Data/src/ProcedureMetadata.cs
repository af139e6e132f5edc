// Stand-in for the maker's database layer (Privobex.Data): the attributes and enums that describe
// stored procedure arguments and data domains in generated data-access code.

namespace Privobex.Data;

/// <summary>
/// Direction of a stored procedure argument, as written in <see cref="ArgumentAttribute"/>.
/// </summary>
public enum ParameterDirection
{
    Input,
    InputOutput,
    ReturnValue
}

/// <summary>
/// Database type of a stored procedure argument, as written in <see cref="ArgumentAttribute"/>.
/// VarBinaryHash is a short binary hash value.
/// </summary>
public enum DbType
{
    Char,
    VarChar,
    Int32,
    Int64,
    DateTime2,
    VarBinary,
    VarBinaryHash,
    Xml
}

/// <summary>
/// Names the database argument that a method parameter is sent as.
/// </summary>
[AttributeUsage(AttributeTargets.Parameter)]
public sealed class ArgumentAttribute(string name, ParameterDirection direction, DbType type) : Attribute
{
    public string Name { get; } = name;
    public ParameterDirection Direction { get; } = direction;
    public DbType Type { get; } = type;
}

/// <summary>
/// Describes a stored procedure argument.
/// </summary>
[AttributeUsage(AttributeTargets.Parameter)]
public sealed class DescriptionAttribute(string description) : Attribute
{
    public string Description { get; } = description;
}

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
