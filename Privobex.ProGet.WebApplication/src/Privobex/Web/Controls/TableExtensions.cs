/*
 * Builds StyledTable contents fluently. Row methods append a row, cell methods append to whichever
 * row is currently last, and each returns the same table so calls chain. A row must be added
 * before any cell. GetLastRow and GetLastCell return null rather than throwing when nothing exists
 * yet.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Privobex.Web.Controls
{
    public static class TableExtensions
    {
        /// <summary>
        /// Do not use.
        /// </summary>
        public static T LEGACYSHIM_AddHeaderRow<T>(this T table)
            where T : StyledTable
        {
            table.Rows.Add(new StyledTableHeaderRow());
            return table;
        }

        /// <summary>
        /// Do not use.
        /// </summary>
        public static TTable AddHeaderCell<TTable>(this TTable table, params Control[] contents)
            where TTable : StyledTable
        {
            // Cells always go to the last row; an empty table throws instead of gaining a row.
            if (table.Rows.Count == 0)
                throw new InvalidOperationException("There are no rows.");

            table.Rows[table.Rows.Count - 1].Cells.Add(NewTableCell(table, true, contents));
            return table;
        }
        /// <summary>
        /// Do not use.
        /// </summary>
        public static TTable LEGACYSHIM_AddHeaderCell<TTable>(this TTable table, string cellText)
            where TTable : StyledTable
        {
            // Wraps the text in a single LiteralHtml and reuses AddHeaderCell, so the same no-rows
            // check applies.
            return AddHeaderCell(table, new LiteralHtml(cellText, true));
        }

        /// <summary>
        /// Do not use.
        /// </summary>
        public static TTable LEGACYSHIM_AddRow<TTable>(this TTable table)
            where TTable : StyledTable
        {
            table.Rows.Add(new StyledTableRow());
            return table;
        }

        /// <summary>
        /// Do not use.
        /// </summary>
        public static TTable LEGACYSHIM_AddCell<TTable>(this TTable table, params Control[] contents)
            where TTable : StyledTable
        {
            if (table.Rows.Count == 0)
                throw new InvalidOperationException("No Rows.");
            
            table.Rows[table.Rows.Count - 1].Cells.Add(NewTableCell(table, false, contents));
            return table;
        }
        /// <summary>
        /// Do not use.
        /// </summary>
        public static TTable LEGACYSHIM_AddCell<TTable>(this TTable table, string cellText)
            where TTable : StyledTable
        {
            // Wraps the text in a single LiteralHtml and delegates to the control overload, so the
            // no-rows check applies.
            return LEGACYSHIM_AddCell(table, new LiteralHtml(cellText, true));
        }

        public static StyledTableCell GetLastCell<TTable>(this TTable table)
            where TTable : StyledTable
        {
            // Returns null when the table has no rows or its last row has no cells; earlier rows
            // are not searched, even when they hold cells.
            var lastRow = table.GetLastRow();
            if (lastRow != null && lastRow.Cells.Count > 0)
            {
                return lastRow.Cells[lastRow.Cells.Count - 1];
            }
            else
            {
                return null;
            }
        }
        public static StyledTableRow GetLastRow<TTable>(this TTable table)
            where TTable : StyledTable
        {
            if (table.Rows.Count > 0)
            {
                return table.Rows[table.Rows.Count - 1];
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Edits the last cell of this table.
        /// </summary>
        public static TTable LEGACYSHIM_EditLastCell<TTable>(this TTable table, Action<StyledTableCell> editLastCellMethod)
            where TTable : StyledTable
        {
            if (editLastCellMethod == null)
            {
                throw new ArgumentNullException("editLastCellMethod");
            }
            else
            {
                // The callback receives GetLastCell's result, which is null for an empty table or
                // an empty last row, so the callback must cope with null.
                editLastCellMethod(table.GetLastCell());
                return table;
            }
        }

        /// <summary>
        /// This overload always builds a non-header cell.
        /// </summary>
        public static StyledTableCell NewTableCell(this StyledTable table, params Control[] contents)
        {
            return NewTableCell(table, false, contents);
        }
        public static StyledTableCell NewTableCell(this StyledTable table, bool header, params Control[] contents)
        {
            // header picks a StyledTableHeaderCell; otherwise a plain StyledTableCell is built.
            StyledTableCell cell = header ? new StyledTableHeaderCell() : new StyledTableCell();
            cell.Controls.Add(contents);
            return cell;
        }
    }
}
