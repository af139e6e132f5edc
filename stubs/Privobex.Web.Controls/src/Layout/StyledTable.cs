// Stand-in for the maker's web framework: plain styled tables.
namespace Privobex.Web.Controls.Layout;

/// <summary>
/// A table of class "styled-table"; its content is its header row and rows (sequences are
/// added row by row).
/// </summary>
public class StyledTable : Element
{
    public StyledTable(params object?[] content) : base("table", content) => this.Classes.Add("styled-table");

    public IList<ISimpleControl> Rows => this.Controls;

    public void AddRow(StyledTableRow row) => this.Controls.Add(row);
}

/// <summary>
/// A table row; content that is not a cell is put in a cell of its own.
/// </summary>
public class StyledTableRow : Element
{
    public StyledTableRow(params object?[] rowDataStrings) : base("tr")
    {
        foreach (var cell in Flatten(rowDataStrings))
            this.Controls.Add(cell as StyledTableCell ?? this.CreateCell(cell));
    }

    protected virtual StyledTableCell CreateCell(object? content) => new(content);

    private static IEnumerable<object?> Flatten(object?[] items)
    {
        foreach (var item in items)
        {
            if (item is System.Collections.IEnumerable e && item is not string && item is not ISimpleControl)
            {
                foreach (var i in e)
                    yield return i;
            }
            else
            {
                yield return item;
            }
        }
    }
}

public class StyledTableHeaderRow(params object?[] cells) : StyledTableRow(cells)
{
    protected override StyledTableCell CreateCell(object? content) => new StyledTableHeaderCell(content);
}

public class StyledTableCell : Element
{
    public StyledTableCell(params object?[] content) : base("td", content) { }
    protected StyledTableCell(string tagName, object?[] content) : base(tagName, content) { }

    public int? ColumnSpan
    {
        get => int.TryParse(this.Attributes["colspan"], out var n) ? n : null;
        set => this.Attributes["colspan"] = value?.ToString();
    }
    /// <summary>
    /// The width (a plain number is in pixels).
    /// </summary>
    public CssUnit? Width
    {
        get => this.width;
        set
        {
            this.width = value;
            this.Attributes["width"] = value?.ToString();
        }
    }
    private CssUnit? width;
}

public class StyledTableHeaderCell : StyledTableCell
{
    public StyledTableHeaderCell(params object?[] content) : base("th", content) { }

}
