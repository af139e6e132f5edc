/*
 * Renders a pie chart as a legend list plus a canvas, then writes an inline script that calls
 * PgPieChart.Init with the canvas id and the prepared items as JSON. At render time the items are
 * sorted by value and given default colours and label types where they lack them. The same
 * prepared list feeds both the legend and the script.
 */
using static Privobex.PrivobexLib.Util;
using Privobex.ProGet.WebApplication.Resources;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class PieChart : Div
    {
        /// <summary>
        /// Hex colours without the leading '#', assigned by rank to items that have no colour of
        /// their own.
        /// </summary>
        private static readonly string[] DefaultColors =
        [
            "48729d",
            "28a745",
            "f16633",
            "cb2431",
            "666d76"
        ];

        public ChartLabelType LabelType { get; set; }
        public string Label { get; set; }
        public List<PieChartItem> Items { get; set; }
        private Ul Legend { get; set; }
        private Privobex.Web.Controls.Element Canvas { get; set; }

        public PieChart(List<PieChartItem> items)
        {
            this.Items = items;

            this.Legend = new Ul
            {
                Class = "chart-legend",
                IsIdRequired = false
            };

            // The id is required because the script locates the canvas by it.
            this.Canvas = new Privobex.Web.Controls.Element("canvas")
            {
                IsIdRequired = true
            };

            this.Controls.Add(this.Legend, this.Canvas);
        }
        /// <summary>
        /// jQuery is required for the $(function) wrapper in the inline script.
        /// </summary>
        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return ClientResources.dp_piechart.dp_piechart_js;
            yield return PrivobexLibWebCR.jquery;
            yield return this.GetSideBySideJavaScriptResource();
        }
        /// <summary>
        /// Items are ordered largest value first. The item at rank i without a colour gets
        /// DefaultColors[i % 5], so the sixth item reuses "#48729d". Items without a label type
        /// take the chart's LabelType. A new list is built, so Items itself is left unchanged.
        /// </summary>
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // prepare items
            var items = Items
                .OrderByDescending(d => d.Value)
                .Select((d, i) => new PieChartItem(d.Label, d.Value, d.Color ?? ("#" + DefaultColors[i % DefaultColors.Length]), d.HighlightColor, d.LabelType ?? this.LabelType))
                .ToList();

            // add legends
            Legend.Controls.AddRange(
                items.Select(
                    d => new Li(
                        new Div
                        {
                            Style = "background: " + d.Color + ";"
                        },
                        new Span(
                            d.Label,
                            d.DisplayValue
                        )
                    )
                )
            );

            this.Classes.Add("chart-wrapper");

            base.WriteHtml(writer);

            // The script is written after base.WriteHtml so the canvas is already in the page, and
            // only when the chart is visible. The $(function) wrapper defers Init until the
            // document is ready.
            if (this.Visible)
            {
                writer.WriteStartTag("script");
                writer.WriteAttribute("type", "text/javascript");

                writer.Write("$(function(){");
                writer.Write("PgPieChart.Init(");
                JavaScript.WriteJson(writer,
                    new
                    {
                        canvasId = this.Canvas.ID,
                        data = items
                    }
                );
                writer.Write(");");
                writer.Write("});");

                writer.WriteEndTag();
            }
        }
    }
}
