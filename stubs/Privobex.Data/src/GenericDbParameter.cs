// Stand-in for the maker's database layer (Privobex.Data): one stored procedure argument, the
// same for SQL Server and PostgreSQL.

using System.Collections;
using System.Reflection;

namespace Privobex.Data;

/// <summary>
/// A named stored procedure argument. The name is written with its leading @, as on SQL Server;
/// after the call, InputOutput and ReturnValue arguments hold the value the procedure gave back.
/// </summary>
public sealed class GenericDbParameter
{
    public GenericDbParameter(string name, System.Data.DbType dbType, int size, System.Data.ParameterDirection direction, object? value)
    {
        this.Name = name;
        this.DbType = dbType;
        this.Size = size;
        this.Direction = direction;
        this.Value = value;
    }
    /// <summary>
    /// A table-valued argument: each item of <paramref name="rows"/> is one row, its public
    /// properties the columns.
    /// </summary>
    public GenericDbParameter(string name, IEnumerable? rows)
    {
        this.Name = name;
        this.Direction = System.Data.ParameterDirection.Input;
        this.Value = rows;
        this.IsTable = true;
    }

    public string Name { get; }
    /// <summary>
    /// The name without its leading @, as PostgreSQL functions declare it.
    /// </summary>
    public string BareName => this.Name.TrimStart('@');
    public System.Data.DbType DbType { get; }
    public int Size { get; }
    public System.Data.ParameterDirection Direction { get; }
    public object? Value { get; set; }
    public bool IsTable { get; }
    public bool IsOutput => this.Direction is System.Data.ParameterDirection.InputOutput or System.Data.ParameterDirection.Output or System.Data.ParameterDirection.ReturnValue;

    /// <summary>
    /// The value as the database drivers take it: null becomes DBNull, YNIndicator its "Y"/"N"
    /// text and VarBinaryInput its bytes.
    /// </summary>
    internal object ProviderValue => ToProviderValue(this.Value);

    internal static object ToProviderValue(object? value) => value switch
    {
        null => DBNull.Value,
        YNIndicator yn => yn.ToString(),
        VarBinaryInput bin => (object?)bin.Bytes ?? DBNull.Value,
        var v => v
    };

    /// <summary>
    /// The columns of a table-valued argument: the readable public properties of the row type the
    /// sequence declares (IEnumerable&lt;T&gt;, including the interfaces T extends, or the interfaces
    /// T implements explicitly), or else of its first row.
    /// </summary>
    internal static PropertyInfo[] GetColumns(IEnumerable rows)
    {
        var rowType = rows.GetType().GetInterfaces().Append(rows.GetType())
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];
        if (rowType == null || rowType == typeof(object))
            rowType = rows.Cast<object>().FirstOrDefault()?.GetType() ?? typeof(object);

        // A row class that implements its table type's interface explicitly gives that interface's columns.
        var explicitTypes = rowType.IsInterface ? [] : rowType.GetInterfaces().Where(i => i.GetProperties().Length > 0 && rowType.GetInterfaceMap(i).TargetMethods.Any(m => m.IsPrivate && m.Name.Contains('.'))).ToArray();
        var types = rowType.IsInterface ? rowType.GetInterfaces().Prepend(rowType) : explicitTypes.Length > 0 ? explicitTypes : [rowType];
        return [.. types.SelectMany(t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance)).Where(p => p.CanRead && p.GetIndexParameters().Length == 0).DistinctBy(p => p.Name)];
    }
}
