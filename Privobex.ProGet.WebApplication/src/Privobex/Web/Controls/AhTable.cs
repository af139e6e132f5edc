/*
 * Renders a div-wrapped HTML table whose head and body hold typed row and cell controls. It can
 * also emit a client script that turns on selecting, ordering and paging. Rows for paging and
 * ordering come back through an "ahTable" callback: the client sends skip, take, orderBy and
 * descending as JSON, GetRows or GetRowsAsync supplies the rows, and they are returned as JSON
 * with controls written as strings. Selection travels as checkboxes named by the table's Key, and
 * posted values land in SelectedValues, which then decides which boxes render checked. Header
 * cells read orderBy and descending from the query string to mark the current sort.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using static Privobex.PrivobexLib.Util;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.Web.Controls
{
    public class AhTable : Element, IMandatoryClientIdPolicyContainer, ISimplePostControl, ISimpleCallbackHandler, ISimplePostProcessor
    {
        /// <summary>
        /// Each feature flag maps to a data attribute on the div. Setting false writes null, and
        /// only the exact string "allow" reads back as true.
        /// </summary>
        public bool AllowPaging
        {
            get => this.Attributes["data-paging"] == "allow";
            set => this.Attributes["data-paging"] = value ? "allow" : null;
        }
        public int? PageLength
        {
            get => AH.ParseInt(this.Attributes["data-pagelength"]);
            set => this.Attributes["data-pagelength"] = value?.ToString();
        }
        /// <summary>
        /// Default sizes for the page-size drop-down. WriteInnerHtml adds the current page length
        /// and the query's take value to this same list before sorting it and dropping duplicates.
        /// </summary>
        public List<int> PageLengthOptions { get; } = new() { 50, 100, 250, 500, 1000 };
        public bool AllowOrdering
        {
            get => this.Attributes["data-ordering"] == "allow";
            set => this.Attributes["data-ordering"] = value ? "allow" : null;
        }
        public bool AllowSelecting
        {
            get => this.Attributes["data-selecting"] == "allow";
            set => this.Attributes["data-selecting"] = value ? "allow" : null;
        }
        public string EmptyRowMessage
        {
            get => this.Attributes["data-emptyRowsMessage"];
            set => this.Attributes["data-emptyRowsMessage"] = value;
        }
        public AhTableHead Head { get; } = new AhTableHead();
        public AhTableBody Body { get; } = new AhTableBody();
        /// <summary>
        /// Row source for the callback, taking skip, take, order key and direction. When set, it is
        /// used instead of GetRowsAsync.
        /// </summary>
        public Func<(int? Skip, int? Take, string OrderBy, bool Descending), Task<IEnumerable<AhTableRow>>> GetRows { get; set; }
        /// <summary>
        /// Fetches the rows for the "ahTable" callback when GetRows is not set.
        /// </summary>
        public Func<AhTableFilter, CancellationToken, IAsyncEnumerable<AhTableRow>> GetRowsAsync { get; set; }
        /// <summary>
        /// Values whose rows render checked. When this is null, each row's own Selected flag
        /// decides instead. An empty array leaves every box unchecked.
        /// </summary>
        public string[] SelectedValues { get; set; }

        /// <summary>
        /// Always true, so the div gets a client ID for the init script and for the paging links'
        /// "#ID" hrefs to refer to.
        /// </summary>
        bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;
        /// <summary>
        /// Stored as the name attribute. Every selection checkbox uses this name, so checked values
        /// are posted under Key and ProcessPost reads them from there.
        /// </summary>
        public string Key
        {
            get => this.Attributes["name"];
            set => this.Attributes["name"] = value;
        }

        /// <summary>
        /// Uses the first head row's cell count, then the first body row's, then 0, and does not
        /// count the selection checkbox column. Example: a head row with 3 cells gives 3, whatever
        /// the body holds.
        /// </summary>
        public int ColumnCount => this.Head.Rows.FirstOrDefault()?.Cells?.Count ?? this.Body.Rows.FirstOrDefault()?.Cells?.Count ?? 0;

        /// <summary>
        /// Head and Body are added as child controls once here, so rows added later through either
        /// property render in place.
        /// </summary>
        public AhTable() : base("div")
        {
            this.Classes.Add("ah-table");

            this.Controls.Add(this.Head, this.Body);
        }
        public AhTable(AhTableHeaderRow headerRow, params AhTableRow[] bodyRows)
            : this()
        {
            this.Head.Rows.Add(headerRow);
            this.Body.Rows.Add(bodyRows);
        }
        public AhTable(params AhTableRow[] bodyRows)
            : this()
        {
            this.Body.Rows.Add(bodyRows);
        }
        public AhTable(AhTableHeaderRow headerRow, IEnumerable<AhTableRow> rows)
            : this(headerRow, rows.ToArray())
        {
        }
        public AhTable(IEnumerable<AhTableRow> rows)
            : this(rows.ToArray())
        {
        }

        public void AddRow(AhTableRow row) => this.Body.Rows.Add(row);
        /// <summary>
        /// Adds a body row with one cell per item.
        /// </summary>
        public void AddRow(object first, object second, params object[] rest) => this.Body.Rows.Add(new AhTableRow([first, second, .. rest]));
        public void AddHeaderRow(AhTableHeaderRow row) => this.Head.Rows.Add(row);

        /// <summary>
        /// After the div, writes a document-ready script that calls AhTable.Init with the ID and
        /// the selected values as JSON. When none of the three features is on, no script is
        /// written.
        /// </summary>
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            base.WriteHtml(writer);

            if (!this.AllowSelecting && !this.AllowOrdering && !this.AllowPaging)
                return;

            writer.WriteStartTag("script");
            writer.WriteAttribute("type", "text/javascript");
            writer.Write("$(document).ready(function() { ");
            writer.Write("AhTable.Init('" + this.ID + "', ");
            // An empty array is written as null, the same as having no selection.
            JavaScript.WriteJson(writer, (this.SelectedValues != null && this.SelectedValues.Length > 0) ? this.SelectedValues : null);
            writer.Write(");");
            writer.Write("});");
            writer.WriteEndTag();
        }
        /// <summary>
        /// Writes the table, with a "selectable" class when selecting is allowed, then the head and
        /// body. With paging on, it then adds previous and next links around a page-size select.
        /// </summary>
        protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            writer.WriteStartTag("table");
            if (this.AllowSelecting)
                writer.WriteAttribute("class", "selectable");
            this.Head.WriteHtml(writer);
            this.Body.WriteHtml(writer);
            writer.WriteEndTag();

            if (!this.AllowPaging)
                return;

            var pageLengthDropDown = new SimpleHtml.Select { Class = "page-size" };
            var pageLengthOptions = this.PageLengthOptions;
            // Both the configured page length and a numeric "take" query value are added, so the
            // current size always appears as an option. A valid take also overrides PageLength.
            // Example: PageLength unset and ?take=75 give options 50, 75, 100, 250, 500 and 1000,
            // with 75 selected.
            pageLengthOptions.Add(this.PageLength ?? 50);
            this.PageLength = Int32.TryParse(AhHttpContext.Current?.Request?.QueryString["take"], out var take) ? take : this.PageLength;
            pageLengthOptions.Add(this.PageLength ?? 50);
            // OrderBy then Distinct leaves the sizes ascending with repeats, such as the default
            // 50, dropped. The option equal to the page length, or to 50 when none is set, is
            // marked selected.
            pageLengthDropDown.Items.AddRange(
                pageLengthOptions
                    .OrderBy(l => l)
                    .Distinct()
                    .Select(l => new SimpleHtml.Option(l.ToString(), l.ToString(), l == (this.PageLength ?? 50))));

            var previousLink = new Element("a", "« Previous") { Class = "paging previous" };
            previousLink.Attributes.Add("href", "#" + this.ID);
            var nextLink = new Element("a", "Next »") { Class = "paging next" };
            nextLink.Attributes.Add("href", "#" + this.ID);

            new ActionButtonContainer(
                previousLink,
                pageLengthDropDown,
                nextLink
            ).WriteHtml(writer);
        }
        /// <summary>
        /// Always yields the script and the base stylesheet, plus a dark-mode stylesheet when the
        /// page has dark mode enabled.
        /// </summary>
        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return new JavascriptResource("/controls/_ToPrivobexLib/ahtable.cs.js");
            yield return new StylesheetResource("/controls/_ToPrivobexLib/ahtable.cs.css");
            if (this.Page.IsDarkModeEnabled)
                yield return new StylesheetResource("/controls/_ToPrivobexLib/ahtable.cs.darkmode.css");
        }
        /// <summary>
        /// Handles the callback in four steps: parse the JSON argument into a filter, fetch rows,
        /// add selection checkboxes when selecting is allowed, and write the rows as JSON. The
        /// event-name check sits outside the try, so a wrong name throws to the caller instead of
        /// producing an error row.
        /// </summary>
        async Task ISimpleCallbackHandler.ProcessRequestAsync(AhHttpContext context, string eventName, string eventArgument)
        {
            if (eventName != "ahTable")
                throw new InvalidOperationException("Expected event code ahTable.");

            try
            {
                if (this.GetRows == null && this.GetRowsAsync == null)
                    throw new InvalidOperationException("GetRows is not set");

                // Example argument: {"skip":100,"take":50,"orderBy":"Name","descending":true}
                // gives the filter (100, 50, "Name", true).
                var state = JsonConvert.DeserializeObject<JObject>(eventArgument);

                var filter = (
                    Skip: state["skip"].Value<int?>(),
                    Take: state["take"].Value<int?>(),
                    OrderBy: state["orderBy"].Value<string>(),
                    Descending: state["descending"].Value<bool>()
                );
                // GetRows wins when both sources are set. The async stream is buffered into a list
                // using the request's cancellation token.
                var rows = this.GetRows != null
                    ? await this.GetRows(filter)
                    : await this.GetRowsAsync(new AhTableFilter(filter.Skip, filter.Take, filter.OrderBy, filter.Descending), context.CancellationToken).ToListAsync(context.CancellationToken);

                // The checkbox is inserted as a real first cell in the row's controls, so it is
                // part of what gets serialized. AhTableRow.WriteInnerHtml adds its own checkbox
                // only when the row's ParentTable allows selecting.
                if (this.AllowSelecting)
                {
                    foreach (var row in rows)
                    {
                        // Insert a cell with a checkbox for selection
                        var cellInput = new Element("input")
                        {
                            IsIdRequired = true
                        };
                        cellInput.Attributes.Add("type", "checkbox");
                        cellInput.Attributes.Add("name", this.Attributes["name"]);
                        cellInput.Attributes.Add("value", row.DataId);
                        if (this.SelectedValues?.Contains(row.DataId) ?? row.Selected)
                        {
                            //only check if has key; if no keys relied on the row's selected flag
                            cellInput.Attributes.Add("checked", "checked");
                        }
                        row.Controls.Insert(0, new AhTableCell(cellInput));
                    }
                }

                // SerializeData writes every ISimpleControl it meets as the string from its
                // ToString().
                context.Response.ContentType = "application/json";
                context.Response.Write(SerializeData(rows));
            }
            catch (Exception err)
            {
                // Any failure here, including a missing row source, is logged and answered with a
                // single error row rather than an exception. That row spans the head's first-row
                // cell count, or 1 when there is no head row.
                Logger.Log(MessageLevel.Error, err.Message, null, err.ToString(), err);

                context.Response.ContentType = "application/json";
                context.Response.Write(
                    SerializeData(
                        new List<AhTableRow> {
                            new AhTableRow(
                                new AhTableCell(InfoBlock.Error("An error occurred while retrieving rows.")) {
                                    ColumnSpan = this.Head?.Rows?.FirstOrDefault()?.Cells?.Count ?? 1
                                }
                            )
                        }
                    )
                );
            }
        }
        /// <summary>
        /// Records the posted values and marks matching body rows as Selected. Rows that were
        /// already Selected stay so, and null rows are skipped.
        /// </summary>
        void ISimplePostControl.SetValues(string[] values)
        {
            this.SelectedValues = values;
            foreach (var row in this.Body.Rows.Where(r => r is not null && values.Contains(r.DataId)))
                row.Selected = true;
        }
        /// <summary>
        /// A missing form or key gives an empty array rather than null. After a post, rendering
        /// therefore checks only the posted values and ignores each row's Selected flag.
        /// </summary>
        void ISimplePostProcessor.ProcessPost(NameValueCollection form) => this.SelectedValues = form?.GetValues(this.Key) ?? new string[0];
        /// <summary>
        /// Used by the callback for both the row list and the error row.
        /// </summary>
        public static string SerializeData(object data) => JsonConvert.SerializeObject(data, new AhTableDataConverter());

        /// <summary>
        /// Write-only converter: CanConvert accepts every ISimpleControl type, WriteJson writes its
        /// ToString() as a string value, and ReadJson throws.
        /// </summary>
        private class AhTableDataConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => typeof(ISimpleControl).IsAssignableFrom(objectType);
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
                => throw new NotImplementedException("This converter can only serialize ISimpleControls, it cannot deserialize them.");
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                if (value is ISimpleControl simpleControl)
                    writer.WriteValue(simpleControl.ToString());
                else
                    serializer.Serialize(writer, value);
            }
        }
    }

    /// <summary>
    /// The page, order and direction of the rows an AhTable asks for.
    /// </summary>
    public sealed record AhTableFilter(int? Skip, int? Take, string OrderBy, bool Descending);

    public class AhTableHead : Element
    {
        public new IList<AhTableHeaderRow> Rows => base.Controls?.UnwrapCollection<AhTableHeaderRow>();
        public AhTableHead() : base("thead") { }
        public AhTableHead(object content) : base("thead", content) { }
        public AhTableHead(params object[] content) : base("thead", content) { }

        /// <summary>
        /// The controls collection is typed to header rows, and Rows exposes it in that type.
        /// </summary>
        protected override IList<ISimpleControl> CreateControlCollection() =>
            new SimpleControlCollection<AhTableHeaderRow>(this, false).WrapCollection();
    }

    public class AhTableBody : Element
    {
        public new IList<AhTableRow> Rows => base.Controls?.UnwrapCollection<AhTableRow>();
        public AhTableBody() : base("tbody") { }
        public AhTableBody(object content) : base("tbody", content) { }
        public AhTableBody(params object[] content) : base("tbody", content) { }

        protected override IList<ISimpleControl> CreateControlCollection() =>
            new SimpleControlCollection<AhTableRow>(this, false).WrapCollection();
    }

    public class AhTableRow : Element
    {
        public AhTableRow() : base("tr") { }
        /// <summary>
        /// Content is flattened by ExpandToCells, and each item that is not already a cell is
        /// wrapped in an AhTableCell.
        /// </summary>
        public AhTableRow(object content) : base("tr", ExpandToCells(content, c => new AhTableCell(c))) { }
        public AhTableRow(params object[] content) : base("tr", ExpandToCells(content, c => new AhTableCell(c))) { }

        /// <summary>
        /// A row of the one cell.
        /// </summary>
        public static implicit operator AhTableRow(AhTableCell cell) => new(cell);

        /// <summary>
        /// Used for the checkbox state only when the owning table's SelectedValues is null.
        /// SetValues sets it for rows whose DataId was posted.
        /// </summary>
        public bool Selected { get; set; }

        /// <summary>
        /// Written as the value of the row's selection checkbox and matched against SelectedValues
        /// and posted values.
        /// </summary>
        public string DataId { get; set; }

        /// <summary>
        /// Goes from the row to the head or body, then to the table. It is null when the row is not
        /// inside an AhTable's head or body.
        /// </summary>
        public AhTable ParentTable => this.Parent?.Parent as AhTable;

        public new IList<AhTableCell> Cells => base.Controls.UnwrapCollection<AhTableCell>();
        protected override IList<ISimpleControl> CreateControlCollection() =>
            new SimpleControlCollection<AhTableCell>(this, false).WrapCollection();

        /// <summary>
        /// Flattens content into cells. Null gives one cell with null content, and an AhTableCell
        /// passes through unchanged. Strings and controls become one cell each, other enumerables
        /// are walked recursively, and anything else is wrapped. Strings are matched before
        /// IEnumerable so they are not split into characters. Example: ["a", new[] {1, 2}] yields
        /// three cells: "a", 1 and 2.
        /// </summary>
        protected static IEnumerable<AhTableCell> ExpandToCells(object content, Func<object, AhTableCell> cellFactory)
        {
            switch (content)
            {
                case null:
                    yield return cellFactory(null);
                    break;
                case AhTableCell ahTableCell:
                    yield return ahTableCell;
                    break;
                case string or ISimpleControl:
                    yield return cellFactory(content);
                    break;
                case IEnumerable enumerable:
                    foreach (var c in enumerable)
                        foreach (var r in ExpandToCells(c, cellFactory))
                            yield return r;
                    break;
                default:
                    yield return cellFactory(content);
                    break;
            }
        }

        /// <summary>
        /// When the table allows selecting, writes a leading checkbox cell before the row's own
        /// cells. It is named by the table's Key and takes the row's DataId as its value. It is
        /// checked by SelectedValues membership, or by Selected when SelectedValues is null.
        /// </summary>
        protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            if (this.ParentTable?.AllowSelecting ?? false)
            {
                var cellInput = new Element("input")
                {
                    IsIdRequired = true
                };
                cellInput.Attributes.Add("type", "checkbox");
                cellInput.Attributes.Add("name", this.ParentTable.Key);
                cellInput.Attributes.Add("value", this.DataId);

                if (this.ParentTable?.SelectedValues?.Contains(this.DataId) ?? this.Selected)
                {
                    //only check if has key; if no keys relied on the row's selected flag
                    cellInput.Attributes.Add("checked", "checked");
                }

                var cell = new AhTableCell(cellInput);
                cell.WriteHtml(writer);
            }

            foreach (var c in this.Cells)
                c.WriteHtml(writer);
        }
    }

    public class AhTableHeaderRow : AhTableRow
    {
        public AhTableHeaderRow() { }
        /// <summary>
        /// The header-cell factory builds AhTableCell instances, so the base constructor's second
        /// ExpandToCells pass returns them unchanged and they stay th cells.
        /// </summary>
        public AhTableHeaderRow(object content) : base(ExpandToCells(content, c => new AhTableHeaderCell(c))) { }
        public AhTableHeaderRow(params object[] content) : base(ExpandToCells(content, c => new AhTableHeaderCell(c))) { }

        public new IList<AhTableHeaderCell> Cells => base.Controls.UnwrapCollection<AhTableHeaderCell>();

        protected override IList<ISimpleControl> CreateControlCollection() =>
            new SimpleControlCollection<AhTableHeaderCell>(this, false).WrapCollection();
        /// <summary>
        /// The unnamed select-all checkbox cell keeps the header aligned with the checkbox column
        /// that body rows get when selecting is allowed.
        /// </summary>
        protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            if (this.ParentTable?.AllowSelecting ?? false)
            {
                var selectAllCheckbox = new AhTableHeaderCell(new LiteralHtml("<input type=\"checkbox\" />"));
                selectAllCheckbox.WriteHtml(writer);
            }

            foreach (var c in this.Cells)
                c.WriteHtml(writer);
        }
    }

    public class AhTableCell : Element
    {
        public AhTableCell() : base("td") { }
        public AhTableCell(object content) : base("td", content) { }
        public AhTableCell(params object[] content) : base("td", content) { }
        protected AhTableCell(string elementType) : base(elementType) { }
        protected AhTableCell(string elementType, object content) : base(elementType, content) { }
        protected AhTableCell(string elementType, params object[] content) : base(elementType, content) { }

        public int? ColumnSpan
        {
            get => AH.ParseInt(this.Attributes["colspan"]);
            set => this.Attributes["colspan"] = value?.ToString();
        }

        /// <summary>
        /// Goes from the cell to the row, then to the head or body, then to the table.
        /// </summary>
        public AhTable ParentTable => this.Parent?.Parent?.Parent as AhTable;
    }

    public class AhTableHeaderCell : AhTableCell
    {
        public AhTableHeaderCell() : base("th") { }
        public AhTableHeaderCell(object content) : base("th", content) { }
        public AhTableHeaderCell(params object[] content) : base("th", content) { }

        /// <summary>
        /// The column width in pixels, written as the cell's inline style.
        /// </summary>
        public int? Width
        {
            get => this.width;
            set
            {
                this.width = value;
                // Replaces the whole Style. Example: Width = 120 gives "width: 120px;", and null
                // clears the style.
                this.Style = value.HasValue ? $"width: {value}px;" : null;
            }
        }
        private int? width;

        public string OrderByKey
        {
            get => this.Attributes["data-orderby"];
            set
            {
                this.Attributes["data-orderby"] = value;

                // Keeps the "orderable" class in step with the attribute: a non-empty key adds it,
                // and an empty or null key removes it.
                if (!string.IsNullOrEmpty(value))
                    this.Classes.Add("orderable");
                else
                    this.Classes.Remove("orderable");
            }
        }

        /// <summary>
        /// When the request's orderBy matches OrderByKey ignoring case, marks the cell "asc" or
        /// "desc" and sets data-desc. Descending counts only when the query value equals "true"
        /// ignoring case. Example: ?orderBy=name&amp;descending=True with key "Name" gives class
        /// "desc" and data-desc="true".
        /// </summary>
        protected override Task BeforeWriteHtmlAsync()
        {
            if (!string.IsNullOrEmpty(this.OrderByKey))
            {
                var currentOrderBy = this.Page?.Context?.Request?.QueryString["orderBy"];
                var currentDescending = string.Equals(this.Page?.Context?.Request?.QueryString["descending"], bool.TrueString, StringComparison.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(currentOrderBy) && currentOrderBy.Equals(this.OrderByKey, StringComparison.OrdinalIgnoreCase))
                {
                    this.Classes.Add(currentDescending ? "desc" : "asc");
                    this.Attributes.Add("data-desc", currentDescending.ToString().ToLowerInvariant());
                }
            }

            return base.BeforeWriteHtmlAsync();
        }
    }
}
