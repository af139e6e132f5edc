/*
 * Builds a history table for a package. Column names are fixed at construction with a leading Date
 * column, and each added row has its cells rendered to HTML strings right away. Rows keep the
 * order in which they were added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing
{
    public sealed class UnifiedPackageHistory
    {
        private readonly List<UnifiedPackageHistoryRow> rows = new List<UnifiedPackageHistoryRow>();
        private readonly int columnCount;

        public UnifiedPackageHistory(params string[] columns)
        {
            this.columnCount = columns.Length;
            this.Columns = new[] { "Date" }.Concat(columns).ToArray();
        }

        public void Add(DateTimeOffset? date, params object[] data)
        {
            // The count excludes the Date column. new UnifiedPackageHistory("User", "Action") has
            // three Columns, but Add needs exactly two data values or throws ArgumentException.
            if (data.Length != this.columnCount)
                throw new ArgumentException("column count mismatch", nameof(data));

            this.rows.Add(new UnifiedPackageHistoryRow(date, data));
        }

        public IReadOnlyList<string> Columns { get; }
        public IReadOnlyList<UnifiedPackageHistoryRow> Rows => this.rows;

        public sealed class UnifiedPackageHistoryRow
        {
            internal UnifiedPackageHistoryRow(DateTimeOffset? date, params object[] data)
            {
                // A null date is passed through as null to the formatter.
                this.Date = WUtil.FormatUtcDateTime(date?.UtcDateTime, DateTimeFormat.Short);
                this.Fields = data.Select(d =>
                {
                    // Values that are controls render themselves; any other value is turned to
                    // text with ToString and wrapped in a LiteralHtml, and null becomes empty.
                    var control = d as ISimpleControl ?? new LiteralHtml(d?.ToString() ?? string.Empty, true);
                    using (var sw = new StringWriter())
                    {
                        using (var writer = new SlimHtmlTextWriter(sw))
                        {
                            control.WriteHtml(writer);
                        }
                        return sw.ToString();
                    }
                }).ToArray();
            }

            public string Date { get; }
            public IReadOnlyList<string> Fields { get; }
        }
    }
}
